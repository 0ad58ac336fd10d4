using System.Windows.Controls;

namespace SolraZo.Revit;

/// <summary>
/// Stands in for the studio's GPU renderer, which is not part of this build: it reports itself
/// unavailable, so the studio draws its preview with WPF 3D.
/// </summary>
internal sealed class GpuPreview : IDisposable
{
    private GpuPreview(string description) => Description = description;

    /// <summary>The layers drawn now, by key.</summary>
    public IReadOnlyList<string> Drawn { get; private set; } = [];

    /// <summary>Whether a cut is drawn now.</summary>
    public bool SectionDrawn { get; private set; }

    /// <summary>The renderer and its device, as the studio names the preview's graphics path.</summary>
    public string Description { get; }

    /// <summary>
    /// A renderer drawing into the host, which reports a later device loss through failed; null and
    /// the reason when none can be had, as always here.
    /// </summary>
    public static GpuPreview? Open(Grid host, Action<string> failed, out string problem)
    {
        problem = "no GPU renderer in this build";
        return null;
    }

    public void Dispose()
    {
        Drawn = [];
        SectionDrawn = false;
    }
}
