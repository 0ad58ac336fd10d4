using Autodesk.Revit.DB;

namespace SolraZo.Revit;

/// <summary>A solid to print, the element it stands for, and every element id it covers.</summary>
internal sealed record SourceSolid(long ElementId, Solid Solid, long[] Ids);
