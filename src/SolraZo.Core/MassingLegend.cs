using System;
using System.Collections.Generic;
using System.Linq;

namespace SolraZo.Core;

/// <summary>
/// One row of a printable model's legend board: what a printed tile is made
/// of and how much of it there is.
/// </summary>
public sealed record MassingLegendRow(
    string Key,
    string Name,
    string Explanation,
    double VolumeMm3,
    double Share,
    MassingMesh Mesh);

/// <summary>
/// Splits a built model's volume into the model itself, the three repairs and
/// the furniture kit. If the repairs and the kit together come to more than
/// the total, they are scaled down to fit, and the model row gets whatever
/// remains.
/// </summary>
public static class MassingLegend
{
    /// <summary>
    /// The legend for a whole printed pass: the model, the three repairs and
    /// the furniture kit. Rows with nothing in them are dropped, except the
    /// model itself.
    /// </summary>
    public static IReadOnlyList<MassingLegendRow> Rows(MassingResult r)
    {
        var total = r.Tiles.Sum(t => t.Check.VolumeMm3);
        var unit = r.UnitVolumeMm3;
        // The kit's volume: the layer-0 tiles, counted only when a kit was built.
        var kitVolume = r.KitPieces.Count > 0
            ? r.Tiles.Where(t => t.Layer == 0).Sum(t => t.Check.VolumeMm3)
            : 0;

        // With no volume at all, every share is 0 rather than a division by zero.
        double Share(double v) => total > 0 ? v / total : 0;

        // The repair amounts are counts of UnitVolumeMm3; an amount of 12 with a unit of 8 mm³
        // gives 96 mm³.
        var thickened = r.ThickenedAmount * unit;
        var sealed_ = r.SealedAmount * unit;
        var overhang = r.OverhangAmount * unit;
        var parts = thickened + sealed_ + overhang + kitVolume;

        // The parts cannot claim more than the whole, otherwise the model
        // row would go negative.
        if (parts > total && parts > 0)
        {
            // Every part shrinks by the same factor: a total of 100 mm³ against parts of 125 mm³
            // gives 0.8, so the parts add up to exactly 100 and the model row gets 0.
            var scale = total / parts;
            thickened *= scale;
            sealed_ *= scale;
            overhang *= scale;
            kitVolume *= scale;
            parts = total;
        }

        // Clamped so the model row never shows a negative volume.
        var modelVolume = Math.Max(0, total - parts);

        var p = r.Preview;
        // The furniture sits on the tail of the model's index buffer, so its
        // indices are taken off the end of the model mesh.
        var model = p.Model;
        var furnitureIndexCount = p.Furniture.Indices.Length;
        // If the furniture has more indices than the model, the model mesh is kept whole.
        if (furnitureIndexCount > 0 && furnitureIndexCount <= model.Indices.Length)
        {
            // The vertex array is kept as it is; only the trailing indices are dropped.
            var kept = model.Indices.Length - furnitureIndexCount;
            model = new MassingMesh(model.Vertices,
                model.Indices.Take(kept).ToArray());
        }

        var rows = new List<MassingLegendRow>
        {
            new("Model", "Your model",
                "Walls, floors, roofs and everything else from Revit, with enclosed interiors filled solid.",
                modelVolume, Share(modelVolume), model),

            new("Thickened", "Thickened",
                "Parts thinner than the thinnest printable wall, made thick enough to print.",
                thickened, Share(thickened), p.Thickened),

            new("Sealed", "Closed gaps",
                "Openings too narrow to print cleanly, closed.",
                sealed_, Share(sealed_), p.Sealed),

            new("Overhang", "Overhang fill",
                "Slopes added under overhangs so they print without supports.",
                overhang, Share(overhang), p.Overhang),

            new("Furniture", "Furniture kit",
                "Furniture printed as separate numbered pieces on their own plates.",
                kitVolume, Share(kitVolume), p.Furniture),
        };

        // Empty rows are dropped, except the model itself.
        return rows.Where(x => x.Key == "Model" || (x.VolumeMm3 > 0 && x.Mesh.TriangleCount > 0))
                   .ToList();
    }
}
