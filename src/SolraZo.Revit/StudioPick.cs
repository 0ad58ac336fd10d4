namespace SolraZo.Revit;

/// <summary>A 3D view or section the studio can print from; sections always count as having a box.</summary>
public sealed record PrintView(long Id, string Name, bool Section, bool HasBox);

/// <summary>What a pick in Revit chooses: what to print, or what to keep as modelled underneath.</summary>
public enum PickPurpose { Scope, KeepUnderside }

/// <summary>A pick the studio asks for: the elements that may be picked, those included now, and why.</summary>
public sealed record PickRequest(IReadOnlyList<long> Candidates, IReadOnlyList<long> Included, bool GenericOnly,
    PickPurpose Purpose);

/// <summary>What a pick in Revit gave: the elements that could be picked and those that were.</summary>
public sealed record PickResult(IReadOnlyList<long> Candidates, IReadOnlyList<long> Picked, PickPurpose Purpose);
