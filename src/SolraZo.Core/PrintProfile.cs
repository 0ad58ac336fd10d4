/*
 * Holds printer and scale settings; Validate throws ArgumentException on any non-finite or
 * non-positive number, or a nozzle outside 0.2 to 0.8 mm, and leaves Printer unchecked.
 */
namespace SolraZo.Core;

public record PrintProfile(
    double Scale,
    double BedX,
    double BedY,
    double BedZ,
    double MinWall,
    double Nozzle = 0.4,
    string Printer = "Custom FDM")
{
    public void Validate()
    {
        foreach (var value in new[] { Scale, BedX, BedY, BedZ, MinWall, Nozzle })
        {
            if (!double.IsFinite(value) || value <= 0)
            {
                throw new ArgumentException("Every setting must be a finite number greater than zero.");
            }
        }

        // A nozzle of 0.1 passes the loop above but fails here, while NaN or 0 gets the loop's
        // general message first.
        if (Nozzle is < 0.2 or > 0.8)
        {
            throw new ArgumentException("Nozzle must be between 0.2 and 0.8 mm.");
        }
    }
}
