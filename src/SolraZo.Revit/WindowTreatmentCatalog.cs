using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>The window treatments the remodeling screen offers, in enum order, with their labels.</summary>
internal static class WindowTreatmentCatalog
{
    public static IReadOnlyList<WindowTreatment> Values { get; } = Enum.GetValues<WindowTreatment>();

    public static string ToLabel(WindowTreatment treatment) => treatment switch
    {
        WindowTreatment.Coarse => "Windows: coarse family representation",
        WindowTreatment.Original => "Windows: original geometry",
        _ => "Windows: open rectangular frame",
    };
}
