// The host's part, and no more: configures and inits the node from a property file, sends it one
// request whose arguments are the remaining command-line arguments, and prints the response.
using System;
using System.IO;
using System.Linq;
using TelteRo.Fusion.Node.GenericBackend;
using TelteRo.Nodes.Response;

var properties = File.ReadLines(args[0]).Where(line => line.Contains('='))
	.ToDictionary(line => line[..line.IndexOf('=')], line => line[(line.IndexOf('=') + 1)..]);
var node = new GenericBackendService();
if (!node.InitNode(properties))
{
	Console.WriteLine("Set-up failed.");
	return 1;
}

var request = new cResponseMessage(Guid.NewGuid().ToString(), true);
foreach (string argument in args.Skip(1))
{
	string value = argument[2..];
	request.Content.Arguments.Add(argument[0] switch
	{
		'i' => int.Parse(value),
		'b' => bool.Parse(value),
		_ => value,
	});
}

if (node.HandleRequest(request) is not cResponseMessage response)
{
	Console.WriteLine("No response came back.");
	return 1;
}
for (int i = 0; i < response.Content.Arguments.Count; i++)
	Console.WriteLine($"{i} {response.Content.Arguments[i]?.GetType().Name ?? "null"} {response.Content.Arguments[i]}");
return 0;
