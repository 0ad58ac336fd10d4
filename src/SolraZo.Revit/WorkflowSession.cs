/*
 * Holds the state a multi-step Revit workflow carries between its steps: inputs, drafts, analysis
 * and geometry results, and the keys or fingerprints stored beside them. Document, UIDocument and
 * ProjectTitle are not stored; each access reads them through the application's active document.
 * Dependent state is dropped in a chain, where ResetEnclosure clears the interior state through
 * InvalidateInterior before clearing its own fields. Dispose releases the geometry snapshot and
 * every replacement proposal, so the session owns those objects.
 */
using Autodesk.Revit.UI; using SolraZo.Core;
namespace SolraZo.Revit;
internal sealed class WorkflowSession : IDisposable
{
    public UIApplication Application { get; }
    /// <summary>
    /// Read on each access, so it follows whichever document is active at that moment, not the one
    /// active at construction.
    /// </summary>
    public UIDocument UIDocument => Application.ActiveUIDocument;
    public Autodesk.Revit.DB.Document Document => UIDocument.Document;
    public string ProjectTitle => Document.Title;
    public int SelectedCount { get; set; }
    public SetupDraft? SetupDraft { get; set; }
    public bool? PreviousUseSelection { get; set; }
    public PrintProfile? Profile { get; set; }
    public SourceScopeDraft? SourceDraft { get; set; }
    public SourceScopeSummary? SourceSummary { get; set; }
    public IReadOnlyList<LinkInstanceModel>? AvailableLinks { get; set; }
    public Dictionary<string,SourceResolvedElement> AvailableElements { get; } = [];
    public IReadOnlyList<SourceResolvedElement>? ApprovedResolvedElements { get; set; }
    public List<ScopeDecision>? ScopeDecisions { get; set; }
    public IReadOnlyList<Autodesk.Revit.DB.Element>? ApprovedElements { get; set; }
    public AnalysisReport? AnalysisReport { get; set; }
    public PreparationDraft? PreparationDraft { get; set; }
    public EnclosureReference? EnclosureReference { get; set; }
    public ExteriorInput? EnclosureCapture { get; set; }
    public ScopeDecision[]? EnclosureScope { get; set; }
    public InteriorPreparationResult? InteriorResult { get; set; }
    public string? InteriorFingerprint { get; set; }
    public HashSet<string> ClosureApprovals { get; } = [];
    /// <summary>
    /// The result, its fingerprint and the closure approvals are cleared together, so no approvals
    /// remain once the result is dropped.
    /// </summary>
    public void InvalidateInterior() { InteriorResult = null; InteriorFingerprint = null; ClosureApprovals.Clear(); }
    public void ResetEnclosure() { InvalidateInterior(); EnclosureReference = null; EnclosureCapture = null; EnclosureScope = null; }
    public ExteriorInput? ExteriorInput { get; set; }
    public ExteriorResult? ExteriorResult { get; set; }
    public ExteriorOptions? LastExteriorOptions { get; set; }
    public PrintProfile? LastExteriorProfile { get; set; }
    public RemodelingOptions? RemodelingRules { get; set; }
    public RepresentationSession? RepresentationSession { get; set; }
    public IReadOnlyList<RepresentationDecision>? BatchDraft { get; set; }
    public bool VisitedBatchRepresentation { get; set; }
    public List<RepresentationIssue>? CurrentRepresentationIssues { get; set; }
    public List<RepresentationIssue> PendingRepresentationIssues { get; } = [];
    public ReviewPreferences ReviewPreferences { get; } = new();
    public Dictionary<long,ReplacementProposal> Replacements { get; } = [];
    public HashSet<long> Originals { get; } = [];
    public List<GeometryFailure> Failures { get; } = [];
    public Dictionary<long,long> TriangleContributions { get; } = [];
    /// <summary>
    /// Default massing options hold ThinPartPolicy.Thicken, two true flags and 0.6. Fields
    /// left null remain unset here.
    /// </summary>
    public MassingOptions MassingOptions { get; set; } = new MassingOptions(null, null, ThinPartPolicy.Thicken, true, true, 0.6);
    public GeometrySnapshot? GeometrySnapshot { get; set; }
    public ExportOptionsDraft? ExportOptionsDraft { get; set; }
    public MassingInput? MassingInput { get; set; }
    public string? MassingInputKey { get; set; }
    public MassingCapture.Timing? MassingCaptureTiming { get; set; }
    public MassingResult? MassingResult { get; set; }
    public string? MassingResultKey { get; set; }
    public bool MassingAutoCoarsened { get; set; }
    public string? LastSaveFolder { get; set; }
    /// <summary>
    /// SelectedCount is read once from the selection at construction and changes only if a caller
    /// sets it.
    /// </summary>
    public WorkflowSession(UIApplication application) { Application=application; SelectedCount=application.ActiveUIDocument.Selection.GetElementIds().Count; }
    /// <summary>
    /// After the first call the snapshot is null and the dictionary is empty, so a later call
    /// disposes nothing more.
    /// </summary>
    public void Dispose() { GeometrySnapshot?.Dispose(); GeometrySnapshot=null; foreach(ReplacementProposal item in Replacements.Values) item.Dispose(); Replacements.Clear(); }
}
