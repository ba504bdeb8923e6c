// Stand-in for the engine update server, which can't be had here.
// `UpdateServer PORT VERSION` listens on http://*:PORT/, so it also takes the requests that a client
// sends through it as its proxy. GetMessages.asp answers with a download row when the version in R
// is empty or older than VERSION, and with no row otherwise; /wrapiupdate.exe serves this program
// as the installer. Run with no arguments, as that installer is, it installs nothing and exits.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace UpdateServer
{
	internal static class Program
	{
		private const string DownloadRow =
			"<z:row xmlns:z=\"#RowsetSchema\" DownloadURL=\"http://update.example/wrapiupdate.exe\"/>";

		private static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				return 0;
			}

			Version offered = new Version(args[1]);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://*:" + args[0] + "/");
			listener.Start();
			Console.WriteLine("listening on port {0}, offering version {1}", args[0], offered);

			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				string path = context.Request.Url.AbsolutePath;
				byte[] body = new byte[0];
				if (path.EndsWith("/GetMessages.asp", StringComparison.OrdinalIgnoreCase))
				{
					string current = context.Request.QueryString["R"];
					bool newer = string.IsNullOrEmpty(current) || new Version(current) < offered;
					body = Encoding.UTF8.GetBytes("<xml>" + (newer ? DownloadRow : string.Empty) + "</xml>");
				}
				else if (path == "/wrapiupdate.exe")
				{
					body = File.ReadAllBytes(Assembly.GetEntryAssembly().Location);
				}
				else
				{
					context.Response.StatusCode = 404;
				}
				Console.WriteLine("{0} {1} : {2}, {3} bytes", context.Request.HttpMethod, context.Request.Url,
					context.Response.StatusCode, body.Length);
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}
	}
}
