using System.Collections.Generic;
using TelteRo.Fusion.Node.GenericBackend;
using Xunit;

public class NodeTests
{
	static Dictionary<string, string> GatewayConfiguration() => new Dictionary<string, string>
	{
		["GatewayUrl"] = "http://localhost:1/",
		["Username"] = "tester",
		["Password"] = "secret",
		["TargetDomain"] = "orders",
		["GatewayTimeout"] = "5000",
		["StartFormat"] = "{",
		["EndFormat"] = "}",
	};

	[Fact]
	public void InitAcceptsAFullConfiguration()
	{
		Assert.True(new GenericBackendService().InitNode(GatewayConfiguration()));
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
}
