using System.Text.Json;

namespace SolraZo.Core;

// What the Studio remembers between launches: printer, model-wide options and
// per-project settings (scale, preset, extent, linked files).
public sealed class StudioSettings
{
    public string PrinterName { get; set; } = "Bambu Lab A1";
    public double BedX { get; set; } = 256;
    public double BedY { get; set; } = 256;
    public double BedZ { get; set; } = 256;
    public double Nozzle { get; set; } = 0.4;
    public double MinWall { get; set; } = 1.2;
    /// <summary>
    /// Defaults used when no settings file exists or a stored one omits this property.
    /// </summary>
    public MassingOptions Options { get; set; } = new(null, null, ThinPartPolicy.Thicken, true, true, MassingOptions.DefaultSiteRelief);

    // User-saved custom printers. Kept SEPARATE
    // from the built-in PrinterPresets.All, which stays immutable.
    public List<StudioProfile> Profiles { get; set; } = new();

    // True once this workstation has opened Pro once — the Pro default then
    // applies to every project; before that a pre-existing Starter project
    // keeps its simple view (no change on update).
    public bool Professional { get; set; }

    public Dictionary<string, StudioProjectSettings> Projects { get; set; } = new();

    // Where the last save was written — opening the save dialog
    // next time starts in the same folder.
    public string? LastSaveFolder { get; set; }

    // The preview's colouring: "Added" shows what SolraZo added in colour, "Model" the model alone.
    public string ColourBy { get; set; } = "Added";

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public PrintProfile Profile(double scale) =>
        new(scale, BedX, BedY, BedZ, MinWall, Nozzle, PrinterName);

    /// <summary>
    /// Creates and stores an empty entry on first access, so reading a project also adds it to
    /// Projects.
    /// </summary>
    public StudioProjectSettings Project(string key) =>
        Projects.TryGetValue(key, out var p) ? p : Projects[key] = new();

    public static StudioSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // A file containing JSON null yields defaults instead of a null object.
                return JsonSerializer.Deserialize<StudioSettings>(File.ReadAllText(path)) ?? new();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Corrupt or unreadable settings start fresh rather than blocking Studio startup.
        }

        return new();
    }

    public void Save(string path)
    {
        try
        {
            // Assumes path includes a directory; a bare file name gives an empty directory name
            // here.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes to a temporary file then moves it over the target, so a failed write leaves
            // the previous settings intact.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Settings save failure doesn't block application on read-only or permission-locked drives.
        }
    }
}

public sealed class StudioProjectSettings
{
    /// <summary>
    /// Null means no scale has been saved for this project yet.
    /// </summary>
    public double? Scale { get; set; }
    public SourcePreset Preset { get; set; }
    public GeometryExtentMode Extent { get; set; }
    public List<string> Links { get; set; } = new();
    /// <summary>
    /// The view printed from; 0 until one is chosen.
    /// </summary>
    public long ViewId { get; set; }
    public RailingStyle Railings { get; set; }
    // A pick in Revit offers generic models only.
    public bool PickGenericOnly { get; set; } = true;
    /// <summary>
    /// What the user chose against the rules, by decision key; a left-out category chosen whole is
    /// keyed "Category|" and its name; an opening answered in the notes is keyed by its opening code,
    /// Include keeping it open.
    /// </summary>
    public Dictionary<string, StudioChoice> Choices { get; set; } = new();
    // Elements kept as modelled underneath: printable overhangs fill nothing in under them.
    public List<long> KeepUndersides { get; set; } = new();
}

/// <summary>One choice the user made in the studio, and the reason the scope shows for it.</summary>
public sealed record StudioChoice(ScopeChoice Choice, string Reason);
