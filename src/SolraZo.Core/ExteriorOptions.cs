/*
 * Picks a positive pitch, either the given PitchMm or one derived from the print profile and
 * recess depth, and validates the depth first.
 */
namespace SolraZo.Core;

public record ExteriorOptions(double RecessDepthMm, double? PitchMm = null)
{
    public double RecommendedPitch(PrintProfile p) =>
        Math.Min(0.1, Math.Min(p.Nozzle / 4, Math.Min(p.MinWall / 6, RecessDepthMm / 3)));

    public double Pitch(PrintProfile p)
    {
        if (!double.IsFinite(RecessDepthMm) || RecessDepthMm <= 0)
            throw new ArgumentException("Recess depth must be positive.");
        var pitch = PitchMm ?? RecommendedPitch(p);
        if (!double.IsFinite(pitch) || pitch <= 0) throw new ArgumentException("Resolution must be positive.");
        return pitch;
    }
}
