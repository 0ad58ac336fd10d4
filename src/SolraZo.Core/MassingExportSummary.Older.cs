namespace SolraZo.Core;

/// <summary>The outcome of a massing export.</summary>
public sealed record MassingExportSummary(
    string Destination,
    int Files,
    long Triangles,
    int Shells,
    Bounds DimensionsMm,
    MeshCheck Verified);
