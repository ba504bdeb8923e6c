/*
 * Message verdicts and licence states used across engine, example and tests.
 */
namespace cdscommon
{
	public enum MessageDisposition
	{
		Definite_NotSpam,
		Definite_Spam,
		Definite_Phishing,
		Error
	}

	public enum LicenseStatus
	{
		Unknown,
		Trial,
		Active,
		Expired
	}
}
