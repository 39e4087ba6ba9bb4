// Stand-in for more Autodesk.Revit.DB element kinds (Revit is a host program and is not rebuilt here):
// hosts, datums, sketches, annotations and the filters the write host asks the document with. Each
// keeps the ids a run gives it, so the code that walks an element's parents and children finds them.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// FindInserts ignores all four flags in this stub and returns every family instance and
    /// opening whose Host is this element, while Revit uses the flags to choose whether rectangular
    /// openings, shadows, embedded walls and shared embedded inserts are included.
    /// </summary>
    public class HostObject : Element
    {
        /// <summary>The family instances and openings hosted by this element.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements.Where(e => e is FamilyInstance fi ? fi.Host == this : e is Opening o && o.Host == this).Select(e => e.Id).ToList();
    }
    public class Floor : HostObject { }
    public class Ceiling : HostObject { }
    public class RoofBase : HostObject { public CurtainGridSet CurtainGrids { get; } = new(); }
    public class FootPrintRoof : RoofBase { }
    public class ExtrusionRoof : RoofBase { }
    public class CurtainSystem : HostObject { public CurtainGridSet CurtainGrids { get; } = new(); }
    public class HostedSweep : HostObject { }
    public class ReferencePlane : Element { public XYZ BubbleEnd { get; set; } = XYZ.Zero; public XYZ FreeEnd { get; set; } = XYZ.Zero; }
    public class Grid : Element { }
    public class FilterElement : Element { }
    public class CurveElement : Element { }
    public class DirectShape : Element { }
    public class CurtainGridLine : Element { public Curve FullCurve { get; set; } }
    public class SketchPlane : Element { }
    public class Opening : Element { public Element Host { get; set; } }
    public class WallSweep : Element { public List<ElementId> HostIds { get; } = new(); public IList<ElementId> GetHostIds() => HostIds; }
    public class Sketch : Element
    {
        public ElementId OwnerId { get; set; } = ElementId.InvalidElementId;
        public SketchPlane SketchPlane { get; set; }
        public List<ElementId> Members { get; } = new();
        public IList<ElementId> GetAllElements() => Members;
    }

    /// <summary>A curtain grid's lines, mullions and panels, by id.</summary>
    public class CurtainGrid
    {
        public List<ElementId> UGridLines { get; } = new();
        public List<ElementId> VGridLines { get; } = new();
        public List<ElementId> Mullions { get; } = new();
        public List<ElementId> Panels { get; } = new();
        public ICollection<ElementId> GetUGridLineIds() => UGridLines;
        public ICollection<ElementId> GetVGridLineIds() => VGridLines;
        public ICollection<ElementId> GetMullionIds() => Mullions;
        public ICollection<ElementId> GetPanelIds() => Panels;
    }
    public class CurtainGridSet : List<CurtainGrid> { }

    /// <summary>A straight line between two end points.</summary>
    public class Curve { public XYZ[] Ends { get; init; } = { XYZ.Zero, XYZ.Zero }; public XYZ GetEndPoint(int index) => Ends[index]; }
    /// <summary>
    /// CreateBound accepts any two points here, even equal ones, while Revit rejects end points
    /// that lie closer than its short curve tolerance.
    /// </summary>
    public class Line : Curve { public static Line CreateBound(XYZ start, XYZ end) => new() { Ends = new[] { start, end } }; }
    public class Location { }
    public class LocationPoint : Location { public XYZ Point { get; set; } = XYZ.Zero; }
    public class LocationCurve : Location { public Curve Curve { get; set; } }
    /// <summary>
    /// Only WALL_BASE_OFFSET exists in this stub, unlike Revit's enum, which names each built-in
    /// parameter.
    /// </summary>
    public enum BuiltInParameter { WALL_BASE_OFFSET }

    public class Reference { public Reference(Element e) { ElementId = e.Id; } public ElementId ElementId { get; } }
    public class DimensionSegment { public bool IsLocked { get; set; } }
    public class IndependentTag : Element { public List<ElementId> Tagged { get; } = new(); public ICollection<ElementId> GetTaggedLocalElementIds() => Tagged; }
    public class SpatialElementTag : Element { }

    public class GlobalParameter : Element { public List<ElementId> Labeled { get; } = new(); public ISet<ElementId> GetLabeledDimensions() => new HashSet<ElementId>(Labeled); }
    public static class GlobalParametersManager
    {
        public static bool AreGlobalParametersAllowed(Document doc) => !doc.IsFamilyDocument;
        public static ISet<ElementId> GetAllGlobalParameters(Document doc) => new HashSet<ElementId>(doc.Elements.OfType<GlobalParameter>().Select(p => p.Id));
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly ICollection<BuiltInCategory> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = categories; }
        public override bool Passes(Element e) => e.Category != null && _categories.Contains(e.Category.BuiltInCategory);
    }
    public class ElementOwnerViewFilter : ElementFilter
    {
        private readonly ElementId _view;
        public ElementOwnerViewFilter(ElementId viewId) { _view = viewId; }
        public override bool Passes(Element e) => e.OwnerViewId == _view;
    }
    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        public override bool Passes(Element e) => _type.IsInstanceOfType(e);
    }
}
