using cdscommon;

namespace Jalvatro
{
	/// <summary>
	/// The start of the engine back end: holds the licence, the last licence status and the proxy
	/// configuration that the engine reads, and creates the engine.
	/// </summary>
	public class JalvatroEngineManager
	{
		private License m_license;
		private LicenseStatus m_lastLicenseStatus = LicenseStatus.Unknown;
		private ProxyConfiguration m_proxyConfiguration;
		private IJalvatroEngine m_engine;

		public JalvatroEngineManager(ProxyConfiguration proxyConfiguration)
		{
			m_proxyConfiguration = proxyConfiguration;
			m_license = License.Load();
			m_engine = new WrapiEngineImpl(this);
		}

		public IJalvatroEngine Engine
		{
			get { return m_engine; }
		}

		public License License
		{
			get { return m_license; }
			set { m_license = value; }
		}

		public LicenseStatus LastLicenseStatus
		{
			get { return m_lastLicenseStatus; }
			set { m_lastLicenseStatus = value; }
		}

		public ProxyConfiguration ProxyConfiguration
		{
			get { return m_proxyConfiguration; }
		}

		public void Shutdown()
		{
			m_engine.Shutdown();
		}

		/// <summary>
		/// Removes what the engine leaves on the machine (the uninstall job).
		/// </summary>
		public static void PerformCleanup()
		{
			WrapiEngineImpl.PerformCleanup();
		}
	}
}
