// Does Revit's part of starting SolraZo and no more: opens a small model in the Revit API stand-in,
// starts the add-in as Revit does at launch (App.OnStartup), then presses its ribbon button, running
// the command class the button names (AnalyzeCommand.Execute). The studio opens; close it to finish.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SolraZo.Revit;

static class Program
{
    [STAThread]
    static int Main()
    {
        var doc = new Document("House");
        Box(doc, new Wall(), BuiltInCategory.OST_Walls, "Walls", "Basic Wall", 0, 0, 0, 30, 1, 10);
        Box(doc, new Wall(), BuiltInCategory.OST_Walls, "Walls", "Basic Wall", 0, 19, 0, 30, 20, 10);
        Box(doc, new Floor(), BuiltInCategory.OST_Floors, "Floors", "Slab", 0, 0, -1, 30, 20, 0);
        Box(doc, new Element(), BuiltInCategory.OST_Roofs, "Roofs", "Flat Roof", 0, 0, 10, 30, 20, 11);
        Box(doc, new Element(), BuiltInCategory.OST_Furniture, "Furniture", "Desk", 4, 4, 0, 8, 6, 3);
        var view = doc.Add(new View3D { Name = "{3D}" });

        var ribbon = new UIControlledApplication();
        var started = new App().OnStartup(ribbon);
        var button = (PushButton)ribbon.Panels.Single().Items.Single();
        Console.WriteLine($"OnStartup: {started}; panel \"{ribbon.Panels[0].Name}\", button {button.Data.ClassName}");

        var command = (IExternalCommand)Activator.CreateInstance(typeof(App).Assembly.GetType(button.Data.ClassName, true)!)!;
        var data = new ExternalCommandData
        {
            Application = new UIApplication { ActiveUIDocument = new UIDocument(doc) { ActiveView = view } },
        };
        var message = "";
        var result = command.Execute(data, ref message, new ElementSet());
        Console.WriteLine($"Execute: {result} {message}");
        return result == Result.Failed ? 1 : 0;
    }

    // A box in feet, with its bounds and its solid, as Revit would give them.
    static void Box(Document doc, Element e, BuiltInCategory category, string categoryName, string name,
        double x0, double y0, double z0, double x1, double y1, double z1)
    {
        e.Category = new Category(category, categoryName);
        e.Name = name;
        e.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };
        XYZ[] c = [new(x0, y0, z0), new(x1, y0, z0), new(x1, y1, z0), new(x0, y1, z0)];
        var loop = new CurveLoop();
        for (var i = 0; i < 4; i++) loop.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
        e.Geometry.Add(GeometryCreationUtilities.CreateExtrusionGeometry([loop], XYZ.BasisZ, z1 - z0));
        doc.Add(e);
    }
}
