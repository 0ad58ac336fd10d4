namespace SolraZo.Revit;

/// <summary>How review screens show themselves: guided (the default) or professional, with every control.</summary>
public sealed class ReviewPreferences
{
    public bool Professional { get; set; }
}
