/*
 * Treats a door subcategory label as non-physical when it names a swing, a clearance, a mounting
 * space or an opening zone.
 */
namespace SolraZo.Core;

using System;
using System.Linq;
using System.Text.RegularExpressions;

public static class DoorGeometryRules
{
    /// <summary>Yerel etiket veya SubCategory üzerinden kapı kanadı dışı göstergeler.</summary>
    public static bool IsNonPhysical(string? subcategory)
    {
        if (string.IsNullOrWhiteSpace(subcategory)) return false;
        // Collapses punctuation runs to single spaces, so "Door_Swing-Lines" becomes "door swing
        // lines" and hyphenated phrases still match.
        var lower = Regex.Replace(subcategory.ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ").Trim();
        var words = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Any(w => w is "swing" or "swings" or "clearance" or "clearances")
            || lower.Contains("mounting space", StringComparison.Ordinal)
            || lower.Contains("opening zone", StringComparison.Ordinal);
    }
}
