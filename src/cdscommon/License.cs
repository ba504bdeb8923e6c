/*
 * Keeps a licence id, user name and password as string values under the current user's registry
 * key. Load leaves a field null when the key or value is missing or not a string. Invalid is true
 * when any of the three is null or empty, so a fresh machine gives an invalid licence.
 */
using Microsoft.Win32;

namespace cdscommon
{
	/// <summary>
	/// The licence and the account credentials that go with it, kept under HKCU\Software\Jalvatro\License.
	/// </summary>
	public class License
	{
		private const string RegistryKeyName = @"Software\Jalvatro\License";

		public string LicenseId { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }

		public bool Invalid
		{
			get
			{
				return string.IsNullOrEmpty(LicenseId) || string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password);
			}
		}

		public static License Load()
		{
			License license = new License();
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyName))
			{
				if (key != null)
				{
					license.LicenseId = key.GetValue("LicenseId") as string;
					license.Username = key.GetValue("Username") as string;
					license.Password = key.GetValue("Password") as string;
				}
			}
			return license;
		}

		public void Save()
		{
			// CreateSubKey opens the key or creates it. SetValue takes no null value, so Save
			// needs all three fields set.
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyName))
			{
				key.SetValue("LicenseId", LicenseId);
				key.SetValue("Username", Username);
				key.SetValue("Password", Password);
			}
		}

		public override string ToString()
		{
			// The password is left out of the text form.
			return string.Format("{0} ({1})", LicenseId, Username);
		}
	}
}
