/*
 * Reports whether a door subcategory name marks swing, clearance, mounting-space or opening-zone
 * content.
 */
using System;
using System.Linq;

namespace SolraZo.Core;

public static class DoorGeometryRules
{
    public static bool IsNonPhysical(string? subcategory)
    {
        if (string.IsNullOrWhiteSpace(subcategory)) return false;
        // Punctuation runs become spaces, so "Door_Swing-Left" becomes "door swing left" and
        // matches the word "swing"; "swinging" does not match.
        var norm = System.Text.RegularExpressions.Regex.Replace(
            subcategory.ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ").Trim();
        return norm.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                   .Any(w => w == "swing" || w == "swings" || w == "clearance" || w == "clearances")
            || norm.Contains("mounting space", StringComparison.Ordinal)
            || norm.Contains("opening zone", StringComparison.Ordinal);
    }
}
