using System.Collections.Generic;

namespace SolraZo.Core;

/// <summary>
/// Declarative spec for which cuts the sweep should produce. Cuts are planes orthogonal to an axis at
/// the listed coordinates. Any axis may be left null, and <see cref="Facade"/> defaults to `Unspecified`.
/// </summary>
public record CutPreferences(
    IReadOnlyList<double>? X = null,
    IReadOnlyList<double>? Y = null,
    IReadOnlyList<double>? Z = null,
    PresentationFace Facade = PresentationFace.Unspecified
);
