/*
 * Runs the native massing engine and turns its numeric status into a result or a typed exception.
 * Build validates settings, serializes them with MassingWire, passes the bytes to NativeEngine and
 * decodes the reply. PrintBounds and Fits check a capture's scaled extents against a printer bed,
 * and OpeningCode and ParseOpeningCode turn an opening's position into a pipe-separated code and
 * back.
 */
using System;
using System.Globalization;
using System.Threading;

namespace SolraZo.Core;

/// <summary>Engine orchestration. Revit-free and safe on Revit's main thread.</summary>
public static class MassingEngine
{
    /// <summary>Run the native engine over a source value captured on Revit's main thread.</summary>
    public static MassingResult Build(
        MassingInput input,
        PrintProfile profile,
        MassingOptions options,
        Action<string>? progress,
        CancellationToken cancel,
        long maxDetail = MassingOptions.DefaultMaxDetail)
    {
        // Validation runs first, so a bad profile or option throws before any native call.
        profile.Validate();
        options.Validate();
        var (status, payload) = NativeEngine.Build(
            MassingWire.Request(input, profile, options, maxDetail), progress, cancel);

        // Status 0 is success, 1 is cancellation, 2 is a model over the detail limit and 3 is
        // rejected input; any other value is a generic failure that uses the engine's message when
        // the payload carries one.
        switch (status)
        {
            case 0: return MassingWire.ReadResult(payload);
            case 1: throw new OperationCanceledException(cancel);
            case 2:
                var (message, detail) = MassingWire.ReadError(payload);
                throw new MassingTooLargeException(message, detail);
            case 3: throw new ArgumentException(MassingWire.ReadError(payload).Message);
            default:
                throw new InvalidOperationException(payload.Length == 0
                    ? "The SolraZo engine stopped unexpectedly."
                    : MassingWire.ReadError(payload).Message);
        }
    }

    #region Opening choice code

    /// <summary>
    /// Coordinates are rounded to whole numbers in invariant culture, so (12.4, 3.6, 0, closed)
    /// gives "Opening|12|4|0|1".
    /// </summary>
    public static string OpeningCode(double x, double y, double z, bool closed) =>
        FormattableString.Invariant($"Opening|{x:0}|{y:0}|{z:0}|{(closed ? 1 : 0)}");

    public static OpeningChoice? ParseOpeningCode(string code, bool open)
    {
        // Anything other than five fields headed "Opening" with numeric coordinates yields null;
        // the open state comes from the argument, not the fifth field.
        var parts = code.Split('|');
        if (parts.Length != 5 || parts[0] != "Opening") return null;
        var invariant = CultureInfo.InvariantCulture;
        if (!double.TryParse(parts[1], NumberStyles.Float, invariant, out var x) ||
            !double.TryParse(parts[2], NumberStyles.Float, invariant, out var y) ||
            !double.TryParse(parts[3], NumberStyles.Float, invariant, out var z))
            return null;
        return new OpeningChoice(x, y, z, open);
    }

    #endregion

    /// <summary>World-space bounds that the engine will actually write for <paramref name="input"/>.</summary>
    public static Bounds PrintBounds(MassingInput input, PrintProfile profile)
    {
        // Coordinates are divided by the profile's scale, so with Scale 100 a vertex at x 2500
        // maps to 25.
        var scale = 1.0 / profile.Scale;
        double minX = double.PositiveInfinity, minY = minX, minZ = minX,
               maxX = double.NegativeInfinity, maxY = maxX, maxZ = maxX;
        foreach (var mesh in input.Meshes)
            for (var v = 0; v < mesh.Xyz.Length; v += 3)
            {
                minX = Math.Min(minX, mesh.Xyz[v]); maxX = Math.Max(maxX, mesh.Xyz[v]);
                minY = Math.Min(minY, mesh.Xyz[v + 1]); maxY = Math.Max(maxY, mesh.Xyz[v + 1]);
                minZ = Math.Min(minZ, mesh.Xyz[v + 2]); maxZ = Math.Max(maxZ, mesh.Xyz[v + 2]);
            }
        // With no vertices the minimum stays infinite.
        if (!double.IsFinite(minX))
            throw new ArgumentException("No source geometry was captured.");
        return new Bounds(minX * scale, minY * scale, minZ * scale,
                          maxX * scale, maxY * scale, maxZ * scale);
    }

    /// <summary>
    /// A size equal to the bed dimension still fits.
    /// </summary>
    public static bool Fits(Bounds b, PrintProfile p) =>
        b.X <= p.BedX && b.Y <= p.BedY && b.Z <= p.BedZ;
}
