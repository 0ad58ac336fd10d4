/*
 * Declares immutable records for choosing which sources are included and for summarizing that
 * choice; by default a draft includes only the building, uses the active 3D view extent and leaves
 * a 50 mm terrain base unapproved.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolraZo.Core
{
    /// <summary>User-reviewed source scope. IDs describe rooted Revit element paths, never display names.</summary>
    public record SourceScopeDraft(SourcePreset Preset = SourcePreset.BuildingOnly, bool IncludeBuilding = true, bool IncludeSite = false,
        IReadOnlyList<string>? SelectedLinkInstancePaths = null, GeometryExtentMode ExtentMode = GeometryExtentMode.Active3DView,
        bool TerrainBaseApproved = false, double TerrainBaseThicknessMm = 50);

    /// <summary>
    /// Holds counts of included and excluded sources, their combined bounds and a readable
    /// description; nothing here derives it from a draft.
    /// </summary>
    public record SourceScopeSummary(int IncludedSources, int ExcludedSources, Bounds CombinedBoundsMm, string Description);
}
