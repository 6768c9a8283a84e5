// Stand-in for the podcast host's API (the SoundCloud calls of BaseMediaPlayerHomePageViewModel and
// BaseMediaPlayerPageViewModel): the publisher's playlists and their tracks from podcasts.json
// (beside the content files), in the JSON the view models parse, with artwork and a short silent
// stream for each track.
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn.Server;

static class PodcastRoutes
{
    public const string BasePath = "/services/PodcastEndpoint";

    public static void Map(WebApplication app, string contentDir)
    {
        var podcastsFile = Path.Combine(contentDir, "podcasts.json");

        // A user's playlists: [{id, title, track_count, artwork_url}] (PlaylistInfo in the home page).
        app.MapGet(BasePath + "/users/{userId}/playlists", (HttpRequest request, string userId) =>
        {
            var baseUrl = BaseUrl(request);
            var playlists = Playlists(podcastsFile).Where(p => JsonFiles.GetString(p, "userId") == userId);
            return JsonFiles.Json(new JsonArray(playlists.Select(p => (JsonNode?)new JsonObject
            {
                ["id"] = Id(p),
                ["title"] = JsonFiles.GetString(p, "title"),
                ["track_count"] = Tracks(p).Count,
                ["artwork_url"] = ArtworkUrl(baseUrl, JsonFiles.GetString(p, "artwork"))
            }).ToArray()));
        });

        // A playlist's tracks, paged by limit and offset: {collection: [{id, title, artwork_url}],
        // next_href} (PlaylistCollections in the player page); next_href is null on the last page.
        app.MapGet(BasePath + "/playlists/{playlistId}/tracks", (HttpRequest request, long playlistId, int? limit, int? offset) =>
        {
            var playlist = Playlists(podcastsFile).FirstOrDefault(p => Id(p) == playlistId);
            if (playlist == null)
                return Results.NotFound();

            var baseUrl = BaseUrl(request);
            var tracks = Tracks(playlist);
            int take = Math.Clamp(limit ?? 50, 1, 200), skip = Math.Max(offset ?? 0, 0);
            var page = tracks.Skip(skip).Take(take).Select(t => (JsonNode?)new JsonObject
            {
                ["id"] = Id(t),
                ["title"] = JsonFiles.GetString(t, "title"),
                ["artwork_url"] = ArtworkUrl(baseUrl, JsonFiles.GetString(t, "artwork") ?? JsonFiles.GetString(playlist, "artwork"))
            });

            string? next = null;
            if (skip + take < tracks.Count)
            {
                var query = request.Query.Where(q => q.Key is not ("limit" or "offset"))
                    .Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value.ToString()))
                    .Append("limit=" + take).Append("offset=" + (skip + take));
                next = baseUrl + request.Path + "?" + string.Join("&", query);
            }

            return JsonFiles.Json(new JsonObject
            {
                ["collection"] = new JsonArray(page.ToArray()),
                ["next_href"] = next
            });
        });

        // A track's audio: one second of silence as WAV, for a track the file lists.
        app.MapGet(BasePath + "/tracks/{trackId}/stream", (long trackId) =>
            Playlists(podcastsFile).SelectMany(Tracks).Any(t => Id(t) == trackId)
                ? Results.File(SilentWav(1), "audio/wav")
                : Results.NotFound());

        // Artwork named in the file; the player asks for "t500x500" in place of "large".
        app.MapGet(BasePath + "/artwork/{name}", (string name) =>
        {
            var names = Playlists(podcastsFile)
                .SelectMany(p => Tracks(p).Append(p))
                .Select(n => JsonFiles.GetString(n, "artwork"))
                .OfType<string>();
            return names.Any(n => n == name || n.Replace("large", "t500x500") == name)
                ? Results.File(PlaceholderPng.Bytes, "image/png")
                : Results.NotFound();
        });
    }

    static List<JsonObject> Playlists(string podcastsFile) =>
        (JsonFiles.Get(JsonFiles.Read(podcastsFile) as JsonObject, "playlists") as JsonArray)?
            .OfType<JsonObject>().ToList() ?? new();

    static List<JsonObject> Tracks(JsonObject playlist) =>
        (JsonFiles.Get(playlist, "tracks") as JsonArray)?.OfType<JsonObject>().ToList() ?? new();

    static long Id(JsonObject node) => long.TryParse(JsonFiles.GetString(node, "id"), out var id) ? id : 0;

    static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    static string? ArtworkUrl(string baseUrl, string? file) =>
        file == null ? null : baseUrl + BasePath + "/artwork/" + Uri.EscapeDataString(file);

    static byte[] SilentWav(int seconds)
    {
        const int rate = 8000;
        var data = new byte[rate * seconds];
        Array.Fill(data, (byte)128); // 8-bit PCM silence
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true))
        {
            w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(rate); w.Write(rate); w.Write((short)1); w.Write((short)8);
            w.Write("data"u8); w.Write(data.Length); w.Write(data);
        }
        return ms.ToArray();
    }
}
