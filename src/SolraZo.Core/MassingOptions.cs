using System;
using System.Collections.Generic;

namespace SolraZo.Core
{
    /// <summary>
    /// Every knob the host can turn. Deliberately a record with IEnumerable-free shape so
    /// the DTO maps it 1:1 and equality works for cache keys.
    /// </summary>
    public sealed record MassingOptions(
        double? PitchMm = null,
        double? SealGapsMm = null,
        ThinPartPolicy ThinParts = ThinPartPolicy.Thicken,
        bool SplitToFit = true,
        bool FlatBase = true,
        double SiteReliefMm = MassingOptions.DefaultSiteRelief,
        bool SmartSplit = false,
        bool AlignToBuilding = true,
        bool PlanModel = false,
        double PlanCutMm = MassingOptions.DefaultPlanCut,
        bool FurnitureKit = true,
        bool KitGenericModels = false,
        bool KitStandIns = true,
        bool KitMergeSmall = false,
        bool PrintableOverhangs = false,
        double OverhangBridgeMm = MassingOptions.DefaultOverhangBridge,
        bool RemoveInteriorStairs = true,
        RailingStyle Railings = RailingStyle.Auto)
    {
        /// <summary>20 mm: within the reference printer's overhang capability.</summary>
        public const double DefaultOverhangBridge = 20.0;
        /// <summary>Longer bridges sag; beyond this the propping has to change shape.</summary>
        public const double MaxOverhangBridge = 100.0;
        /// <summary>1.2 m: door height, below window heads — shows where the rooms are.</summary>
        public const double DefaultPlanCut = 1200.0;
        /// <summary>
        /// Bounds are in mm. Validate divides them by 1000 for its message, so the user reads
        /// "between 0.3 and 3.0 m".
        /// </summary>
        public const double MinPlanCut = 300.0;
        public const double MaxPlanCut = 3000.0;

        // Keeps a default smart split comfortably under the 4 GB COMException ceiling.
        public const long DefaultMaxDetail = 110_000_000;

        /// <summary>
        /// Default raised site detail, mm. Just above half a mm so it clears an even slicer
        /// layer line; zero restores the fully flat terrain base.
        /// </summary>
        public const double DefaultSiteRelief = 0.6;

        /// <summary>Some slicers get sick near this; the export lib is safely beyond it.</summary>
        public const int MaxTriangles = 4_000_000;

        /// <summary>Ceiling on grid cells.</summary>
        public const long DefaultMaxCells = 110_000_000L;

        /// <summary>Resolution this printer can resolve: half its nozzle, capped by a quarter of its smallest
        /// printable wall, and kept between 0.05 and 1 mm.</summary>
        public static double PreferredPitch(PrintProfile p) => Math.Clamp(Math.Min(p.Nozzle / 2, p.MinWall / 4), 0.05, 1);

        /// <summary>
        /// 2 x nozzle, rounded to a thousandth of a mm.
        /// </summary>
        public static double DefaultSealGaps(PrintProfile p)
        {
            // For example, a 0.4 mm nozzle gives 0.8 mm and a 0.25 mm nozzle gives 0.5 mm.
            return Math.Round(2.0 * p.Nozzle, 3);
        }

        public void Validate()
        {
            // A null pitch or seal-gap width is not checked and passes. Checks run in order and
            // throw on the first bad setting, so only one message reaches the host. The negated
            // range test also rejects NaN and infinities.
            if (PitchMm is { } p && !(double.IsFinite(p) && p >= 0.02 && p <= 5.0))
                throw new ArgumentException("Resolution must be between 0.02 and 5 mm.");
            // Zero is accepted here, unlike pitch, whose 0.02 mm floor keeps it above zero.
            if (SealGapsMm is { } s && !(double.IsFinite(s) && s >= 0.0 && s <= 50.0))
                throw new ArgumentException("Sealed gap width must be between 0 and 50 mm.");
            // Zero is valid and means the fully flat terrain base.
            if (!(double.IsFinite(SiteReliefMm) && SiteReliefMm >= 0.0 && SiteReliefMm <= 5.0))
                throw new ArgumentException("Raised site detail must be between 0 and 5 mm.");
            // Zero is allowed. The upper bound follows MaxOverhangBridge, so the message tracks
            // it.
            if (!(double.IsFinite(OverhangBridgeMm) && OverhangBridgeMm >= 0.0 && OverhangBridgeMm <= MaxOverhangBridge))
                throw new ArgumentException(string.Format(
                    "Open spans must be between 0 and {0:0} mm.", MaxOverhangBridge));
            if (!(double.IsFinite(PlanCutMm) && PlanCutMm >= MinPlanCut && PlanCutMm <= MaxPlanCut))
                throw new ArgumentException(string.Format(
                    "The plan cut height must be between {0:0.0} and {1:0.0} m above the floor.",
                    MinPlanCut / 1000.0, MaxPlanCut / 1000.0));
        }
    }

    /// <summary>
    /// A coverage or validity problem surfaced in the UI (report JSON) and on the model
    /// as DirectShape text.
    /// </summary>
    public sealed record MassingNote(
        string Code,
        MassingNoteKind Kind,
        string Title,
        string Detail,
        IReadOnlyList<long> ElementIds);

    /// <summary>One pipeline stage with elapsed seconds, for the progress log.</summary>
    public sealed record MassingStage(int Step, double Seconds);
}
