/*
 * Turns a nozzle size and wall line count into a printed wall thickness, scales that up by the
 * scale denominator to the real-world wall thickness needed, and grades a measured minimum wall
 * against the nozzle. The status from EvaluateStatus feeds StatusLabel and StatusExplanation for
 * display.
 */
using System;

namespace SolraZo.Core
{
    public static class PrintabilityCalculator
    {
        /// <summary>
        /// Mathematically derives the printed real-world wall thickness based on nozzle size and perimeter count.
        /// </summary>
        public static double DerivePrintedThickness(double nozzleMm, int targetWallLines)
        {
            // Clamps the nozzle to at least 0.1 mm and the line count to at least 1, so zero or
            // negative input still gives a positive thickness; for example, 0.4 mm × 2 lines = 0.8
            // mm.
            double n = Math.Max(0.1, nozzleMm);
            int count = Math.Max(1, targetWallLines);
            return Math.Round(n * count, 3);
        }

        /// <summary>
        /// Un-scales the target printed thickness to the required real-world wall thickness at the given scale ratio.
        /// </summary>
        public static double DeriveRequiredRealThickness(double nozzleMm, int targetWallLines, double scaleDenominator)
        {
            // Denominators below 1 are treated as 1:1. At 1:100, a printed 0.8 mm becomes 80 mm
            // real, rounded to two decimals.
            double s = Math.Max(1.0, scaleDenominator);
            double printed = DerivePrintedThickness(nozzleMm, targetWallLines);
            return Math.Round(printed * s, 2);
        }

        /// <summary>
        /// Evaluates quantitative printability metrics for a design representation.
        /// </summary>
        public static PrintabilityStatus EvaluateStatus(double currentMinWallMm, double nozzleMm)
        {
            // The 0.0001 tolerance keeps a wall exactly one or two nozzles wide from slipping into
            // the lower band. With a 0.4 mm nozzle, under 0.4 is TooThin, 0.4 up to under 0.8 is
            // Marginal, and 0.8 or more is PrintsWell.
            if (currentMinWallMm < nozzleMm - 0.0001)
                return PrintabilityStatus.TooThin;
            if (currentMinWallMm < (2.0 * nozzleMm) - 0.0001)
                return PrintabilityStatus.Marginal;
            return PrintabilityStatus.PrintsWell;
        }

        public static string StatusLabel(PrintabilityStatus status)
        {
            switch (status)
            {
                case PrintabilityStatus.PrintsWell: return "Prints well";
                case PrintabilityStatus.Marginal: return "Marginal";
                case PrintabilityStatus.TooThin: return "Too thin";
                default: return "Unknown";
            }
        }

        public static string StatusExplanation(PrintabilityStatus status, double currentMinWallMm, double nozzleMm)
        {
            switch (status)
            {
                case PrintabilityStatus.PrintsWell:
                    return "Multiple perimeter passes ensure robust architectural walls.";
                case PrintabilityStatus.Marginal:
                    return "Single-perimeter line. Fragile and sensitive to slicer tolerances.";
                case PrintabilityStatus.TooThin:
                    return $"Wall target ({currentMinWallMm:0.##} mm) is below nozzle diameter ({nozzleMm:0.##} mm). Slicer will drop or gap this wall.";
                // Unlisted status values get an empty explanation here, but the label "Unknown" in
                // StatusLabel.
                default:
                    return "";
            }
        }
    }
}
