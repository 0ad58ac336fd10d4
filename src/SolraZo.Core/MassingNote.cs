namespace SolraZo.Core;

/// <summary>
/// One thing the mass standing in for a model got wrong, or worth knowing about, found while generating it.
/// Returned rather than shown, so the caller decides where it goes.
/// </summary>
/// <param name="Code">A stable identifier for the kind of finding.</param>
/// <param name="Kind">What kind of note it is.</param>
/// <param name="Title">One line: what was found.</param>
/// <param name="Detail">A full sentence or two.</param>
/// <param name="ElementIds">The element ids this concerns, where any.</param>
public sealed record MassingNote(
    string Code,
    MassingNoteKind Kind,
    string Title,
    string Detail,
    IReadOnlyList<long> ElementIds);
