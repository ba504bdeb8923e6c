using Microsoft.Win32;

namespace cdscommon
{
	public static class RegistryHelper
	{
		/// <summary>
		/// Deletes the key and all below it, under HKLM when localMachine is set, else under HKCU.
		/// </summary>
		public static void DeleteKeyTree(bool localMachine, string keyName)
		{
			RegistryKey root = localMachine ? Registry.LocalMachine : Registry.CurrentUser;
			root.DeleteSubKeyTree(keyName, false);
		}
	}
}
