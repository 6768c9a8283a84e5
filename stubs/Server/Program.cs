// Stand-in for the content publisher's servers: the command-line start of the stand-in server.
// Listens on http://127.0.0.1:5080 unless --urls or ASPNETCORE_URLS says otherwise; serves the
// content files under --content (default: the Content folder beside the program) and keeps what it
// receives under --data (default: JALBEREX.StandInServer in the system temp folder).
using StandIn.Server;

var config = new ConfigurationBuilder()
    .AddEnvironmentVariables("ASPNETCORE_")
    .AddCommandLine(args)
    .Build();

var url = config["urls"] ?? ServerHost.DefaultUrl;
var contentDir = config["content"] ?? Path.Combine(AppContext.BaseDirectory, "Content");
var dataDir = config["data"] ?? Path.Combine(Path.GetTempPath(), "JALBEREX.StandInServer");

await using var server = await ServerHost.StartAsync(url, contentDir, stopOnCtrlC: true, dataDir);
Console.WriteLine($"Stand-in server listening on {server.Url}, keeping data in {server.DataDir}");
Console.WriteLine("Press Ctrl+C to stop.");
await server.WaitForShutdownAsync();
