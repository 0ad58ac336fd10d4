namespace SolraZo.Core;

/// <summary>
/// How the printed piece is built, beyond the profile: how fine, how much detail, and what the front of it
/// shows. Null where the profile decides. Defaults favour something that prints cleanly: parts that fit the
/// bed as separate pieces to join, a flat plate to stand up on. Every value is checked against its range
/// before anything is generated, so a typed 0.001 or 999 stops the caller rather than reach the engine.
/// Immutable, so it is safe to hand directly to the engine.
/// </summary>
public sealed record MassingOptions(
    double? PitchMm = null,
    double? SealGapsMm = null,
    ThinPartPolicy ThinParts = ThinPartPolicy.Thicken,
    bool SplitToFit = true,
    bool FlatBase = true,
    double SiteReliefMm = DefaultSiteRelief)
{
    /// <summary>Ceiling on grid cells.</summary>
    public const long DefaultMaxCells = 110_000_000L;

    /// <summary>Raised site contours: how far the terrain surface stands over its base, in model millimetres.
    /// Enough to read the ground without burying the building.</summary>
    public const double DefaultSiteRelief = 0.6;

    /// <summary>Ceiling on the triangles one exported piece may carry.</summary>
    public const int MaxTriangles = 4_000_000;

    /// <summary>Voxel width. Null means the profile's preferred pitch.</summary>
    public double? PitchMm { get; init; } = PitchMm;

    /// <summary>Air gaps at or below this width are sealed shut. Null means twice the nozzle.</summary>
    public double? SealGapsMm { get; init; } = SealGapsMm;

    /// <summary>What to do with solid that cannot print: a lintel narrower than a wall, a column thinner than
    /// a wall. It thickens by default.</summary>
    public ThinPartPolicy ThinParts { get; init; } = ThinParts;

    /// <summary>Split a piece taller or wider than the bed into parts that fit, rather than refusing it. On by
    /// default because the alternative is nothing to print.</summary>
    public bool SplitToFit { get; init; } = SplitToFit;

    /// <summary>Give the front a flat plate to stand up on. On by default. Off, the underside is open.</summary>
    public bool FlatBase { get; init; } = FlatBase;

    /// <summary>How far the terrain's contour surfaces stand over its base block, when raised site detail is
    /// on. Small, because it is read against a building several metres high.</summary>
    public double SiteReliefMm { get; init; } = SiteReliefMm;

    /// <summary>Resolution this printer can resolve: half its nozzle, capped by a quarter of its smallest
    /// printable wall, and kept between 0.05 and 1 mm.</summary>
    public static double PreferredPitch(PrintProfile p) => Math.Clamp(Math.Min(p.Nozzle / 2, p.MinWall / 4), 0.05, 1);

    /// <summary>The gap width that seals: two nozzles, rounded to three decimals.</summary>
    public static double DefaultSealGaps(PrintProfile p) => Math.Round(2 * p.Nozzle, 3);

    /// <summary>Check the values against their ranges, so a bad value stops at the caller rather than
    /// reaching the engine.</summary>
    public void Validate()
    {
        // The finite check is what stops NaN, since NaN fails both range comparisons and would
        // otherwise pass. The 0.02 to 5 mm range is wider than the 0.05 to 1 mm that
        // PreferredPitch clamps to, so an explicit pitch may go finer or coarser than the profile
        // would pick. Null is not checked because the profile supplies it.
        if (PitchMm is { } pitch && (!double.IsFinite(pitch) || pitch < 0.02 || pitch > 5))
            throw new ArgumentException("Resolution must be between 0.02 and 5 mm.");
        // Zero is accepted. Null skips this check and becomes twice the nozzle, so a 0.4 mm nozzle
        // seals at 0.8 mm.
        if (SealGapsMm is { } gaps && (!double.IsFinite(gaps) || gaps < 0 || gaps > 50))
            throw new ArgumentException("Sealed gap width must be between 0 and 50 mm.");
        // Not nullable, so it is always checked, including the 0.6 default. The finite check
        // catches NaN, which the range pattern alone would let through.
        if (!double.IsFinite(SiteReliefMm) || (SiteReliefMm is < 0 or > 5))
            throw new ArgumentException("Raised site detail must be between 0 and 5 mm.");
    }
}
