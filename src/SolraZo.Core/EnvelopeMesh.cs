/*
 * Record pairing an array of source ids with a read-only list of triangles.
 */
namespace SolraZo.Core;

public record EnvelopeMesh(long[] SourceIds, IReadOnlyList<Triangle> Triangles);
