/*
 * Holds one card in the scope review: the summary text shown for a group of ScopeDecisions, the
 * chosen action, and references to the WPF controls that display it.
 */
using System;
using System.Windows.Controls;
using SolraZo.Core;

namespace SolraZo.Revit;

public sealed class ScopeRow
{
    public int Count { get; set; }

    public string Category { get; set; } = "";

    public string Family { get; set; } = "";

    public string Type { get; set; } = "";

    public string Source { get; set; } = "";

    public string ElementIds { get; set; } = "";

    public string Reason { get; set; } = "";

    public ScopeChoice Choice { get; set; }

    public ChamferBorder? CardBorder { get; set; }

    public Border? StatusBadge { get; set; }

    public TextBlock? StatusText { get; set; }

    public ComboBox? ActionPicker { get; set; }

    public Expander? DetailsExpander { get; set; }

    /// <summary>
    /// The decisions this row represents; Count and ElementIds are kept as separate fields beside
    /// them.
    /// </summary>
    public ScopeDecision[] Items { get; set; } = Array.Empty<ScopeDecision>();
}
