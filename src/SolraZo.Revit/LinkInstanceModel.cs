namespace SolraZo.Revit;

/// <summary>
/// One placed Revit link as the studio lists it: the instance id, the linked model's name, the
/// instance's name and path ("parent/child" when nested), whether it is loaded and why not, its total
/// transform (origin in millimetres) and the links nested in it.
/// </summary>
public sealed record LinkInstanceModel(long Id, string ModelName, string InstanceName, string InstancePath,
    bool IsLoaded, string? UnloadedReason, Matrix4 Transform, IReadOnlyList<LinkInstanceModel>? ChildLinks);

/// <summary>A placement as a 3×4 matrix, row by row: each row is the basis vectors' component, then the origin's.</summary>
public readonly record struct Matrix4(
    double M11, double M12, double M13, double M14,
    double M21, double M22, double M23, double M24,
    double M31, double M32, double M33, double M34);
