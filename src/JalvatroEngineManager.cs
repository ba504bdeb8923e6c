using cdscommon;

namespace Jalvatro
{
	/// <summary>
	/// The start of the engine back end: holds the licence, the last licence status and the proxy
	/// configuration that the engine reads, creates the engine, and creates it anew when the engine
	/// updater has installed a newer one.
	/// </summary>
	public class JalvatroEngineManager
	{
		private License m_license;
		private LicenseStatus m_lastLicenseStatus = LicenseStatus.Unknown;
		private ProxyConfiguration m_proxyConfiguration;
		private IJalvatroEngine m_engine;
		private WrapiEngineUpdater m_updater;

		public JalvatroEngineManager(ProxyConfiguration proxyConfiguration)
		{
			m_proxyConfiguration = proxyConfiguration;
			m_license = License.Load();
			m_engine = new WrapiEngineImpl(this);

			m_updater = new WrapiEngineUpdater();
			m_updater.OnWrapiEngineUpdated = OnWrapiEngineUpdated;
			m_updater.Start(m_engine.DllVersion);
		}

		private void OnWrapiEngineUpdated()
		{
			// The installer has replaced wrapi.dll.
			m_engine.Shutdown();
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
			m_updater.Stop();
			m_engine.Shutdown();
		}

		/// <summary>
		/// Removes what the engine leaves on the machine, at uninstall.
		/// </summary>
		public static void PerformCleanup()
		{
			WrapiEngineImpl.PerformCleanup();
			WrapiEngineUpdater.PerformCleanup();
		}
	}
}
