using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SolraZo.Core;

/// <summary>
/// Sign-in against a Supabase project over plain HTTPS, with no SDK: email + password,
/// sign-up, password reset, and the licence lease. Seen from here it is three kinds of
/// endpoint: /auth/v1/... for sessions, sign-up and the reset email, and
/// /functions/v1/licence for the lease and the free-export records.
/// </summary>
public sealed class AccountClient
{
    readonly HttpClient http;
    readonly string url;
    readonly string anonKey;
    readonly string folder;
    Session session;

    public AccountClient(string url, string anonKey, string folder, HttpMessageHandler handler = null)
    {
        // A trailing slash is removed so joining "/auth/v1/" and "/functions/v1/" never gives a
        // double slash.
        this.url = url.TrimEnd('/');
        this.anonKey = anonKey;
        this.folder = folder;
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        // A short timeout keeps sign-in and sign-out responsive; an expiry arrives as
        // TaskCanceledException and is treated as offline.
        http.Timeout = TimeSpan.FromSeconds(12);
        // The stored session is read once at start; if it cannot be read the client starts signed
        // out.
        session = Load();
    }

    /// <summary>The client built from the baked-in endpoint, or null when unconfigured.</summary>
    public static AccountClient CreateDefault()
    {
        if (!AccountConfig.Configured) return null;
        return new AccountClient(AccountConfig.Url, AccountConfig.AnonKey,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolraZo"));
    }

    public bool SignedIn => session is not null;
    public string Email => session?.Email;
    string SessionPath => Path.Combine(folder, "session.dat");
    string PendingPath => Path.Combine(folder, "cache", "pending-free.txt");

    public async Task<AccountResult> SignIn(string email, string password, CancellationToken cancel = default)
    {
        var (okay, json, error) = await Auth("token?grant_type=password",
            new JsonObject { ["email"] = email.Trim(), ["password"] = password }, cancel);
        if (!okay) return new AccountResult(false, error);
        Accept(json);
        return new AccountResult(true, "Signed in.");
    }

    public async Task<AccountResult> SignUp(string email, string password, CancellationToken cancel = default)
    {
        // Checked here so a short password fails without a network round trip.
        if (password.Length < 8)
            return new AccountResult(false, "Use a password of at least 8 characters.");
        // The confirmation e-mail links back to the welcome page.
        var (okay, json, error) = await Auth(
            "signup?redirect_to=" + Uri.EscapeDataString("https://portal.example/welcome.html"),
            new JsonObject { ["email"] = email.Trim(), ["password"] = password }, cancel);
        if (!okay) return new AccountResult(false, error);
        // Without e-mail confirmation a token pair is already here and the account
        // is signed in at once.
        if (json?["access_token"] is not null)
        {
            Accept(json);
            return new AccountResult(true, "Account created. You are signed in.");
        }
        // Confirmation on: no tokens come back until the e-mail link is followed and
        // this is signed in again.
        return new AccountResult(true,
            "Account created. We sent a confirmation link to " + email.Trim()
            + ": click it, then sign in here.");
    }

    public async Task<AccountResult> ResetPassword(string email, CancellationToken cancel = default)
    {
        // The reset e-mail links to the page where a new password is chosen.
        var (okay, _, error) = await Auth(
            "recover?redirect_to=" + Uri.EscapeDataString("https://portal.example/reset-password.html"),
            new JsonObject { ["email"] = email.Trim() }, cancel);
        return okay
            ? new AccountResult(true, "If " + email.Trim() + " has an account, we sent it a link to choose a new password.")
            : new AccountResult(false, error);
    }

    /// <summary>
    /// Asks the licence function for a fresh lease; claim=true asks for this machine
    /// to take the account over. Returns a NetworkFault when the service cannot be
    /// reached; the caller then keeps its cached lease.
    /// </summary>
    public async Task<LeaseResult> RefreshLease(bool claim = false, CancellationToken cancel = default)
    {
        if (session is null) return new LeaseResult(LeaseOutcome.SignedOut);
        try
        {
            var body = new JsonObject { ["email"] = session.Email, ["machine"] = LicenseGate.MachineId() };
            if (claim) body["claim_here"] = true;
            var json = await Function(body, cancel);
            // Null means nobody is signed in or the token was rejected, so it is reported as
            // signed out rather than as a network fault.
            if (json is null) return new LeaseResult(LeaseOutcome.SignedOut);
            // Any outcome other than active or trial, including a missing one, counts as held.
            var outcome = (string)json["outcome"] switch
            {
                "active" => LeaseOutcome.Active,
                "trial" => LeaseOutcome.Trial,
                _ => LeaseOutcome.Held
            };
            // A null paid_until in the JSON reads as a missing node, so it becomes a null date
            // here.
            var paidUntil = json["paid_until"] is { } node
                ? node.GetValue<DateTime>() : (DateTime?)null;
            // The lease is passed on as raw JSON text for the caller to store.
            return new LeaseResult(outcome, json["lease"]?.ToJsonString(), paidUntil);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new LeaseResult(LeaseOutcome.NetworkFault);
        }
    }

    /// <summary>Queues a free export for this machine, then tries to send every
    /// queued record; whatever is not sent stays queued.</summary>
    public async Task FreeExportSaved(CancellationToken cancel = default)
    {
        try
        {
            // The cache folder may not exist yet; creating it first keeps the append from failing
            // on a fresh profile.
            Directory.CreateDirectory(Path.GetDirectoryName(PendingPath)!);
            File.AppendAllText(PendingPath, LicenseGate.MachineId() + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not queued, not counted, never a crash out of an export.
        }
        // The record is queued before sending so it survives a crash or an offline send.
        try { await SendPendingFreeExport(cancel); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Stays queued and goes out with a later send.
        }
    }

    /// <summary>Ends the session: tells the licence function and the auth service,
    /// then forgets the stored session and any lease that came from the server.</summary>
    public async Task SignOut(CancellationToken cancel = default)
    {
        try
        {
            if (session is not null)
            {
                // This goes first, while the access token is still valid; after the logout call
                // below the token would be rejected.
                await Function(new JsonObject { ["action"] = "sign-out", ["machine"] = LicenseGate.MachineId() }, cancel);
                // A rejected refresh token or a 401 there has already dropped the session: the
                // server ended it, so there is nothing to log out.
                if (session is not null)
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, url + "/auth/v1/logout");
                    request.Headers.Add("apikey", anonKey);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                    await http.SendAsync(request, cancel); // best-effort; local forget regardless
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
        // The local forget runs after the calls whether they succeeded or not, so sign-out always
        // completes offline.
        session = null;
        try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch (IOException) { }
        // Run after clearing the session so that a server lease is never left behind without a
        // signed-in account.
        DropLease();
    }

    /// <summary>
    /// A lease that came from the server has no meaning once nobody is signed in,
    /// so signing out removes it.
    /// </summary>
    static void DropLease()
    {
        var current = LicenseGate.Status();
        if (current is not null && current.FromServer) LicenseGate.Deactivate();
    }

    async Task SendPendingFreeExport(CancellationToken cancel)
    {
        if (session is null || !File.Exists(PendingPath)) return;
        // Blank and whitespace-only lines are dropped, so a truncated final newline never becomes
        // an empty machine record.
        var pending = File.ReadAllLines(PendingPath)
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // One request per record; the first that gets no answer stops the loop
        // and the rest remains queued.
        while (pending.Count > 0)
        {
            var result = await Function(new JsonObject
            {
                ["action"] = "free-export-saved",
                ["machine"] = pending[0]
            }, cancel);
            // A null result here means signed out or 401; the remaining records are written back
            // rather than lost.
            if (result is null) break;
            pending.RemoveAt(0);
        }
        // Entries already sent are gone from the list, so a rewrite after a partial send keeps
        // only the unsent ones and none is counted twice.
        if (pending.Count == 0) File.Delete(PendingPath);
        else File.WriteAllLines(PendingPath, pending);
    }

    /// <returns>ok, the response body, and on failure the sign-in screen's sentence.</returns>
    async Task<(bool Okay, JsonNode Json, string Error)> Auth(string path, JsonObject body, CancellationToken cancel)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url + "/auth/v1/" + path)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("apikey", anonKey);
            using var response = await http.SendAsync(request, cancel);
            var text = await response.Content.ReadAsStringAsync(cancel);
            // An empty body is allowed and leaves json null, so the error lookup below falls back
            // to the generic sentence.
            var json = text.Length > 0 ? JsonNode.Parse(text) : null;
            if (response.IsSuccessStatusCode) return (true, json, "");
            // The service reports its code under error_code or error depending on the endpoint;
            // both are checked.
            var code = (string)json?["error_code"] ?? (string)json?["error"] ?? "";
            var message = code switch
            {
                "invalid_credentials" or "invalid_grant" => "That email and password don't match. Try again or reset your password.",
                "email_not_confirmed" => "Confirm your email first: click the link we sent when you signed up.",
                "user_already_exists" or "email_exists" => "An account with this email already exists. Sign in instead.",
                "weak_password" => "Choose a stronger password (at least 8 characters).",
                "over_email_send_rate_limit" or "over_request_rate_limit" => "Too many attempts. Wait a minute and try again.",
                _ => (string)json?["msg"] ?? (string)json?["error_description"] ?? "Sign-in failed. Try again."
            };
            return (false, json, message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (false, null, "SolraZo could not reach portal.example. Check your internet connection.");
        }
    }

    /// <summary>The licence endpoint with a bearer token; null when nobody is signed in.</summary>
    async Task<JsonNode> Function(JsonObject body, CancellationToken cancel)
    {
        if (!await FreshToken(cancel)) return null;
        using var request = new HttpRequestMessage(HttpMethod.Post, url + "/functions/v1/licence")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Add("apikey", anonKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        using var response = await http.SendAsync(request, cancel);
        var text = await response.Content.ReadAsStringAsync(cancel);
        // A 401 drops the in-memory session but leaves session.dat on disk, so the next start
        // loads it again; callers see null, the same as signed out.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { session = null; return null; }
        // Only 5xx throws, so callers treat it like being offline; other non-success codes fall
        // through and their body is parsed as an answer.
        if ((int)response.StatusCode >= 500)
            throw new HttpRequestException("Licence service error " + (int)response.StatusCode);
        return JsonNode.Parse(text);
    }

    async Task<bool> FreshToken(CancellationToken cancel)
    {
        if (session is null) return false;
        // Refreshes two minutes before expiry so a token cannot lapse between this check and the
        // request that uses it.
        if (DateTime.UtcNow < session.ExpiresUtc.AddMinutes(-2)) return true;
        var (okay, json, _) = await Auth("token?grant_type=refresh_token",
            new JsonObject { ["refresh_token"] = session.RefreshToken }, cancel);
        // A failed call with no reply body returns a null json, so only a parsed error body signs
        // the user out here.
        if (!okay || json?["access_token"] is null)
        {
            // An answer from the server means the refresh token is no longer valid and
            // the user must sign in again; no answer is most likely offline.
            if (json is not null) { session = null; try { File.Delete(SessionPath); } catch (IOException) { } }
            return false;
        }
        Accept(json);
        return true;
    }

    void Accept(JsonNode json)
    {
        // A refresh response may lack the user object, so the email falls back to the current
        // session's and then to an empty string.
        var email = (string)json["user"]?["email"] ?? session?.Email ?? "";
        session = new Session(
            (string)json["access_token"],
            (string)json["refresh_token"],
            DateTime.UtcNow.AddSeconds((double?)json["expires_in"] ?? 3600),
            email);
        try
        {
            Directory.CreateDirectory(folder);
            var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                new[] { session.AccessToken, session.RefreshToken, session.ExpiresUtc.Ticks.ToString(), session.Email }));
            File.WriteAllBytes(SessionPath, Dpapi.Protect(plain));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { }
    }

    Session Load()
    {
        try
        {
            if (!File.Exists(SessionPath)) return null;
            var plain = Encoding.UTF8.GetString(Dpapi.Unprotect(File.ReadAllBytes(SessionPath)));
            var parts = JsonSerializer.Deserialize<string[]>(plain);
            // Any other array length is treated as no session rather than an error.
            return parts is { Length: 4 }
                ? new Session(parts[0], parts[1], new DateTime(long.Parse(parts[2]), DateTimeKind.Utc), parts[3])
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or FormatException or System.ComponentModel.Win32Exception)
        { return null; }
    }

    sealed record Session(string AccessToken, string RefreshToken, DateTime ExpiresUtc, string Email);
}

/// <summary>
/// Per-user DPAPI encryption for the stored session, so a profile copied to another
/// Windows user stays unreadable.
/// </summary>
internal static class Dpapi
{
    public static byte[] Protect(byte[] data) => Run(data, protect: true);
    public static byte[] Unprotect(byte[] data) => Run(data, protect: false);

    /// <summary>
    /// Forbids any DPAPI prompt, so a call never waits on a dialog.
    /// </summary>
    const int UiForbidden = 0x1;

    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);

    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern nint LocalFree(nint memory);

    static byte[] Run(byte[] data, bool protect)
    {
        // Pinned so the native call can read the managed array without the garbage collector
        // moving it.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            var input = new Blob { Size = data.Length, Data = handle.AddrOfPinnedObject() };
            var okay = protect
                ? CryptProtectData(ref input, "SolraZo", 0, 0, 0, UiForbidden, out var output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, UiForbidden, out output);
            // The Win32 error is read straight after the call, before anything else can overwrite
            // it.
            if (!okay) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            try
            {
                var result = new byte[output.Size];
                System.Runtime.InteropServices.Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally { handle.Free(); }
    }

    struct Blob { public int Size; public nint Data; }
}
