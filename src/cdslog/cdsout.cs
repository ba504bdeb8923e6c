using System;
using System.Diagnostics;

namespace cdslog
{
	/// <summary>
	/// Writes the log lines to System.Diagnostics.Trace, each under the innermost log scope's name.
	/// </summary>
	public static class cdsout
	{
		public static void LogInfo(string format, params object[] args)
		{
			Write("info", format, args);
		}

		public static void LogError(string format, params object[] args)
		{
			Write("error", format, args);
		}

		public static void LogError(Exception ex)
		{
			Write("error", "{0}", new object[] { ex });
		}

		private static void Write(string level, string format, object[] args)
		{
			// A message without arguments is written as it is: it may hold braces of its own.
			string message = args.Length == 0 ? format : string.Format(format, args);
			string scope = cdsLogScope.CurrentName;
			Trace.WriteLine(scope == null ? message : scope + " : " + message, level);
		}
	}
}
