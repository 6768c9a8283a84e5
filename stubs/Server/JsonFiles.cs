// Stand-in for the app's servers: reads the data files the server holds and keeps the files it
// writes (users' synced content, exports, error log entries) in its data folder.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn.Server;

static class JsonFiles
{
    static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>One lock for every file the server writes: requests are few and small.</summary>
    static readonly SemaphoreSlim WriteLock = new(1, 1);

    public static JsonNode? Read(string path) =>
        File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path), documentOptions: ReadOptions) : null;

    public static void Write(string path, JsonNode node)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, node.ToJsonString(WriteOptions));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Runs <paramref name="change"/> on the file's content under the write lock and saves it.</summary>
    public static async Task<T> UpdateAsync<T>(string path, Func<JsonNode?, (JsonNode node, T result)> change)
    {
        await WriteLock.WaitAsync();
        try
        {
            var (node, result) = change(Read(path));
            Write(path, node);
            return result;
        }
        finally
        {
            WriteLock.Release();
        }
    }

    /// <summary>Appends <paramref name="entry"/> to the JSON array kept in <paramref name="path"/>.</summary>
    public static Task AppendAsync(string path, JsonNode entry) =>
        UpdateAsync(path, old =>
        {
            var list = old as JsonArray ?? new JsonArray();
            list.Add(entry);
            return ((JsonNode)list, true);
        });

    /// <summary>The request body as a JSON object, or null when it is not one.</summary>
    public static async Task<JsonObject?> ReadBodyAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        try
        {
            return JsonNode.Parse(text, documentOptions: ReadOptions) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A property by name, matched without regard to case (the app sends Newtonsoft's PascalCase).</summary>
    public static JsonNode? Get(JsonObject? obj, string name)
    {
        if (obj == null)
            return null;
        foreach (var (key, value) in obj)
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                return value;
        return null;
    }

    public static string? GetString(JsonObject? obj, string name) =>
        Get(obj, name) is JsonValue v
            ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString())
            : null;

    /// <summary>A time stamp as the app writes it ("yyyy-MM-dd HH:mm:ss.fffffff" or ISO 8601), read as UTC.</summary>
    public static bool TryParseTime(string? text, out DateTime time) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time);

    public static IResult Json(JsonNode? node) =>
        Results.Text(node?.ToJsonString() ?? "null", "application/json", Encoding.UTF8);

    public static string NowText() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
}
