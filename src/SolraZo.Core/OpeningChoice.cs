namespace SolraZo.Core;

/// <summary>A user answer to one openable question the pipeline raised: the question's
/// position and whether it is open.</summary>
public sealed record OpeningChoice(double X, double Y, double Z, bool Open);
