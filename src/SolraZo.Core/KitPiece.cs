using System.Text.Json.Serialization;

namespace SolraZo.Core;

/// <summary>
/// One handling piece of the construction kit: its element, its number within
/// the floor and plate, and which layout steps were actually achieved for it.
/// </summary>
public sealed record KitPiece(
    /// <summary>The piece's number within its floor and plate.</summary>
    int Number,
    /// <summary>The model element behind the piece.</summary>
    long ElementId,
    string Name,
    /// <summary>The storey the piece is built on.</summary>
    string Floor,
    /// <summary>The plate the piece is laid on.</summary>
    int Plate,
    /// <summary>Whether an outline was drawn around the piece.</summary>
    bool Outline,
    /// <summary>Whether the piece number was printed inside its outline.</summary>
    bool NumberInOutline,
    /// <summary>Whether the piece number was printed on the piece.</summary>
    bool NumberOnPiece,
    /// <summary>Whether the piece was smaller than the smallest workable piece.</summary>
    [property: JsonIgnore] bool TooSmall = false);
