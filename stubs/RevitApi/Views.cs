// Stand-in for Revit views, geometry options and export options (Autodesk.Revit.DB). Revit is a host
// program and is not rebuilt here; views are plain elements of the in-memory document.
namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, Section, Detail, Legend, AreaPlan, EngineeringPlan, Rendering, Walkthrough, DraftingView, Internal, ProjectBrowser, SystemBrowser }
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges, Raytrace, Textures, HiddenLine = HLR, Shaded = Shading, ShadedWithEdges = ShadingWithEdges }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, Section, Elevation }
    public enum ImageFileType { BMP, JPEGLossless, JPEGSmallest, JPEGMedium, JPEGHigh, PNG, TIFF, TARGA }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum FitDirectionType { Horizontal, Vertical }
    public enum ExportPaperFormat { Default, ISO_A4, ISO_A3, ISO_A2, ISO_A1, ISO_A0, ISO = ISO_A4, ANSI_A, Letter = ANSI_A }
    public enum ZoomType { FitToPage, Zoom }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum PaperPlacementType { Center, LowerLeft, Margins }
    public enum PageOrientationType { Portrait, Landscape, Auto }

    public enum ViewDuplicateOption { Duplicate, WithDetailing, AsDependent }

    /// <summary>How a view draws one element: its surface pattern and colour.</summary>
    public class OverrideGraphicSettings
    {
        public Color SurfaceForegroundPatternColor { get; private set; }
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
    }
    public class FillPattern { public bool IsSolidFill { get; set; } }
    public class FillPatternElement : Element { public FillPattern Pattern { get; set; } = new(); public FillPattern GetFillPattern() => Pattern; }

    public class View : Element
    {
        private HashSet<ElementId> _hidden = new();
        private Dictionary<ElementId, OverrideGraphicSettings> _overrides = new();
        /// <summary>A copy of the view, its settings and hidden elements included, added to the document.</summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            // The option argument is ignored, and the hidden set and the overrides are always
            // copied. Revit uses the option to decide whether detailing is copied or the new view
            // is a dependent.
            var copy = (View)MemberwiseClone();
            copy._hidden = new(_hidden);
            copy._overrides = new(_overrides);
            // The name always ends in " Copy 1", even when a view already has that name; Revit
            // instead gives the copy a name that is not yet taken.
            copy.Name = Name + " Copy 1";
            copy.UniqueId = Guid.NewGuid().ToString();
            return Document.Add(copy).Id;
        }
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings) => _overrides[id] = settings;
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; set; }
        public bool CanBePrinted { get; set; } = true;
        public bool IsCallout { get; set; }
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.Shading;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public BoundingBoxXYZ CropBox { get; set; } = new() { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100) };
        public bool CropBoxActive { get; set; }
        public BoundingBoxUV Outline { get; set; } = new(0, 0, 1, 1);
        public Level GenLevel { get; set; }
        public int Scale { get; set; } = 100;
        public bool IsHidden(Element e) => _hidden.Contains(e.Id);
        public void HideElements(ICollection<ElementId> ids) { foreach (var id in ids) _hidden.Add(id); }
        public void UnhideElements(ICollection<ElementId> ids) { foreach (var id in ids) _hidden.Remove(id); }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; }
        public UV Max { get; }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        private ViewOrientation3D _orientation = new(new XYZ(-50, -50, 50), new XYZ(0.408, 0.408, 0.816), new XYZ(0.577, 0.577, -0.577));
        private ViewOrientation3D _saved;
        private BoundingBoxXYZ _sectionBox;
        public View3D() { ViewType = ViewType.ThreeD; }
        public bool IsPerspective { get; set; }
        public bool IsLocked { get; set; }
        /// <summary>
        /// Setting true does nothing here; only false clears the box. In Revit, setting true turns
        /// the section box on.
        /// </summary>
        public bool IsSectionBoxActive { get => _sectionBox != null; set { if (!value) _sectionBox = null; } }
        public bool CanSaveOrientation() => !IsLocked;
        public bool HasBeenLocked() => IsLocked;
        public ViewOrientation3D GetOrientation() => _orientation;
        public void SetOrientation(ViewOrientation3D o) { _orientation = o; }
        public void SaveOrientation() { _saved = _orientation; }
        public ViewOrientation3D GetSavedOrientation() => _saved ?? _orientation;
        public BoundingBoxXYZ GetSectionBox() => _sectionBox;
        public void SetSectionBox(BoundingBoxXYZ box) { _sectionBox = box; }
        /// <summary>
        /// The view family type id is ignored, and every view is named "{3D}"; Revit creates the
        /// view from the given type.
        /// </summary>
        public static View3D CreateIsometric(Document doc, ElementId viewFamilyTypeId) => doc.Add(new View3D { Name = "{3D}" });
    }

    public class ViewPlan : View { }
    public class ViewSection : View { public ViewSection() { ViewType = ViewType.Section; } }
    public class ViewSchedule : View { public ViewSchedule() { ViewType = ViewType.Schedule; } }
    public class ViewDrafting : View { public ViewDrafting() { ViewType = ViewType.DraftingView; } }
    public class ViewSheet : View { public ViewSheet() { ViewType = ViewType.DrawingSheet; } public string SheetNumber { get; set; } = ""; }
    public class ViewFamilyType : ElementType { public ViewFamily ViewFamily { get; set; } }

    public class GeometryObject
    {
        public bool IsElementGeometry => true;
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
    }

    /// <summary>Triangles by vertex: three vertices each, in order.</summary>
    public class Mesh : GeometryObject
    {
        public IList<XYZ> Vertices { get; } = new List<XYZ>();
        public int NumTriangles => Vertices.Count / 3;
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Vertices are taken three per triangle, so corner c of triangle t is index 3t + c. In
        /// Revit, triangles index vertices that they share.
        /// </summary>
        public MeshTriangle get_Triangle(int index) => new(index * 3);
    }
    public class MeshTriangle
    {
        private readonly int _first;
        public MeshTriangle(int first) { _first = first; }
        public uint get_Index(int corner) => (uint)(_first + corner);
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        public List<GeometryObject> Objects { get; } = new();
        public IEnumerator<GeometryObject> GetEnumerator() => Objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class GeometryInstance : GeometryObject
    {
        public GeometryElement Geometry { get; set; } = new();
        public Transform Transform { get; set; } = Transform.Identity;
        /// <summary>
        /// Returns the geometry without applying Transform; in Revit, GetInstanceGeometry gives
        /// geometry already placed by the instance's transform.
        /// </summary>
        public GeometryElement GetInstanceGeometry() => Geometry;
    }
    public class Solid : GeometryObject { public FaceArray Faces { get; } = new(); }
    public class FaceArray : List<Face> { public int Size => Count; }
    public class GraphicsStyle : Element { public Category GraphicsStyleCategory { get; set; } }
    public class Group : Element { }

    public class Options
    {
        public View View { get; set; }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    }

    public class ImageExportOptions
    {
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_150;
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
        public int PixelSize { get; set; } = 1024;
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public void SetViewsAndSheets(IList<ElementId> ids) { Views = ids; }
        public IList<ElementId> Views { get; private set; } = new List<ElementId>();
    }

    public class PDFExportOptions : IDisposable
    {
        public bool AlwaysUseRaster { get; set; }
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public bool HideCropBoundaries { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool StopOnError { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public bool ExportInBackground { get; private set; }
        public void SetExportInBackground(bool value) => ExportInBackground = value;
        public void Dispose() { }
        public string FileName { get; set; } = "";
        public bool Combine { get; set; } = true;
        public ExportPaperFormat PaperFormat { get; set; } = ExportPaperFormat.Default;
        public PageOrientationType PaperOrientation { get; set; } = PageOrientationType.Auto;
        public ZoomType ZoomType { get; set; } = ZoomType.FitToPage;
        public int ZoomPercentage { get; set; } = 100;
    }
}
