namespace SolraZo.Core;

/// <summary>User options that affect the resulting geometry. Do not add cosmetic-only settings here.</summary>
public record RemodelingOptions(
    WindowTreatment Windows = WindowTreatment.RectangularFrame,
    bool CoarseDoors = true,
    // Keep combined solids when the engine cannot prove Boolean equality.
    // Deleting the Failed region may make a coarse source model easier to edit,
    // but it erases errors before the user reviews them and is therefore not the
    // appropriate default for a representation-control framework.
    bool KeepFailedJoins = true,
    bool ThickenExteriorWalls = true,
    bool ThickenFloors = true,
    bool FilterMullions = true
);

/// <summary>A rectangular frame recipe proven to fit inside its source opening.</summary>
public record FrameRecipe(double WidthMm, double HeightMm, double BarMm, double DepthMm)
{
    public static FrameRecipe Create(double widthModelMm, double heightModelMm, PrintProfile profile)
    {
        // Validate runs before the divisions by Scale.
        profile.Validate();

        // Model dimensions are divided by the print scale to give printed dimensions.
        double width = widthModelMm / profile.Scale;
        double height = heightModelMm / profile.Scale;
        // NaN fails every comparison, so "width <= 0" alone would let it through; it is tested
        // explicitly.
        if (double.IsNaN(width) || double.IsInfinity(width) || double.IsNaN(height) ||
            double.IsInfinity(height) || width <= 0 || height <= 0)
            throw new ArgumentException("Window dimensions are invalid.");
        // Two bars plus a gap at least one bar wide need more than 3 × MinWall. With MinWall 0.8
        // and scale 100, a 1200 mm window prints at 12 mm and passes. A width of exactly 2.4 mm is
        // rejected.
        if (width <= 3 * profile.MinWall || height <= 3 * profile.MinWall)
            throw new UndersizedOpeningException(
                "Window is too small for an open frame at this wall target. Retain coarse geometry or choose a larger physical scale; SolraZo will not fill the opening automatically.");
        // Bar width and depth both use the minimum wall target.
        return new FrameRecipe(width, height, profile.MinWall, profile.MinWall);
    }
}

/// <summary>
/// One actionable source-element representation. Categories are chosen because
/// a coarse opening, mullion grid and imported fixture have different physical
/// meaning and therefore need different controls even when they are all Windows.
/// </summary>
public record RepresentationIssue(
    long ElementId,
    string Category,
    string Family,
    string Type,
    RepresentationReason Reason,
    string Explanation,
    string PrintedDimensions);

/// <summary>
/// ReplacementApproved defaults to false, so replacement stays unapproved unless it is set.
/// </summary>
public record RepresentationDecision(
    RepresentationIssue Issue,
    RepresentationAction Action,
    bool ReplacementApproved = false);

public record RepresentationDecisionGroup(
    string Category,
    string Family,
    string Type,
    RepresentationReason Reason,
    RepresentationAction Action,
    long[] ElementIds);
