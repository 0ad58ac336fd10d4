/*
 * Adapts the open Revit document to the studio's IStudioHost contract. It lists printable 3D and
 * section views, holds one chosen view, collects a scope of elements through RevitSourceCollector
 * and captures their geometry through MassingCapture. CollectScope passes the shared available map
 * to the collector and records cutMm. IncludedBoundsMm and Capture pass that same map to
 * MassingCapture, so CollectScope is expected to run before them. CutBox turns a 3D view's section
 * box, or a section's crop, into the box that scoping and capture clip against. The pick and
 * select methods move element ids between the studio and Revit's selection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>
/// What the studio needs from Revit: the open document, its 3D views and sections, the selection and
/// geometry capture. Views are offered for 3D and sections only.
/// </summary>
internal sealed class StudioHost : IStudioHost
{
    /// <summary>
    /// The constructor sets this, and UI dereferences it without a null check.
    /// </summary>
    private UIApplication? app;
    /// <summary>
    /// A single map, created once and never replaced, that CollectScope, IncludedBoundsMm and
    /// Capture all hand to the collector and capture code.
    /// </summary>
    private readonly Dictionary<string, SourceResolvedElement> available = new();
    /// <summary>
    /// The section box the last scope's bounds were cut to, in model mm; null when they were not.
    /// </summary>
    private Bounds? cutMm;

    public StudioHost(UIApplication app)
    {
        this.app = app;
        // -1 marks the view as not yet chosen; the ViewId getter resolves it on its first read.
        viewId = -1;
    }

    private UIDocument UI => app!.ActiveUIDocument;
    private Document Doc => UI.Document;

    public string ProjectTitle => Doc.Title;
    /// <summary>
    /// An unsaved document has an empty PathName, so its title serves as the key instead.
    /// </summary>
    public string ProjectKey => string.IsNullOrEmpty(Doc.PathName) ? Doc.Title : Doc.PathName;
    public int SelectedCount => UI.Selection.GetElementIds().Count;

    private IReadOnlyList<PrintView>? views;
    /// <summary>
    /// Built on first read and cached, so views added to the document afterwards are not listed.
    /// </summary>
    public IReadOnlyList<PrintView> Views => views ??= CollectViews();

    /// <summary>
    /// 0 means the active view is neither a non-template 3D view nor a section.
    /// </summary>
    public long ActiveViewId => Printable(UI.ActiveView) ? UI.ActiveView.Id.Value : 0L;

    private long viewId;
    /// <summary>The chosen view — the active view when it's a 3D view or a section,
    /// otherwise the first 3D view. The choice is made once and held.</summary>
    public long ViewId
    {
        // With viewId at -1, a printable active view's id is stored; otherwise the first
        // non-section entry of Views (the alphabetically first 3D view) is stored, or 0 when there
        // is none. A stored 0 is not negative, so that result is held as well.
        get => viewId < 0 ? viewId = ActiveViewId == 0
                ? Views.FirstOrDefault(v => !v.Section)?.Id ?? 0
                : ActiveViewId : viewId;
        set => viewId = value;
    }
    /// <summary>
    /// Looked up on every read; an id of 0, or one no longer in the document, gives null.
    /// </summary>
    private View? View => ViewId == 0 ? null : Doc.GetElement(new ElementId(ViewId)) as View;

    /// <summary>
    /// A qualifying section always counts as active, because CutBox can always derive a box from
    /// its crop.
    /// </summary>
    public bool SectionBoxActive => View switch
    {
        View3D v3 => v3.IsSectionBoxActive,
        ViewSection vs => IsSection(vs),
        _ => false,
    };

    private static bool IsSection(View v) => v is ViewSection && !v.IsTemplate && v.ViewType == ViewType.Section;
    /// <summary>
    /// Templates are excluded, and so are ViewSection views whose ViewType is not Section.
    /// </summary>
    private static bool Printable(View? v) => v is View3D { IsTemplate: false } || v is not null && IsSection(v);

    private List<PrintView> CollectViews()
    {
        var printable = new FilteredElementCollector(Doc).OfClass(typeof(View)).Cast<View>().Where(Printable).ToList();
        // 3D views come first, then sections, each group sorted by name ignoring case; every
        // section is reported with its section box flag set to true.
        return printable.OfType<View3D>().OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(v => new PrintView(v.Id.Value, v.Name, false, v.IsSectionBoxActive))
                .Concat(printable.Where(v => v is not View3D).OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(v => new PrintView(v.Id.Value, v.Name, true, true)))
                .ToList();
    }

    /// The analysis box for the chosen view — its section box, or a section's crop — with a section's
    /// box tightened around what is to fit inside it. Null when there's neither. Caller disposes.
    private BoundingBoxXYZ? CutBox(View view, IEnumerable<SourceResolvedElement>? fit)
    {
        // A 3D view's active box is returned unchanged, and fit is ignored.
        if (view is View3D v3d && v3d.IsSectionBoxActive)
            return v3d.GetSectionBox();

        if (view is not ViewSection section || !IsSection(section))
            return null;

        // The crop's Min and Max are in the crop's own frame, and its Transform maps them into the
        // model.
        var crop = section.CropBox;
        var t = crop.Transform;
        const double far = 10000.0;
        var minX = crop.Min.X;
        var maxX = crop.Max.X;
        var minY = crop.Min.Y;
        var maxY = crop.Max.Y;
        var minZ = crop.Min.Z;
        var maxZ = crop.Max.Z;

        // An inactive crop leaves the section unbounded across its face.
        if (!section.CropBoxActive)
        {
            minX = minY = -far;
            maxX = maxY = far;
        }

        // With far clipping off, the far end is unbounded; which end that is follows the view direction.
        if (section.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING)?.AsInteger() == 0)
        {
            if (t.BasisZ.DotProduct(section.ViewDirection) > 0)
                minZ = -far;
            else
                maxZ = far;
        }

        // The eight corners of the local box, mapped into model coordinates.
        var corners = new List<XYZ>();
        foreach (var x in new[] { minX, maxX })
            foreach (var y in new[] { minY, maxY })
                foreach (var z in new[] { minZ, maxZ })
                    corners.Add(t.OfPoint(new XYZ(x, y, z)));

        // When the section's up axis is vertical and its across axis has a horizontal part, the
        // result is aligned to a frame turned about Z. For BasisX (0.6, 0.8, 0) that frame is X
        // (0.6, 0.8, 0), Y (-0.8, 0.6, 0), Z up. Otherwise the model axes are kept.
        var flat = new XYZ(t.BasisX.X, t.BasisX.Y, 0);
        var basis = Transform.Identity;
        if (flat.GetLength() > 1e-6 && Math.Abs(t.BasisY.Z) > 0.999)
        {
            flat = flat.Normalize();
            basis.BasisX = flat;
            basis.BasisY = XYZ.BasisZ.CrossProduct(flat);
            basis.BasisZ = XYZ.BasisZ;
        }
        // Corners are mapped into that frame before boxing; with the identity frame, a tilted
        // crop's box grows to enclose all eight corners.
        var inv = basis.Inverse;
        var bounds = RevitBounds.BoundsOf(corners.Select(inv.OfPoint));

        // Tighten the box to the fitted elements' extents, with a foot of margin.
        if (fit is not null)
        {
            // Each element's box corners go through its AccumulatedTransform into the model, then
            // into the result frame.
            var fitted = new List<XYZ>();
            foreach (var r in fit)
                using (var bb = r.Element.get_BoundingBox(null))
                    if (bb is not null)
                        fitted.AddRange(RevitBounds.Corners(bb).Select(p => inv.OfPoint(r.AccumulatedTransform.OfPoint(p))));

            if (fitted.Count > 0)
            {
                var elements = RevitBounds.BoundsOf(fitted);
                // The box can only shrink: mins take the larger value and maxes the smaller. For a
                // crop spanning X -50..50 and elements spanning 2..10, X becomes 1..11.
                bounds = new Bounds(
                    Math.Max(bounds.MinX, elements.MinX - 1.0), Math.Max(bounds.MinY, elements.MinY - 1.0),
                    Math.Max(bounds.MinZ, elements.MinZ - 1.0), Math.Min(bounds.MaxX, elements.MaxX + 1.0),
                    Math.Min(bounds.MaxY, elements.MaxY + 1.0), Math.Min(bounds.MaxZ, elements.MaxZ + 1.0));
            }
        }

        // Max is raised to at least Min on each axis, so elements lying outside the crop give a
        // flat box rather than an inverted one.
        return new BoundingBoxXYZ
        {
            Transform = basis,
            Min       = new XYZ(bounds.MinX, bounds.MinY, bounds.MinZ),
            Max       = new XYZ(Math.Max(bounds.MinX, bounds.MaxX), Math.Max(bounds.MinY, bounds.MaxY),
                                Math.Max(bounds.MinZ, bounds.MaxZ)),
        };
    }

    public bool DarkTheme => UIThemeManager.CurrentTheme == UITheme.Dark;

    /// Where the choices are kept. A choice saved under the old MAMP name is picked up once.
    public string SettingsPath
    {
        get
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var path = Path.Combine(appData, "SolraZo", "studio.json");
            var legacy = Path.Combine(appData, "MAMP", "studio.json");
            // The file is copied only while the new one is absent. I/O and permission errors are
            // swallowed, and the new path is returned even if no file exists there.
            if (!File.Exists(path) && File.Exists(legacy))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.Copy(legacy, path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return path;
        }
    }

    private IReadOnlyList<LinkInstanceModel>? links;
    /// <summary>
    /// Collected once and cached for the host's lifetime.
    /// </summary>
    public IReadOnlyList<LinkInstanceModel> Links => links ??= RevitSourceCollector.CollectLinkInstances(Doc);

    public StudioScope CollectScope(SourceScopeDraft draft, Action<string> progress)
    {
        var selection = UI.Selection.GetElementIds().ToList();

        // The selection extent with a selection doesn't need a printable view.
        bool selectionExtent = draft.ExtentMode == GeometryExtentMode.CurrentSelection && selection.Count > 0;
        var view = View;
        // View is null when no view could be chosen, which fails Printable.
        if (!selectionExtent && !Printable(view))
            return new StudioScope([], new Bounds(0, 0, 0, 0, 0, 0),
                "Choose a 3D view or a section under View (or select elements) so SolraZo knows what to print.");

        progress("Finding architectural elements");
        // The box is computed without fitting and disposed when this method returns. Capture
        // builds its own box.
        using var cut = selectionExtent ? null : CutBox(view!, null);
        // cutMm is set only for the section-box extent and cleared otherwise; the early return
        // above leaves the previous value in place.
        cutMm = draft.ExtentMode == GeometryExtentMode.SectionBox && cut is not null ? Millimetres(RevitBounds.Corners(cut)) : null;
        // Under the selection extent View may be null, so the active view is passed instead.
        var decisions = RevitSourceCollector.CollectScope(Doc, view ?? UI.ActiveView, selection, draft, available,
            out var cutBounds, cut, progress);
        if (decisions.Count == 0)
            return new StudioScope([], cutBounds,
                "No printable elements were found in this view. Show walls, floors or roofs, or change the extent.");
        return new StudioScope(decisions, cutBounds);
    }

    /// <summary>
    /// The box in model mm around the elements the decisions include, cut to the section box as the
    /// collected scope's bounds are; a zero box when nothing is included.
    /// </summary>
    public Bounds IncludedBoundsMm(IReadOnlyList<ScopeDecision> decisions)
    {
        var boxes = new List<Bounds>();
        // Each included element's box corners are moved by its AccumulatedTransform and converted
        // to mm, and all the boxes are then unioned.
        foreach (var r in MassingCapture.Included(Doc, decisions, available))
            using (var bb = r.Element.get_BoundingBox(null))
                if (bb is not null) boxes.Add(Millimetres(RevitBounds.Corners(bb).Select(r.AccumulatedTransform.OfPoint)));
        if (boxes.Count == 0) return new Bounds(0, 0, 0, 0, 0, 0);
        var all = Bounds.Union(boxes);
        // When the union and the cut do not overlap, Intersect gives null and the uncut union is
        // returned.
        return cutMm is { } cut ? all.Intersect(cut) ?? all : all;
    }

    /// <summary>The box around points in feet, in millimetres.</summary>
    private static Bounds Millimetres(IEnumerable<XYZ> feet) => RevitBounds.BoundsOf(feet.Select(p => p * 304.8));

    public IReadOnlyList<ScopeDecision>? ReviewScope(IReadOnlyList<ScopeDecision> decisions, bool professional,
        System.Windows.Window owner)
    {
        var review = new ScopeReviewWindow(decisions, new ReviewPreferences { Professional = professional })
        {
            Owner = owner
        };
        // ShowDialog blocks until the review window closes, so Outcome and Decisions are final
        // when they are read.
        review.ShowDialog();
        // Any outcome other than Continue cancels the review.
        return review.Outcome != NavigationOutcome.Continue ? null : review.Decisions;
    }

    public MassingInput Capture(IReadOnlyList<ScopeDecision> decisions, bool clipToSectionBox,
        Action<string> progress, CancellationToken cancel)
    {
        var included = MassingCapture.Included(Doc, decisions, available);
        if (included.Count == 0)
            throw new InvalidOperationException("Nothing is included. Choose a different extent or review the elements.");

        // Without clipping, no box is built and the elements are read whole.
        if (!clipToSectionBox)
            return MassingCapture.Read(included, progress, cancel, out _);

        // Here the included elements are passed as fit, so a section's box is tightened around
        // them. A missing view also reaches the throw, because CutBox returns null for anything
        // that is not a 3D view or a section.
        var clip = CutBox(View!, included)
            ?? throw new InvalidOperationException("The section box is off in this view. Turn it on in Revit (Properties › Section Box), or choose a different extent.");
        try
        {
            var input = MassingCapture.Read(included, progress, cancel, out _, clip);
            // Only inputs captured from a section view carry the SectionView flag.
            return View is ViewSection ? input with { SectionView = true } : input;
        }
        finally { clip.Dispose(); }
    }

    /// <summary>
    /// Admits only elements whose ids are in the set, and refuses every reference pick.
    /// </summary>
    private sealed class PickableFilter : ISelectionFilter
    {
        private readonly HashSet<long> ids;
        public PickableFilter(HashSet<long> ids) => this.ids = ids;
        public bool AllowElement(Element element) => ids.Contains(element.Id.Value);
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    public PickResult? PickInRevit(IReadOnlyList<long> candidates, IReadOnlyList<long> included, bool genericOnly,
        PickPurpose purpose = PickPurpose.Scope)
    {
        // Ids missing from the document are dropped, and with genericOnly only Generic Model
        // category elements remain.
        var pickableIds = candidates
            .Select(id => Doc.GetElement(new ElementId(id)))
            .Where(e => e is not null && (!genericOnly || e.Category?.Id.Value == (long)BuiltInCategory.OST_GenericModel))
            .Select(e => e!.Id.Value)
            .ToHashSet();

        if (pickableIds.Count == 0)
        {
            TaskDialog.Show("SolraZo", genericOnly
                ? "There are no generic models in this scope to pick. Untick \"Pick generic models only\" to pick any element."
                : "Nothing in this scope can be picked in the host model.");
            return null;
        }

        // Included elements that are also pickable start out preselected in the pick session.
        var already = included.Where(pickableIds.Contains)
            .Select(id => new Reference(Doc.GetElement(new ElementId(id)))).ToList();
        try
        {
            var prompt = purpose == PickPurpose.KeepUnderside
                ? "SolraZo: select the elements to keep as modelled (nothing is filled in under them; support them in your slicer). Click or drag a window to add, Shift+click to remove, then click Finish."
                : $"SolraZo: select what to print. Click or drag a window to add, Shift+click to remove, then click Finish. Unselected {(genericOnly ? "generic models" : "elements")} are left out.";
            var result = UI.Selection.PickObjects(ObjectType.Element, new PickableFilter(pickableIds), prompt, already);

            // The first list holds every pickable id. The picked ids are filtered to the pickable
            // set and de-duplicated.
            return new PickResult(pickableIds.ToList(),
                result.Select(r => r.ElementId.Value).Where(pickableIds.Contains).Distinct().ToList(), purpose);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
    }

    public void SelectInRevit(IReadOnlyList<long> ids)
    {
        // Ids of deleted elements are dropped, and the rest replace the current selection.
        var alive = ids.Select(id => new ElementId(id))
            .Where(id => Doc.GetElement(id) is not null).ToList();
        UI.Selection.SetElementIds(alive);
    }
}
