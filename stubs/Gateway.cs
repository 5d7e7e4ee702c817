// Stand-in for the gateway client library: GPGatewayProxy posts the message over HTTP to its url,
// with the username token and the target domain that the helpers added as request headers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;

namespace TelteRo.WSE.PublicTools.Helpers
{
	public class GPGatewayProxy
	{
		private readonly string m_url;
		internal readonly Dictionary<string, string> Headers = new Dictionary<string, string>();

		public GPGatewayProxy(string url)
		{
			m_url = url;
		}

		/// <summary>Milliseconds.</summary>
		public int Timeout { get; set; }

		public string ProcessMessage(string message)
		{
			using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Timeout) };
			var request = new HttpRequestMessage(HttpMethod.Post, m_url) { Content = new StringContent(message, Encoding.UTF8, "text/xml") };
			foreach (var header in Headers)
				request.Headers.Add(header.Key, header.Value);
			using var response = client.Send(request);
			response.EnsureSuccessStatusCode();
			return new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
		}
	}

	public static class PublicSecurityHelper
	{
		public static void AddUsernameToken(GPGatewayProxy proxy, string username, string password)
		{
			proxy.Headers["Username"] = username;
			proxy.Headers["Password"] = password;
		}
	}
}

namespace TelteRo.WSE.PublicTools.Domain
{
	public static class PublicTargetDomainHelper
	{
		public static void AddTargetDomainInfo(TelteRo.WSE.PublicTools.Helpers.GPGatewayProxy proxy, string domain)
		{
			proxy.Headers["TargetDomain"] = domain;
		}
	}
}
