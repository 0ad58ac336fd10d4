using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolraZo.Core;

public sealed record AlrevioMeasure(double[] SizeM, double VolumeM3, double RefScale)
{
    /// <summary>size in metres, volume in m³, from the print bounds and the tiles. RefScale is the scale
    /// they were measured at.</summary>
    public static AlrevioMeasure From(MassingResult r, double scale)
    {
        var b = r.PrintBoundsMm;
        // Divides by 1000 for mm to metres, then multiplies by the scale. At 1:100, a 200 mm side
        // is 20 m.
        double d = scale / 1000.0;          // model mm → metres at the print scale
        // Volume is summed from the tiles, not taken from the bounds box.
        double vm = r.Tiles.Sum(t => t.Check.VolumeMm3);
        // Volume scales by the cube of d. At 1:100, d is 0.1, so 1,000,000 mm³ of model becomes
        // 1,000 m³.
        return new AlrevioMeasure([(b.MaxX - b.MinX) * d, (b.MaxY - b.MinY) * d, (b.MaxZ - b.MinZ) * d], vm * d * d * d, scale);
    }

    /// <summary>
    /// Sizes are rounded to the millimetre, volume to the cubic centimetre, and the scale to a
    /// whole number.
    /// </summary>
    internal JsonObject ToJson() => new()
    {
        ["sizeM"] = new JsonArray([.. SizeM.Select(v => (JsonNode)JsonValue.Create(Math.Round(v, 3))!)]),
        ["volumeM3"] = Math.Round(VolumeM3, 6),
        ["refScale"] = Math.Round(RefScale),
    };
}

public sealed record AlrevioQuote(string Id, string Url, string Shop, IReadOnlyList<AlrevioPrice> Prices,
    int PreviewsSent = 0, string? PreviewProblem = null, string? UploadToken = null);
public sealed record AlrevioPreviewFile(string Name, byte[] Bytes, string ContentType);
public sealed record AlrevioPrice(double Scale, double Price, double Grams, string Text);

/// <summary>where it is now: at the client's end. Status is what they have done with the
/// project; ChosenScale and Price are what they chose and what it costs at that scale.</summary>
public sealed record AlrevioStatus(string Id, string Project, string Status, double? ChosenScale,
    double? Price, string Currency, bool Expired, IReadOnlyList<double> FilesSent, string? ClientCheck)
{
    /// <summary>the client has paid</summary>
    public bool Paid => Status is "paid" or "printing" or "ready" or "delivered";

    /// <summary>a file was sent for the scale the client chose</summary>
    public bool FileSent => ChosenScale is { } s && FilesSent.Any(f => Math.Abs(f - s) < 0.5);

    /// <summary>what you would say about it, one short phrase per part</summary>
    public string Describe()
    {
        // An unknown status is shown as its own text.
        string state = Status switch
        {
            "new" => "not opened yet",
            "viewed" => "opened by the client",
            "claimed" => "the client says they have paid",
            "paid" => "paid",
            "printing" => "printing",
            "ready" => "ready",
            "delivered" => "delivered",
            "cancelled" => "cancelled",
            "expired" => "expired",
            _ => Status,
        };
        var parts = new List<string> { state };

        // The price shows only with a chosen scale, formatted like 1,250 in every culture.
        if (ChosenScale is { } s)
            parts.Add($"client chose 1:{s.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}"
                + (Price is { } p ? $", {Currency} {p.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}" : ""));
        else if (Status is not ("cancelled" or "expired"))
            parts.Add("no scale chosen yet");

        // Any other value, including null, adds nothing.
        if (ClientCheck == "missing") parts.Add("client says something is missing");
        else if (ClientCheck == "ok") parts.Add("client says the model looks right");

        if (ChosenScale is not null) parts.Add(FileSent ? "print file sent" : "print file not sent yet");
        return string.Join(" · ", parts);
    }
}

public sealed class AlrevioException : Exception
{
    public AlrevioException(string message) : base(message) { }
}
