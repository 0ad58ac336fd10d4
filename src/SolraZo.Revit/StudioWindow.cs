/*
 * Holds the per-window state of a WPF studio window: the host, theme and settings objects it was
 * given, the current scope and massing data, references to every control, and the state of the 3D
 * preview. Its read-only properties show how the preview works. When a GPU preview object exists,
 * its answers are used. When it is null, they fall back to WPF 3D state: the drawn-layer list, the
 * section models and any recorded GPU problem text.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows.Controls;
using SolraZo.Core;

namespace SolraZo.Revit;

public sealed partial class StudioWindow : Window
{
    /// <summary>
    /// Readonly, so these four are set only during construction and stay the same object for the
    /// window's lifetime.
    /// </summary>
    private readonly IStudioHost host;
    private readonly StudioTheme theme;
    private readonly StudioSettings settings;
    private readonly StudioProjectSettings project;
    private SourceScopeDraft draft;
    private StudioScope scope;
    private PickResult? pendingPick;
    /// <summary>
    /// Nullable and reassignable: input, result and their key strings start out null until a
    /// massing input or result is stored.
    /// </summary>
    private MassingInput? input;
    private string? inputKey;
    private MassingResult? result;
    private string? resultKey;
    private string? buildError;
    private double? suggestedPitch;
    private LeaseResult? lastLease;
    private MassingResult? countedExport;
    /// <summary>
    /// Each control reference from here on is readonly, so code outside construction can change a
    /// control's text, items or visibility but can never swap in a new control.
    /// </summary>
    private readonly TextBlock scopeSummary;
    private readonly TextBlock sizeLine;
    private readonly TextBlock statusTitle;
    private readonly TextBlock statusDetail;
    private readonly TextBlock licenseBadgeText;
    private readonly TextBlock previewHint;
    private readonly TextBlock progressText;
    private readonly TextBlock progressTime;
    private readonly Border statusDot;
    private readonly Border emptyState;
    private readonly ChamferBorder progressOverlay;
    private readonly Button buildButton;
    private readonly Button saveButton;
    private readonly Button reviewButton;
    private readonly Button licenseBadge;
    private readonly Button emptyBuild;
    private readonly ComboBox printer;
    private readonly ComboBox scale;
    private readonly ComboBox nozzle;
    private readonly ComboBox extent;
    private readonly ComboBox viewPicker;
    private readonly TextBox bedX;
    private readonly TextBox bedY;
    private readonly TextBox bedZ;
    private readonly TextBox wall;
    private readonly TextBox pitchBox;
    private readonly TextBox sealBox;
    private readonly TextBox bridgeBox;
    private readonly ComboBox thinBox;
    private readonly ComboBox stairsBox;
    private readonly ComboBox railingsBox;
    private readonly CheckBox splitBox;
    private readonly CheckBox flatBox;
    private readonly CheckBox siteBox;
    private readonly CheckBox smartBox;
    private readonly CheckBox alignBox;
    private readonly CheckBox planModelBox;
    private readonly CheckBox kitBox;
    private readonly CheckBox kitGenericBox;
    private readonly CheckBox standInBox;
    private readonly CheckBox mergeBox;
    private readonly CheckBox overhangBox;
    private readonly TextBox planCutBox;
    private readonly FrameworkElement planCutRow;
    private readonly FrameworkElement profileRow;
    private readonly FrameworkElement linksRow;
    private readonly FrameworkElement siteRow;
    private readonly FrameworkElement stairsRow;
    private readonly FrameworkElement bridgeRow;
    /// <summary>
    /// An array because several kit rows are handled as a group rather than through separate
    /// fields.
    /// </summary>
    private readonly FrameworkElement[] kitRows;
    private readonly TextBlock leftOutLabel;
    private readonly TextBlock recommendedText;
    private readonly Button useRecommended;
    private readonly ToolTip statusTip;
    private readonly WrapPanel leftOutPanel;
    private readonly TextBlock wallHint;
    private readonly Button useTypicalWall;
    private readonly FrameworkElement wallSize;
    private int wallLineCount;
    private bool syncingWall;
    private readonly CheckBox pickGeneric;
    private readonly Button resetChoices;
    private readonly StackPanel keepRow;
    private readonly TextBlock keepText;
    private readonly Button keepClear;
    private readonly StackPanel linksPanel;
    private readonly StackPanel notesPanel;
    private readonly StackPanel proPanel;
    private readonly StackPanel beginnerPanel;
    private readonly RadioButton[] presets;
    private readonly RadioButton beginnerMode;
    private readonly RadioButton proMode;
    private readonly Viewport3D view;
    /// <summary>
    /// Stays null when no GPU preview is in use; DrawnLayers, SectionShown and PreviewRenderer then
    /// read the WPF fallbacks instead.
    /// </summary>
    private GpuPreview? gpu;
    /// <summary>
    /// Only shown when gpu is null, where PreviewRenderer gives "WPF 3D (" + gpuProblem + ")", or
    /// plain "WPF 3D" if this is also null.
    /// </summary>
    private string? gpuProblem;
    private readonly Grid viewHost;
    private readonly Slider cutSlider;
    private readonly TextBlock cutLabel;
    private readonly FrameworkElement cutPanel;
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher thread that owns the window, so its handlers
    /// can touch controls directly.
    /// </summary>
    private readonly DispatcherTimer cutTimer;
    private readonly Button orcaButton;
    private readonly Button alrevioButton;
    private readonly Button alrevioOrdersButton;
    private readonly WrapPanel overlayToggles;
    private readonly ComboBox colourBy;
    private readonly CheckBox layerCheck;
    private readonly Border legendPanel;
    private readonly Grid legendRows;
    private readonly ComboBox profiles;
    private readonly DispatcherTimer progressTimer;
    private MassingOptions options;
    /// <summary>
    /// Nullable because no cancellable operation may be running; a new source has to be created for
    /// each one, since a cancelled source cannot be reset.
    /// </summary>
    private CancellationTokenSource? work;
    private Point? drag;
    private Bounds modelBounds;
    private bool scopeStale;
    private string? openTip;
    private string? optionsError;
    private const double LabelWidth = 146;
    private const double Indent = 12;
    /// <summary>
    /// Static, so setting it affects every StudioWindow in the process, not just one instance.
    /// </summary>
    public static bool ForceWpfPreview { get; set; }
    /// <summary>
    /// The null-coalescing operator picks the GPU preview's list whenever gpu is set, even if that
    /// list is empty, and falls back to wpfDrawn only when gpu is null or its Drawn is null.
    /// </summary>
    public IReadOnlyList<string> DrawnLayers { get { return gpu?.Drawn ?? wpfDrawn; } }
    /// <summary>
    /// Whether the cross-section is being drawn right now.
    /// </summary>
    public bool SectionShown { get { return gpu?.SectionDrawn ?? section != null; } }
    /// <summary>
    /// Graphics path used by the canvas.
    /// </summary>
    public string PreviewRenderer { get { return (gpu?.Description) ?? ("WPF 3D" + (gpuProblem != null ? " (" + gpuProblem + ")" : "")); } }
    /// <summary>
    /// Gets where the pack was written, or null before it has been saved.
    /// </summary>
    public string? SavedPath { get; private set; }
    /// <summary>
    /// Gets the element pick waiting for the host to run.
    /// </summary>
    public PickRequest? PickRequest { get; private set; }
    /// <summary>
    /// These three label strings are compile-time constants, so every place that uses one shows
    /// exactly the same text.
    /// </summary>
    private const string ChosenCategory = "Category included by you";
    private const string PickedInRevit = "Picked in Revit";
    private const string ChosenInReview = "Your choice";
    /// <summary>
    /// Null until a cross-section exists; with no GPU preview, SectionShown is true exactly when
    /// this tuple is non-null.
    /// </summary>
    private (GeometryModel3D[] Model, GeometryModel3D[] Supports, GeometryModel3D[] Bridges)? section;
    private int cutVersion;
    /// <summary>
    /// Kept apart from work, so cancelling a section job and cancelling the main job are separate
    /// actions.
    /// </summary>
    private CancellationTokenSource? cutCancel;
    /// <summary>
    /// A constant layer height in millimetres, set at compile time.
    /// </summary>
    private const double PrintLayerMm = 0.2;
    /// <summary>
    /// Nullable, so null can mean "not yet looked up" while an empty list is still a distinct
    /// answer.
    /// </summary>
    private IReadOnlyList<SlicerInstall>? slicers;
}
