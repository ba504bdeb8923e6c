/*
 * Holds the proxy choice handed to the engine manager and reads the system proxy. The detector
 * asks the system proxy about one fixed http address. A bypass, a null result or the destination
 * itself all mean no proxy, giving null and 0.
 */
using System;
using System.Net;

namespace cdscommon
{
	public class ProxyConfiguration
	{
		public enum ProxyType
		{
			None,
			Manual,
			Auto
		}

		public ProxyType Type { get; set; }
		public string Server { get; set; }
		public int Port { get; set; }
	}

	public static class ProxyServerDetector
	{
		/// <summary>
		/// The system proxy for an http address, as WebRequest.GetSystemWebProxy() gives it.
		/// </summary>
		public static void GetSystemProxySettings(out bool useProxy, out string proxyServer, out int proxyPort)
		{
			Uri destination = new Uri("http://www.example.com/");
			IWebProxy proxy = WebRequest.GetSystemWebProxy();
			Uri proxyUri = proxy.GetProxy(destination);

			useProxy = !proxy.IsBypassed(destination) && proxyUri != null && proxyUri != destination;
			proxyServer = useProxy ? proxyUri.Host : null;
			proxyPort = useProxy ? proxyUri.Port : 0;
		}
	}
}
