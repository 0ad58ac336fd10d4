using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolraZo.Core
{
    /// <summary>A saved printer context. Units are millimeters for user-facing dimensions.</summary>
    public sealed record PrinterPreset(string Name, double BedX, double BedY, double BedZ, double Nozzle = 0.4);

    /// <summary>A reproducible, human-editable profile. Current geometry is intentionally NOT part of the profile.</summary>
    public sealed record StudioProfile(string Name, PrintProfile Printer, MassingOptions Options);
}
