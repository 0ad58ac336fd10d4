using System;
using System.Collections.Generic;
using System.Globalization;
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
/// Sends a quote to alrevio.store and reads back what ALREVIO said it will cost.
///
/// We send a written summary of what was measured, four coloured pictures of
/// the model, and, when the credential allows it, the file itself so ALREVIO can
/// refine the estimate. SolraZo never calculates a price of its own: every
/// number the engineer sees came out of this service.
///
/// We call the service by name, never by its internal hosting address,
/// and we attach a credential so nobody else can use it.
/// </summary>
public sealed class AlrevioClient
{
    private readonly HttpClient http;
    private readonly string url;

    public AlrevioClient(string url, HttpMessageHandler? handler = null)
    {
        this.url = url.TrimEnd('/');
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        // HttpClient's own 100-second default would cut off large file uploads, whose limit is at
        // least 120 seconds. Each request sets its own limit in Call instead.
        http.Timeout = Timeout.InfiniteTimeSpan;
    }

    /// <summary>Where the quote is being sent, for the Advanced section.</summary>
    public string SiteUrl => url;

    /// <summary>The firm's code for this connection. Null until the engineer has typed one.</summary>
    public string? IntegrationCode { get; init; }

    /// <summary>
    /// Builds a client for the service this tool was published with, without
    /// asking alrevio.store who it is. Returns null when no address was set in
    /// <see cref="AlrevioConfig"/> or the firm has not typed its code yet, which
    /// is how the tabs know to show the door rather than the equipment.
    /// </summary>
    public static AlrevioClient? CreateDefault()
    {
        // Null here, and below, tells the tabs to ask for a code rather than offering the service.
        if (!AlrevioConfig.Enabled) return null;
        var connection = AlrevioConnection.Load();
        if (connection is null) return null;
        return new AlrevioClient(AlrevioConfig.Url) { IntegrationCode = connection.Code };
    }

    /// <summary>
    /// Checks a typed code with alrevio.store and reads back the name it was
    /// registered under, so the firm sees who it is saving the connection
    /// to. The request carries the code it is asking about, because that is
    /// the page's own address.
    /// </summary>
    public async Task<AlrevioConnection> Check(string typed, CancellationToken cancel)
    {
        var code = AlrevioConnection.Clean(typed)
            ?? throw new AlrevioException("That doesn't look like a ALREVIO code. It looks like ALREVIO-7QXM-4P2R.");
        // The cleaned code is placed straight into the path, so Clean must have returned a
        // non-null value first.
        var reply = await Json(HttpMethod.Get, "/api/integrations/" + code, null, null, cancel,
            TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        // Only an explicit "ok": false is a refusal; a reply with no "ok" field is taken as
        // accepted.
        if (reply["ok"] is JsonValue v && v.TryGetValue<bool>(out var ok) && !ok)
            throw new AlrevioException(Str(reply["error"]) ?? "That code isn't valid.");
        return new AlrevioConnection(code, Str(reply["name"]) ?? "", Str(reply["shop"]) ?? "ALREVIO");
    }

    /// <summary>
    /// Sends everything SolraZo measured and receives alrevio.store's quote,
    /// then sends the pictures the quote page will show.
    /// </summary>
    /// <param name="previews">
    /// Coloured views of the model. Optional: an estimate with no pictures is
    /// still an estimate. A failed upload is noted in
    /// <see cref="AlrevioQuote.PreviewProblem"/> rather than failing the quote.
    /// </param>
    public async Task<AlrevioQuote> Send(string project, string model, string view, string appVersion,
        AlrevioMeasure measure, AlrevioContents? contents,
        IReadOnlyList<AlrevioPreviewFile> previews, Action<string> progress, CancellationToken cancel)
    {
        var body = new JsonObject
        {
            ["source"]  = "SolraZo",
            ["project"] = project,
            ["model"]   = model,
            ["view"]    = view,
            ["appVersion"] = appVersion,
            ["integration"] = IntegrationCode,
            ["measure"] = measure.ToJson()
        };
        // The engineer's own judgement on what the model is, sent the same way
        // a revision is: alongside the measurements, not inside them.
        if (contents is not null) body["contents"] = contents.ToJson();
        progress("Asking ALREVIO for prices");
        var reply = await Json(HttpMethod.Post, "/api/quotes", body, null, cancel).ConfigureAwait(false);
        // alrevio.store accepts files on the same address, told by the same
        // credential minted with it. Kept by the client so a revision can
        // be wrapped and sent straight away.
        var id = Str(reply["id"]) ?? throw new AlrevioException("alrevio.store sent an answer SolraZo does not understand.");
        var upload = Str(reply["uploadToken"]) ?? "";
        var (sent, problem) = await UploadPreviews(id, upload, previews, progress, cancel).ConfigureAwait(false);
        // When the reply gives no page address, one is built from the id, e.g. url + "/q/abc".
        return new AlrevioQuote(id, Str(reply["url"]) ?? url + "/q/" + id,
            Str(reply["shop"]) ?? "ALREVIO", Prices(reply), sent, problem, upload);
    }

    /// <summary>
    /// Sends a measurement to a quote that already exists, replacing the old
    /// prices and stopping the old file job. Pictures may be re-sent, which
    /// replaces whatever was there.
    /// </summary>
    public async Task<AlrevioQuote> Reprice(AlrevioBookEntry entry, string appVersion, AlrevioMeasure measure,
        AlrevioContents? contents,
        IReadOnlyList<AlrevioPreviewFile> previews, Action<string> progress, CancellationToken cancel)
    {
        var body = new JsonObject { ["measure"] = measure.ToJson(), ["appVersion"] = appVersion };
        if (contents is not null) body["contents"] = contents.ToJson();
        progress("Sending the changed model to ALREVIO");
        var reply = await Json(HttpMethod.Put, "/api/quotes/" + entry.Id + "/measure", body, entry.Token, cancel)
            .ConfigureAwait(false);

        // Pictures go after the prices are replaced, so a failed picture upload still returns the
        // new prices.
        var (sent, problem) = await UploadPreviews(entry.Id, entry.Token, previews, progress, cancel).ConfigureAwait(false);
        return new AlrevioQuote(entry.Id, Str(reply["url"]) ?? entry.Url,
            Str(reply["shop"]) ?? "ALREVIO", Prices(reply), sent, problem, entry.Token);
    }

    /// <summary>
    /// Asks alrevio.store how a quote stands and, while a model file is on its
    /// way to the print job, how far that has got. The address is the one
    /// the Book delivers with every estimate, so no new credential comes
    /// with it.
    /// </summary>
    public async Task<AlrevioStatus> Status(string id, CancellationToken cancel)
    {
        // No credential is attached beyond the integration header; the quote id alone addresses
        // it.
        var reply = await Json(HttpMethod.Get, "/api/quotes/" + id, null, null, cancel, TimeSpan.FromSeconds(30))
            .ConfigureAwait(false);
        var sent = reply["filesSent"] as JsonArray ?? new JsonArray();
        // Missing, zero or negative scale and price come back as null rather than 0. "expired"
        // counts only when it is literally true.
        return new AlrevioStatus(id,
            Str(reply["project"]) ?? "",
            Str(reply["status"]) ?? "",
            Num(reply["chosenScale"]) is > 0 and var chosen ? chosen : null,
            Num(reply["price"]) is > 0 and var price ? price : null,
            Str(reply["shop"]?["currency"]) ?? "GHS",
            reply["expired"] is JsonValue x && x.TryGetValue<bool>(out var expired) && expired,
            sent.Select(Num).Where(v => v > 0).ToList(),
            Str(reply["clientCheck"]));
    }

    /// <summary>
    /// Sends the prepared print file to the ALREVIO job that already holds this
    /// quote. The file is the full <c>.3mf</c> package, coloured per scale
    /// when the software builds can colour; alrevio.store keeps it, forwards it
    /// to the slicer, and reports how the part prints as the engineer moves
    /// the size slider.
    /// </summary>
    public async Task SendFile(AlrevioBookEntry entry, double scale, byte[] file,
        Action<string> progress, CancellationToken cancel)
    {
        // The limit is 95 × 1,048,576 = 99,614,720 bytes, checked before any bytes leave the
        // machine.
        if (file.Length > AlrevioConfig.MaxFileBytes)
            throw new AlrevioException($"The print file is {file.Length / 1048576.0:0} MB; "
                + "alrevio.store takes up to 95 MB. "
                + "Save it and send it to ALREVIO another way (e.g. a shared folder).");
        progress($"Sending the print file ({file.Length / 1048576.0:0.0} MB)");

        var content = new ByteArrayContent(file);
        content.Headers.ContentType =
            new MediaTypeHeaderValue("application/vnd.ms-package.3dmanufacturing-3dmodel+xml");
        // A coloured file is more coordinates than a solid one and can be
        // tens of megabytes; it is allowed up to thirty seconds of upload
        // per megabyte.
        var limit = TimeSpan.FromSeconds(Math.Max(120, file.Length / 1048576.0 * 30));
        // The scale is rounded with Math.Round's default to-even rule, so 2.5 becomes "2" and 3.5
        // becomes "4". The invariant culture keeps the digits plain in the path.
        await Call(HttpMethod.Put, "/api/quotes/" + entry.Id + "/file/" + Math.Round(scale).ToString("0", CultureInfo.InvariantCulture),
            content, entry.Token, cancel, limit).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends whatever pictures were given, largest first is the caller's job,
    /// and reports how many arrived plus a note about any that did not.
    /// </summary>
    private async Task<(int sent, string? problem)> UploadPreviews(string id, string token,
        IReadOnlyList<AlrevioPreviewFile> previews, Action<string> progress, CancellationToken cancel)
    {
        int sent = 0;
        string? problem = null;
        foreach (var file in previews)
        {
            // Cancellation is checked between files so a cancelled send does not start another
            // upload.
            cancel.ThrowIfCancellationRequested();
            progress(file.Name.EndsWith(".glb", StringComparison.Ordinal) ? $"Sending the 3D view ({file.Bytes.Length / 1048576.0:0.0} MB)" : "Sending the pictures");
            var content = new ByteArrayContent(file.Bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
            try
            {
                await Call(HttpMethod.Put, "/api/quotes/" + id + "/preview/" + file.Name,
                    content, token, cancel, TimeSpan.FromMinutes(3)).ConfigureAwait(false);
                sent++;
            }
            catch (AlrevioException ex) { problem ??= ex.Message; }
        }
        return (sent, problem);
    }

    private async Task<JsonNode> Json(HttpMethod method, string path, JsonNode? body, string? token,
        CancellationToken cancel, TimeSpan? limit = null)
    {
        var content = body is null ? null
            : new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // Calls that do not set their own limit get one minute.
        return await Call(method, path, content, token, cancel, limit ?? TimeSpan.FromMinutes(1))
            .ConfigureAwait(false);
    }

    private async Task<JsonNode> Call(HttpMethod method, string path, HttpContent? content, string? token,
        CancellationToken cancel, TimeSpan limit)
    {
        // The linked source fires on either the caller's cancellation or the time limit, whichever
        // comes first.
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timer.CancelAfter(limit);
        try
        {
            using var request = new HttpRequestMessage(method, url + path) { Content = content };
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (IntegrationCode is not null) request.Headers.Add("X-Alrevio-Integration", IntegrationCode);
            using var response = await http.SendAsync(request, timer.Token).ConfigureAwait(false);
            // An empty or non-JSON body becomes an empty object, so a failure still reports its
            // status code.
            var body = Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))
                       ?? new JsonObject();
            if (!response.IsSuccessStatusCode)
                throw new AlrevioException(Str(body["error"]) ?? $"alrevio.store answered {(int)response.StatusCode}.");
            return body;
        }
        catch (HttpRequestException ex)
        {
            throw new AlrevioException("Could not reach alrevio.store. Check your internet connection. ("
                + ex.Message + ")");
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new AlrevioException("alrevio.store did not answer in time. Try again.");
        }
    }

    private static List<AlrevioPrice> Prices(JsonNode reply)
    {
        var rows = reply["rows"] as JsonArray ?? new JsonArray();
        // Rows with a missing or zero scale are dropped, and the rest are sorted smallest scale
        // first. With no "text", the price is shown with separators, e.g. 12345 becomes "12,345".
        return rows.Select(n => new AlrevioPrice(
                Num(n?["scale"]), Num(n?["price"]), Num(n?["grams"]),
                Str(n?["text"]) ?? Num(n?["price"]).ToString("N0", CultureInfo.InvariantCulture)))
            .Where(p => p.Scale > 0).OrderBy(p => p.Scale).ToList();
    }

    /// <summary>
    /// A number where a string is expected reads as null, so a numeric "id" counts as missing.
    /// </summary>
    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Missing or non-numeric values read as 0, which callers treat as absent.
    /// </summary>
    private static double Num(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;

    private static JsonNode? Parse(string text)
    {
        try { return JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }
}
