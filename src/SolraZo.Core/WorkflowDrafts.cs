namespace SolraZo.Core;

/// <summary>
/// Draft text and choices for transferring the setup panel through remounts.
/// </summary>
/// <param name="ScopeIndex">Print-scope selection index.</param>
/// <param name="ScaleText">Model scale text.</param>
/// <param name="PrinterIndex">Printer preset selection index.</param>
/// <param name="BuildWidthText">Build-volume width text.</param>
/// <param name="BuildDepthText">Build-volume depth text.</param>
/// <param name="BuildHeightText">Build-volume height text.</param>
/// <param name="MinWallText">Minimum wall text.</param>
/// <param name="NozzleText">Nozzle diameter text.</param>
/// <param name="Profile">Resolved printer characteristics.</param>
public record SetupDraft(
    int ScopeIndex = 0,
    string ScaleText = "1:100",
    int PrinterIndex = 0,
    string BuildWidthText = "220",
    string BuildDepthText = "220",
    string BuildHeightText = "250",
    string MinWallText = "1.2",
    string NozzleText = "0.4",
    PrintProfile? Profile = null);

/// <summary>
/// Draft text and choices for preparation panel transfer through remounts.
/// </summary>
public record PreparationDraft(
    PreparationMode Mode = PreparationMode.ExteriorSolid,
    string RecessText = "0.4",
    ExteriorOptions? Options = null);

/// <summary>
/// Draft text and choices for export panel transfer through remounts.
/// </summary>
public record ExportOptionsDraft(
    ExportMode Mode = ExportMode.WholeModelStl,
    bool SplitChecked = true,
    bool NaturalChecked = true,
    PresentationFace Facade = PresentationFace.PositiveY,
    string XCutsText = "",
    string YCutsText = "");
