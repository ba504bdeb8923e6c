using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using cdscommon;
using Microsoft.Win32;
using Xunit;

// wrapi.config has one place on the machine: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalvatro.Tests
{
	public class EngineTests : IDisposable
	{
		private const string SpamMessage = "From: a@example.com\r\nSubject: offer\r\n\r\nCheap pills\r\n";
		/// <summary>
		/// This is the updater's key under the current user that PerformCleanup is expected to
		/// remove.
		/// </summary>
		private const string UpdateKey = @"Software\Jalvatro\Update\Products\{2086525B-571A-4EDB-A734-24C25BE5177B}";
		private const string OtherMessage = "From: b@example.com\r\nSubject: lunch\r\n\r\nSee you at noon\r\n";

		private static readonly string ConfigPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalvatro", "wrapi.config");

		private JalvatroEngineManager m_manager;

		/// <summary>
		/// A null proxy gives a default ProxyConfiguration. The manager is kept in m_manager so
		/// Dispose can shut it down.
		/// </summary>
		private IJalvatroEngine Start(ProxyConfiguration proxy = null)
		{
			m_manager = new JalvatroEngineManager(proxy ?? new ProxyConfiguration());
			return m_manager.Engine;
		}

		/// <summary>
		/// Tests that shut their manager down themselves set m_manager to null, so Shutdown is not
		/// called twice.
		/// </summary>
		public void Dispose()
		{
			if (m_manager != null)
			{
				m_manager.Shutdown();
			}
			JalvatroEngineManager.PerformCleanup();
		}

		private static void WriteConfig(string name, string value)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
			// The name and value are written into the XML unescaped, so they must hold no markup
			// characters. The layout matches what Shutdown_SavesConfiguration expects to find
			// after the engine saves.
			File.WriteAllText(ConfigPath, "<wrapiConfig><persistData><key name=\"" + name + "\">" + value
				+ "</key></persistData></wrapiConfig>");
		}

		private static string ReportKey(string body)
		{
			using (SHA1 sha1 = SHA1.Create())
			{
				byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(body));
				return "report." + BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
			}
		}

		[Fact]
		public void CheckMessage_FindsReportedSpamFingerprint()
		{
			WriteConfig(ReportKey("Cheap pills\n"), "spam");
			IJalvatroEngine engine = Start();
			string analysis;

			Assert.Equal(MessageDisposition.Definite_Spam, engine.CheckMessage(SpamMessage, false, out analysis));
			Assert.Contains("spam", analysis);
			// With no report stored for its fingerprint, the message counts as not spam.
			Assert.Equal(MessageDisposition.Definite_NotSpam, engine.CheckMessage(OtherMessage, false, out analysis));
			Assert.Equal(MessageDisposition.Error, engine.CheckMessage(string.Empty, false, out analysis));
		}

		[Fact]
		public void CheckMessage_WorksBehindManualAndAutoProxy()
		{
			ProxyConfiguration manual = new ProxyConfiguration();
			manual.Type = ProxyConfiguration.ProxyType.Manual;
			manual.Server = "localhost";
			manual.Port = 8080;
			ProxyConfiguration auto = new ProxyConfiguration();
			auto.Type = ProxyConfiguration.ProxyType.Auto;
			string analysis;

			foreach (ProxyConfiguration proxy in new ProxyConfiguration[] { manual, auto })
			{
				Assert.Equal(MessageDisposition.Definite_NotSpam, Start(proxy).CheckMessage(OtherMessage, false, out analysis));
				m_manager.Shutdown();
				m_manager = null;
			}
		}

		[Fact]
		public void AssertMessage_WithoutLicence_ReportsNothing()
		{
			IJalvatroEngine engine = Start();
			string analysis;

			engine.AssertMessage(SpamMessage, MessageDisposition.Definite_Spam);

			// Without a licence the assertion stores no report, so the same message still counts
			// as not spam.
			Assert.Equal(MessageDisposition.Definite_NotSpam, engine.CheckMessage(SpamMessage, false, out analysis));
		}

		[Fact]
		public void QueryUserRating_WithoutLicence_Fails()
		{
			int rating;

			Assert.False(Start().QueryUserRating(out rating));
			Assert.Equal(0, rating);
		}

		[Fact]
		public void QueryLicenseState_WithoutLicence_IsUnknown()
		{
			IJalvatroEngine engine = Start();
			// Setting Active first means the later Unknown check proves the query reset the stored
			// status.
			m_manager.LastLicenseStatus = LicenseStatus.Active;
			LicenseStatus status;
			int daysLeft;
			int messageId;

			Assert.False(engine.QueryLicenseState(out status, out daysLeft, out messageId));
			Assert.Equal(LicenseStatus.Unknown, status);
			Assert.Equal(LicenseStatus.Unknown, m_manager.LastLicenseStatus);
			Assert.False(engine.QueryLicenseState(m_manager.License, out status));
		}

		[Fact]
		public void AcquireTrialLicense_IsRefusedByLicenceServer()
		{
			COMException refusal = Assert.Throws<COMException>(() => Start().AcquireTrialLicense());

			Assert.Equal(unchecked((int)0x8004006B), refusal.ErrorCode);
		}

		[Fact]
		public void ActivateLicense_WithoutLicence_Fails()
		{
			IJalvatroEngine engine = Start();

			Assert.Equal(ActivationResult.Failure, engine.ActivateLicense("http://localhost/activate", "test", "CODE"));
			// A failed activation leaves no usable licence behind.
			Assert.True(m_manager.License.Invalid);
		}

		[Fact]
		public void DllVersion_ReportsTheEngine()
		{
			IJalvatroEngine engine = Start();

			Assert.True(File.Exists(engine.DllPath));
			Assert.Equal("1.6.0.1", engine.DllVersion);
		}

		[Fact]
		public void Shutdown_SavesConfiguration()
		{
			WriteConfig("kept", "value");
			Start();

			m_manager.Shutdown();
			m_manager = null;

			// A key present before Start must still be in the file after Shutdown.
			Assert.Contains("<key name=\"kept\">value</key>", File.ReadAllText(ConfigPath));
		}

		[Fact]
		public void PerformCleanup_RemovesConfigurationAndUpdateKey()
		{
			WriteConfig("kept", "value");
			// The key is created empty, only so cleanup has something to remove.
			Registry.CurrentUser.CreateSubKey(UpdateKey).Close();

			JalvatroEngineManager.PerformCleanup();

			Assert.False(File.Exists(ConfigPath));
			Assert.Null(Registry.CurrentUser.OpenSubKey(UpdateKey));
		}

		[Fact]
		public void Update_OfferingNewerVersion_CreatesEngineAnew()
		{
			// Binding to port 0 lets the system pick a free port. Stopping the probe frees the
			// port for the server.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			ProcessStartInfo startInfo = new ProcessStartInfo(
				Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe"), port + " 99.0");
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			IWebProxy systemProxy = WebRequest.DefaultWebProxy;
			using (Process server = Process.Start(startInfo))
			{
				try
				{
					// The first output line is printed after the listener has started, so reading
					// it waits until the server can take requests.
					server.StandardOutput.ReadLine();
					WebRequest.DefaultWebProxy = new WebProxy("localhost", port);
					IJalvatroEngine engine = Start();

					// The loop waits up to 300 × 100 ms, or 30 seconds, for the manager to replace
					// its engine.
					for (int wait = 0; wait < 300 && m_manager.Engine == engine; wait++)
					{
						Thread.Sleep(100);
					}

					Assert.NotSame(engine, m_manager.Engine);
				}
				finally
				{
					// The default proxy is restored and the server killed even when the assertion
					// fails; the server otherwise loops forever.
					WebRequest.DefaultWebProxy = systemProxy;
					server.Kill();
				}
			}
		}
	}
}
