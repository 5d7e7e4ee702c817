/*
 * Each test starts a GenericBackendService from a property set, as the host does, and sends it to
 * the one BackendServer the class starts on a free loopback port. Send writes both XML templates
 * to temporary files and puts their paths into the properties before init, then passes the
 * arguments in as a request. The server replies with whatever XML it was sent. So each test
 * expects values to come back as the response template's placeholders read the node's own output.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using TelteRo.Fusion.Node.GenericBackend;
using TelteRo.Nodes.Response;
using TelteRo.WSE.PublicTools.Domain;
using Xunit;

public class NodeTests
{
	/// <summary>
	/// A static initializer, so the server starts once, the first time the class is used, and every
	/// test shares it. Its serving thread is a background thread that is never stopped.
	/// </summary>
	static readonly string ServerUrl = StartServer();

	static string FreeLocalUrl()
	{
		// Port 0 lets the operating system pick an unused port. The probe is stopped so that the
		// URL's port is free again for whoever binds it next.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return $"http://localhost:{port}/";
	}

	static string StartServer()
	{
		string url = FreeLocalUrl();
		BackendServer.Start(url);
		return url;
	}

	/// <summary>
	/// Both builders return a new dictionary on each call, because Send and several tests add or
	/// remove keys in it.
	/// </summary>
	static Dictionary<string, string> GatewayConfiguration() => new Dictionary<string, string>
	{
		["GatewayUrl"] = ServerUrl,
		["Username"] = "tester",
		["Password"] = "secret",
		["TargetDomain"] = "orders",
		["GatewayTimeout"] = "5000",
		["StartFormat"] = "{",
		["EndFormat"] = "}",
	};

	static Dictionary<string, string> WebserviceConfiguration() => new Dictionary<string, string>
	{
		["WebserviceUrl"] = ServerUrl,
		["StartFormat"] = "{",
		["EndFormat"] = "}",
	};

	static string Template(string xml)
	{
		string path = Path.GetTempFileName();
		File.WriteAllText(path, xml);
		return path;
	}

	/// <summary>Inits the node as the host does and sends it one request; gives its response.</summary>
	static cResponseMessage Send(Dictionary<string, string> properties, string requestTemplate, string responseTemplate, params object[] args)
	{
		// These keys are written into the caller's dictionary, so it must not be reused between
		// sends.
		properties["RequestXMLTemplateFilePathAndName"] = Template(requestTemplate);
		properties["ResponseXMLTemplateFilePathAndName"] = Template(responseTemplate);
		var node = new GenericBackendService();
		Assert.True(node.InitNode(properties));
		var request = new cResponseMessage("uid-7", true);
		foreach (object arg in args)
			request.Content.Arguments.Add(arg);
		return (cResponseMessage)node.HandleRequest(request);
	}

	/// <summary>
	/// Each placeholder pairs a type letter with an argument index; for example, {i:0} is the first
	/// argument as an int, matching 42 in the webservice test.
	/// </summary>
	const string Order = "<order id=\"{i:0}\"><customer>{s:1}</customer><express>{b:2}</express></order>";

	[Fact]
	public void InitAcceptsAFullConfiguration()
	{
		Assert.True(new GenericBackendService().InitNode(GatewayConfiguration()));
	}

	[Fact]
	public void InitTakesAnEmptyGatewayUrlAsNone()
	{
		var properties = WebserviceConfiguration();
		properties["GatewayUrl"] = "";
		Assert.True(new GenericBackendService().InitNode(properties));
	}

	[Theory]
	[InlineData("GatewayUrl")] // and no WebserviceUrl either
	[InlineData("Username")]
	[InlineData("StartFormat")]
	public void InitRefusesAnIncompleteConfiguration(string missing)
	{
		var properties = GatewayConfiguration();
		properties.Remove(missing);
		Assert.False(new GenericBackendService().InitNode(properties));
	}

	[Fact]
	public void ARequestThroughTheWebserviceGivesBackTheTypedValues()
	{
		var response = Send(WebserviceConfiguration(), Order, Order, 42, "Ada Lovelace", false);
		Assert.Equal(new object[] { 42, "Ada Lovelace", false }, response.Content.Arguments);
		Assert.Equal("uid-7", response.ServiceInfo.UID);
	}

	[Fact]
	public void ARequestThroughTheGatewayGivesBackTheTypedValues()
	{
		var response = Send(GatewayConfiguration(), Order, Order, 7, "hello", false);
		Assert.Equal(new object[] { 7, "hello", false }, response.Content.Arguments);
	}

	[Theory]
	[InlineData("<r a=\"{i:0}\"/>", "<r a=\"{s:0}\"/>", "text", "")] // a mismatched type is sent as empty text
	[InlineData("<r>{s:0}</r>", "<r>{i:0}</r>", " 12 ", 12)]
	[InlineData("<r>{s:0}</r>", "<r>{s:0}</r>", " padded ", "padded")]
	[InlineData("<r>{s:0}</r>", "<r>{b:0}</r>", "1", true)]
	[InlineData("<r>{b:0}</r>", "<r>{b:0}</r>", true, false)] // sent as True, which is not 1
	public void ValuesAreSentAndReadAsTheirPlaceholdersSay(string requestTemplate, string responseTemplate, object sent, object read)
	{
		var response = Send(WebserviceConfiguration(), requestTemplate, responseTemplate, sent);
		Assert.Equal(new[] { read }, response.Content.Arguments);
	}

	[Theory]
	[InlineData("<r><a>{s:0}</a><b><c>{s:1}</c></b></r>", "second")] // leaves the template's structure
	[InlineData("<r><a>{s:0}</a><b>{i:1}</b></r>", "not a number")]
	public void AReplyThatDoesNotFitTheResponseTemplateGivesNoResponse(string responseTemplate, string second)
	{
		// The node sends two text fields. The expected result is null when the reply's shape or
		// types break the response template.
		Assert.Null(Send(WebserviceConfiguration(), "<r><a>{s:0}</a><b>{s:1}</b></r>", responseTemplate, "first", second));
	}

	[Fact]
	public void ABackendThatCannotBeReachedGivesNoResponse()
	{
		var properties = WebserviceConfiguration();
		// A freshly probed port has no listener behind it, so the node's call cannot connect.
		properties["WebserviceUrl"] = FreeLocalUrl();
		Assert.Null(Send(properties, Order, Order, 1, "x", false));
	}
}
