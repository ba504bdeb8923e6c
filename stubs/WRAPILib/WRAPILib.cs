// Stand-in for the WRAPI engine, a COM server that can't be had here; built as wrapi.dll.
// It replaces the engine and its network with a small local one: a message's fingerprint is the
// SHA-1 of its body, and the reports on fingerprints live in the key-value store that the client
// hands to Initialize (wrapi.config). The sign-in calls accept the credentials they are given;
// the licence server always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace WRAPILib
{
	public enum HTTPConnectionType
	{
		eHTTPConnectionSmartBitsForce
	}

	public enum Assertion
	{
	}

	public enum ReportFormat
	{
		eReportVersion_CTR2_Lite
	}

	public enum LicenseStatus
	{
		eStatusInvalid,
		eStatusTrial,
		eStatusActive,
		eStatusExpired
	}

	public enum CMClientConnectionOptionsInt
	{
		eModeUntrustedSSL = 1
	}

	public interface ICMKeyVal
	{
		string Read(string propid);
		void Write(string propid, string value);
	}

	public interface CMClientDesc
	{
		string Name { get; set; }
		string Registrar { get; set; }
		string Vendor { get; set; }
		string Version { get; set; }
	}

	public class CMClientDescClass : CMClientDesc
	{
		public string Name { get; set; }
		public string Registrar { get; set; }
		public string Vendor { get; set; }
		public string Version { get; set; }
	}

	public interface CMNetworkConfig
	{
		bool ConnectViaHTTP { get; set; }
		HTTPConnectionType ConnectViaHTTP2 { get; set; }
		string HTTPProxyHost { get; set; }
		int HTTPProxyPort { get; set; }
	}

	public class CMNetworkConfigClass : CMNetworkConfig
	{
		public bool ConnectViaHTTP { get; set; }
		public HTTPConnectionType ConnectViaHTTP2 { get; set; }
		public string HTTPProxyHost { get; set; }
		public int HTTPProxyPort { get; set; }
	}

	public interface CMCreds
	{
		string Username { get; set; }
		string Password { get; set; }
	}

	public class CMCredsClass : CMCreds
	{
		public string Username { get; set; }
		public string Password { get; set; }
	}

	public interface CMMessage
	{
	}

	public interface IEnumDispositions
	{
		void Next(uint celt, out string category, out uint fetched);
	}

	public interface ICMLicenseStateInt
	{
		LicenseStatus Status { get; }
		int DaysLeft { get; }
		int message { get; }
	}

	public interface ICMClientDebug
	{
		void set_ConfigParameter(string name, string value);
	}

	public interface ICMClientInt
	{
		void SetMode(uint mode);
		ICMLicenseStateInt LicenseInfo(string licenseId);
		void CreateLicense(LicenseStatus status, string parentLicenseId, out string licenseId);
	}

	public interface ICMClientInt2
	{
		object LicenseInfo(string licenseId);
	}

	public interface CMClient
	{
		CMClientDesc ClientDesc { get; set; }
		CMNetworkConfig NetworkConfiguration { get; set; }
		CMCreds AccountCreds { get; set; }
		bool IsInitialized { get; }
		int UserRating { get; }
		void Initialize(ICMKeyVal keyVal);
		CMMessage ParseRFC822Message(Stream stream);
		IEnumDispositions CheckMessage(CMMessage message, out string analysis);
		void AssertMessage(Assertion assertion, CMMessage message, ReportFormat format);
		void RegisterCredentials(CMCreds creds);
		void Authenticate();
	}

	public class CMClientClass : CMClient, ICMClientDebug, ICMClientInt, ICMClientInt2
	{
		private const int E_INVALIDARG = unchecked((int)0x80070057);
		private const int E_ICMCLIENT_INVALID_LICENSE = unchecked((int)0x8004006B);
		private const int AssertSpam = 1;
		private const int AssertLegit = 2;
		private const int AssertPhishing = 4;
		private const string ReportKeyPrefix = "report.";
		private const string AssertionCountKey = "assertions";

		private ICMKeyVal m_store;
		private CMCreds m_registeredCreds;
		private uint m_mode;
		private Dictionary<string, string> m_configParameters = new Dictionary<string, string>();

		public CMClientDesc ClientDesc { get; set; }
		public CMNetworkConfig NetworkConfiguration { get; set; }
		public CMCreds AccountCreds { get; set; }

		public bool IsInitialized
		{
			get { return m_store != null; }
		}

		public void Initialize(ICMKeyVal keyVal)
		{
			m_store = keyVal;
		}

		public CMMessage ParseRFC822Message(Stream stream)
		{
			string text = new StreamReader(stream, Encoding.UTF8).ReadToEnd().Replace("\r\n", "\n");
			int headerEnd = text.IndexOf("\n\n");
			if (headerEnd < 0)
			{
				throw new COMException("no blank line between the headers and the body", E_INVALIDARG);
			}

			using (SHA1 sha1 = SHA1.Create())
			{
				byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(text.Substring(headerEnd + 2)));
				return new Message(BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant());
			}
		}

		public IEnumDispositions CheckMessage(CMMessage message, out string analysis)
		{
			string fingerprint = ((Message)message).Fingerprint;
			string report = m_store.Read(ReportKeyPrefix + fingerprint);
			if (report.Length == 0)
			{
				analysis = "fingerprint " + fingerprint + ": no report";
				return new Dispositions(new string[0]);
			}
			analysis = "fingerprint " + fingerprint + ": reported " + report;
			return new Dispositions(new string[] { report });
		}

		public void AssertMessage(Assertion assertion, CMMessage message, ReportFormat format)
		{
			string report;
			switch ((int)assertion)
			{
				case AssertSpam:
					report = "spam";
					break;
				case AssertLegit:
					report = "legit";
					break;
				case AssertPhishing:
					report = "phishing";
					break;
				default:
					throw new COMException("no report for assertion " + (int)assertion, E_INVALIDARG);
			}
			m_store.Write(ReportKeyPrefix + ((Message)message).Fingerprint, report);
			m_store.Write(AssertionCountKey, (UserRating + 1).ToString());
		}

		public int UserRating
		{
			get
			{
				int count;
				int.TryParse(m_store.Read(AssertionCountKey), out count);
				return count;
			}
		}

		public void RegisterCredentials(CMCreds creds)
		{
			m_registeredCreds = creds;
		}

		public void Authenticate()
		{
			// The sign-in service is not rebuilt: the credentials at hand are accepted.
		}

		public void set_ConfigParameter(string name, string value)
		{
			m_configParameters[name] = value;
		}

		public void SetMode(uint mode)
		{
			m_mode = mode;
		}

		public ICMLicenseStateInt LicenseInfo(string licenseId)
		{
			throw LicenseRefused();
		}

		object ICMClientInt2.LicenseInfo(string licenseId)
		{
			throw LicenseRefused();
		}

		public void CreateLicense(LicenseStatus status, string parentLicenseId, out string licenseId)
		{
			throw LicenseRefused();
		}

		private static COMException LicenseRefused()
		{
			return new COMException("the licence server stand-in serves no licence", E_ICMCLIENT_INVALID_LICENSE);
		}

		private class Message : CMMessage
		{
			public readonly string Fingerprint;

			public Message(string fingerprint)
			{
				Fingerprint = fingerprint;
			}
		}

		private class Dispositions : IEnumDispositions
		{
			private string[] m_categories;
			private int m_next;

			public Dispositions(string[] categories)
			{
				m_categories = categories;
			}

			public void Next(uint celt, out string category, out uint fetched)
			{
				fetched = m_next < m_categories.Length ? 1u : 0u;
				category = fetched > 0 ? m_categories[m_next++] : null;
			}
		}
	}
}
