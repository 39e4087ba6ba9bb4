// Stand-in for Revit's custom export (CustomExporter, IModelExportContext and the render nodes) and
// the render appearance assets of Autodesk.Revit.DB.Visual. Revit is a host program and is not
// rebuilt here: the exporter walks the in-memory document's elements and hands each element's
// triangles to the context as one polymesh, under the element's material.
namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed, Skip }
    public enum DistributionOfNormals { AtEachPoint, OnEachFacet, OnePerFace }

    public class RenderNode { }
    public class ViewNode : RenderNode { public int LevelOfDetail { get; set; } = -1; public ElementId ViewId { get; set; } }
    /// <summary>
    /// GetSymbolGeometryId always gives InvalidElementId in this stub, while Revit gives the id of
    /// the instance's symbol geometry.
    /// </summary>
    public class InstanceNode : RenderNode { private readonly Transform _t; public InstanceNode(Transform t) { _t = t; } public Transform GetTransform() => _t; public ElementId GetSymbolGeometryId() => ElementId.InvalidElementId; }
    public class LinkNode : RenderNode { private readonly Transform _t; private readonly Document _d; public LinkNode(Document d, Transform t) { _d = d; _t = t; } public Transform GetTransform() => _t; public Document GetDocument() => _d; }
    /// <summary>
    /// GetFace always gives null here, unlike Revit, which gives the face being exported.
    /// </summary>
    public class FaceNode : RenderNode { public Face GetFace() => null; }
    public class MaterialNode : RenderNode
    {
        public MaterialNode(ElementId materialId) { MaterialId = materialId; }
        public ElementId MaterialId { get; }
        /// <summary>
        /// No material ever reports an overridden appearance here, and both appearance getters give
        /// null, while Revit gives the material's rendering asset.
        /// </summary>
        public bool HasOverriddenAppearance => false;
        public Color Color { get; set; } = new(128, 128, 128);
        public double Transparency { get; set; }
        public Visual.Asset GetAppearance() => null;
        public Visual.Asset GetAppearanceOverride() => null;
    }
    public class RPCNode : RenderNode { }
    public class LightNode : RenderNode { }
    public class CurveNode : RenderNode { }
    public class PolylineNode : RenderNode { }
    public class TextNode : RenderNode { }
    public class PointNode : RenderNode { }
    public class LineSegment { }
    public class PolylineSegments { }
    public class Face : GeometryObject
    {
        public Mesh Mesh { get; set; } = new();
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// The level of detail is ignored: the stored Mesh comes back as it is, while Revit
        /// triangulates the face more finely for values nearer 1.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => Mesh;
    }

    public struct PolymeshFacet
    {
        public PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    public class PolymeshTopology
    {
        private readonly List<XYZ> _points = new();
        private readonly List<XYZ> _normals = new();
        private readonly List<PolymeshFacet> _facets = new();
        public PolymeshTopology(IEnumerable<XYZ[]> triangles)
        {
            foreach (var t in triangles)
            {
                var n = (t[1] - t[0]).CrossProduct(t[2] - t[0]).Normalize();
                _facets.Add(new PolymeshFacet(_points.Count, _points.Count + 1, _points.Count + 2));
                _points.AddRange(t);
                _normals.Add(n);
            }
        }
        public int NumberOfPoints => _points.Count;
        public int NumberOfFacets => _facets.Count;
        public int NumberOfNormals => _normals.Count;
        /// <summary>
        /// No texture coordinates are produced, so NumberOfUVs is 0 and GetUVs is empty, unlike
        /// Revit's polymeshes, which carry UVs.
        /// </summary>
        public int NumberOfUVs => 0;
        public DistributionOfNormals DistributionOfNormals => DistributionOfNormals.OnEachFacet;
        public IList<XYZ> GetPoints() => _points;
        public IList<XYZ> GetNormals() => _normals;
        public IList<PolymeshFacet> GetFacets() => _facets;
        public IList<UV> GetUVs() => new List<UV>();
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public interface IModelExportContext : IExportContext
    {
        RenderNodeAction OnCurve(CurveNode node);
        RenderNodeAction OnPolyline(PolylineNode node);
        void OnLineSegment(LineSegment segment);
        void OnPolylineSegments(PolylineSegments segments);
        void OnText(TextNode node);
        RenderNodeAction OnPoint(PointNode node);
    }

    public class CustomExporter : IDisposable
    {
        private readonly Document _doc;
        private readonly IExportContext _context;
        public CustomExporter(Document doc, IExportContext context) { _doc = doc; _context = context; }
        public bool ShouldStopOnError { get; set; } = true;
        public bool IncludeGeometricObjects { get; set; }
        public bool Export2DIncludingAnnotationObjects { get; set; }
        public bool Export2DGeometricObjectsIncludingPatternLines { get; set; }

        /// <summary>Walks the model elements the view shows: begin, material, one polymesh, end.</summary>
        public void Export(View view)
        {
            if (!_context.Start()) return;
            _context.OnViewBegin(new ViewNode { ViewId = view.Id });
            // Only elements with triangles are walked, and each reaches the context as a single
            // polymesh under one material; OnInstanceBegin, OnLinkBegin and OnFaceBegin are never
            // called here, unlike Revit, which walks instances, links and faces.
            foreach (var e in _doc.Elements.Where(e => e is not View && !e.ViewSpecific && e.Triangles.Count > 0 && !view.IsHidden(e)).ToList())
            {
                if (_context.IsCanceled()) break;
                try
                {
                    if (_context.OnElementBegin(e.Id) == RenderNodeAction.Skip) continue;
                    _context.OnMaterial(new MaterialNode(e.MaterialId));
                    _context.OnPolymesh(new PolymeshTopology(e.Triangles));
                    _context.OnElementEnd(e.Id);
                }
                catch when (!ShouldStopOnError) { }
            }
            _context.OnViewEnd(view.Id);
            _context.Finish();
        }
        public void Export(IList<ElementId> viewIds) { foreach (var id in viewIds) Export((View)_doc.GetElement(id)); }
        public void Dispose() { }
    }

    public class AppearanceAssetElement : Element
    {
        public Visual.Asset Asset { get; set; }
        public Visual.Asset GetRenderingAsset() => Asset;
    }

    public class ForgeTypeId { public ForgeTypeId(string id) { TypeId = id; } public string TypeId { get; } }
    public static class UnitTypeId { public static readonly ForgeTypeId Feet = new("feet"), Inches = new("inches"), Meters = new("meters"), Centimeters = new("centimeters"), Millimeters = new("millimeters"); }
    public static class UnitUtils
    {
        /// <summary>
        /// Only inches, meters, centimeters and millimeters are converted; feet, any other unit and
        /// a null unit give the value back unchanged, while Revit converts every length unit it
        /// defines and rejects a null one.
        /// </summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => unit?.TypeId switch
        {
            "inches" => value / 12, "meters" => value / 0.3048, "centimeters" => value / 30.48, "millimeters" => value / 304.8, _ => value,
        };
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public static class SchemaCommon { public const string BaseSchema = "BaseSchema"; }

    public class AssetProperty
    {
        public string Name { get; set; }
        public List<AssetProperty> Connected { get; } = new();
        public int NumberOfConnectedProperties => Connected.Count;
        public AssetProperty GetConnectedProperty(int index) => Connected[index];
    }
    public class Asset : AssetProperty
    {
        public List<AssetProperty> Properties { get; } = new();
        public int Size => Properties.Count;
        public AssetProperty Get(int index) => Properties[index];
        public AssetProperty FindByName(string name) => Properties.FirstOrDefault(p => p.Name == name);
    }
    public class AssetPropertyString : AssetProperty { public string Value { get; set; } }
    public class AssetPropertyDouble : AssetProperty { public double Value { get; set; } }
    public class AssetPropertyDistance : AssetPropertyDouble { public ForgeTypeId Unit { get; set; } = UnitTypeId.Feet; public ForgeTypeId GetUnitTypeId() => Unit; }
    public class AssetPropertyFloat : AssetProperty { public float Value { get; set; } }
    public class AssetPropertyInteger : AssetProperty { public int Value { get; set; } }
    public class AssetPropertyEnum : AssetProperty { public int Value { get; set; } }
    public class AssetPropertyBoolean : AssetProperty { public bool Value { get; set; } }
    public class AssetPropertyDoubleArray4d : AssetProperty { public double[] Values { get; set; } = new double[4]; public IList<double> GetValueAsDoubles() => Values; }
}
