/*
 * Record that each STL export returns, with its destination, counts, size and check.
 */
namespace SolraZo.Core;

public sealed record MassingExportSummary(string Destination, int Files, long Triangles, int Shells, Bounds DimensionsMm, MeshCheck Verified);
