using System.Collections.Generic;
using System.Linq;
using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>
/// Immutable snapshot of the model's scope decisions for the library
/// pieces, together with the model's bounds and an optional problem
/// message, with the number of pieces per choice.
/// </summary>
public sealed record StudioScope(
    IReadOnlyList<ScopeDecision> Decisions,
    Bounds ModelBoundsMm,
    string? Problem = null)
{
    /// <summary>
    /// Each count walks the whole decision list on every read, with nothing cached; an empty list
    /// gives zero for all three.
    /// </summary>
    public int Included => Decisions.Count(d => d.Choice == ScopeChoice.Include);
    public int Undecided => Decisions.Count(d => d.Choice == ScopeChoice.Review);
    public int Excluded => Decisions.Count(d => d.Choice == ScopeChoice.Exclude);
}
