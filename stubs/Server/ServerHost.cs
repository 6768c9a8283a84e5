// Stand-in for the content publisher's servers: builds and starts the web host, and maps the
// content pack routes the app posts to (ContentManager / HttpService.DownloadFilePost), the
// sign-in service (AuthRoutes), user-data sync, export and error log (UserDataRoutes) and the
// podcast playlists (PodcastRoutes).
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace StandIn.Server;

public static class ServerHost
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// Starts the server on <paramref name="url"/> (port 0 picks a free port) serving the content
    /// files in <paramref name="contentDir"/> (with users.json and podcasts.json) and keeping what
    /// it receives (users' synced content, exports, error log) in <paramref name="dataDir"/>, by
    /// default a new folder under the system temp folder. Dispose the result to stop it. Only the
    /// command-line program passes <paramref name="stopOnCtrlC"/>; started inside another program
    /// (a test) the server leaves that program's signals alone.
    /// </summary>
    public static async Task<RunningServer> StartAsync(string url, string contentDir, bool stopOnCtrlC = false, string? dataDir = null)
    {
        dataDir = Path.GetFullPath(dataDir ?? Path.Combine(Path.GetTempPath(), "JALBEREX.StandInServer", Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(dataDir);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        if (!stopOnCtrlC)
            builder.Services.AddSingleton<IHostLifetime, InProcessLifetime>();

        var app = builder.Build();
        contentDir = Path.GetFullPath(contentDir);
        MapContentRoutes(app, contentDir);
        AuthRoutes.Map(app, contentDir);
        UserDataRoutes.Map(app, dataDir);
        PodcastRoutes.Map(app, contentDir);

        await app.StartAsync();

        var address = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? url;
        return new RunningServer(app, address.TrimEnd('/'), dataDir);
    }

    static void MapContentRoutes(WebApplication app, string contentDir)
    {
        const string basePath = "/services/ContentEndpoint";

        app.MapPost(basePath + "/GetInitialAppContentPack/{rootParentId}", async (HttpRequest request, string rootParentId) =>
        {
            var (pack, content) = await Begin(request, contentDir);
            if (!SameId(rootParentId, content.Root.Id))
                return Results.NotFound();

            pack.AddRootContent(content, content.Issues);
            return Zip(pack);
        });

        app.MapPost(basePath + "/GetIssuePack/{folderId}", async (HttpRequest request, string folderId) =>
        {
            var (pack, content) = await Begin(request, contentDir);
            var issue = content.Issues.FirstOrDefault(i => SameId(i.Id, folderId));
            if (issue == null)
                return Results.NotFound();

            pack.AddIssueContent(content, issue, changedSince: null);
            return Zip(pack);
        });

        app.MapPost(basePath + "/GetAppUpdatesPack", async (HttpRequest request) =>
        {
            var (pack, content) = await Begin(request, contentDir);

            // Payload: [{"Key": folderId, "Value": UpdatedDate the app holds}, ...]
            foreach (var (folderId, knownDate) in ReadFolderDates(pack.Payload))
            {
                var issue = content.Issues.FirstOrDefault(i => SameId(i.Id, folderId));
                if (issue == null || string.CompareOrdinal(issue.EffectiveUpdatedDate, knownDate ?? "") <= 0)
                    continue;

                pack.AddIssueContent(content, issue, changedSince: knownDate);
                pack.IssuesToUpdate.Add(issue.Id);
            }
            return Zip(pack);
        });

        app.MapPost(basePath + "/GetNewAppContentPack/{rootParentId}", async (HttpRequest request, string rootParentId) =>
        {
            var (pack, content) = await Begin(request, contentDir);
            if (!SameId(rootParentId, content.Root.Id))
                return Results.NotFound();

            // Payload: the newest PublishedDate the app holds, as a JSON string.
            var newest = ReadString(pack.Payload) ?? "";
            var newIssues = content.Issues
                .Where(i => string.CompareOrdinal(i.PublishedDate, newest) > 0)
                .ToList();

            if (newIssues.Count > 0)
                pack.AddRootContent(content, newIssues);
            return Zip(pack);
        });
    }

    static async Task<(PackBuilder pack, ContentSet content)> Begin(HttpRequest request, string contentDir)
    {
        string payload = "";
        int contentType = 0, dbVersion = 0;

        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            payload = form["p"].ToString();
            int.TryParse(form["contentType"], out contentType);
            int.TryParse(form["DBVersion"], out dbVersion);
        }

        var baseUrl = $"{request.Scheme}://{request.Host}";
        // The content files are read on every request, so edits show up in the next pack.
        var content = ContentSet.Load(contentDir);
        return (new PackBuilder(baseUrl, dbVersion, contentType, payload), content);
    }

    static IResult Zip(PackBuilder pack) =>
        Results.File(pack.BuildZip(), "application/zip", "dataPack.zip");

    static bool SameId(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    static IEnumerable<(string folderId, string? date)> ReadFolderDates(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            yield break;

        using var doc = JsonDocument.Parse(payload);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            yield break;

        foreach (var item in doc.RootElement.EnumerateArray())
        {
            var key = Property(item, "Key");
            if (!string.IsNullOrWhiteSpace(key))
                yield return (key, Property(item, "Value"));
        }
    }

    static string? Property(JsonElement item, string name)
    {
        foreach (var p in item.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
        return null;
    }

    static string? ReadString(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            return doc.RootElement.ValueKind == JsonValueKind.String ? doc.RootElement.GetString() : doc.RootElement.ToString();
        }
        catch (JsonException)
        {
            return payload;
        }
    }
}

/// <summary>A started stand-in server; disposing it stops it.</summary>
public sealed class RunningServer : IAsyncDisposable, IDisposable
{
    readonly WebApplication _app;

    internal RunningServer(WebApplication app, string url, string dataDir)
    {
        _app = app;
        Url = url;
        DataDir = dataDir;
    }

    /// <summary>The address it listens on, e.g. http://127.0.0.1:5080 (no trailing slash).</summary>
    public string Url { get; }

    /// <summary>The folder where it keeps what it receives: userdata/, exports.json, errorlog.json.</summary>
    public string DataDir { get; }

    /// <summary>Completes when the server is told to stop (Ctrl+C or SIGTERM for the program).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}

/// <summary>A host lifetime that hooks no console signals, for a server started inside a test.</summary>
sealed class InProcessLifetime : IHostLifetime
{
    public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
