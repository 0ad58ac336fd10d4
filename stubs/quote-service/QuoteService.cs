// Stands in for the print shop's quote service that AlrevioClient sends quotes to
// (/api/integrations/{code}, /api/quotes, /api/quotes/{id}/preview/{name}, /api/quotes/{id}/measure,
// /api/quotes/{id}, /api/quotes/{id}/file/{scale}), with the quote page (/q/{id}) its replies point
// to. Only what the client calls, written from its requests and the reply fields it reads. A small
// working replacement on 127.0.0.1, in memory: it knows the integration codes it is started with,
// prices each of a few scales from the measure it is sent (the model's volume at that scale in PLA,
// a set-up fee and a price per gram), keeps previews and print files, and refuses a file over the
// client's 95 MB limit. Nothing is printed and no slicer runs.
// Run: dotnet run --project stubs/quote-service -- PORT CODE=FIRM [CODE=FIRM ...]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolraZo.Stubs;

public sealed class QuoteService : IDisposable
{
    /// <summary>The client's own ceiling, 95 MiB, held here too.</summary>
    public const long MaxFileBytes = 95L * 1048576;

    /// <summary>The scales offered besides the one the model was measured at.</summary>
    static readonly double[] Scales = [50, 100, 200, 500];
    /// <summary>PLA, g/cm³, and the part of a model's volume a print fills (walls and infill).</summary>
    const double Density = 1.24, Filled = 0.3;
    const double SetupFee = 150, PerGram = 0.8;
    /// <summary>No side of a printed model may pass the shop's largest bed, nor all be under 30 mm.</summary>
    const double LargestMm = 600, SmallestMm = 30;
    static readonly TimeSpan Valid = TimeSpan.FromDays(30);

    readonly HttpListener listener = new();
    readonly Dictionary<string, string> firms;
    readonly string shop, currency;
    readonly object gate = new();
    readonly Dictionary<string, Quote> quotes = new();

    /// <param name="firms">Integration code → the firm it was registered for.</param>
    /// <param name="port">0 takes a free port.</param>
    public QuoteService(IReadOnlyDictionary<string, string> firms, string shop = "Local print shop",
        string currency = "GHS", int port = 0)
    {
        // Codes are kept the way the client sends them: letters and digits, upper case.
        this.firms = firms.ToDictionary(f => new string(f.Key.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray()), f => f.Value);
        this.shop = shop;
        this.currency = currency;
        Url = $"http://127.0.0.1:{(port == 0 ? FreePort() : port)}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Serve();
    }

    /// <summary>Where it listens, without a trailing slash: what SOLRAZO_ALREVIO_URL is set to.</summary>
    public string Url { get; }

    public void Dispose() => listener.Close();

    public static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out var port) || args.Skip(1).Any(a => !a.Contains('=')))
        {
            Console.Error.WriteLine("usage: QuoteService PORT CODE=FIRM [CODE=FIRM ...]");
            return 2;
        }
        var firms = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
        using var service = new QuoteService(firms, port: port);
        Console.WriteLine($"Quote service stand-in on {service.Url}, codes {string.Join(", ", service.firms.Keys)}. Ctrl+C stops it.");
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
        JsonNode reply;
        try { (status, reply) = Route(context.Request); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        { (status, reply) = Error(400, "SolraZo sent something this shop cannot read."); }
        try
        {
            // The quote page is for a person in a browser; everything else is JSON.
            var page = reply is JsonValue;
            var bytes = Encoding.UTF8.GetBytes(page ? reply.GetValue<string>() : reply.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = page ? "text/plain; charset=utf-8" : "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
        catch (HttpListenerException) { }
    }

    (int, JsonNode) Route(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToArray();
        var method = request.HttpMethod;
        var bearer = request.Headers["Authorization"] is { } a && a.StartsWith("Bearer ") ? a["Bearer ".Length..] : null;
        lock (gate)
        {
            switch (path)
            {
                case ["api", "integrations", var code] when method == "GET":
                    return firms.TryGetValue(code, out var firm)
                        ? (200, new JsonObject { ["ok"] = true, ["name"] = firm, ["shop"] = shop })
                        : (404, new JsonObject { ["ok"] = false, ["error"] = "This shop has no firm with that code." });
                case ["api", "quotes"] when method == "POST":
                    return Create(request.Headers["X-Alrevio-Integration"], Body(request));
                case ["api", "quotes", var id] when method == "GET":
                    return quotes.TryGetValue(id, out var quote) ? (200, Status(quote)) : NoQuote();
                case ["q", var id] when method == "GET":
                    return quotes.TryGetValue(id, out var shown) ? (200, Page(shown, request.QueryString)) : NoQuote();
                case ["api", "quotes", var id, ..] when method == "PUT":
                    if (!quotes.TryGetValue(id, out var held)) return NoQuote();
                    if (bearer != held.Token) return Error(401, "That upload credential does not belong to this quote.");
                    return path[3..] switch
                    {
                        ["measure"] => Remeasure(held, Body(request)),
                        ["preview", var name] => Preview(held, name, request),
                        ["file", var scale] => File(held, scale, request),
                        _ => Error(404, "No such address.")
                    };
                default:
                    return Error(404, "No such address.");
            }
        }
    }

    (int, JsonNode) Create(string? header, JsonObject body)
    {
        var code = header ?? (string?)body["integration"];
        if (code is null || !firms.ContainsKey(code)) return Error(403, "This connection is not registered with the shop.");
        if (Read(body["measure"]) is not { } measure) return Error(400, "The quote needs the model's size, volume and scale.");
        var quote = new Quote(Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            code, (string?)body["project"] ?? "", DateTime.UtcNow)
        { Measure = measure, Contents = body["contents"]?.DeepClone() };
        quotes.Add(quote.Id, quote);
        var reply = Priced(quote);
        reply["uploadToken"] = quote.Token;
        return (200, reply);
    }

    /// <summary>A new measure replaces the prices and stops the old file job: files sent for it are dropped.</summary>
    (int, JsonNode) Remeasure(Quote quote, JsonObject body)
    {
        if (Read(body["measure"]) is not { } measure) return Error(400, "The quote needs the model's size, volume and scale.");
        quote.Measure = measure;
        quote.Contents = body["contents"]?.DeepClone() ?? quote.Contents;
        quote.Files.Clear();
        return (200, Priced(quote));
    }

    (int, JsonNode) Preview(Quote quote, string name, HttpListenerRequest request)
    {
        if (Bytes(request) is not { } bytes) return Error(413, "That picture is too large.");
        quote.Previews[name] = (request.ContentType ?? "application/octet-stream", bytes);
        return (200, new JsonObject { ["ok"] = true, ["name"] = name, ["bytes"] = bytes.Length });
    }

    (int, JsonNode) File(Quote quote, string scale, HttpListenerRequest request)
    {
        if (!int.TryParse(scale, NumberStyles.None, CultureInfo.InvariantCulture, out var s) || s <= 0)
            return Error(400, "A print file is sent for a scale such as 100.");
        if (Bytes(request) is not { } bytes)
            return Error(413, "The print file is over 95 MB, more than this shop takes.");
        quote.Files[s] = bytes;
        return (200, new JsonObject { ["ok"] = true, ["scale"] = s, ["bytes"] = bytes.Length });
    }

    JsonObject Status(Quote quote)
    {
        var chosen = quote.Chosen is { } c ? Prices(quote.Measure).FirstOrDefault(r => r.Scale == c) : null;
        var expired = DateTime.UtcNow - quote.CreatedUtc > Valid;
        return new JsonObject
        {
            ["id"] = quote.Id,
            ["project"] = quote.Project,
            ["status"] = expired ? "expired" : quote.Viewed ? "viewed" : "new",
            ["chosenScale"] = quote.Chosen,
            ["price"] = chosen?.Price,
            ["shop"] = new JsonObject { ["name"] = shop, ["currency"] = currency },
            ["expired"] = expired,
            ["filesSent"] = new JsonArray([.. quote.Files.Keys.Select(k => (JsonNode)k)]),
            ["clientCheck"] = quote.Check
        };
    }

    /// <summary>
    /// The page the quote's address opens: the prices, for the firm's client. Opening it marks the
    /// quote viewed; ?scale=N chooses a scale it offers, ?check=ok|missing says how the model looks.
    /// </summary>
    JsonNode Page(Quote quote, System.Collections.Specialized.NameValueCollection query)
    {
        quote.Viewed = true;
        var rows = Prices(quote.Measure);
        if (double.TryParse(query["scale"], NumberStyles.Float, CultureInfo.InvariantCulture, out var pick)
            && rows.Any(r => r.Scale == pick))
            quote.Chosen = pick;
        if (query["check"] is "ok" or "missing") quote.Check = query["check"];
        var text = new StringBuilder($"{shop}: quote {quote.Id} for {quote.Project} ({firms[quote.Firm]})\n");
        foreach (var r in rows)
            text.Append($"1:{r.Scale:0}  {r.Grams:0} g  {Money(r.Price)}{(r.Scale == quote.Chosen ? "  (chosen)" : "")}\n");
        if (rows.Count == 0) text.Append("No scale of this model fits the shop's printers.\n");
        if (quote.Previews.Count > 0) text.Append($"Pictures: {string.Join(", ", quote.Previews.Keys)}\n");
        if (quote.Contents?["leftOut"] is JsonArray { Count: > 0 } left)
            text.Append($"Left out by the firm: {string.Join(", ", left.Select(c => $"{c?["name"]} ({c?["count"]})"))}\n");
        return JsonValue.Create(text.ToString());
    }

    JsonObject Priced(Quote quote) => new()
    {
        ["id"] = quote.Id,
        ["url"] = Url + "/q/" + quote.Id,
        ["shop"] = shop,
        ["rows"] = new JsonArray([.. Prices(quote.Measure).Select(r => (JsonNode)new JsonObject
        {
            ["scale"] = r.Scale, ["price"] = r.Price, ["grams"] = r.Grams, ["text"] = Money(r.Price)
        })])
    };

    /// <summary>
    /// One row per scale whose printed model fits the shop: sides and volume are the building's
    /// own, so at 1:N each side is N times smaller and the volume N³ times.
    /// </summary>
    static List<Row> Prices(Measure m) => Scales.Append(m.RefScale).Distinct().Order()
        .Where(n => m.SizeM.Max() * 1000 / n <= LargestMm && m.SizeM.Max() * 1000 / n >= SmallestMm)
        .Select(n =>
        {
            var grams = Math.Round(m.VolumeM3 * 1e6 / (n * n * n) * Density * Filled, 1);
            return new Row(n, Math.Round(SetupFee + grams * PerGram), grams);
        })
        .ToList();

    string Money(double price) => currency + " " + price.ToString("N0", CultureInfo.InvariantCulture);

    static Measure? Read(JsonNode? node)
    {
        if (node?["sizeM"] is not JsonArray { Count: 3 } size) return null;
        var sides = size.Select(v => (double?)v ?? 0).ToArray();
        var volume = (double?)node["volumeM3"] ?? 0;
        var scale = (double?)node["refScale"] ?? 0;
        return sides.All(v => v > 0) && volume > 0 && scale > 0 ? new Measure(sides, volume, scale) : null;
    }

    static JsonObject Body(HttpListenerRequest request) =>
        JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()) as JsonObject ?? new JsonObject();

    /// <summary>The request's bytes, or null past <see cref="MaxFileBytes"/>.</summary>
    static byte[]? Bytes(HttpListenerRequest request)
    {
        if (request.ContentLength64 > MaxFileBytes) return null;
        using var kept = new MemoryStream();
        var buffer = new byte[81920];
        for (int n; (n = request.InputStream.Read(buffer)) > 0;)
        {
            kept.Write(buffer, 0, n);
            if (kept.Length > MaxFileBytes) return null;
        }
        return kept.ToArray();
    }

    static (int, JsonNode) NoQuote() => Error(404, "This shop has no quote with that id.");

    static (int, JsonNode) Error(int status, string message) => (status, new JsonObject { ["error"] = message });

    sealed record Measure(double[] SizeM, double VolumeM3, double RefScale);

    sealed record Row(double Scale, double Price, double Grams);

    sealed record Quote(string Id, string Token, string Firm, string Project, DateTime CreatedUtc)
    {
        public required Measure Measure { get; set; }
        public JsonNode? Contents { get; set; }
        public bool Viewed { get; set; }
        public double? Chosen { get; set; }
        public string? Check { get; set; }
        public Dictionary<string, (string Type, byte[] Bytes)> Previews { get; } = new();
        public SortedDictionary<int, byte[]> Files { get; } = new();
    }
}
