// Stand-in for both servers the node calls, the third-party backend's web service and the gateway:
// it answers each call with the request XML it was sent, escaped as the text of one <string>
// element, as a web service method that returns a string does. It checks no password.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace TelteRo.WSE.PublicTools.Domain
{
	public static class BackendServer
	{
		/// <summary>Usage: BackendServer http://localhost:8085/</summary>
		public static void Main(string[] args)
		{
			Start(args[0]);
			Console.WriteLine("Backend and gateway stand-in listening on " + args[0]);
			System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
		}

		public static void Start(string prefix)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			new System.Threading.Thread(() => Serve(listener)) { IsBackground = true }.Start();
		}

		private static void Serve(HttpListener listener)
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch (HttpListenerException) { return; }

				string body = new StreamReader(context.Request.InputStream).ReadToEnd();
				string xml;
				if (context.Request.ContentType == "application/x-www-form-urlencoded")
				{
					xml = HttpUtility.ParseQueryString(body)["s"];
					Console.WriteLine("form post: " + xml);
				}
				else
				{
					xml = body;
					Console.WriteLine($"gateway call from {context.Request.Headers["Username"]} to {context.Request.Headers["TargetDomain"]}: {xml}");
				}

				byte[] reply = Encoding.UTF8.GetBytes(new XElement("string", xml).ToString());
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.OutputStream.Write(reply, 0, reply.Length);
				context.Response.Close();
			}
		}
	}
}
