/*
 * Writer settings for indented UTF-8 XML without a byte order mark, new on each get.
 */
using System.Text;
using System.Xml;

namespace cdscommon
{
	public static class cdsXml
	{
		public static XmlWriterSettings WriterSettings
		{
			get
			{
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.Encoding = new UTF8Encoding(false);
				settings.Indent = true;
				return settings;
			}
		}
	}
}
