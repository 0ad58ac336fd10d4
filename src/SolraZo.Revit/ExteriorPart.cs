namespace SolraZo.Revit;

/// <summary>One row of the finished-envelope review's parts table.</summary>
/// <param name="Ref">Short reference of the part.</param>
/// <param name="Name">Part name.</param>
/// <param name="Role">What the part stands for in the model.</param>
/// <param name="Surface">How its surface was classified.</param>
/// <param name="Material">What it was built from.</param>
/// <param name="Visibility">Whether it shows from outside.</param>
/// <param name="Confidence">How sure the reference is.</param>
public sealed record ExteriorPart(string Ref, string Name, string Role, string Surface, string Material, string Visibility, string Confidence);
