using cdscommon;

namespace Jalvatro
{
	/// <summary>
	/// Isolates the rest of the SpamNet framework from the implementation of the Jalvatro Engine
	/// </summary>
	public interface IJalvatroEngine
	{
		MessageDisposition CheckMessage(string rfc822, bool isRescan, out string analysis);
		void AssertMessage(string rfc822, MessageDisposition disp);
		bool QueryUserRating(out int rating);
		/// <summary>
		/// This overload checks the owner's current license and may swap it for a new trial. The
		/// other overload checks only the license passed in.
		/// </summary>
		bool QueryLicenseState(out LicenseStatus licenseStatus, out int trialDaysLeft, out int messageId);
		bool QueryLicenseState(License license, out cdscommon.LicenseStatus licenseStatus);
		void Shutdown();
		License AcquireTrialLicense();
		ActivationResult ActivateLicense(string activateUrl, string machineName, string activationCode);
		string DllPath { get; }
		string DllVersion { get; }
	}
}
