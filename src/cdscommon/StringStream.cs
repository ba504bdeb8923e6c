using System.IO;
using System.Text;

namespace cdscommon
{
	/// <summary>
	/// A stream over the text of a message.
	/// </summary>
	public class StringStream : MemoryStream
	{
		public StringStream(string text)
			: base(Encoding.UTF8.GetBytes(text))
		{
		}
	}
}
