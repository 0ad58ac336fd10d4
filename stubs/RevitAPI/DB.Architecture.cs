// Stand-in for Revit's API, namespace Autodesk.Revit.DB.Architecture: only the railing and the member
// the SolraZo add-in calls, holding the path a test or example sets.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public class Railing : Element
{
    public IList<Curve> Path { get; } = new List<Curve>();
    public IList<Curve> GetPath() => Path.ToList();
}
