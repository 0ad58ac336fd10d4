namespace SolraZo.Core;

/// <summary>전체모델 결과 요약.</summary>
public record WholeModelResult(
    int Files,
    int Components,
    long Triangles,
    Point3 CommonOriginMm,
    Bounds DimensionsMm);
