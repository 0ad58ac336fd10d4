// Stand-in for Revit's API, namespace Autodesk.Revit.DB (documents, elements, views, collectors):
// only the types and members the SolraZo add-in calls, written from those calls. It is plain and in
// memory: a Document holds the elements a test or example adds, and each element holds what was set on
// it. No Revit behaviour is rebuilt.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>An element's id; equal by value.</summary>
public class ElementId : IEquatable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1);
    public ElementId(long id) => Value = id;
    public long Value { get; }
    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    public override string ToString() => Value.ToString();
}

/// <summary>A model: the elements added to it, in the order they were added.</summary>
public class Document
{
    private readonly List<Element> elements = new();
    public Document(string title) => Title = title;
    public string Title { get; set; }
    public string PathName { get; set; } = "";
    public bool IsFamilyDocument { get; set; }

    /// <summary>Adds the element to this document; one without an id gets the next free id.</summary>
    public T Add<T>(T element) where T : Element
    {
        element.Id ??= new ElementId(elements.Count == 0 ? 1 : elements.Max(e => e.Id.Value) + 1);
        element.Document = this;
        elements.Add(element);
        return element;
    }

    public Element GetElement(ElementId id) => elements.FirstOrDefault(e => e.Id == id);
    internal IEnumerable<Element> Elements => elements;
}

public class Element
{
    public ElementId Id { get; set; }
    public Document Document { get; internal set; }
    public virtual string Name { get; set; } = "";
    public Category Category { get; set; }
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    public BoundingBoxXYZ BoundingBox { get; set; }
    public Location Location { get; set; }
    public IList<GeometryObject> Geometry { get; } = new List<GeometryObject>();
    public IDictionary<BuiltInParameter, Parameter> Parameters { get; } = new Dictionary<BuiltInParameter, Parameter>();
    public IList<ElementId> MaterialIds { get; } = new List<ElementId>();

    public ElementId GetTypeId() => TypeId;
    /// <summary>The box that was set, whatever the view.</summary>
    public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
    public Parameter get_Parameter(BuiltInParameter parameterId) => Parameters.TryGetValue(parameterId, out var p) ? p : null;
    /// <summary>The geometry that was set, or null when there is none.</summary>
    public GeometryElement get_Geometry(Options options) => Geometry.Count == 0 ? null : new GeometryElement(Geometry);
    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => MaterialIds.ToList();
    public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference.GeometryObject;
}

public class Category
{
    public Category(BuiltInCategory id, string name, CategoryType type = CategoryType.Model)
    {
        Id = new ElementId((long)id);
        Name = name;
        CategoryType = type;
    }
    public ElementId Id { get; }
    public string Name { get; }
    public CategoryType CategoryType { get; }
}

public class Parameter
{
    private readonly double value;
    public Parameter(double value) { this.value = value; StorageType = StorageType.Double; }
    public Parameter(int value) { this.value = value; StorageType = StorageType.Integer; }
    public StorageType StorageType { get; }
    public double AsDouble() => StorageType == StorageType.Double ? value : 0;
    public int AsInteger() => StorageType == StorageType.Integer ? (int)value : 0;
}

public class ElementType : Element
{
    public string FamilyName { get; set; } = "";
}

public class Family : Element { }

public class FamilySymbol : ElementType
{
    public Family Family { get; set; }
}

public class FamilyInstance : Element
{
    public FamilySymbol Symbol { get; set; }
    public Element Host { get; set; }
    public Transform TotalTransform { get; set; } = Transform.Identity;
    /// <summary>The family's own geometry, before the instance transform.</summary>
    public IList<GeometryObject> OriginalGeometry { get; } = new List<GeometryObject>();
    public Transform GetTotalTransform() => TotalTransform.Multiply(Transform.Identity);
    public GeometryElement GetOriginalGeometry(Options options) =>
        OriginalGeometry.Count == 0 ? null : new GeometryElement(OriginalGeometry);
}

/// <summary>A curtain panel, placed in the cell between two grid lines.</summary>
public class Panel : FamilyInstance
{
    public ElementId UGridLineId { get; set; } = ElementId.InvalidElementId;
    public ElementId VGridLineId { get; set; } = ElementId.InvalidElementId;
    public void GetRefGridLines(ref ElementId uGridLineId, ref ElementId vGridLineId)
    {
        uGridLineId = UGridLineId;
        vGridLineId = VGridLineId;
    }
}

public class HostObject : Element
{
    /// <summary>The face references each side of the host reports.</summary>
    public IDictionary<ShellLayerType, IList<Reference>> SideFaces { get; } = new Dictionary<ShellLayerType, IList<Reference>>();
}

public class WallType : ElementType
{
    public WallKind Kind { get; set; }
}

public class Wall : HostObject
{
    public WallType WallType { get; set; } = new();
    public CurtainGrid CurtainGrid { get; set; }
    public double Width { get; set; }
    public XYZ Orientation { get; set; } = new(0, 1, 0);
}

public class Floor : HostObject { }
public class Ceiling : HostObject { }
public class RoofBase : HostObject { }

/// <summary>A curtain wall's grid: its panels, mullions and cells.</summary>
public class CurtainGrid
{
    public IList<ElementId> PanelIds { get; } = new List<ElementId>();
    public IList<ElementId> MullionIds { get; } = new List<ElementId>();
    public IDictionary<(ElementId U, ElementId V), CurtainCell> Cells { get; } = new Dictionary<(ElementId, ElementId), CurtainCell>();
    public ICollection<ElementId> GetPanelIds() => PanelIds.ToList();
    public ICollection<ElementId> GetMullionIds() => MullionIds.ToList();
    public CurtainCell GetCell(ElementId uGridLineId, ElementId vGridLineId) =>
        Cells.TryGetValue((uGridLineId, vGridLineId), out var cell) ? cell
            : throw new ArgumentException("No curtain cell lies between these grid lines.");
}

public class CurtainCell : IDisposable
{
    public CurveArrArray CurveLoops { get; set; } = new();
    public void Dispose() { }
}

public class Material : Element
{
    public int Transparency { get; set; }
}

public class GraphicsStyle : Element
{
    public Category GraphicsStyleCategory { get; set; }
}

public class Location { }

public class LocationPoint : Location
{
    public LocationPoint(XYZ point) => Point = point;
    public XYZ Point { get; }
}

public class LocationCurve : Location
{
    public LocationCurve(Curve curve) => Curve = curve;
    public Curve Curve { get; }
}

public class View : Element
{
    public ViewType ViewType { get; set; }
    public bool IsTemplate { get; set; }
    public BoundingBoxXYZ CropBox { get; set; } = new();
    public bool CropBoxActive { get; set; }
    public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
}

public class View3D : View
{
    public View3D() => ViewType = ViewType.ThreeD;
    public bool IsSectionBoxActive { get; set; }
    public BoundingBoxXYZ SectionBox { get; set; } = new();
    public BoundingBoxXYZ GetSectionBox() => SectionBox;
}

public class ViewSection : View
{
    public ViewSection() => ViewType = ViewType.Section;
}

public class RevitLinkType : ElementType
{
    public bool Loaded { get; set; }
    public static bool IsLoaded(Document document, ElementId typeId) => document.GetElement(typeId) is RevitLinkType { Loaded: true };
}

/// <summary>A placed link: the linked document (null when not loaded) and where it sits.</summary>
public class RevitLinkInstance : Element
{
    public Document LinkDocument { get; set; }
    public Transform TotalTransform { get; set; } = Transform.Identity;
    public Document GetLinkDocument() => LinkDocument;
    public Transform GetTotalTransform() => TotalTransform.Multiply(Transform.Identity);
}

/// <summary>
/// Filters a document's elements. The view form yields what the view draws: here, every element
/// that is neither a view nor an element type.
/// </summary>
public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> elements;
    public FilteredElementCollector(Document document) => elements = document.Elements;
    public FilteredElementCollector(Document document, ElementId viewId) =>
        elements = document.Elements.Where(e => e is not View && e is not ElementType);
    public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) =>
        elements = document.Elements.Where(e => elementIds.Contains(e.Id));

    public FilteredElementCollector OfClass(Type type)
    {
        elements = elements.Where(type.IsInstanceOfType);
        return this;
    }

    public FilteredElementCollector WhereElementIsNotElementType()
    {
        elements = elements.Where(e => e is not ElementType);
        return this;
    }

    public IEnumerator<Element> GetEnumerator() => elements.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The elements a command was given; the add-in takes none.</summary>
public class ElementSet { }

public enum BuiltInCategory
{
    OST_Walls = 1, OST_Floors, OST_Roofs, OST_Ceilings, OST_Doors, OST_Windows, OST_Stairs, OST_StairsRailing,
    OST_CurtainWallPanels, OST_CurtainWallMullions, OST_GenericModel, OST_Mass, OST_Parts, OST_Columns,
    OST_StructuralColumns, OST_Site, OST_Topography, OST_Toposolid, OST_Roads, OST_Parking, OST_Planting,
    OST_Entourage, OST_Hardscape, OST_DetailComponents, OST_Furniture,
}

public enum BuiltInParameter
{
    FLOOR_ATTR_THICKNESS_PARAM = 1, VIEWER_BOUND_FAR_CLIPPING, FAMILY_WIDTH_PARAM, FAMILY_HEIGHT_PARAM,
}

public enum CategoryType { Model, Annotation }
public enum StorageType { Integer, Double }
public enum WallKind { Basic, Curtain }
public enum ViewType { ThreeD, Section }
public enum ShellLayerType { Exterior }
