namespace SolraZo.Revit;

/// <summary>The running session a review screen is opened from.</summary>
internal interface IRuntimeContext
{
}
