// Stand-in for the content publisher's server: the command-line start of the stand-in server.
// Listens on http://127.0.0.1:5080 unless --urls or ASPNETCORE_URLS says otherwise; serves the
// content files under --content (default: the Content folder beside the program).
using StandIn.Server;

var config = new ConfigurationBuilder()
    .AddEnvironmentVariables("ASPNETCORE_")
    .AddCommandLine(args)
    .Build();

var url = config["urls"] ?? ServerHost.DefaultUrl;
var contentDir = config["content"] ?? Path.Combine(AppContext.BaseDirectory, "Content");

await using var server = await ServerHost.StartAsync(url, contentDir, stopOnCtrlC: true);
Console.WriteLine($"Stand-in server listening on {server.Url}");
Console.WriteLine("Press Ctrl+C to stop.");
await server.WaitForShutdownAsync();
