namespace SolraZo.Core;

/// <summary>
/// What the Printing Model calculation yields for one kit: the shells and the
/// scale factor that produced them.
/// </summary>
public sealed record MassingPreview(
    /// <summary>The kit's own model, the outer shell.</summary>
    MassingMesh Model,
    /// <summary>The model grown outward into the thickened shell.</summary>
    MassingMesh Thickened,
    /// <summary>The sealed shell.</summary>
    MassingMesh Sealed,
    /// <summary>The scale factor the pass runs on.</summary>
    int Factor,
    /// <summary>The faces filling the overhangs, or null when nothing overhangs.</summary>
    MassingMesh? OverhangFill = null,
    /// <summary>The shells of the pieces' furniture, or null when no piece
    /// carries any.</summary>
    MassingMesh? FurnitureMesh = null)
{
    /// <summary>The overhang fill, or an empty mesh when there is none.</summary>
    public MassingMesh Overhang => OverhangFill ?? new MassingMesh(
        Array.Empty<float>(), Array.Empty<int>());

    /// <summary>The furniture mesh, or an empty mesh when there is none.</summary>
    public MassingMesh Furniture => FurnitureMesh ?? new MassingMesh(
        Array.Empty<float>(), Array.Empty<int>());
}

/// <summary>
/// Raised when the massing cannot be calculated at its pitch; carries the
/// suggested pitch to retry with.
/// </summary>
public sealed class MassingTooLargeException : Exception
{
    /// <summary>Creates the exception with its message and the suggested pitch.</summary>
    public MassingTooLargeException(string message, double suggestedPitch)
        : base(message) => SuggestedPitch = suggestedPitch;

    /// <summary>The pitch suggested for another attempt.</summary>
    public double SuggestedPitch { get; }
}
