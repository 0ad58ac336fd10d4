// Stands in for the account service AccountClient signs in against: a Supabase project's auth
// endpoints (/auth/v1/signup, /auth/v1/token with the password and refresh_token grants,
// /auth/v1/recover, /auth/v1/logout) and its /functions/v1/licence function. Only what the client
// calls, written from its requests and the reply fields it reads. It is plain and in memory, on
// 127.0.0.1: users and the tokens it issues last as long as the process. No e-mail is sent, so a
// sign-up is signed in at once and a reset request is only answered. The licence function ALWAYS
// REFUSES: every lease request, claimed or not, is answered "held"; free-export records and
// sign-outs are accepted.
// Run: dotnet run --project stubs/account-service -- PORT [KEY]
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolraZo.Stubs;

public sealed class AccountService : IDisposable
{
    readonly HttpListener listener = new();
    readonly string key;
    readonly int tokenSeconds;
    readonly object gate = new();
    readonly Dictionary<string, User> users = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, (User User, DateTime ExpiresUtc)> access = new();
    // A refresh token is good for one refresh, as Supabase rotates them.
    readonly Dictionary<string, User> refresh = new();

    /// <param name="key">The anon key every request must carry in its apikey header.</param>
    /// <param name="port">0 takes a free port.</param>
    /// <param name="tokenSeconds">How long an access token it issues is good for.</param>
    public AccountService(string key, int port = 0, int tokenSeconds = 3600)
    {
        this.key = key;
        this.tokenSeconds = tokenSeconds;
        Url = $"http://127.0.0.1:{(port == 0 ? FreePort() : port)}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Serve();
    }

    /// <summary>Where it listens, without a trailing slash: what SOLRAZO_ACCOUNT_URL is set to.</summary>
    public string Url { get; }

    public void Dispose() => listener.Close();

    public static int Main(string[] args)
    {
        if (args.Length == 0 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: AccountService PORT [KEY]");
            return 2;
        }
        var key = args.Length > 1 ? args[1] : "local-anon-key";
        using var service = new AccountService(key, port);
        Console.WriteLine($"Account service stand-in on {service.Url}, key {key}. Ctrl+C stops it.");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        int status;
        JsonNode? reply;
        try { (status, reply) = Route(context.Request); }
        catch (JsonException) { (status, reply) = Error(400, "bad_json", "The request body is not JSON."); }
        try
        {
            context.Response.StatusCode = status;
            if (reply is not null)
            {
                var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes);
            }
            context.Response.Close();
        }
        catch (HttpListenerException) { }
    }

    (int, JsonNode?) Route(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST") return Error(405, "method_not_allowed", "Only POST is served here.");
        if (request.Headers["apikey"] != key) return (401, new JsonObject { ["message"] = "Invalid API key" });
        var text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        var body = (text.Length > 0 ? JsonNode.Parse(text) : null) as JsonObject ?? new JsonObject();
        var bearer = request.Headers["Authorization"] is { } a && a.StartsWith("Bearer ") ? a["Bearer ".Length..] : "";
        lock (gate)
        {
            return request.Url!.AbsolutePath switch
            {
                "/auth/v1/signup" => SignUp((string?)body["email"], (string?)body["password"]),
                "/auth/v1/token" => request.QueryString["grant_type"] switch
                {
                    "password" => Password((string?)body["email"], (string?)body["password"]),
                    "refresh_token" => Refresh((string?)body["refresh_token"]),
                    _ => Error(400, "unsupported_grant_type", "Unsupported grant type.")
                },
                "/auth/v1/recover" => ValidEmail((string?)body["email"])
                    ? (200, new JsonObject()) : Error(400, "validation_failed", "Unable to validate email address: invalid format"),
                "/auth/v1/logout" => Logout(bearer),
                "/functions/v1/licence" => Licence(bearer, body),
                _ => Error(404, "not_found", "No such endpoint.")
            };
        }
    }

    (int, JsonNode?) SignUp(string? email, string? password)
    {
        email = email?.Trim();
        if (!ValidEmail(email)) return Error(400, "validation_failed", "Unable to validate email address: invalid format");
        if (password is null || password.Length < 8) return Error(422, "weak_password", "Password should be at least 8 characters.");
        if (users.ContainsKey(email!)) return Error(422, "user_already_exists", "User already registered");
        var salt = RandomNumberGenerator.GetBytes(16);
        var user = new User(Guid.NewGuid().ToString(), email!, salt, Hash(salt, password));
        users.Add(user.Email, user);
        return (200, Issue(user));
    }

    (int, JsonNode?) Password(string? email, string? password)
    {
        if (email is null || password is null || !users.TryGetValue(email.Trim(), out var user)
            || !CryptographicOperations.FixedTimeEquals(user.Hash, Hash(user.Salt, password)))
            return Error(400, "invalid_credentials", "Invalid login credentials");
        return (200, Issue(user));
    }

    (int, JsonNode?) Refresh(string? token)
    {
        if (token is null || !refresh.Remove(token, out var user))
            return Error(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
        return (200, Issue(user));
    }

    /// <summary>Ends every session of the user the token belongs to.</summary>
    (int, JsonNode?) Logout(string bearer)
    {
        if (Holder(bearer) is not { } user) return Error(401, "bad_jwt", "invalid JWT");
        foreach (var t in access.Where(p => p.Value.User == user).Select(p => p.Key).ToList()) access.Remove(t);
        foreach (var t in refresh.Where(p => p.Value == user).Select(p => p.Key).ToList()) refresh.Remove(t);
        return (204, null);
    }

    /// <summary>The licence function: a lease is never granted; the two records are kept.</summary>
    (int, JsonNode?) Licence(string bearer, JsonObject body)
    {
        if (Holder(bearer) is not { } user) return (401, new JsonObject { ["msg"] = "Invalid JWT" });
        var machine = (string?)body["machine"] ?? "";
        switch ((string?)body["action"])
        {
            case null:
                return (200, new JsonObject { ["outcome"] = "held", ["message"] = "No paid plan is held for this account." });
            case "free-export-saved":
                user.FreeExports.Add(machine);
                return (200, new JsonObject { ["ok"] = true, ["free_exports"] = user.FreeExports.Count });
            case "sign-out":
                // No lease was ever granted, so there is no seat on this machine to free.
                return (200, new JsonObject { ["ok"] = true });
            default:
                return (400, new JsonObject { ["error"] = "Unknown action." });
        }
    }

    User? Holder(string bearer) =>
        access.TryGetValue(bearer, out var held) && DateTime.UtcNow < held.ExpiresUtc ? held.User : null;

    JsonObject Issue(User user)
    {
        var token = Token();
        var refreshToken = Token();
        access[token] = (user, DateTime.UtcNow.AddSeconds(tokenSeconds));
        refresh[refreshToken] = user;
        return new JsonObject
        {
            ["access_token"] = token,
            ["token_type"] = "bearer",
            ["expires_in"] = tokenSeconds,
            ["refresh_token"] = refreshToken,
            ["user"] = new JsonObject { ["id"] = user.Id, ["email"] = user.Email }
        };
    }

    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    static byte[] Hash(byte[] salt, string password) => SHA256.HashData([.. salt, .. Encoding.UTF8.GetBytes(password)]);

    static bool ValidEmail(string? email) =>
        email is not null && email.IndexOf('@') is > 0 and var at && at < email.Length - 1 && !email.Contains(' ');

    static (int, JsonNode?) Error(int status, string code, string message) =>
        (status, new JsonObject { ["code"] = status, ["error_code"] = code, ["msg"] = message });

    sealed record User(string Id, string Email, byte[] Salt, byte[] Hash)
    {
        public List<string> FreeExports { get; } = new();
    }
}
