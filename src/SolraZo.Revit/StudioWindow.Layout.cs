/*
 * Builds the studio window in code and holds the members the handlers share: reading the scope from
 * Revit with the user's own choices laid over it, the printer and wall sizes, the recommended and
 * professional settings, saved profiles, and the WPF 3D preview with its legend, camera and cut.
 * Settings, left column: 1 what to print, 2 printer and scale, 3 print model, then the status line
 * and the actions. Right column: the preview, with its toolbar above and the build's notes below.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using SolraZo.Core;

namespace SolraZo.Revit;

public sealed partial class StudioWindow : Window
{
    /// <summary>
    /// Guard flag: while it is true, Changed, Persist and ApplyProfile return at once and
    /// ModeChanged does not save. It is set for the whole constructor and while SaveProfile and
    /// ApplyProfile rewrite controls, so the handlers those writes fire cannot act on half-loaded
    /// values.
    /// </summary>
    private bool loading;
    private readonly Dictionary<DependencyObject, string> helpKeys = new();
    private readonly List<(FrameworkElement Control, string Label, ChamferBorder Badge, string Plan,
        Func<PlanLimits, bool> Allowed)> planRows = new();
    /// <summary>
    /// Legend rows the user switched off, by key; only the Added colouring hides them.
    /// </summary>
    private readonly HashSet<string> hiddenRows = new();
    /// <summary>
    /// Keys of the layers Draw last put into scene, in drawing order; each Draw replaces the whole
    /// list.
    /// </summary>
    private List<string> wpfDrawn = new();
    /// <summary>
    /// Yaw and pitch are in degrees, which Camera converts to radians. Zoom multiplies the camera
    /// distance. The starting pair matches the 3D camera preset, -38 and 28.
    /// </summary>
    private double yaw = -38, pitch = 28, zoom = 1;
    /// <summary>
    /// When true, ApplyCut passes a band height from LayerPitch to Geometry, so the preview is
    /// shaded in print-layer bands; when false it passes 0 and surfaces stay plain.
    /// </summary>
    private bool layerLines;
    private string? progressMessage;
    /// <summary>
    /// The scope as Revit gave it, before the user's choices; scope holds it with them.
    /// </summary>
    private StudioScope collected;
    /// <summary>
    /// The three line-count buttons: index i stands for i + 1 lines, the same mapping Changed uses
    /// when it ticks them.
    /// </summary>
    private readonly RadioButton[] wallLines;
    /// <summary>
    /// The group that holds the drawn preview geometry. It is placed once under the lights in the
    /// viewport, and Draw only swaps its children.
    /// </summary>
    private readonly Model3DGroup scene = new();
    /// <summary>
    /// Prefix that marks a whole-category choice in project.Choices. ShowScope looks up the prefix
    /// plus a decision's category, and the left-out chips store under the same key.
    /// </summary>
    private const string CategoryKey = "Category|";

    /// <summary>
    /// Opens with no pick waiting from Revit.
    /// </summary>
    public StudioWindow(IStudioHost host) : this(host, null) { }

    /// <summary>
    /// Opens the studio for the host's project. A pick made in Revit between two windows comes back as
    /// pickResult and is applied once the scope has been read.
    /// </summary>
    public StudioWindow(IStudioHost host, PickResult? pickResult)
    {
        this.host = host;
        theme = StudioTheme.Light;
        // Settings are loaded from the host's path, and the per-project record is taken from them
        // by the host's project key.
        settings = StudioSettings.Load(host.SettingsPath);
        project = settings.Project(host.ProjectKey);
        pendingPick = pickResult;
        // Print model options are shared across projects, but the railing style always comes from
        // this project.
        options = settings.Options with { Railings = project.Railings };
        // The draft is what CollectScope reads. Its third argument is false only for the
        // BuildingOnly preset, and links and extent come back from the project record.
        draft = new SourceScopeDraft(project.Preset, true, project.Preset != SourcePreset.BuildingOnly, project.Links,
            project.Extent);
        // An empty scope with zero bounds, so scope, collected and modelBounds are never null
        // before RefreshScope runs at the end of the constructor.
        collected = scope = new StudioScope([], modelBounds = new Bounds(0, 0, 0, 0, 0, 0));
        // The saved view is restored only if the host still lists it; otherwise the host keeps its
        // own view.
        if (host.Views.Any(IsView(project.ViewId))) host.ViewId = project.ViewId;
        // Stays true until every control holds its saved value and every handler is attached.
        loading = true;

        Layout.Style(this, "SolraZo Print Studio", 1280, 860);
        theme.Apply(this);
        // Named() registers names here: a window built in code has no name scope of its own.
        NameScope.SetNameScope(this, new NameScope());
        // An implicit style keyed by type, so it reaches every Button in the window, including
        // those made later by Command.
        Resources[typeof(Button)] = new Style(typeof(Button))
        {
            Setters =
            {
                new Setter(PaddingProperty, new Thickness(12, 5, 12, 5)), new Setter(MarginProperty, new Thickness(0, 4, 6, 4)),
                new Setter(BackgroundProperty, B(theme.Panel)), new Setter(BorderBrushProperty, B(theme.Border)),
            },
        };
        // Caps tooltip width so the long help texts wrap instead of running across the screen.
        Resources[typeof(ToolTip)] = new Style(typeof(ToolTip))
        {
            Setters = { new Setter(MaxWidthProperty, 360.0), new Setter(PaddingProperty, new Thickness(10, 8, 10, 8)) },
        };
        // A keyed style, not an implicit one: it reaches only the radio buttons that ask for it by
        // the key Segment.
        Resources["Segment"] = new Style(typeof(RadioButton))
        {
            Setters = { new Setter(MarginProperty, new Thickness(0, 4, 14, 4)), new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center) },
        };

        // The top bar: the mark and the project, then Simple / Professional, the licence, account and help.
        var bar = new DockPanel { Margin = new Thickness(16, 10, 16, 10) };
        // Docked right and added before the brand stack, so the brand stack, as the DockPanel's
        // last child, fills the remaining width.
        var tools = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(tools, Dock.Right);
        beginnerMode = Segment("Simple", "Mode", "SimpleMode");
        proMode = Segment("Professional", "Mode", "ProfessionalMode");
        licenseBadgeText = new TextBlock { FontWeight = FontWeights.SemiBold };
        // The badge's text block is kept in its own field so its wording can be changed without
        // rebuilding the button.
        licenseBadge = Command(licenseBadgeText, LicenseClicked);
        tools.Children.Add(beginnerMode);
        tools.Children.Add(proMode);
        tools.Children.Add(licenseBadge);
        tools.Children.Add(Command("Account", AccountClicked));
        tools.Children.Add(Command("Help", HelpClicked));
        bar.Children.Add(tools);
        bar.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new System.Windows.Shapes.Path { Data = Brand.Logomark, Fill = B(Brand.Forest), Width = 22, Height = 22, Stretch = Stretch.Uniform },
                new TextBlock
                {
                    Text = "Print Studio", FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(10, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                UnitText(host.ProjectTitle, 0),
            },
        });

        // 1: what to print.
        var settingsPanel = new StackPanel { Margin = new Thickness(16, 0, 12, 8) };
        // Card adds a numbered section to settingsPanel and returns the panel its rows go into.
        var what = Card(settingsPanel, "1", "What to print");
        var presetBar = new WrapPanel();
        // One radio button per preset, each with a label and a help topic. IsChecked is set before
        // the Checked handler is attached, so the initial state does not fire PresetChecked.
        // ToArray runs the lazy Select once, so each button is added to presetBar exactly once.
        presets = new (SourcePreset Preset, string Label, string Topic)[]
        {
            (SourcePreset.BuildingOnly, "Building", "building"), (SourcePreset.BuildingAndSite, "Building + site", "building-site"),
            (SourcePreset.BuildingLinksAndSite, "Building + links + site", "links-site"),
        }.Select(p =>
        {
            var b = Segment(p.Label, "Preset", "Preset" + p.Preset);
            b.IsChecked = draft.Preset == p.Preset;
            AttachHelp(b, p.Topic);
            b.Checked += PresetChecked(p.Preset);
            presetBar.Children.Add(b);
            return b;
        }).ToArray();
        what.Children.Add(presetBar);
        viewPicker = new ComboBox();
        // The item's Tag carries the view id, and sections are labelled as such in the list.
        foreach (var v in host.Views)
            viewPicker.Items.Add(new ComboBoxItem { Content = v.Section ? v.Name + " (section)" : v.Name, Tag = v.Id });
        // Picks the item for the current view; if none matches, the box starts with nothing
        // selected.
        viewPicker.SelectedItem = viewPicker.Items.OfType<ComboBoxItem>().FirstOrDefault(IsCurrentView);
        Row(what, "View", "view", viewPicker);
        // Item 0 and item 2 start empty and are filled by UpdateExtentItems. The draft's mode maps
        // CurrentSelection to 1, SectionBox to 2 and anything else to 0. Selected elements is
        // disabled when nothing is selected in Revit.
        extent = new ComboBox
        {
            Items =
            {
                new ComboBoxItem(),
                new ComboBoxItem { Content = $"Selected elements ({host.SelectedCount:N0})", IsEnabled = host.SelectedCount > 0 },
                new ComboBoxItem(),
            },
            SelectedIndex = draft.ExtentMode switch { GeometryExtentMode.CurrentSelection => 1, GeometryExtentMode.SectionBox => 2, _ => 0 },
        };
        UpdateExtentItems();
        FitExtent();
        Row(what, "Extent", "extent", extent);
        linksPanel = new StackPanel();
        // The row is kept so BuildLinks can show it only for the Building + links + site preset.
        linksRow = Row(what, "Linked models", "linked-models", linksPanel, studio: true, top: true);
        siteBox = new CheckBox();
        // RefreshScope shows this row only while the draft includes the site.
        siteRow = Row(what, "Raise site details", "site-relief", siteBox);
        scopeSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        // ShowScope enables this button only when the collected scope holds at least one decision.
        reviewButton = Command("Review elements…", ReviewClicked);
        Row(what, "Elements", "elements", new StackPanel
        {
            Children =
            {
                scopeSummary,
                new WrapPanel { Children = { reviewButton, Command("Pick in Revit…", PickClicked), Command("Refresh", RefreshClicked) } },
            },
        }, top: true);
        // ShowScope hides this label whenever no category chips were made.
        leftOutLabel = HelpLabel("Left out by default: click a category to print it", "left-out");
        leftOutPanel = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        what.Children.Add(leftOutLabel);
        what.Children.Add(leftOutPanel);
        pickGeneric = new CheckBox { IsChecked = project.PickGenericOnly };
        Row(what, "Pick generic models only", "pick-generic", pickGeneric);
        // ShowScope shows this button only while the project holds at least one choice.
        resetChoices = Command("Forget my choices", ClearChoicesClicked);
        resetChoices.HorizontalAlignment = HorizontalAlignment.Left;
        what.Children.Add(resetChoices);

        // 2: printer and scale.
        var printing = Card(settingsPanel, "2", "Printer and scale");
        // No text search: a new name typed for Save as… must not pick the saved profile it begins like.
        profiles = new ComboBox
        {
            IsEditable = true, IsTextSearchEnabled = false, MinWidth = 170, ItemsSource = settings.Profiles.Select(p => p.Name).ToList(),
        };
        // ModeChanged shows this row only in Professional mode.
        profileRow = Row(printing, "Profile", "profile", new StackPanel
        {
            Orientation = Orientation.Horizontal, Children = { profiles, Command("Save as…", SaveProfileClicked) },
        });
        // The names are listed in PrinterPresets.All order, which ApplyProfile relies on when it
        // selects a preset by index.
        printer = new ComboBox { ItemsSource = PrinterPresets.All.Select(p => p.Name).ToList() };
        Row(printing, "Printer", "printer", printer);
        // The three build volume boxes are read through Parse, so a blank box counts as 0 in
        // SuggestScale and a comma counts as the decimal mark.
        bedX = new TextBox { Width = 52 };
        bedY = new TextBox { Width = 52 };
        bedZ = new TextBox { Width = 52 };
        Row(printing, "Build volume", "build-volume", new StackPanel
        {
            Orientation = Orientation.Horizontal, Children = { bedX, UnitText("×", 6, 6), bedY, UnitText("×", 6, 6), WithUnit(bedZ, "mm") },
        });
        // Each standard scale is listed as "1:" plus its formatted value, the same form
        // SuggestScale and ApplyProfile write back.
        scale = new ComboBox { IsEditable = true, Width = 110, ItemsSource = ScaleAdvisor.Standard.Select(s => "1:" + F(s)).ToList() };
        Row(printing, "Scale", "scale", new StackPanel
        {
            Orientation = Orientation.Horizontal, Children = { scale, Command("Best fit", SuggestScaleClicked) },
        });
        // Editable, so any width can be typed. LinesWall reads the typed text, not the selected
        // item.
        nozzle = new ComboBox { IsEditable = true, Width = 80, ItemsSource = new[] { "0.2", "0.25", "0.4", "0.6", "0.8" } };
        Row(printing, "Nozzle", "nozzle", WithUnit(nozzle, "mm"));
        var lines = new WrapPanel();
        // Buttons for 1 to 3 lines, each handing its count to LinesWallClicked. Changed ticks them
        // itself, with syncingWall set around the loop.
        wallLines = Enumerable.Range(1, 3).Select(n =>
        {
            var b = Segment(n == 1 ? "1 line" : n + " lines", "Wall", "Wall" + n);
            b.Checked += LinesWallClicked(n);
            lines.Children.Add(b);
            return b;
        }).ToArray();
        // Only the wrapper that holds the wall box and its unit is hidden in Simple mode; the line
        // buttons stay visible.
        wall = new TextBox { Width = 60 };
        wallSize = WithUnit(wall, "mm");
        // Changed shows this button and the hint only when the wall is thinner than one nozzle
        // line.
        useTypicalWall = Command("Use typical", TypicalWallClicked);
        lines.Children.Add(wallSize);
        lines.Children.Add(useTypicalWall);
        wallHint = UnitText("", 0);
        wallHint.TextWrapping = TextWrapping.Wrap;
        Row(printing, "Thinnest wall", "min-wall", new StackPanel { Children = { lines, wallHint } }, top: true);
        // Written twice: by Changed as an estimate from the scope, and by ShowResult with the
        // built size.
        sizeLine = UnitText("", 0);
        sizeLine.TextWrapping = TextWrapping.Wrap;
        printing.Children.Add(sizeLine);

        // 3: the print model. Simple mode shows the recommendation, Professional mode every setting.
        var model = Card(settingsPanel, "3", "Print model");
        // Simple mode's panel: ModeChanged swaps its wording and the button depending on whether
        // the options still equal the recommendation.
        recommendedText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        useRecommended = Command("Use recommended settings", ResetOptionsClicked);
        useRecommended.HorizontalAlignment = HorizontalAlignment.Left;
        beginnerPanel = new StackPanel { Children = { HelpLabel("Recommended settings", "recommended"), recommendedText, useRecommended } };
        model.Children.Add(beginnerPanel);
        proPanel = new StackPanel();
        model.Children.Add(proPanel);
        pitchBox = new TextBox { Width = 80 };
        sealBox = new TextBox { Width = 80 };
        // Item order matters to the handler that reads the index: keep as modelled first, thicken
        // second.
        thinBox = new ComboBox { Items = { "Keep as modelled", "Thicken to the wall" } };
        splitBox = new CheckBox();
        smartBox = new CheckBox();
        planModelBox = new CheckBox();
        planCutBox = new TextBox { Width = 60 };
        flatBox = new CheckBox();
        alignBox = new CheckBox();
        overhangBox = new CheckBox();
        bridgeBox = new TextBox { Width = 60 };
        stairsBox = new ComboBox { Items = { "Leave out", "Keep" } };
        // In RailingStyle's order: RailingsChanged casts the index.
        railingsBox = new ComboBox { Items = { "Automatic", "Leave out", "As modelled" } };
        kitBox = new CheckBox();
        kitGenericBox = new CheckBox();
        standInBox = new CheckBox();
        mergeBox = new CheckBox();
        // The placeholder shows in an empty box. A blank box parses to null in Parse, which leaves
        // the setting automatic.
        Row(proPanel, "Detail resolution", "detail-resolution", WithUnit(Placeholder(pitchBox, "Automatic"), "mm"));
        Row(proPanel, "Close gaps under", "close-gaps", WithUnit(Placeholder(sealBox, "2 × nozzle"), "mm"));
        Row(proPanel, "Thin parts", "thin-parts", thinBox);
        Row(proPanel, "Split to fit", "split-to-fit", splitBox, studio: true);
        Row(proPanel, "Smart split", "smart-split", smartBox, pro: true);
        Row(proPanel, "Plan model", "plan-model", planModelBox, pro: true);
        // The plan cut height is entered in metres, unlike the other sizes here.
        planCutRow = Row(proPanel, "Plan cut height", "plan-cut", WithUnit(planCutBox, "m"), Indent);
        Row(proPanel, "Flat base", "flat-base", flatBox);
        Row(proPanel, "Line up with walls", "align", alignBox);
        Row(proPanel, "Printable overhangs", "printable-overhangs", overhangBox, pro: true);
        // ShowKeep enables this row only while printable overhangs are on.
        bridgeRow = Row(proPanel, "Bridge openings up to", "bridge-openings", WithUnit(bridgeBox, "mm"), Indent);
        keepText = UnitText("", 0);
        keepClear = Command("Clear", ClearKeepClicked);
        // ShowKeep enables or disables the parent of this panel, the row Row wraps it in, so the
        // panel must be placed through Row before ShowKeep runs.
        keepRow = new StackPanel { Orientation = Orientation.Horizontal, Children = { keepText, Command("Pick…", KeepPickClicked), keepClear } };
        keepText.Margin = new Thickness(0, 0, 8, 0);
        Row(proPanel, "Keep as modelled", "keep-undersides", keepRow, Indent);
        stairsRow = Row(proPanel, "Interior stairs", "interior-stairs", stairsBox);
        Row(proPanel, "Railings", "railings", railingsBox);
        Row(proPanel, "Furniture kit", "furniture-kit", kitBox);
        // The three furniture kit sub-rows, kept together so they can be shown or enabled as one
        // group.
        kitRows = new FrameworkElement[]
        {
            Row(proPanel, "Generic models", "kit-generic", kitGenericBox, Indent),
            Row(proPanel, "Printable pieces", "kit-stand-ins", standInBox, Indent),
            Row(proPanel, "Merge tiny pieces", "kit-merge", mergeBox, Indent),
        };
        var resetAdvanced = Command("Reset to recommended", ResetAdvancedClicked);
        resetAdvanced.HorizontalAlignment = HorizontalAlignment.Left;
        proPanel.Children.Add(resetAdvanced);

        // The status line and the actions, under the settings.
        statusDot = new Border
        {
            Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 5, 8, 0), VerticalAlignment = VerticalAlignment.Top,
        };
        statusTitle = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        // Two lines at most, trimmed with an ellipsis; ShowStatus puts the full text in the status
        // tooltip.
        statusDetail = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = B(theme.Muted), MaxHeight = 54, TextTrimming = TextTrimming.CharacterEllipsis };
        statusTip = Tip("");
        var status = new DockPanel { Margin = new Thickness(0, 0, 0, 6), ToolTip = statusTip };
        DockPanel.SetDock(statusDot, Dock.Left);
        status.Children.Add(statusDot);
        status.Children.Add(new StackPanel { Children = { statusTitle, statusDetail } });
        buildButton = Command("Build preview", BuildClicked);
        saveButton = Command("Save…", SaveClicked);
        orcaButton = Command("Open in OrcaSlicer", SlicerClicked);
        alrevioButton = Command("Order a print…", OrderClicked);
        alrevioOrdersButton = Command("My orders", OrdersClicked);
        // These stay off until ShowResult has a result that can be exported.
        saveButton.IsEnabled = orcaButton.IsEnabled = alrevioButton.IsEnabled = false;
        var actions = new StackPanel
        {
            Margin = new Thickness(16, 8, 12, 12),
            Children =
            {
                status,
                new WrapPanel { Children = { buildButton, saveButton, orcaButton, alrevioButton, alrevioOrdersButton, Command("Close", CloseClicked) } },
            },
        };
        // The actions are docked to the bottom before the scroll viewer is added, so the scroll
        // viewer fills the rest and the buttons stay in view however long the settings grow.
        var left = new DockPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        left.Children.Add(actions);
        left.Children.Add(new ScrollViewer { Content = settingsPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // The preview: a toolbar, the 3D view with its overlays, and the notes.
        overlayToggles = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Camera presets as yaw and pitch in degrees. Top uses 89.9, which falls in Camera's
        // branch for pitch above 89 that replaces the up vector.
        foreach (var (name, y, p) in new[] { ("3D", -38d, 28d), ("Top", 0d, 89.9), ("Front", 0d, 0d), ("Side", 90d, 0d) })
            overlayToggles.Children.Add(Command(name, CameraPreset(y, p)));
        // Index 0 is the Added colouring that ByAdded tests, index 1 is Model. The choice is
        // restored from the string saved in settings.
        colourBy = new ComboBox
        {
            Items = { "What SolraZo did", "Model" }, SelectedIndex = settings.ColourBy == "Model" ? 1 : 0,
            Margin = new Thickness(8, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        AttachHelp(colourBy, "colour-by");
        layerCheck = new CheckBox { Content = "Layer lines", VerticalAlignment = VerticalAlignment.Center };
        AttachHelp(layerCheck, "layer-lines");
        var colourLabel = HelpLabel("Colour by", "colour-by");
        colourLabel.Margin = new Thickness(12, 0, 0, 0);
        colourLabel.VerticalAlignment = VerticalAlignment.Center;
        overlayToggles.Children.Add(colourLabel);
        overlayToggles.Children.Add(colourBy);
        overlayToggles.Children.Add(layerCheck);

        view = new Viewport3D { ClipToBounds = true };
        var light = new Model3DGroup();
        // A grey ambient light and two directional lights from different sides, so faces at
        // different angles come out in different shades.
        light.Children.Add(new AmbientLight(Color.FromRgb(112, 112, 112)));
        light.Children.Add(new DirectionalLight(Color.FromRgb(150, 150, 150), new Vector3D(-0.4, 0.7, -0.6)));
        light.Children.Add(new DirectionalLight(Color.FromRgb(80, 80, 80), new Vector3D(0.5, -0.3, -0.8)));
        // The scene sits inside the lit group, so whatever Draw puts in it is lit without adding
        // lights again.
        light.Children.Add(scene);
        view.Children.Add(new ModelVisual3D { Content = light });
        // Changed enables this button together with the main build button.
        emptyBuild = Command("Build preview", RebuildClicked);
        emptyBuild.HorizontalAlignment = HorizontalAlignment.Center;
        emptyState = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Build a preview to see the model as it will print.", Foreground = B(theme.Muted), Margin = new Thickness(0, 0, 0, 8) },
                    emptyBuild,
                },
            },
        };
        progressText = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 };
        progressTime = UnitText("", 0);
        // Collapsed until a build runs. Its Cancel button is the only control on it.
        progressOverlay = new ChamferBorder
        {
            Fill = B(theme.Panel), Stroke = B(theme.Border), Cut = 12, Padding = new Thickness(20, 16, 20, 16),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
            Child = new StackPanel { Children = { progressText, progressTime, Command("Cancel", CancelClicked) } },
        };
        previewHint = UnitText("Drag to turn, scroll to zoom", 10);
        previewHint.HorizontalAlignment = HorizontalAlignment.Left;
        previewHint.VerticalAlignment = VerticalAlignment.Bottom;
        previewHint.Margin = new Thickness(10, 0, 0, 8);
        // Three auto-sized columns, filled by BuildLayers as swatch, name and share.
        legendRows = new Grid();
        legendRows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        legendRows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        legendRows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        legendPanel = new Border
        {
            Background = B(theme.Panel), BorderBrush = B(theme.Border), BorderThickness = new Thickness(1), Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed, Child = legendRows,
        };
        // The 0 to 1 range is a placeholder until ShowResult sets the maximum to the model's
        // height. A value at the maximum means the whole model. One small step moves the cut by
        // one print layer.
        cutSlider = new Slider
        {
            Orientation = Orientation.Vertical, Minimum = 0, Maximum = 1, Value = 1, Height = 220,
            SmallChange = PrintLayerMm, LargeChange = 1, HorizontalAlignment = HorizontalAlignment.Center,
        };
        AttachHelp(cutSlider, "section");
        cutLabel = UnitText("", 0);
        cutPanel = new StackPanel
        {
            Margin = new Thickness(0, 10, 12, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed, Children = { cutLabel, cutSlider },
        };
        // Ticks every 180 ms once started; CutTimerTick handles the ticks.
        cutTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        // In a Grid, later children draw over earlier ones, so every overlay sits on the 3D view
        // and the progress box sits over everything else.
        viewHost = new Grid
        {
            Background = B(theme.Back), ClipToBounds = true, Children = { view, emptyState, previewHint, legendPanel, cutPanel, progressOverlay },
        };
        var previewFrame = new Border { BorderBrush = B(theme.Border), BorderThickness = new Thickness(1), Child = viewHost };
        notesPanel = new StackPanel();
        var notesScroll = new ScrollViewer { Content = notesPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0) };
        var previewColumn = new Grid { Margin = new Thickness(4, 0, 16, 16) };
        previewColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        previewColumn.RowDefinitions.Add(new RowDefinition());
        previewColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(previewFrame, 1);
        Grid.SetRow(notesScroll, 2);
        previewColumn.Children.Add(overlayToggles);
        previewColumn.Children.Add(previewFrame);
        previewColumn.Children.Add(notesScroll);
        previewColumn.SizeChanged += FitNotes(notesScroll, previewColumn);

        // The top bar spans both columns. The settings column is fixed at 470 and the preview
        // takes the remaining width.
        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition());
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });
        page.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumnSpan(bar, 2);
        Grid.SetRow(left, 1);
        Grid.SetRow(previewColumn, 1);
        Grid.SetColumn(previewColumn, 1);
        page.Children.Add(bar);
        page.Children.Add(left);
        page.Children.Add(previewColumn);
        Content = page;
        // Ticks once a second for ProgressTick.
        progressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        // The saved values, before any handler listens.
        LoadPrinter();
        LoadOptions();
        BuildLinks();
        (settings.Professional ? proMode : beginnerMode).IsChecked = true;
        layerCheck.IsChecked = layerLines;

        viewPicker.SelectionChanged += ViewPicked;
        extent.SelectionChanged += ExtentChanged;
        siteBox.Checked += OptionToggled;
        siteBox.Unchecked += OptionToggled;
        pickGeneric.Checked += GenericOnlyChecked;
        pickGeneric.Unchecked += GenericOnlyUnchecked;
        profiles.SelectionChanged += ProfilePicked;
        printer.SelectionChanged += PrinterChanged;
        foreach (var box in new[] { bedX, bedY, bedZ }) box.TextChanged += PrinterNameChanged;
        scale.SelectionChanged += SettingPicked;
        // An editable ComboBox raises no TextChanged of its own. Its inner text box's event
        // bubbles up, so AddHandler catches typed scales while SelectionChanged catches picks from
        // the list.
        scale.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(SettingTextChanged));
        nozzle.SelectionChanged += NozzlePicked;
        nozzle.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(NozzleTextChanged));
        wall.TextChanged += SettingTextChanged;
        foreach (var box in new[] { pitchBox, sealBox, planCutBox, bridgeBox }) box.TextChanged += OptionTextChanged;
        thinBox.SelectionChanged += OptionPicked;
        stairsBox.SelectionChanged += OptionPicked;
        railingsBox.SelectionChanged += RailingsChanged;
        // Every option checkbox goes through OptionToggled for both ticking and unticking.
        foreach (var box in new[] { splitBox, flatBox, smartBox, alignBox, planModelBox, kitBox, kitGenericBox, standInBox, mergeBox, overhangBox })
        {
            box.Checked += OptionToggled;
            box.Unchecked += OptionToggled;
        }
        beginnerMode.Checked += SimpleModeChecked;
        proMode.Checked += ProfessionalModeChecked;
        colourBy.SelectionChanged += ColourByChanged;
        layerCheck.Checked += LayerLinesChecked;
        layerCheck.Unchecked += LayerLinesUnchecked;
        viewHost.SizeChanged += ViewSizeChanged;
        viewHost.MouseLeftButtonDown += ViewMouseDown;
        viewHost.MouseLeftButtonUp += ViewMouseUp;
        viewHost.MouseMove += ViewMouseMove;
        viewHost.MouseWheel += ViewMouseWheel;
        cutSlider.ValueChanged += CutChanged;
        // PreviewMouseWheel tunnels to the slider before viewHost's bubbling MouseWheel, so
        // CutWheel sees a scroll over the slider first.
        cutSlider.PreviewMouseWheel += CutWheel;
        cutTimer.Tick += CutTimerTick;
        progressTimer.Tick += ProgressTick;
        PreviewKeyDown += HelpKeyDown;
        Closing += WindowClosing;
        Closed += ReleaseGpu;

        // From here Changed and Persist act. ModeChanged therefore saves the settings once on
        // opening.
        loading = false;
        ModeChanged();
        ShowLicense();
        // The problem starts as "forced" for the case where ForceWpfPreview skips the GPU.
        // Otherwise GpuPreview.Open replaces it with its own reason when it returns null.
        var problem = "forced";
        if (!ForceWpfPreview) gpu = GpuPreview.Open(viewHost, GpuFailed, out problem);
        if (gpu == null) UseWpfPreview(problem);
        // The first read of the scope, which also applies any pick that came back from Revit.
        RefreshScope(false);
    }

    // A button that runs the handler.
    Button Command(object content, RoutedEventHandler click)
    {
        // The handler is attached before the button is returned, so every Command button acts on
        // its first click.
        var b = new Button { Content = content };
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Null for a blank field; text that is no number throws FormatException, which ReadOptions
    /// answers with its hint. A comma counts as the decimal mark.
    /// </summary>
    double? Parse(string text) => string.IsNullOrWhiteSpace(text) ? null
        : double.Parse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// The result tells whether the browser opened, which OpenPricing uses to choose its fallback.
    /// </summary>
    bool OpenUrl(string url) => StudioHelp.Open(url);

    void OpenPricing()
    {
        var url = StudioHelp.Site + "/pricing";
        // When no browser opens, the address is shown in the status line instead.
        if (!OpenUrl(url)) ShowStatus(Level.Warn, "Could not open your browser", "The plans are at " + url);
    }

    void ShowStatus(Level level, string title, string detail)
    {
        // Neutral and any other level share the muted dot colour. Only Neutral keeps the title in
        // the ink colour, while every other level colours the title like the dot.
        var color = level switch
        {
            Level.Good => theme.Good, Level.Warn => theme.Warn, Level.Bad => theme.Bad, _ => theme.Muted,
        };
        statusDot.Background = B(color);
        statusTitle.Text = title;
        statusTitle.Foreground = B(level == Level.Neutral ? theme.Ink : color);
        statusDetail.Text = detail;
        // The detail may be cut short on the line; the tip holds all of it.
        statusTip.Content = detail.Length == 0 ? title : title + "\n" + detail;
    }

    /// <summary>
    /// Reads the scope from Revit for the draft, then lays the user's choices and any pick waiting
    /// from Revit over it. Reread also drops the captured geometry, so the next build reads the model
    /// again even when the scope comes back the same.
    /// </summary>
    void RefreshScope(bool reread)
    {
        // Each progress step from the host is written to the status detail while the scope is
        // read.
        collected = host.CollectScope(draft, step => statusDetail.Text = step);
        // A KeepUnderside pick replaces the keep list outright. Any other pick rules on every
        // candidate, not only on the picked ones: with candidates {1, 2, 3} and {2} picked, 2
        // becomes Include and 1 and 3 become Exclude, all with the PickedInRevit reason.
        if (pendingPick is { } pick)
        {
            if (pick.Purpose == PickPurpose.KeepUnderside) project.KeepUndersides = pick.Picked.ToList();
            else
                // Only the host model's elements can be picked, so their decisions carry no link name.
                foreach (var d in collected.Decisions.Where(d => string.IsNullOrEmpty(d.LinkInstanceName) && pick.Candidates.Contains(d.ElementId)))
                    project.Choices[d.Key] = new(pick.Picked.Contains(d.ElementId) ? ScopeChoice.Include : ScopeChoice.Exclude, PickedInRevit);
            // Cleared so that later refreshes do not apply the same pick again.
            pendingPick = null;
            ShowKeep();
        }
        // Dropping the input key makes the next build read the geometry again.
        if (reread) inputKey = null;
        // With a result on screen, this makes Changed say that what to print changed rather than
        // that the settings changed.
        scopeStale = result != null;
        siteRow.Visibility = draft.IncludeSite ? Visibility.Visible : Visibility.Collapsed;
        // The order matters: Persist stores the draft, ShowScope builds scope from collected, and
        // Changed then reads the new scope's counts and bounds.
        Persist();
        ShowScope();
        Changed();
    }

    /// <summary>
    /// The collected scope with the user's choices: an element's own choice first, then its
    /// category's, which only reaches elements the rules leave out. Its bounds are those of what
    /// is included now, which Best fit and the printed size measure.
    /// </summary>
    void ShowScope()
    {
        // An element's own key wins. A category key is looked up only for decisions the rules
        // excluded. Example: with the chip ticked for a category, an excluded element in it
        // becomes Include with that category choice's reason, while an element the rules already
        // include is left alone.
        scope = collected with
        {
            Decisions = collected.Decisions.Select(d =>
                project.Choices.TryGetValue(d.Key, out var c)
                || d.Choice == ScopeChoice.Exclude && project.Choices.TryGetValue(CategoryKey + d.Category, out c)
                    ? d with { Choice = c.Choice, Reason = c.Reason, UserOverride = true } : d).ToList(),
        };
        // The bounds are worked out again from what is included now, so Best fit and the size line
        // track the user's choices.
        scope = scope with { ModelBoundsMm = host.IncludedBoundsMm(scope.Decisions) };
        // A problem reported by the collection replaces the counts, and the sentence about waiting
        // generic models appears only when some decisions are undecided.
        scopeSummary.Text = collected.Problem ?? $"{scope.Included:N0} elements print, {scope.Excluded:N0} are left out"
            + (scope.Undecided > 0 ? $" and {scope.Undecided:N0} generic models wait for you to pick them." : ".");
        reviewButton.IsEnabled = scope.Decisions.Count > 0;
        resetChoices.Visibility = project.Choices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        leftOutPanel.Children.Clear();
        // Chips come from collected, not scope, so a category switched on by its chip keeps a
        // ticked chip and can be switched off again.
        foreach (var category in collected.Decisions.Where(d => d.Choice == ScopeChoice.Exclude).GroupBy(d => d.Category).OrderBy(g => g.Key))
        {
            var key = CategoryKey + category.Key;
            var chip = new CheckBox
            {
                Content = $"{category.Key} ({category.Count():N0})", IsChecked = project.Choices.ContainsKey(key),
                Margin = new Thickness(0, 2, 12, 2),
            };
            chip.Click += (_, _) =>
            {
                // Remove returns false when the key is absent, and then the Include choice is
                // added. So each click toggles between no choice and Include.
                if (!project.Choices.Remove(key)) project.Choices[key] = new(ScopeChoice.Include, ChosenCategory);
                Persist();
                ShowScope();
                Changed();
            };
            leftOutPanel.Children.Add(chip);
        }
        leftOutLabel.Visibility = leftOutPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowKeep()
    {
        // Keeping undersides is part of printable overhangs, as is bridging openings.
        bridgeRow.IsEnabled = ((UIElement)keepRow.Parent).IsEnabled = options.PrintableOverhangs;
        var count = project.KeepUndersides.Count;
        // Reads "Nothing picked" for none, "1 element" for one, and a formatted count otherwise.
        keepText.Text = count == 0 ? "Nothing picked" : count == 1 ? "1 element" : $"{count:N0} elements";
        keepClear.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Reacts to new input: the wall's lines, the printed size and what to do next. A preview that
    /// no longer matches the settings stays up until the next build.
    /// </summary>
    void Changed()
    {
        // Does nothing while controls are being loaded.
        if (loading) return;
        var (profile, error) = Profile();
        // The first line count from 1 to 3 whose total matches the wall within 1e-6;
        // FirstOrDefault gives 0 for none. Example: with a 0.4 nozzle, a 0.8 wall gives 2 and a
        // 1.0 wall gives 0, so no line button stays ticked.
        wallLineCount = profile == null ? 0
            : Enumerable.Range(1, 3).FirstOrDefault(n => Math.Abs(n * profile.Nozzle - profile.MinWall) < 1e-6);
        // syncingWall is set only around this loop, so the wall-line handler can tell these ticks
        // from a user's click.
        syncingWall = true;
        for (var i = 0; i < wallLines.Length; i++) wallLines[i].IsChecked = wallLineCount == i + 1;
        syncingWall = false;
        // Thin means below one line. Example: a 0.3 wall with a 0.4 nozzle.
        var thin = profile != null && profile.MinWall < profile.Nozzle - 1e-6;
        wallHint.Text = thin ? "Thinner than one line of your nozzle: it will not print." : "";
        wallHint.Visibility = useTypicalWall.Visibility = thin ? Visibility.Visible : Visibility.Collapsed;
        sizeLine.Text = "";
        // An estimate from the current scope's bounds and the scale, before any build. A profile
        // error or an empty scope leaves the line blank.
        if (profile != null && scope.Included > 0)
        {
            var printed = ScaleAdvisor.Printed(scope.ModelBoundsMm, profile.Scale);
            var parts = ScaleAdvisor.PartsNeeded(printed, profile);
            sizeLine.Text = $"Prints about {printed.X:0} × {printed.Y:0} × {printed.Z:0} mm"
                + (parts > 1 ? $", in {parts} parts." : ", in one piece.");
        }
        // Building needs a valid printer profile, valid options and at least one included element.
        buildButton.IsEnabled = emptyBuild.IsEnabled = error == null && optionsError == null && scope.Included > 0;
        // The first problem in this order decides the message: printer errors, then option errors,
        // then a collection problem, then an empty scope, then an out-of-date preview, and only
        // then Ready.
        if (error != null) ShowStatus(Level.Bad, "Check the printer and scale", error);
        else if (optionsError != null) ShowStatus(Level.Bad, "Check the print model settings", optionsError);
        else if (collected.Problem != null) ShowStatus(Level.Warn, "Nothing to print yet", collected.Problem);
        else if (scope.Included == 0)
            ShowStatus(Level.Warn, "Nothing to print yet", "Every element is left out. Click a category, review the elements or pick in Revit.");
        else if (result != null)
            ShowStatus(Level.Neutral, scopeStale ? "What to print changed" : "Settings changed", "Press Rebuild to bring the preview up to date.");
        else ShowStatus(Level.Good, "Ready", "Press Build preview to see the model as it will print.");
    }

    /// <summary>Saves the window's choices with the rest of the settings.</summary>
    void Persist()
    {
        // Saves nothing while loading.
        if (loading) return;
        // Printer, nozzle, wall and scale are saved only when the profile reads cleanly. Options,
        // preset, extent and links are saved in any case.
        if (Profile().profile is { } p)
        {
            (settings.PrinterName, settings.BedX, settings.BedY, settings.BedZ) = (p.Printer, p.BedX, p.BedY, p.BedZ);
            (settings.Nozzle, settings.MinWall, project.Scale) = (p.Nozzle, p.MinWall, p.Scale);
        }
        settings.Options = options;
        project.Preset = draft.Preset;
        project.Extent = draft.ExtentMode;
        // With no links selected, an empty list is stored.
        project.Links = draft.SelectedLinkInstancePaths?.ToList() ?? new();
        settings.Save(host.SettingsPath);
    }

    void ModeChanged()
    {
        var pro = settings.Professional;
        proPanel.Visibility = profileRow.Visibility = wallSize.Visibility = pro ? Visibility.Visible : Visibility.Collapsed;
        beginnerPanel.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        // Recommended carries this project's railings, so a railing choice alone does not count as
        // the user's own settings.
        var own = options != Recommended();
        recommendedText.Text = own
            ? "Your own settings from Professional mode are in use."
            : "SolraZo fills interiors, closes gaps, thickens thin parts, sits the model flat and splits it to fit your printer.";
        useRecommended.Visibility = own ? Visibility.Visible : Visibility.Collapsed;
        // While loading, the mode is shown but not saved.
        if (!loading) settings.Save(host.SettingsPath);
    }

    /// <summary>The settings SolraZo recommends, with the railings this project chose.</summary>
    MassingOptions Recommended() => new(Railings: project.Railings);

    void NozzleChanged()
    {
        // A wall set in lines keeps its lines at the new nozzle width.
        if (!loading && wallLineCount > 0) wall.Text = F(LinesWall(wallLineCount));
        Changed();
    }

    /// <summary>Three lines of the nozzle: the strong wall, as the settings start out.</summary>
    double TypicalWall() => LinesWall(3);

    /// <summary>
    /// The nozzle text is read with a comma as the decimal mark. Text that is not a positive number
    /// falls back to the saved nozzle. Example: "0,4" with three lines gives 1.2.
    /// </summary>
    double LinesWall(int count) => count * (double.TryParse(nozzle.Text.Trim().Replace(',', '.'), NumberStyles.Float,
        CultureInfo.InvariantCulture, out var n) && n > 0 ? n : settings.Nozzle);

    /// <summary>Sets the largest standard scale at which the scope prints in one piece.</summary>
    void SuggestScale()
    {
        // Only the bed sizes matter for the fit: the other profile values are filled with 1, and
        // blank boxes count as 0.
        PrintProfile bed;
        try
        {
            // Parse throws FormatException for text that is not a number, and the catch below
            // answers it.
            bed = new PrintProfile(1, Parse(bedX.Text) ?? 0, Parse(bedY.Text) ?? 0, Parse(bedZ.Text) ?? 0, 1);
        }
        catch (FormatException)
        {
            ShowStatus(Level.Bad, "Check the printer and scale", "Enter the build volume as numbers, such as 256.");
            return;
        }
        if (scope.Included == 0)
        {
            ShowStatus(Level.Warn, "Nothing to fit yet", "Choose what to print first, then press Best fit.");
            return;
        }
        // Written in the same "1:" form as the list, which raises the scale box's change handlers
        // like a typed value.
        scale.Text = "1:" + F(ScaleAdvisor.Suggest(scope.ModelBoundsMm, bed));
    }

    /// <summary>Stores the printer, scale and print model settings under the name in the Profile box.</summary>
    void SaveProfile()
    {
        // Nothing is saved unless the name is non-empty and the printer settings read cleanly.
        var name = profiles.Text.Trim();
        var (profile, error) = Profile();
        if (name.Length == 0 || profile == null)
        {
            ShowStatus(Level.Warn, "The profile was not saved", error ?? "Type a name in the Profile box, then press Save as….");
            return;
        }
        // Any profile with the same name is replaced rather than kept as a duplicate.
        settings.Profiles.RemoveAll(p => p.Name == name);
        settings.Profiles.Add(new StudioProfile(name, profile, options));
        settings.Save(host.SettingsPath);
        // Resetting the list and selecting the new name would call ApplyProfile, which returns at
        // once while loading is true.
        loading = true;
        profiles.ItemsSource = settings.Profiles.Select(p => p.Name).ToList();
        profiles.SelectedItem = name;
        loading = false;
        ShowStatus(Level.Good, "Profile saved", $"\"{name}\" holds your printer, scale and print model settings.");
    }

    void ApplyProfile()
    {
        if (loading || profiles.SelectedIndex < 0) return;
        // The selected index matches settings.Profiles because the list's items were built from
        // that list in the same order.
        var saved = settings.Profiles[profiles.SelectedIndex];
        var p = saved.Printer;
        // Every control is filled while loading is true, and ModeChanged and Changed run once at
        // the end instead of once per field.
        loading = true;
        (bedX.Text, bedY.Text, bedZ.Text) = (F(p.BedX), F(p.BedY), F(p.BedZ));
        (nozzle.Text, wall.Text, scale.Text) = (F(p.Nozzle), F(p.MinWall), "1:" + F(p.Scale));
        // The profile's own printer, by name, as LoadPrinter selects the saved one.
        printer.SelectedIndex = Math.Max(0, PrinterPresets.All.ToList().FindIndex(x => x.Name == p.Printer));
        // The profile's options are taken, but railings remain this project's choice.
        options = saved.Options with { Railings = project.Railings };
        LoadOptions();
        loading = false;
        ModeChanged();
        Changed();
    }

    /// <summary>A box per link of the project; ticking one reads the scope again.</summary>
    void BuildLinks()
    {
        // Cleared first, so calling this again does not duplicate the boxes.
        linksPanel.Children.Clear();
        foreach (var link in host.Links)
        {
            var box = new CheckBox
            {
                Content = link.IsLoaded ? link.InstanceName : $"{link.InstanceName} (not loaded)", IsEnabled = link.IsLoaded,
                IsChecked = draft.SelectedLinkInstancePaths?.Contains(link.InstancePath) == true, Margin = new Thickness(0, 2, 0, 2),
            };
            // The link's path is removed and then added back only if the box is ticked, so the
            // list never holds it twice. The new draft then reads the scope again.
            box.Click += (_, _) =>
            {
                var paths = (draft.SelectedLinkInstancePaths ?? []).Where(p => p != link.InstancePath).ToList();
                if (box.IsChecked == true) paths.Add(link.InstancePath);
                draft = draft with { SelectedLinkInstancePaths = paths };
                RefreshScope(false);
            };
            linksPanel.Children.Add(box);
        }
        // Links that are not loaded are listed but cannot be ticked; a project without links gets
        // a single line of text.
        if (host.Links.Count == 0) linksPanel.Children.Add(UnitText("This project has no linked models.", 0));
        linksRow.Visibility = draft.Preset == SourcePreset.BuildingLinksAndSite ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Looks at the model from yaw and pitch, far enough back for it to fill the view at zoom 1.
    /// </summary>
    void Camera()
    {
        // The camera circles the centre of modelBounds at half the box's diagonal, with a floor of
        // 1.
        var b = modelBounds;
        var center = new Point3D((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2, (b.MinZ + b.MaxZ) / 2);
        var radius = Math.Max(1, Math.Sqrt(b.X * b.X + b.Y * b.Y + b.Z * b.Z) / 2);
        double y = yaw * Math.PI / 180, p = pitch * Math.PI / 180;
        // At yaw 0 and pitch 0 this is (0, -1, 0), so the camera stands on the -Y side looking
        // along +Y. As pitch nears 90 it moves overhead.
        var front = new Vector3D(Math.Sin(y) * Math.Cos(p), -Math.Cos(y) * Math.Cos(p), Math.Sin(p));
        // Straight down, the vertical up vector is lost, so the compass heading stands in for it.
        var up = Math.Abs(pitch) > 89 ? new Vector3D(-Math.Sin(y), Math.Cos(y), 0) : new Vector3D(0, 0, 1);
        // The field of view is horizontal: a view wider than tall moves back to keep the model's height in.
        var aspect = viewHost.ActualHeight > 0 ? Math.Max(1, viewHost.ActualWidth / viewHost.ActualHeight) : 1;
        // A 40° view has a 20° half-angle, so radius / sin 20° fits the bounding sphere. Example:
        // radius 100 gives about 292 for a square view and about 585 when the view is twice as
        // wide as it is tall.
        var distance = radius / Math.Sin(20 * Math.PI / 180) * aspect * zoom;
        // The near and far planes scale with the distance, so zooming keeps the whole model
        // between them.
        view.Camera = new PerspectiveCamera(center + front * distance, -front, up, 40)
        {
            NearPlaneDistance = distance / 100, FarPlaneDistance = distance + radius * 4,
        };
    }

    /// <summary>
    /// True for the first colouring, What SolraZo did.
    /// </summary>
    bool ByAdded => colourBy.SelectedIndex == 0;

    /// <summary>
    /// The legend's rows that are drawn, each in its colour: in Model colouring every row takes the
    /// model's colour.
    /// </summary>
    List<(string Key, MassingMesh Mesh, Color Color)> Layers() => result == null ? new()
        : MassingLegend.Rows(result).Where(r => IsRowShown(r.Key))
            .Select(r => (r.Key, r.Mesh, ByAdded ? LayerColor(r.Key) : LayerColor("Model"))).ToList();

    /// <summary>
    /// Any key not listed, Model included, takes the neutral stone colour.
    /// </summary>
    static Color LayerColor(string key) => key switch
    {
        "Thickened" => Color.FromRgb(232, 150, 40),
        "Sealed" => Color.FromRgb(70, 130, 220),
        "Overhang" => Brand.MintVivid,
        "Furniture" => Color.FromRgb(150, 110, 200),
        _ => Color.FromRgb(222, 218, 208),
    };

    /// <summary>
    /// The legend beside the preview, then the preview itself. In Added colouring a row can be
    /// clicked to hide what it shows.
    /// </summary>
    void BuildLayers()
    {
        // The whole legend is rebuilt on every call, both rows and row definitions, so a toggle
        // never leaves stale rows behind.
        legendRows.Children.Clear();
        legendRows.RowDefinitions.Clear();
        legendPanel.Visibility = result != null && ByAdded ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rows are still listed, in the muted colour, so they can be clicked back on.
        if (result != null && ByAdded)
            foreach (var row in MassingLegend.Rows(result))
            {
                var line = legendRows.RowDefinitions.Count;
                legendRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var swatch = new Border { Width = 12, Height = 12, Background = B(LayerColor(row.Key)), Margin = new Thickness(0, 0, 8, 0) };
                var name = new TextBlock { Text = row.Name, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 2, 12, 2) };
                var share = UnitText($"{row.Share:0%}", 0);
                Recolour(name, IsRowShown(row.Key) ? null : theme.Muted)();
                SetTip(name, row.Explanation);
                // Handled, so the press does not start a turn of the view, whose capture would keep the
                // release from the row.
                name.MouseLeftButtonDown += (_, e) => e.Handled = true;
                name.MouseLeftButtonUp += (_, _) =>
                {
                    // Remove returns false when the row was shown, and then the row is hidden;
                    // either way the legend and the preview are redrawn.
                    if (!hiddenRows.Remove(row.Key)) hiddenRows.Add(row.Key);
                    BuildLayers();
                };
                foreach (var (cell, column) in new (FrameworkElement, int)[] { (swatch, 0), (name, 1), (share, 2) })
                {
                    Grid.SetRow(cell, line);
                    Grid.SetColumn(cell, column);
                    legendRows.Children.Add(cell);
                }
            }
        // The legend is drawn before the preview, so the drawing follows the hidden rows just
        // changed.
        ApplyCut();
    }

    /// <summary>
    /// Shows the whole model when the slider sits at its maximum, otherwise the cut height in mm
    /// above the model's base.
    /// </summary>
    void CutText() => cutLabel.Text = cutSlider.Value >= cutSlider.Maximum ? "Whole model" : $"Cut at {cutSlider.Value:0.0} mm";

    /// <summary>
    /// Draws the preview: the whole model with the slider at the top, else what lies below the cut
    /// with its cut faces filled, worked out away from the window. Only the latest cut is shown.
    /// </summary>
    async void ApplyCut()
    {
        // Any earlier cut still running is cancelled and the version is moved on, even with the
        // GPU preview active, so older work never draws.
        cutCancel?.Cancel();
        var version = ++cutVersion;
        if (gpu != null) return;
        var layers = Layers();
        // 0 turns the band shading off in Geometry.
        var lines = layerLines ? LayerPitch(modelBounds.Z) : 0;
        if (cutSlider.Value >= cutSlider.Maximum)
        {
            section = null;
            Draw(layers.Select(l => (l.Key, new[] { Geometry(l.Mesh, l.Color, lines, 0) })).ToList());
            return;
        }
        // The slider measures from the model's base, so the cut plane sits at the lowest Z plus
        // the slider value.
        var z = modelBounds.MinZ + cutSlider.Value;
        var cancel = (cutCancel = new CancellationTokenSource()).Token;
        try
        {
            var cut = await Task.Run(() => layers.Select(l =>
            {
                var pieces = MassingSection.Cut(l.Mesh, z, PrintLayerMm, cancel);
                // Color.Multiply scales alpha as well, so alpha is set back to 255 to keep the cut
                // faces opaque.
                var cap = Color.Multiply(l.Color, 0.7f);
                cap.A = 255;
                return (l.Key, Models: new[] { Geometry(pieces.Below, l.Color, lines, 0), Geometry(pieces.Cap, cap, 0, 0) });
            }).ToList(), cancel);
            // A newer call has started since this one, so its result is dropped.
            if (version != cutVersion) return;
            GeometryModel3D[] Of(params string[] keys) => cut.Where(c => keys.Contains(c.Key)).SelectMany(c => c.Models).ToArray();
            // Overhang fill is what stands in for supports; closed gaps bridge openings.
            section = (Of("Model", "Thickened", "Furniture"), Of("Overhang"), Of("Sealed"));
            Draw(cut);
        }
        catch (OperationCanceledException) { }
    }

    void Draw(List<(string Key, GeometryModel3D[] Models)> layers)
    {
        // The drawn models are replaced outright and never added to the old ones.
        scene.Children.Clear();
        foreach (var model in layers.SelectMany(l => l.Models)) scene.Children.Add(model);
        wpfDrawn = layers.Select(l => l.Key).ToList();
    }

    /// <summary>
    /// Draws result in the preview: the model, legend, cut slider, size and notes, and opens the
    /// actions that need a built model.
    /// </summary>
    void ShowResult()
    {
        // Without a result there is nothing to show.
        if (result == null) return;
        modelBounds = result.PrintBoundsMm;
        scopeStale = false;
        emptyState.Visibility = Visibility.Collapsed;
        cutPanel.Visibility = Visibility.Visible;
        // The maximum is never below one print layer, so a flat model still gets a slider with
        // room to move. Setting the value to the maximum shows the whole model first.
        cutSlider.Maximum = Math.Max(PrintLayerMm, modelBounds.Z);
        cutSlider.Value = cutSlider.Maximum;
        CutText();
        // Unlike the estimate in Changed, this gives the built size, the tile count and the
        // triangle count.
        sizeLine.Text = $"Prints {modelBounds.X:0} × {modelBounds.Y:0} × {modelBounds.Z:0} mm"
            + (result.Tiles.Count > 1 ? $", in {result.Tiles.Count} parts" : ", in one piece") + $", {result.Triangles:N0} triangles.";
        notesPanel.Children.Clear();
        foreach (var note in result.Notes)
        {
            var links = new WrapPanel();
            // Read more appears only for notes that have a help topic.
            if (StudioHelp.ForNote(note.Code) is { } topic)
            {
                var more = Layout.BackButton("Read more");
                more.Click += (_, _) => OpenHelp(topic);
                links.Children.Add(more);
            }
            // An opening the engine kept or closed has Keep it open / Close it: the answer is kept in the
            // project's choices under the opening's code, and the next build takes it.
            if (MassingEngine.ParseOpeningCode(note.Code, true) is { } opening)
                foreach (var (text, open) in new[] { ("Keep it open", true), ("Close it", false) })
                {
                    var answer = Layout.BackButton(text);
                    answer.Click += (_, _) =>
                    {
                        project.Choices[MassingEngine.OpeningCode(opening.X, opening.Y, opening.Z, false)] =
                            new(open ? ScopeChoice.Include : ScopeChoice.Exclude, ChosenInReview);
                        Persist();
                        Changed();
                    };
                    links.Children.Add(answer);
                }
            // Select in Revit appears only when the note names elements.
            if (note.ElementIds.Count > 0)
            {
                var select = Layout.BackButton($"Select in Revit ({note.ElementIds.Count:N0})");
                select.Click += (_, _) => host.SelectInRevit(note.ElementIds);
                links.Children.Add(select);
            }
            notesPanel.Children.Add(new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 8),
                Children =
                {
                    new TextBlock
                    {
                        Text = note.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                        Foreground = B(note.Kind == MassingNoteKind.Blocking ? theme.Bad : theme.Ink),
                    },
                    new TextBlock { Text = note.Detail, TextWrapping = TextWrapping.Wrap, Foreground = B(theme.Muted) },
                    links,
                },
            });
        }
        buildButton.Content = "Rebuild";
        // All three export actions follow the result's Exportable flag.
        saveButton.IsEnabled = orcaButton.IsEnabled = alrevioButton.IsEnabled = result.Exportable;
        ShowStatus(result.Exportable ? Level.Good : Level.Warn, result.Exportable ? "Ready to save" : "This model cannot be saved yet",
            result.Exportable ? "The preview shows the model as it will print." : "Read the notes under the preview.");
        // The legend and the preview are drawn first, then the camera is aimed at the new bounds.
        BuildLayers();
        Camera();
    }

    /// <summary>Takes the WPF 3D path for the preview, saying why, and draws any result on it.</summary>
    void UseWpfPreview(string problem)
    {
        // Keeps the reason and releases any GPU preview before the WPF drawing takes over.
        gpuProblem = problem;
        gpu?.Dispose();
        gpu = null;
        SetTip(previewHint, "Drawn with " + PreviewRenderer);
        // A result already built is redrawn on the WPF path at once.
        if (result != null) BuildLayers();
    }

    /// <summary>
    /// The mesh as a model, raised by lift mm. With lines above 0 it is shaded in bands that many
    /// mm high, as the print's layers show; it is frozen, so it may be made away from the window.
    /// </summary>
    internal static GeometryModel3D Geometry(MassingMesh mesh, Color color, double lines, double lift)
    {
        // Vertices come as flat x, y, z triples. The loop stops before a trailing incomplete
        // triple, and lift is added to every Z.
        var v = mesh.Vertices;
        var points = new Point3DCollection(mesh.VertexCount);
        var bands = new PointCollection(lines > 0 ? mesh.VertexCount : 0);
        for (var i = 0; i + 2 < v.Length; i += 3)
        {
            points.Add(new Point3D(v[i], v[i + 1], v[i + 2] + lift));
            // With bands on, the texture coordinates are x and z in units of the band height, so
            // one texture unit spans one band. Example: with a band height of 2 mm, a point at z 7
            // lands at 3.5.
            if (lines > 0) bands.Add(new Point(v[i] / lines, (v[i + 2] + lift) / lines));
        }
        var geometry = new MeshGeometry3D { Positions = points, TriangleIndices = new Int32Collection(mesh.Indices) };
        Brush brush = new SolidColorBrush(color);
        if (lines > 0)
        {
            // One band per texture unit, repeated: the colour, darkening at its top edge.
            var edge = Color.Multiply(color, 0.82f);
            edge.A = 255;
            geometry.TextureCoordinates = bands;
            brush = new LinearGradientBrush(new GradientStopCollection { new(color, 0), new(color, 0.8), new(edge, 1) },
                new Point(0, 0), new Point(0, 1))
            {
                MappingMode = BrushMappingMode.Absolute, SpreadMethod = GradientSpreadMethod.Repeat,
            };
        }
        var material = new DiffuseMaterial(brush);
        // The back faces use the same material, so the insides opened by a cut are filled rather
        // than left invisible.
        var model = new GeometryModel3D(geometry, material) { BackMaterial = material };
        // Frozen so the model can be made on ApplyCut's worker thread and used on the window's
        // thread.
        model.Freeze();
        return model;
    }

    /// <summary>
    /// The height of one shaded band for a print this tall: print layers, grouped so a tall print
    /// shows at most about a hundred bands.
    /// </summary>
    internal static double LayerPitch(double heightMm) =>
        PrintLayerMm * Math.Max(1, Math.Ceiling(heightMm / PrintLayerMm / 100));
}
