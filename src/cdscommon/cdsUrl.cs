using System;
using System.Collections.Specialized;
using System.Text;

namespace cdscommon
{
	public static class cdsUrl
	{
		/// <summary>
		/// The url with the parameters appended as an escaped query string.
		/// </summary>
		public static string BuildUrl(string url, NameValueCollection parameters)
		{
			StringBuilder builder = new StringBuilder(url);
			char separator = url.IndexOf('?') < 0 ? '?' : '&';
			foreach (string name in parameters.AllKeys)
			{
				builder.Append(separator).Append(Uri.EscapeDataString(name)).Append('=');
				builder.Append(Uri.EscapeDataString(parameters[name] ?? string.Empty));
				separator = '&';
			}
			return builder.ToString();
		}
	}
}
