/*
 * Declares four track kinds as an enum, numbered 0 to 3 in declaration order.
 */
namespace Jalvatro.Zem
{

  public  enum TrackType
  {
    CHECK,
    CHECK_SPAM,
    ASSERT_GOOD,
    ASSERT_BAD
  }
}
