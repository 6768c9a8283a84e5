// Stand-in for the publisher's sign-in service (AUTH_URL, AUTH_USER_STATUS_URL): checks the
// accounts in users.json (beside the content files) and answers with their subscription and
// permissions, as HttpService.AuthUser, HttpService.CheckUserStatus and AuthService.CheckUserStatus
// read them.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn.Server;

static class AuthRoutes
{
    public const string SignInPath = "/services/Authentication/UserData";
    public const string StatusPath = "/services/Authentication/PermissionList";

    /// <summary>AuthResponse.Status values. The app treats 1 as subscribed; a reply without a
    /// UserId as credentials it could not verify; any other status as no active subscription.</summary>
    const int BadCredentials = 0, Subscribed = 1, NoActiveSubscription = 2;

    public static void Map(WebApplication app, string contentDir)
    {
        var usersFile = Path.Combine(contentDir, "users.json");

        // Body: AuthRequest as Newtonsoft writes it: {UserName, Password, AppId, DeviceId, Version}.
        app.MapPost(SignInPath, async (HttpRequest request) =>
        {
            var body = await JsonFiles.ReadBodyAsync(request);
            var userName = JsonFiles.GetString(body, "UserName")?.Trim();
            var password = JsonFiles.GetString(body, "Password");

            var user = LoadUsers(usersFile).FirstOrDefault(u =>
                string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));

            if (user == null || string.IsNullOrEmpty(password) || user.Password != password)
                return JsonFiles.Json(AuthResponse(BadCredentials, null));

            return JsonFiles.Json(AuthResponse(user.HasActiveSubscription ? Subscribed : NoActiveSubscription, user));
        });

        // AuthService.CheckUserStatus: GET AUTH_USER_STATUS_URL + "user_id/" + id + "/token/" + token.
        // The in-app purchase sign-in saves no token, so the token segment may be empty.
        app.MapGet(StatusPath + "/user_id/{userId}/token/{token?}", (string userId, string? token) =>
            JsonFiles.Json(Status(LoadUsers(usersFile), userId, token)));

        // AuthService.GetFullUserStatus: POST UserStatusRequest {UserId, UserToken, AppId, Version}.
        app.MapPost(StatusPath, async (HttpRequest request) =>
        {
            var body = await JsonFiles.ReadBodyAsync(request);
            return JsonFiles.Json(Status(LoadUsers(usersFile),
                JsonFiles.GetString(body, "UserId"), JsonFiles.GetString(body, "UserToken")));
        });
    }

    static JsonObject AuthResponse(int status, UserAccount? user) => new()
    {
        ["Status"] = status,
        ["Name"] = user?.Name,
        ["Email"] = user?.Email,
        ["UserId"] = user?.UserId,
        ["UserToken"] = user?.Token,
        ["LoginType"] = user?.LoginType
    };

    /// <summary>
    /// UserStatusResponse {Permissions, Features}. A known user whose token does not match, whose
    /// account is revoked or whose subscription is not active gets "Invalid" (the marker the app
    /// acts on). A user id the service does not hold (such as the app's in-app purchase users) gets
    /// empty lists: nothing granted, nothing revoked.
    /// </summary>
    static JsonObject Status(List<UserAccount> users, string? userId, string? token)
    {
        var user = users.FirstOrDefault(u => string.Equals(u.UserId, userId, StringComparison.OrdinalIgnoreCase));
        List<string> permissions, features;

        if (user == null)
            (permissions, features) = (new(), new());
        else if ((!string.IsNullOrEmpty(token) && token != user.Token) || !user.HasActiveSubscription)
            (permissions, features) = (new() { "Invalid" }, new());
        else
            (permissions, features) = (user.Permissions, user.Features);

        return new JsonObject
        {
            ["Permissions"] = new JsonArray(permissions.Select(p => (JsonNode?)p).ToArray()),
            ["Features"] = new JsonArray(features.Select(f => (JsonNode?)f).ToArray())
        };
    }

    /// <summary>The accounts, read on every request so edits to the file show up at once.</summary>
    static List<UserAccount> LoadUsers(string usersFile)
    {
        var users = JsonFiles.Get(JsonFiles.Read(usersFile) as JsonObject, "users") as JsonArray;
        return users?.OfType<JsonObject>().Select(UserAccount.From).ToList() ?? new();
    }

    sealed class UserAccount
    {
        public string UserId = "", UserName = "", Password = "";
        public string? Name, Email, LoginType;
        /// <summary>Last day (UTC) of the subscription; none means the account never subscribed.</summary>
        public DateTime? SubscriptionEnds;
        public bool Revoked;
        public List<string> Permissions = new(), Features = new();

        public bool HasActiveSubscription =>
            !Revoked && SubscriptionEnds is { } ends && ends.Date >= DateTime.UtcNow.Date;

        /// <summary>Stable across restarts; changes when the password changes.</summary>
        public string Token =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(UserId + ":" + Password)))[..32].ToLowerInvariant();

        public static UserAccount From(JsonObject o) => new()
        {
            UserId = JsonFiles.GetString(o, "userId") ?? "",
            UserName = JsonFiles.GetString(o, "userName") ?? "",
            Password = JsonFiles.GetString(o, "password") ?? "",
            Name = JsonFiles.GetString(o, "name"),
            Email = JsonFiles.GetString(o, "email"),
            LoginType = JsonFiles.GetString(o, "loginType"),
            SubscriptionEnds = JsonFiles.TryParseTime(JsonFiles.GetString(o, "subscriptionEnds"), out var ends) ? ends : null,
            Revoked = JsonFiles.Get(o, "revoked") is JsonValue r && r.TryGetValue<bool>(out var revoked) && revoked,
            Permissions = Strings(JsonFiles.Get(o, "permissions")),
            Features = Strings(JsonFiles.Get(o, "features"))
        };

        static List<string> Strings(JsonNode? node) =>
            (node as JsonArray)?.Select(n => n?.ToString()).OfType<string>().ToList() ?? new();
    }
}
