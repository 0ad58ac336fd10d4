namespace SolraZo.Core;

/// <summary>One measured phase of a run.</summary>
/// <param name="Name">What the phase was.</param>
/// <param name="Seconds">How long it took, in seconds.</param>
public sealed record MassingStage(string Name, double Seconds);
