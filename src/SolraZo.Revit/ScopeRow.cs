/*
 * Holds one row of the scope list: grouped decisions with their shared category, family, type,
 * source and choice, plus the WPF controls that display and edit the row.
 */
using SolraZo.Core;

namespace SolraZo.Revit;

public sealed class ScopeRow
{
    public string Category { get; set; } = "";
    public string Family { get; set; } = "";
    public string Type { get; set; } = "";
    public string Source { get; set; } = "";
    public int Count { get; set; }
    public string ElementIds { get; set; } = "";
    public string Reason { get; set; } = "";
    public ScopeDecision[] Items { get; set; } = [];
    public ScopeChoice Choice { get; set; }
    public ChamferBorder CardBorder { get; set; } = null!;
    public System.Windows.Controls.Border StatusBadge { get; set; } = null!;
    public System.Windows.Controls.TextBlock StatusText { get; set; } = null!;
    public System.Windows.Controls.ComboBox ActionPicker { get; set; } = null!;
    public System.Windows.Controls.Expander DetailsExpander { get; set; } = null!;
}
