using System;
using System.Reflection;

namespace cdscommon
{
	/// <summary>
	/// The product's version and vendor, from this assembly's own attributes.
	/// </summary>
	public static class cdsInstallerSettings
	{
		public static Version InternalVersion
		{
			get { return typeof(cdsInstallerSettings).Assembly.GetName().Version; }
		}

		public static string GetVN()
		{
			AssemblyCompanyAttribute company = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(
				typeof(cdsInstallerSettings).Assembly, typeof(AssemblyCompanyAttribute));
			return company == null ? string.Empty : company.Company;
		}
	}
}
