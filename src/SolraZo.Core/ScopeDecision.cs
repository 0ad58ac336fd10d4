namespace SolraZo.Core;

/// <summary>One row per candidate element. <c>Choice</c> is the answer.</summary>
public record ScopeDecision(
    long ElementId,
    string Category,
    string Family,
    string Type,
    ScopeChoice Choice,
    string Reason,
    bool UserOverride = false,
    ScopeChoice? EnclosureChoice = null,
    // Disambiguating key for linked elements; null = host element.
    string? SourceKey = null,
    string? DocumentTitle = null,
    string? LinkInstanceName = null,
    bool IsSite = false)
{
    /// <summary>The key overrides/links/exports use.</summary>
    public string Key => SourceKey ?? ElementId.ToString();

    /// <summary>The id as the report shows it (linked copies carry the instance name).</summary>
    public string DisplayId => string.IsNullOrEmpty(LinkInstanceName)
        ? ElementId.ToString()
        : $"[{DocumentTitle ?? "Link"}:{LinkInstanceName}]:{ElementId}";
}

/// <summary>Per-source triangle counts; rows with <c>Cell</c> belong to one cell slice.</summary>
public record ExportCounts(
    int Parts,
    long Triangles,
    int? Cell = null,
    long[]? SourceIds = null);
