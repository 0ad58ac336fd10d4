namespace SolraZo.Core;

/// <summary>Summary of a whole-model STL export.</summary>
public record WholeModelResult(
    int Files,
    int Components,
    long Triangles,
    Point3 CommonOriginMm,
    Bounds DimensionsMm);
