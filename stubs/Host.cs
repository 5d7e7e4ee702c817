// Stand-in for the message-routing host framework that loads the node: only the members the
// node calls, plus InitNode, through which a host (the example, the tests) configures and inits it.
using System;
using System.Collections;
using System.Collections.Generic;
using TelteRo.Fusion.Interface.Base;
using TelteRo.Nodes.Response.Base;

namespace TelteRo.Fusion
{
	public enum eLogLevel { LOG_INFO, LOG_FAIL }
}

namespace TelteRo.Fusion.Interface.Base
{
	public interface IMessage { }
}

namespace TelteRo.Nodes.Response.Base
{
	public class cMessageContent
	{
		public IList Arguments { get; set; } = new ArrayList();
	}

	public class cServiceInfo
	{
		public string UID { get; set; }
	}
}

namespace TelteRo.Nodes.Response
{
	public class cResponseMessage : IMessage
	{
		public cResponseMessage(string uid, bool isSessionless)
		{
			ServiceInfo = new cServiceInfo { UID = uid };
			IsSessionless = isSessionless;
		}

		public cMessageContent Content { get; } = new cMessageContent();
		public cServiceInfo ServiceInfo { get; }
		public bool IsSessionless { get; }
	}
}

namespace TelteRo.Fusion.Node.Base
{
	public abstract class cBEServiceBase
	{
		private IDictionary<string, string> m_customProperties;
		private string m_name;

		protected void setNames(string name, string description, string referenceUrl)
		{
			m_name = name;
		}

		/// <summary>The host's call: hands over the custom properties and inits the node.</summary>
		public bool InitNode(IDictionary<string, string> customProperties)
		{
			m_customProperties = customProperties;
			return OnPostInitNode();
		}

		/// <summary>The configured value, or null for a property that was not configured.</summary>
		protected string getCustomProperty(string name)
		{
			return m_customProperties.TryGetValue(name, out string value) ? value : null;
		}

		protected void OutputLogMessage(eLogLevel level, string message, string detail)
		{
			Console.Error.WriteLine($"[{level}] {m_name}: {message} {detail}");
		}

		protected virtual bool OnPostInitNode()
		{
			return true;
		}

		public abstract IMessage HandleRequest(IMessage msg);
	}
}

namespace TelteRo.Util.Tracing
{
	public static class TraceWrapper
	{
		public static void TraceError(string message) => System.Diagnostics.Trace.TraceError(message);
		public static void TraceInfo(string message) => System.Diagnostics.Trace.TraceInformation(message);
		public static void TraceVerbose(string message) => System.Diagnostics.Trace.WriteLine(message);
	}
}
