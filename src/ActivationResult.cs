/*
 * Outcomes an activation attempt can report, from success through code, license, subscription and
 * network failures.
 */
using System.Xml.XPath;

namespace Jalvatro
{
    public enum ActivationResult
    {
        Success,
        CodeAlreadyInUse,
        InvalidCode,
        ConnectFailed,
        UnknownError,
        Failure,
        NoMoreLicenses,
        LicenseDisabledByOwner,
        SubscriptionExpired,
        NetworkOrServerFailure
    }
}
