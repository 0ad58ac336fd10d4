using Autodesk.Revit.DB;

namespace SolraZo.Revit;

/// <summary>
/// Resolved element with accumulated transform for location calculations.
/// Transform chains through nested link instances to world coordinates.
/// </summary>
/// <param name="Element">Resolved element.</param>
/// <param name="Document">Owning document (host or linked).</param>
/// <param name="AccumulatedTransform">Transform from document to World coordinates.</param>
/// <param name="SourceKey">Stable identifier for matching elements across documents.</param>
/// <param name="IsSite">Whether this element comes from the project site.</param>
/// <param name="LinkInstancePath">Path of link instances leading to this element (e.g. "50", or "50/77" when nested; empty in the host).</param>
/// <param name="IsTerrain">True when <paramref name="Element"/> is a terrain element.</param>
public record SourceResolvedElement(
	Element Element,
	Document Document,
	Transform AccumulatedTransform,
	string SourceKey,
	bool IsSite,
	string LinkInstancePath,
	bool IsTerrain = false);
