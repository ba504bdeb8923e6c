using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace cdslog
{
	/// <summary>
	/// A log scope named after the method that opens it; the log lines written on this thread until
	/// it is disposed carry that name.
	/// </summary>
	public sealed class cdsLogScope : IDisposable
	{
		[ThreadStatic]
		private static cdsLogScope s_current;

		private readonly string m_name;
		private readonly cdsLogScope m_outer;

		private cdsLogScope(string name)
		{
			m_name = name;
			m_outer = s_current;
			s_current = this;
		}

		public static cdsLogScope CurrentLogScope
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				MethodBase caller = new StackFrame(1).GetMethod();
				return new cdsLogScope(caller.DeclaringType.Name + "." + caller.Name);
			}
		}

		internal static string CurrentName
		{
			get { return s_current == null ? null : s_current.m_name; }
		}

		public void Dispose()
		{
			s_current = m_outer;
		}
	}
}
