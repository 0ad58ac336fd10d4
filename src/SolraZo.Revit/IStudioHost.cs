using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>What the studio window asks of Revit. Picking in Revit is left to the command, between windows.</summary>
public interface IStudioHost
{
    string ProjectTitle { get; }
    string ProjectKey { get; }
    int SelectedCount { get; }
    IReadOnlyList<PrintView> Views { get; }
    long ActiveViewId { get; }
    long ViewId { get; set; }
    bool SectionBoxActive { get; }
    bool DarkTheme { get; }
    string SettingsPath { get; }
    IReadOnlyList<LinkInstanceModel> Links { get; }
    StudioScope CollectScope(SourceScopeDraft draft, Action<string> progress);
    Bounds IncludedBoundsMm(IReadOnlyList<ScopeDecision> decisions);
    IReadOnlyList<ScopeDecision>? ReviewScope(IReadOnlyList<ScopeDecision> decisions, bool professional,
        System.Windows.Window owner);
    MassingInput Capture(IReadOnlyList<ScopeDecision> decisions, bool clipToSectionBox, Action<string> progress,
        CancellationToken cancel);
    void SelectInRevit(IReadOnlyList<long> ids);
}
