namespace SolraZo.Core;

// One-click printer chips for Settings. Values are the commonly published
// build volumes (mm) of current mainstream printers.
public static class PrinterPresets
{
    public static readonly IReadOnlyList<PrinterPreset> All =
    [
        new("Bambu Lab A1", 256, 256, 256, 0.4),
        new("Bambu Lab A1 mini", 180, 180, 180, 0.4),
        new("Bambu Lab P1S / X1 Carbon", 256, 256, 256, 0.4),
        new("Prusa MK4S", 250, 210, 220, 0.4),
        new("Prusa MINI+", 180, 180, 180, 0.4),
        new("Creality Ender-3 V3", 220, 220, 250, 0.4),
        new("Elegoo Neptune 4", 225, 225, 265, 0.4),
        new("Anycubic Kobra 3", 250, 250, 260, 0.4),
        // "Custom" = match nothing; the user's own numbers.
        new("Custom printer", 220, 220, 250, 0.4),
    ];

    // The preset a bed size corresponds to, if any — used to render
    // the dropdown's current selection (old configs are just custom sizes).
    public static PrinterPreset? Match(double x, double y, double z) => All.FirstOrDefault(p =>
        Math.Abs(p.BedX - x) < 0.000001 && Math.Abs(p.BedY - y) < 0.000001 &&
        Math.Abs(p.BedZ - z) < 0.000001 && p.Name != "Custom printer");
}
