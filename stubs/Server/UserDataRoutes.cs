// Stand-in for the publisher's user-data service (CompareUserContentVersionsUrl, GetUserContentUrl,
// PushUserContentUrl, ExportSummaryUrl) and error log (ErrorLoggingServiceUrl). Each user's
// records, profile and time stamp are kept in DATA/userdata/<user id>.json; exports in
// DATA/exports.json and error log entries in DATA/errorlog.json, where DATA is the server's data folder.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn.Server;

static class UserDataRoutes
{
    public const string BasePath = "/services/UserDataEndpoint";
    public const string ErrorLogPath = "/services/ErrorLogEndpoint/Log";

    /// <summary>Replies of the compare route, as BaseUserDataManager casts them to LocalUserDataState.</summary>
    const int PhoneOlder = 1, UpToDate = 0, PhoneNewer = -1, UserNotLoggedIn = -2;

    public static void Map(WebApplication app, string dataDir)
    {
        var exportsFile = Path.Combine(dataDir, "exports.json");
        var errorLogFile = Path.Combine(dataDir, "errorlog.json");
        string UserFile(string userId) =>
            Path.Combine(dataDir, "userdata", Uri.EscapeDataString(userId) + ".json");

        // HttpService.GetUserDataState: UserInfoRequestModel {UserId, TimeStamp, ...}; integer reply.
        app.MapPost(BasePath + "/CompareUserContentVersions", async (HttpRequest request) =>
        {
            var body = await JsonFiles.ReadBodyAsync(request);
            var userId = JsonFiles.GetString(body, "UserId");
            if (string.IsNullOrWhiteSpace(userId))
                return Results.Text(UserNotLoggedIn.ToString());
            if (!JsonFiles.TryParseTime(JsonFiles.GetString(body, "TimeStamp"), out var phoneTime))
                return Results.BadRequest();

            var stored = JsonFiles.Read(UserFile(userId)) as JsonObject;
            if (!JsonFiles.TryParseTime(JsonFiles.GetString(stored, "TimeStamp"), out var serverTime))
                return Results.Text(PhoneNewer.ToString());

            var state = phoneTime < serverTime ? PhoneOlder : phoneTime > serverTime ? PhoneNewer : UpToDate;
            return Results.Text(state.ToString());
        });

        // HttpService.GetUserDataModelFromServer: {AppId, UserId, DeprecatedUserId} in,
        // TimeStampedUserContent {UserContentData, UserInformation} out.
        app.MapPost(BasePath + "/GetUserContent", async (HttpRequest request) =>
        {
            var body = await JsonFiles.ReadBodyAsync(request);
            var userId = JsonFiles.GetString(body, "UserId");
            if (string.IsNullOrWhiteSpace(userId))
                return Results.BadRequest();

            var stored = JsonFiles.Read(UserFile(userId)) as JsonObject;
            var deprecatedId = JsonFiles.GetString(body, "DeprecatedUserId");
            if (stored == null && !string.IsNullOrWhiteSpace(deprecatedId))
                stored = JsonFiles.Read(UserFile(deprecatedId)) as JsonObject;

            return JsonFiles.Json(new JsonObject
            {
                ["UserContentData"] = JsonFiles.Get(stored, "UserContentData")?.DeepClone() ?? new JsonArray(),
                ["UserInformation"] = JsonFiles.Get(stored, "UserInformation")?.DeepClone()
            });
        });

        // HttpService.SendUserDataModelToServer (headers FromApp, UserType): UserContentDataRequestModel
        // {Id, AppId, AppVersion, ClientTimeStamp, Email, UserId, UserContent, UserInfo}. Records are
        // kept by Id, the sent ones replacing those held; the phone's time stamp becomes the user's.
        app.MapPost(BasePath + "/PushUserContent", async (HttpRequest request) =>
        {
            var body = await JsonFiles.ReadBodyAsync(request);
            var userId = JsonFiles.GetString(body, "UserId");
            var clientTimeStamp = JsonFiles.GetString(body, "ClientTimeStamp");
            if (string.IsNullOrWhiteSpace(userId) || !JsonFiles.TryParseTime(clientTimeStamp, out _))
                return Results.BadRequest();

            await JsonFiles.UpdateAsync(UserFile(userId), old =>
            {
                var records = (JsonFiles.Get(old as JsonObject, "UserContentData") as JsonArray)?
                    .OfType<JsonObject>().Select(r => (JsonObject)r.DeepClone()).ToList() ?? new();

                foreach (var sent in (JsonFiles.Get(body, "UserContent") as JsonArray)?.OfType<JsonObject>() ?? [])
                {
                    var record = (JsonObject)sent.DeepClone();
                    record["Content"] = ContentAsJson(JsonFiles.Get(record, "Content"));
                    var id = JsonFiles.GetString(record, "Id");
                    records.RemoveAll(r => JsonFiles.GetString(r, "Id") == id);
                    records.Add(record);
                }

                var user = new JsonObject
                {
                    ["UserId"] = userId,
                    ["Email"] = JsonFiles.GetString(body, "Email"),
                    ["TimeStamp"] = clientTimeStamp,
                    ["UserType"] = request.Headers["UserType"].ToString(),
                    ["ReceivedAt"] = JsonFiles.NowText(),
                    ["UserContentData"] = new JsonArray(records.Select(r => (JsonNode?)r).ToArray()),
                    ["UserInformation"] = JsonFiles.Get(body, "UserInfo")?.DeepClone()
                        ?? JsonFiles.Get(old as JsonObject, "UserInformation")?.DeepClone()
                };
                return ((JsonNode)user, true);
            });
            return Results.Text("OK");
        });

        // BaseUserDataManager.SendUserActivity / HttpService.SendUserReport: the ExportSummary JSON
        // {email, UserContent, UserInfo, ExportContentType, AppVersion, AppId, SendToSelfOnly}.
        // Kept as received; GET lists what was received.
        app.MapPost(BasePath + "/ExportSummary", async (HttpRequest request) =>
        {
            var body = await JsonFiles.ReadBodyAsync(request);
            if (body == null)
                return Results.BadRequest();

            await JsonFiles.AppendAsync(exportsFile, new JsonObject
            {
                ["ReceivedAt"] = JsonFiles.NowText(),
                ["Export"] = body
            });
            return Results.Text("OK");
        });
        app.MapGet(BasePath + "/ExportSummary", () => JsonFiles.Json(JsonFiles.Read(exportsFile) ?? new JsonArray()));

        // ErrorLog.OnError: form fields ExceptionMessage, StackTrace, AppId. GET lists the entries.
        app.MapPost(ErrorLogPath, async (HttpRequest request) =>
        {
            if (!request.HasFormContentType)
                return Results.BadRequest();

            var form = await request.ReadFormAsync();
            await JsonFiles.AppendAsync(errorLogFile, new JsonObject
            {
                ["ReceivedAt"] = JsonFiles.NowText(),
                ["ExceptionMessage"] = form["ExceptionMessage"].ToString(),
                ["StackTrace"] = form["StackTrace"].ToString(),
                ["AppId"] = form["AppId"].ToString()
            });
            return Results.Text("OK");
        });
        app.MapGet(ErrorLogPath, () => JsonFiles.Json(JsonFiles.Read(errorLogFile) ?? new JsonArray()));
    }

    /// <summary>
    /// The phone sends a record's Content as the JSON text it stores; on download it writes back
    /// JsonConvert.SerializeObject(Content). So the service keeps JSON text as the JSON it holds,
    /// and anything else as the string it is.
    /// </summary>
    static JsonNode? ContentAsJson(JsonNode? content)
    {
        if (content is JsonValue v && v.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
        {
            try
            {
                return JsonNode.Parse(text);
            }
            catch (JsonException)
            {
            }
        }
        return content?.DeepClone();
    }
}
