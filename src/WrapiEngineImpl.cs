/*
 * Adapts the WRAPI COM client to IJalvatroEngine, turning message checks, spam and legit
 * assertions, user ratings, license queries and trial or paid activation into calls on one shared
 * CMClient. The constructor first loads a small key/value store from an XML file under the common
 * application data folder. It then builds the client, its descriptor and its network setup from
 * the owner's proxy settings. The check, assert, query and activation methods initialize the
 * client lazily and pass this object as its ICMKeyVal store; several of them also copy the owner's
 * license credentials into the client first. Values written through Write mark the store dirty,
 * and several methods flush it in a finally block, while Shutdown saves it unconditionally and
 * releases the COM objects, so it must be the last call.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Xml;
using WRAPILib;
using cdslog;
using cdscommon;
using LicenseStatus = WRAPILib.LicenseStatus;

namespace Jalvatro
{
	internal class WrapiEngineImpl : IJalvatroEngine, ICMKeyVal
	{
		/// <summary>
		/// Supplies the current License, the proxy settings and the LastLicenseStatus that this
		/// class updates.
		/// </summary>
		private JalvatroEngineManager m_owner;
		/// <summary>
		/// Shared COM client used by every engine call; Shutdown sets it to null.
		/// </summary>
		private CMClient m_client;
		/// <summary>
		/// Descriptor attached to m_client in Initialize and released together with it in Shutdown.
		/// </summary>
		private CMClientDesc m_clientDesc;
	    /// <summary>
	    /// HTTP status codes that the catch block in ActivateLicense maps to specific
	    /// ActivationResult values.
	    /// </summary>
	    private enum ActivationErrorHttpStatusCodes
        {
            NoMoreLicenses = 402,
            LicenseDisabledByOwner = 403,
            InvalidCode = 409,
            SubscriptionExpired = 410
        }
		/// <summary>
		/// Codes returned by the client engine
		/// </summary>
		public enum WrapiResult
		{
			Success	= 0x00000000,
			Failure	= -1,			// We use this to indicate failure
			NetworkFailure = -2,	// We use this to indicate a network failure
		}

		/// <summary>
		/// Numeric assertion kinds that AssertMessage casts to the WRAPI Assertion type; value 3 is
		/// not listed.
		/// </summary>
		enum Razor2AssertTypes
		{
			Neutral = 0,
			Spam = 1,
			Legit = 2,
			Phishing = 4,
			Adult = 5,
			AutoblockPhishing = 6,
			IspNewsletter = 7,
			SpamImplicit = 8,
			LegitImplicit = 9,
			LegitAuto = 10,
			LegitReply = 11,
			FriendAccept = 12,
			FriendReject = 13
		}


		/// <summary>
		/// WRAPI HRESULT codes.
		/// </summary>
		public enum WrapiHRESULT 
		{
			/// <summary>
			/// The code below compares COM error codes against the raw hex values, not against
			/// these names; 0x80040069 is the network failure and 0x8004006B–0x8004006D are the
			/// license and credential errors.
			/// </summary>
			E_ICMCLIENT_UNKNOWN                     = unchecked((int)0x80004005), 
			E_ICMCLIENT_NETWORK                     = unchecked((int)0x80040069),
			E_ICMCLIENT_SERVER                      = unchecked((int)0x8004006A), 
			E_ICMCLIENT_INVALID_LICENSE             = unchecked((int)0x8004006B), 
			E_ICMCLIENT_INVALID_CREDS               = unchecked((int)0x8004006C), 
			E_ICMCLIENT_LICENSE_IN_USE              = unchecked((int)0x8004006D), 
			E_ICMCLIENT_CREDS_IN_USE                = unchecked((int)0x8004006E), 
			S_ICMCLIENT_LOWER_ACCURACY              = unchecked((int)0x00040051) 
		}

		/// <summary>
		/// The name of the persistent data file.
		/// </summary>
		/// <notes>
		/// All of the data in this file is encrypted, so we need to make sure we get rid of this file at 
		/// uninstall time. 
		/// </notes>
		private const string persistenceFilename = "wrapi.config";

        /// <summary>
        /// Lower bound for wrapi.dll's file version; DllVersion returns null for anything older.
        /// </summary>
        private const string MinimumWrapiVersion = "1.6.0.1";

		/// <summary>
		/// Dictionary that stores client config properties. The contents of this object
		/// are maintained on disk.
		/// </summary>
		private Dictionary<string, string> m_persistenceData = new Dictionary<string,string>();

		/// <summary>
		/// Flag to indicate whether config needs to be re-saved.
		/// </summary>
		private bool m_configDirty = false;


		#region Construction / Initialization
		/// <summary>
		/// Construction does all the setup at once: the configuration load, client creation and
		/// network setup in Initialize all run before the object is returned.
		/// </summary>
		public WrapiEngineImpl(JalvatroEngineManager owner)
		{
			m_owner = owner;
			Initialize();
		}
		private void Initialize()
		{
			using (cdsLogScope.CurrentLogScope)
			{
				lock(this)
				{
					// Loads the persisted key/values before any m_client.Initialize(this) call can
					// read them through Read.
					LoadConfiguration();

					m_client = CreateClient();

					string version = cdsInstallerSettings.InternalVersion.ToString();
					m_clientDesc = new CMClientDescClass();
					m_clientDesc.Name = "spamnet-universal-addin";
					m_clientDesc.Registrar = "spamnet-universal-addin v" + version;
					m_clientDesc.Vendor = cdsInstallerSettings.GetVN();
					m_clientDesc.Version = version;
					// Registrar is built as Name plus " v" and the installer's internal version,
					// and Version carries the same string.
					m_client.ClientDesc = m_clientDesc;

					ProxyConfiguration proxyConfig = m_owner.ProxyConfiguration;
					bool useProxy = false;
					string proxyServer = null;
					int proxyPort = 0;

					// Manual uses the stored server and port, and Auto asks the system for them;
					// None leaves useProxy false. Any other type value also keeps the defaults,
					// which means no proxy.
					switch (proxyConfig.Type)
					{
						case ProxyConfiguration.ProxyType.None:
							useProxy = false;
							break;
						case ProxyConfiguration.ProxyType.Manual:
							useProxy = true;
							proxyServer = proxyConfig.Server;
							proxyPort = proxyConfig.Port;
							break;
						case ProxyConfiguration.ProxyType.Auto:
							ProxyServerDetector.GetSystemProxySettings(out useProxy, out proxyServer, out proxyPort);
							break;
					}

					// Requires both a proxy flag and a non-empty host; for example, Manual with an
					// empty Server falls through to the direct configuration below.
					if (useProxy && !string.IsNullOrEmpty(proxyServer))
					{
						cdsout.LogInfo("WrapiEngineImpl : proxy = {0}:{1}", proxyServer, proxyPort);
						CMNetworkConfig networkConfig = new CMNetworkConfigClass();
						networkConfig.ConnectViaHTTP = true;
						networkConfig.HTTPProxyHost = proxyServer;
						networkConfig.HTTPProxyPort = proxyPort;
						m_client.NetworkConfiguration = networkConfig;
					}
					else
					{
						// Set the network configuration using SmartBitsForce
						CMNetworkConfigClass config = new CMNetworkConfigClass();
						config.ConnectViaHTTP2 = HTTPConnectionType.eHTTPConnectionSmartBitsForce;
						m_client.NetworkConfiguration = config;
					}
				}
			}
		}
		/// <summary>
		/// Both tweaks are wrapped in empty catches, so a client that rejects either cast still
		/// gets returned. If the `as` cast yields null, SetMode throws a NullReferenceException,
		/// and the second catch swallows it.
		/// </summary>
		private CMClient CreateClient()
		{
			CMClient client = new CMClientClass();

			try
			{
				// Enable client debugging
				ICMClientDebug clientDebug = (ICMClientDebug)client;
				// Sets a fixed configuration parameter; AcquireTrialLicense sets the same pair
				// again.
				clientDebug.set_ConfigParameter("{9C87CE1C-8D75-41f1-B29C-842D5514560F}", "{28B86C2C-14AD-430b-A9FD-5B703B2F19A1}");
			}
			catch
			{
			}

			try
			{
				ICMClientInt clientInt = client as ICMClientInt;
				clientInt.SetMode((uint)CMClientConnectionOptionsInt.eModeUntrustedSSL);
			}
			catch
			{
			}

			return client;
		}
		#endregion

		#region Private helper methods
		/// <summary>
		/// Convenience overload that syncs against the owner's current license.
		/// </summary>
		private void SyncCredentials()
		{
			SyncCredentials(m_owner.License);
		}
		/// <summary>
		/// Pushes a license's username and password into m_client only when they differ from the
		/// client's current AccountCreds, so matching credentials are not reassigned on every call.
		/// </summary>
		private void SyncCredentials(License license)
		{
			using (cdsLogScope.CurrentLogScope)
			{
				string licenseUsername	= license.Username;
				string licensePassword	= license.Password;

				// Ensure that WRAPI has the appropriate username / password
				bool syncNeeded = false;
				try
				{
					// A null creds object, a mismatch in either field, or any exception while
					// reading them (such as a null Username) all force a resync.
					CMCreds currentCreds = m_client.AccountCreds;
					syncNeeded = currentCreds == null;
					syncNeeded = syncNeeded || !currentCreds.Username.Equals(licenseUsername);
					syncNeeded = syncNeeded || !currentCreds.Password.Equals(licensePassword);
				}
				catch (Exception ex)
				{
					cdsout.LogError("WrapiEngineImpl : SyncCredentials error : {0}", ex);
					syncNeeded = true;
				}

				if (syncNeeded)
				{
					CMCreds newCreds = new CMCredsClass();
					newCreds.Username = licenseUsername;
					newCreds.Password = licensePassword;
					m_client.AccountCreds = newCreds;

					cdsout.LogInfo("out of sync, new creds = {0}", licenseUsername);
				}
			}
		}
		/// <summary>
		/// Only one save per batch of Write calls: the flag is cleared after SaveConfiguration,
		/// which logs its own errors instead of throwing.
		/// </summary>
		private void SaveConfigIfDirty()
		{
			if (m_configDirty)
			{
				SaveConfiguration();
				m_configDirty = false;
			}
		}
		/// <summary>
		/// Updates the owners LicenseStatus, avoiding cross-process WRAPI.dll interface bug caused by mixing
		/// of WRAPI.dll versions in outlook and explorer processes.
		/// </summary>
		/// <param name="status"></param>
		private void SetOwnerLicenseStatus(LicenseStatus status)
		{
			using (cdsLogScope.CurrentLogScope)
			{
				// Unqualified LicenseStatus is the WRAPI enum through the using alias, and
				// cdscommon's enum is written out in full. Invalid and any other unlisted status
				// become Unknown.
				switch (status)
				{
					case LicenseStatus.eStatusActive:
						m_owner.LastLicenseStatus = cdscommon.LicenseStatus.Active;
						break;
					case LicenseStatus.eStatusExpired:
						m_owner.LastLicenseStatus = cdscommon.LicenseStatus.Expired;
						break;
					case LicenseStatus.eStatusTrial:
						m_owner.LastLicenseStatus = cdscommon.LicenseStatus.Trial;
						break;
					default:
						m_owner.LastLicenseStatus = cdscommon.LicenseStatus.Unknown;
						break;
				}
			}
		}
		#endregion

		#region IJalvatroEngine Members
		/// <summary>
		/// Activates the license.
		/// </summary>
		/// <param name="activateUrl">Activation URL.</param>
		/// <param name="machineName">Machine name.</param>
		/// <param name="activationCode">Activation code.</param>
		/// <returns>ActivationResult.Success if success.</returns>
		/// <notes>
		/// This code checks to see if the license code URL is available before trying to use WRAPI to
		/// interact with the server. This is done so that we can emit a useful human-readable error
		/// message when the call fails because there is no network connectivity. In the past, this
		/// was causing the belt and suspenders code to thrash.
		/// </notes>
		public ActivationResult ActivateLicense(string activateUrl, string machineName, string activationCode)
		{
			// The result is Success only when no exception escapes this try. The outer catches
			// turn failures into specific results, and the finally block always flushes dirty
			// configuration.
			try
			{
				License license = m_owner.License;
				// An invalid license gets replaced by a fresh trial first, so the activation
				// request always carries a license id.
				if (license.Invalid)
				{
					license = AcquireTrialLicense();
					if (license != null)
					{
						m_owner.License = license;
					}
					else
					{
						return ActivationResult.Failure;
					}
				}

				NameValueCollection parameters = new NameValueCollection();
				parameters.Add("lid", license.LicenseId);
				parameters.Add("name", machineName);
				parameters.Add("ac", activationCode);
				// The query carries lid, name and ac, built from the license id, machine name and
				// activation code.
				string url = cdsUrl.BuildUrl(activateUrl, parameters);
				System.Net.HttpWebRequest webRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(new Uri(url)); 
				webRequest.Timeout = 10 * 1000;		// 10 seconds
				// Any non-OK status that arrives without an exception becomes an
				// ApplicationException, which the general catch reports as Failure.
				System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)webRequest.GetResponse();
				if (webResponse.StatusCode != System.Net.HttpStatusCode.OK)
				{
						throw new ApplicationException("Activation failed : " + ((int)webResponse.StatusCode).ToString());
				}
				
				// Serializes access to m_client with CheckMessage, which locks on the same object.
				lock (this)
				{
					try
					{
						if (!m_client.IsInitialized)
						{
							m_client.Initialize(this as ICMKeyVal);
						}

						SyncCredentials();

						// Try checking the license status - at this point the license should be paid...
						ICMClientInt2 iClient2 = (ICMClientInt2)m_client;
						// Reads the license state through the ICMClientInt2 interface and copies
						// the result into the owner's LastLicenseStatus.
						ICMLicenseStateInt state = (ICMLicenseStateInt)iClient2.LicenseInfo(license.LicenseId);
						SetOwnerLicenseStatus(state.Status);
					}
					catch (COMException ex) 
					{
						// -2147221471 indicates the WRAPI network connection failed.
						if (ex.ErrorCode == unchecked((int)0x80040069))
						{
							cdsout.LogError("Could not connect - just assuming PAID status");
							SetOwnerLicenseStatus(LicenseStatus.eStatusActive);
						}
						else
						{
							throw;
						}
					}
				}
			}
			catch (System.Net.WebException ex)
			{
				cdsout.LogError(ex);

				// A WebException with an HTTP response is classified by its status code. For
				// example, a 409 response returns InvalidCode, a 503 returns
				// NetworkOrServerFailure, and an unlisted code such as 404 returns Failure.
				System.Net.HttpWebResponse response = ex.Response as System.Net.HttpWebResponse;
				if (response != null)
				{
					switch ((int)response.StatusCode)
					{
						case (int)ActivationErrorHttpStatusCodes.NoMoreLicenses:
							return ActivationResult.NoMoreLicenses;
						case (int)ActivationErrorHttpStatusCodes.LicenseDisabledByOwner:
							return ActivationResult.LicenseDisabledByOwner;
						case (int)ActivationErrorHttpStatusCodes.InvalidCode:
							return ActivationResult.InvalidCode;
						case (int)ActivationErrorHttpStatusCodes.SubscriptionExpired:
							return ActivationResult.SubscriptionExpired;
						case 203:
						case 400:
						case 401:
						case 405:
						case 408:
						case 501:
						case 502:
						case 503:
						case 505:
							return ActivationResult.NetworkOrServerFailure;
						default:
							return ActivationResult.Failure;
					}
				}
				else
				{
					// Without any response (no connection, DNS failure, timeout), the failure is
					// reported as a network or server problem.
					return ActivationResult.NetworkOrServerFailure;
				}
			}
			catch (Exception ex)
			{
				cdsout.LogError(ex);
				return ActivationResult.Failure;
			}
			finally
			{
				SaveConfigIfDirty();
			}

			return ActivationResult.Success;
		}
		/// <summary>
		/// Returns Definite_Spam if any disposition from the client equals "spam" ignoring case,
		/// and Definite_NotSpam otherwise. Any exception becomes MessageDisposition.Error.
		/// </summary>
		public MessageDisposition CheckMessage(string rfc822, bool isRescan, out string analysis)
		{
			analysis = string.Empty;

			try
			{
				lock(this)
				{
					if (!m_client.IsInitialized)
					{
						m_client.Initialize(this);
					}

					CMMessage message = null;
					IEnumDispositions enumDispositions = null;

					try
					{
						// Parse the RFC822 message into a stream
						using (StringStream streamMessage = new StringStream(rfc822))
						{
							message = m_client.ParseRFC822Message(streamMessage);
						}

						// Check what the message is
						enumDispositions = m_client.CheckMessage(message, out analysis);

						bool isDefinitelySpam = false;
						string category;
						uint actualRetrieved;
						// Pulls one category per call until actualRetrieved is 0. For example,
						// "legit" then "SPAM" stops at the second item with isDefinitelySpam true,
						// and an empty enumeration yields Definite_NotSpam.
						enumDispositions.Next(1, out category, out actualRetrieved);
						while (actualRetrieved > 0)
						{
							if (string.Compare(category, "spam", true) == 0)
							{
								isDefinitelySpam = true;
								break;
							}
							enumDispositions.Next(1, out category, out actualRetrieved);
						}

						return isDefinitelySpam ? MessageDisposition.Definite_Spam : MessageDisposition.Definite_NotSpam;
					}
					finally
					{
						// Runs on both the return path and the exception path, so the parsed
						// message and the enumerator are released even when checking fails.
						ReleaseComObjects(message, enumDispositions);
						SaveConfigIfDirty();
					}
				}
			}
			catch (Exception ex)
			{
				cdsout.LogError("WrapiEngineImpl : CheckMessage error : {0}", ex);
				return MessageDisposition.Error;
			}
		}
        
        /// <summary>
        /// Releases each argument that is a live COM object; nulls and non-COM objects are skipped,
        /// so callers may pass references that were never assigned.
        /// </summary>
        private static void ReleaseComObjects(params object[] objects)
        {
            foreach (object obj in objects)
            {   
                if (obj != null && Marshal.IsComObject(obj))
                {
                    Marshal.ReleaseComObject(obj);
                }
            }
        }   

        /// <summary>
        /// Asserts a message 
        /// </summary>
        /// <remarks>Messages parsed to RFC822 format are stripped of some header information, notably DKIM.</remarks>
        /// <param name="rfc822"></param>
        /// <param name="disp"></param>
		public void AssertMessage(string rfc822, MessageDisposition disp)
		{
			// Unlike CheckMessage, this method does not lock, and every failure is only logged, so
			// callers get no indication that an assertion did not happen.
			try
			{
                // invalid license
                if (m_owner.License.Invalid)
                    return;

				if (!m_client.IsInitialized)
				{
					m_client.Initialize(this);
				}

				SyncCredentials();

				// Dispositions other than the three mapped below stay 0, which is
				// Razor2AssertTypes.Neutral.
				int asserttype = 0;
				switch (disp)
				{
					case MessageDisposition.Definite_NotSpam:
						asserttype = (int)Razor2AssertTypes.Legit;
						break;
					case MessageDisposition.Definite_Spam:
						asserttype = (int)Razor2AssertTypes.Spam;
						break;
					case MessageDisposition.Definite_Phishing:
						asserttype = (int)Razor2AssertTypes.Phishing;
						break;
				}

				using (StringStream streamMessage = new StringStream(rfc822))
				{
					CMMessage message = m_client.ParseRFC822Message(streamMessage);
					m_client.AssertMessage((Assertion)asserttype, message, ReportFormat.eReportVersion_CTR2_Lite);
					ReleaseComObjects(message);
				}
			}
			catch (Exception ex)
			{
				cdsout.LogError("WrapiEngineImpl : AssertMessage error : {0}", ex);
			}
			finally
			{
				SaveConfigIfDirty();
			}
		}
		/// <summary>
		/// On success returns true with the server rating. On an invalid license or any error it
		/// returns false with rating 0.
		/// </summary>
		public bool QueryUserRating(out int rating)
		{
			try
			{
				if (m_owner.License.Invalid)
				{
					throw new ApplicationException("Invalid license");
				}

				if (!m_client.IsInitialized)
				{
					m_client.Initialize(this);
				}

				SyncCredentials();
				rating = m_client.UserRating;
				return true;
			}
			catch (Exception ex)
			{
				cdsout.LogError("WrapiEngineImpl : QueryUserRating : {0}", ex);
				rating = 0;
				return false;
			}
		}
		/// <summary>
		/// Queries the owner's license, recovering from two kinds of COM error by retrying once.
		/// Invalid credentials cause the current credentials to be re-registered. A missing or
		/// in-use license causes a new trial license to be created, saved and installed on the
		/// owner. If the retry fails, the outer catch returns false with Unknown, 0 and 0.
		/// </summary>
		public bool QueryLicenseState(out cdscommon.LicenseStatus licenseStatus, out int trialDaysLeft, out int messageId)
		{
			using (cdsLogScope.CurrentLogScope)
			{
				try
				{
					if (m_owner.License.Invalid)
					{
						// Records the invalid state on the owner before bailing out, so
						// LastLicenseStatus ends up Unknown.
						SetOwnerLicenseStatus(LicenseStatus.eStatusInvalid);
						throw new ApplicationException("Invalid license");
					}

					if (!m_client.IsInitialized)
					{
						m_client.Initialize(this as ICMKeyVal);
					}

					SyncCredentials();

					string license = m_owner.License.LicenseId;
					cdsout.LogInfo("license = {0}", license);

					ICMClientInt client = (ICMClientInt)m_client;
					client.SetMode((uint)CMClientConnectionOptionsInt.eModeUntrustedSSL);

					ICMLicenseStateInt state;
					try
					{
						state = client.LicenseInfo(license);
						cdsout.LogInfo("status = {0}", state.Status);
					}
					catch(System.Runtime.InteropServices.COMException ex)
					{
						cdsout.LogError("exc : " + ex.ToString());
						switch (ex.ErrorCode) 
						{
							case unchecked((int)0x8004006C) : // E_ICMCLIENT_INVALID_CREDS
								cdsout.LogError("Re-registering credentials");
								// Registers the credentials the client already holds, which
								// SyncCredentials has just aligned with the owner's license, then
								// asks again.
								m_client.RegisterCredentials(m_client.AccountCreds);
								state = client.LicenseInfo(license);
								break;
							case unchecked((int)0x8004006B) : // E_ICMCLIENT_INVALID_LICENSE
							case unchecked((int)0x8004006D) : // E_ICMCLIENT_LICENSE_IN_USE
								cdsout.LogError("License not found or in use by another client, acquiring trial...");
								License newLicense = AcquireTrialLicense();
								if (newLicense != null)
								{
									// The trial license is saved and installed on the owner before
									// the retry, so it is kept even if the retry then throws.
									newLicense.Save();
									m_owner.License = newLicense;
									license = newLicense.LicenseId;
									cdsout.LogInfo("new license={0}", license);

									state = client.LicenseInfo(license);
								}
								else
								{
									cdsout.LogError("Could not acquire new trial license...");
									throw;
								}
								break;
							default :
								throw;
						}
					}

					// Same mapping as SetOwnerLicenseStatus; it is repeated because the caller
					// needs the value through the out parameter.
					switch (state.Status)
					{
						case LicenseStatus.eStatusTrial:
							licenseStatus = cdscommon.LicenseStatus.Trial;
							break;
						case LicenseStatus.eStatusActive:
							licenseStatus = cdscommon.LicenseStatus.Active;
							break;
						case LicenseStatus.eStatusExpired:
							licenseStatus = cdscommon.LicenseStatus.Expired;
							break;
						default:
							licenseStatus = cdscommon.LicenseStatus.Unknown;
							break;
					}

					SetOwnerLicenseStatus(state.Status);
					trialDaysLeft = state.DaysLeft;
					messageId = state.message;

					cdsout.LogInfo("daysleft = {0}, msgid = {1}", trialDaysLeft, messageId);

					return true;
				}
				catch (Exception ex)
				{
					cdsout.LogError("WrapiEngineImpl : QueryLicenseState : {0}", ex);
					licenseStatus = cdscommon.LicenseStatus.Unknown;
					trialDaysLeft = 0;
					messageId = 0;

					return false;
				}
				finally
				{
					SaveConfigIfDirty();
				}
			}
		}
		/// <summary>
		/// Checks an arbitrary license without touching the owner's license or LastLicenseStatus.
		/// Statuses other than trial, active and expired leave the preset Unknown, and this method
		/// never flushes the configuration.
		/// </summary>
		public bool QueryLicenseState(License license, out cdscommon.LicenseStatus licenseStatus)
		{
			using (cdsLogScope.CurrentLogScope)
			{
				licenseStatus = cdscommon.LicenseStatus.Unknown;

				try
				{
					if (license.Invalid)
					{
						throw new ApplicationException("Invalid license");
					}

					if (!m_client.IsInitialized)
					{
						m_client.Initialize(this as ICMKeyVal);
					}

					// Loads this license's credentials into the shared client, replacing whatever
					// the owner's license had set.
					SyncCredentials(license);

					ICMClientInt client = (ICMClientInt)m_client;
					client.SetMode((uint)CMClientConnectionOptionsInt.eModeUntrustedSSL);
					
					ICMLicenseStateInt state = client.LicenseInfo(license.LicenseId);
					cdsout.LogInfo("status = {0}", state.Status);

					switch (state.Status)
					{
						case LicenseStatus.eStatusTrial:
							licenseStatus = cdscommon.LicenseStatus.Trial;
							break;
						case LicenseStatus.eStatusActive:
							licenseStatus = cdscommon.LicenseStatus.Active;
							break;
						case LicenseStatus.eStatusExpired:
							licenseStatus = cdscommon.LicenseStatus.Expired;
							break;
					}
					cdsout.LogInfo("status = {0}", licenseStatus);

					return true;
				}
				catch (Exception ex)
				{
					cdsout.LogError(ex);
					return false;
				}
			}
		}
		/// <summary>
		/// Saves even when nothing is dirty, then drops the COM references; later calls find
		/// m_client null and fail inside their catch blocks.
		/// </summary>
		public void Shutdown()
		{
			using (cdsLogScope.CurrentLogScope)
			{
				SaveConfiguration();
                ReleaseComObjects(m_client, m_clientDesc);
				m_client = null;
				m_clientDesc = null;
			}
		}
        #endregion

		#region Private methods
		/// <summary>
		/// Both values come from Guid.ToString(), which has no braces, so only the hyphens are
		/// removed. That leaves 32 hex digits, and the username becomes "cdone-" followed by 32 hex
		/// digits (38 characters in all).
		/// </summary>
		private CMCreds GenerateCreds()
		{
			using (cdsLogScope.CurrentLogScope)
			{
				string username;
				string password;

				// Generate a random username
				username = System.Guid.NewGuid().ToString();
				username = username.Trim('{','}').Replace("-", string.Empty);
				username = "cdone-" + username;

				// Generate a random password
				password = System.Guid.NewGuid().ToString();
				password = password.Trim('{','}').Replace("-", string.Empty);

				CMCreds creds = new CMCredsClass();
				creds.Username = username;
				creds.Password = password;
				return creds;
			}
		}
		/// <summary>
		/// Registers fresh random credentials, makes them the client's account and authenticates,
		/// then asks the server to create a trial license. It returns a License holding the new id
		/// and credentials; it does not save it or assign it to the owner, and failures propagate
		/// as exceptions.
		/// </summary>
		public License AcquireTrialLicense()
		{
			using (cdsLogScope.CurrentLogScope)
			{
				if (!m_client.IsInitialized)
				{
					m_client.Initialize(this as ICMKeyVal);
				}

				// Generate credentials for trial license.
				CMCreds creds = GenerateCreds();
				m_client.RegisterCredentials(creds);
				m_client.AccountCreds = creds;
				m_client.Authenticate();

				// Set some extra parameters
				ICMClientDebug debug = (ICMClientDebug)m_client;
				debug.set_ConfigParameter("{9C87CE1C-8D75-41f1-B29C-842D5514560F}", "{28B86C2C-14AD-430b-A9FD-5B703B2F19A1}");

				ICMClientInt iClient = (ICMClientInt)m_client;

				// Configure WRAPI to use SSLv3 short circuit, prevents SSLv2 handshake
				iClient.SetMode((uint)CMClientConnectionOptionsInt.eModeUntrustedSSL);

				string licenseId = null;				
				// The out parameter receives the server-assigned license id.
				iClient.CreateLicense(LicenseStatus.eStatusTrial, null, out licenseId);

				License license = new License();
				license.LicenseId = licenseId;
				license.Username = creds.Username;
				license.Password = creds.Password;

				cdsout.LogInfo("license : {0}", license);
				return license;
			}
		}
		#endregion

		#region DLL Path / Version methods
		/// <summary>
		/// Expects wrapi.dll in the same folder as the executing assembly.
		/// </summary>
		public string DllPath
		{
			get
			{
				return Path.Combine(
					Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
					"wrapi.dll");
			}
		}
        private bool IsUnsupportedWrapiVersion(FileVersionInfo verinfo)
        {
            Version wrapiVersion = new Version(verinfo.FileMajorPart, verinfo.FileMinorPart, verinfo.FileBuildPart, verinfo.FilePrivatePart);
            Version thresholdVersion = new Version(MinimumWrapiVersion);
            return wrapiVersion < thresholdVersion;
        }
		/// <summary>
		/// Returns the DLL's FileVersion string, or null when the DLL is older than
		/// MinimumWrapiVersion. FileVersionInfo.GetVersionInfo throws if the file does not exist.
		/// </summary>
		public string DllVersion
		{
			get
			{
				FileVersionInfo verinfo = FileVersionInfo.GetVersionInfo(DllPath);
			    if (IsUnsupportedWrapiVersion(verinfo))
		        {
		            return null;
		        }
                cdsout.LogInfo("dll version : {0}", verinfo.FileVersion);
				return verinfo.FileVersion;
			}
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Full path of the persisted XML under CommonApplicationData; TrimEnd avoids a doubled
		/// backslash before "Jalvatro". The path is logged on every access.
		/// </summary>
		private static string WrapiPersistFilename
		{
			get
			{
				string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				string wrapiPersistPath = commonAppDataPath.TrimEnd('\\') + "\\Jalvatro\\wrapi.config";
				cdsout.LogInfo("wrapi persist : {0}", wrapiPersistPath);
				return wrapiPersistPath;
			}
		}
		/// <summary>
		/// Folder containing that file; SaveConfiguration creates it when it is missing.
		/// </summary>
		private static string WrapiPersistPath
		{
			get
			{
				string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				return commonAppDataPath.TrimEnd('\\') + "\\Jalvatro";
			}
		}
		/// <summary>
		/// Replaces the in-memory store with the file's contents. A missing file leaves the store
		/// as it was, and parse errors are logged, so a partly read file keeps whatever keys came
		/// before the error.
		/// </summary>
		private void LoadConfiguration()
		{
			try
			{
				string filename = WrapiPersistFilename;
				if (!File.Exists(filename))
				{
					cdsout.LogInfo("Nothing to load");
					return;
				}

				lock(this)
				{
					m_persistenceData.Clear();

					using (XmlReader reader = XmlReader.Create(filename))
					{
						bool inConfig = false;
						bool inPersistData = false;
						while (reader.Read())
						{
							if (reader.IsStartElement())
							{
								if (reader.Name == "key")
								{
									// Keys count only when nested as wrapiConfig > persistData >
									// key; a key elsewhere is logged and ignored, and a duplicate
									// name keeps the last value read.
									if (inConfig && inPersistData)
									{
										m_persistenceData[reader.GetAttribute("name")] = reader.ReadString();
									}
									else
									{
										cdsout.LogError("invalid element");
									}
								}
								else if (reader.Name == "wrapiConfig")
								{
									inConfig = true;
								}
								else if (reader.Name == "persistData")
								{
									if (inConfig)
									{
										inPersistData = true;
									}
									else
									{
										cdsout.LogError("invalid element");
									}
								}
								else
								{
									cdsout.LogError("unknown config xml elt : {0}", reader.Name);
								}
							}
							else
							{
								// end elt
								if (reader.Name == "wrapiConfig")
								{
									inConfig = false;
								}
								else if (reader.Name == "persistData")
								{
									inPersistData = false;
								}
								else
								{
									cdsout.LogError("unknown config xml elt : {0}", reader.Name);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				cdsout.LogError("WrapiEngineImpl : LoadConfiguration : {0}", ex);
			}
		}
		/// <summary>
		/// Rewrites the whole file from m_persistenceData in the wrapiConfig &gt; persistData &gt;
		/// key layout that LoadConfiguration expects. XmlWriter escapes the key names and values.
		/// Errors are logged, not thrown.
		/// </summary>
		private void SaveConfiguration()
		{
			lock(this)
			{
				try
				{
					if (!Directory.Exists(WrapiPersistPath))
					{
						Directory.CreateDirectory(WrapiPersistPath);
					}

					using (XmlWriter writer = XmlWriter.Create(WrapiPersistFilename, cdsXml.WriterSettings))
					{
						writer.WriteStartElement("wrapiConfig");
						writer.WriteStartElement("persistData");

						foreach (string key in m_persistenceData.Keys)
						{
							writer.WriteStartElement("key");
							writer.WriteAttributeString("name", key);
							writer.WriteString(m_persistenceData[key]);
							writer.WriteEndElement();
							cdsout.LogInfo("wrote : {0}", key);
						}

						writer.WriteEndElement();
						writer.WriteEndElement();
						writer.Close();
					}
				}
				catch (Exception ex)
				{
					cdsout.LogError("WrapiEngineImpl : SaveConfiguration : {0}", ex);
				}
			}
		}
		#endregion
		
		#region ICMKeyVal Members
		/// <summary>
		/// A missing key reads as an empty string, which is why Write treats storing "" under a new
		/// key as no change.
		/// </summary>
		public string Read(string propid)
		{
			if (m_persistenceData.ContainsKey(propid))
			{
				return m_persistenceData[propid];
			}
			return string.Empty;
		}

		/// <summary>
		/// Marks the store dirty only for a real change. For example, writing "" to an absent key
		/// stores nothing, and writing the same value again leaves m_configDirty untouched.
		/// </summary>
		public void Write(string propid, string value)
		{
			// If the values aren't different, we don't want to overwrite the key, because that could 
			// trigger a re-save to the config-file - which would make everything look dirty.

			bool valueUnchanged = false;
			if (m_persistenceData.ContainsKey(propid))
			{
				// Legacy (bad) code checks for null string "" value and compares with string.Empty. I 
				// just did the same for convenience, I'm not sure if we need it.
				valueUnchanged = m_persistenceData[propid].Equals(value);
			}
			else
			{
				valueUnchanged = value.Length == 0;
			}

			if (!valueUnchanged)
			{
				m_configDirty = true;
				m_persistenceData[propid] = value;
			}
		}
		#endregion

		/// <summary>
		/// Builds the same path as WrapiPersistFilename from the folder and persistenceFilename,
		/// then deletes the file, ignoring any error; File.Delete does not throw for a file that is
		/// already gone.
		/// </summary>
		public static void PerformCleanup()
		{
			string wrapiPersistPath = Path.Combine(WrapiPersistPath, persistenceFilename);
			try
			{
				File.Delete(wrapiPersistPath);
			}
			catch
			{
			}
		}
	}
}
