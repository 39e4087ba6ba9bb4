/*
 * Elements sit in one in-memory table keyed by id value, and a counter starting at 100000 hands
 * out ids that only rise. Transaction and TransactionGroup copy that table on Start, and put the
 * copy back on RollBack or on Dispose while still started. Commit compares the table with its copy
 * to report added and deleted ids through DocumentChanged, but only when Application is a
 * ControlledApplication.
 */
global using System.IO;
// Stand-in for Autodesk.Revit.DB elements, documents and transactions (Revit is a host program and is
// not rebuilt here). The document holds elements in memory; a transaction keeps a copy of the element
// table so RollBack restores it.
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        INVALID = -1, OST_Walls = -2000011, OST_Floors = -2000032, OST_Roofs = -2000035, OST_Doors = -2000023,
        OST_Windows = -2000014, OST_Furniture = -2000080, OST_Planting = -2001360, OST_Entourage = -2001370,
        OST_Topography = -2001340, OST_Site = -2001260, OST_Cameras = -2000500, OST_Constraints = -2000440,
        OST_SectionBox = -2000301, OST_SketchLines = -2000045, OST_Levels = -2000240, OST_Views = -2000279,
        OST_GenericModel = -2000151, OST_Rooms = -2000160,
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Category
    {
        public Category(BuiltInCategory bic, string name, CategoryType type = CategoryType.Model) { BuiltInCategory = bic; Name = name; CategoryType = type; Id = new ElementId(bic); }
        public string Name { get; }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        public Material Material { get; set; }
    }

    public class Parameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string AsString() => Value;
        public string AsValueString() => Value;
        /// <summary>
        /// Always stores the text and returns true, unlike Revit, which refuses read-only
        /// parameters and values of the wrong storage type.
        /// </summary>
        public bool Set(string v) { Value = v; return true; }
        /// <summary>
        /// Parses the stored text with invariant culture and gives 0 when it does not parse; Revit
        /// returns the double the parameter stores.
        /// </summary>
        public double AsDouble() => double.TryParse(Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        /// <summary>The global parameter this parameter is bound to; the invalid id when none.</summary>
        public ElementId GlobalParameter { get; set; } = ElementId.InvalidElementId;
        public ElementId GetAssociatedGlobalParameter() => GlobalParameter;
    }

    public class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = Guid.NewGuid().ToString();
        public Document Document { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific { get; set; }
        public bool IsValidObject => Document != null && Document.Contains(this);
        /// <summary>Box in model coordinates that a run gives the element; null when it has none.</summary>
        public BoundingBoxXYZ Box { get; set; }
        /// <summary>Triangles the element's geometry is made of, in model coordinates.</summary>
        public List<XYZ[]> Triangles { get; } = new();
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public Dictionary<string, Parameter> Parameters { get; } = new();
        /// <summary>
        /// The view is ignored, so every call gives the same Box, where Revit can give a box
        /// specific to the view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => Box;
        public Parameter LookupParameter(string name) => Parameters.TryGetValue(name, out var p) ? p : null;
        /// <summary>
        /// Looks the parameter up by the enum member's name in the name-keyed table, unlike Revit,
        /// which finds built-in parameters by their id.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameter) => LookupParameter(parameter.ToString());
        public IList<Parameter> GetOrderedParameters() => Parameters.Values.ToList();
        public Location Location { get; set; }
        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;
        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document?.Elements.Where(e => e.OwnerViewId == Id && (filter == null || filter.Passes(e))).Select(e => e.Id).ToList() ?? new List<ElementId>();
        /// <summary>The element's geometry: its triangles as one mesh under its material.</summary>
        public GeometryElement get_Geometry(Options options)
        {
            // The options are ignored, unlike Revit, where they choose the detail level and view
            // of the geometry.
            if (Triangles.Count == 0) return null;
            var mesh = new Mesh { MaterialElementId = MaterialId };
            foreach (var t in Triangles) foreach (var p in t) mesh.Vertices.Add(p);
            var geometry = new GeometryElement();
            geometry.Objects.Add(mesh);
            return geometry;
        }
        public ICollection<ElementId> GetMaterialIds(bool paintMaterials) => MaterialId == ElementId.InvalidElementId ? new List<ElementId>() : new List<ElementId> { MaterialId };
    }

    public class ElementType : Element { }
    public class Material : Element { public Color Color { get; set; } = new(200, 200, 200); public int Transparency { get; set; } public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId; }
    public class Level : Element { public double Elevation { get; set; } public double ProjectElevation => Elevation; }
    public class Wall : HostObject
    {
        public CurtainGrid CurtainGrid { get; set; }
        public List<ElementId> StackedMembers { get; } = new();
        public bool IsStackedWall => StackedMembers.Count > 0;
        public IList<ElementId> GetStackedWallMemberIds() => StackedMembers;
    }
    public class Family : Element { public bool IsInPlace { get; set; } }
    public class FamilySymbol : ElementType { public Family Family { get; set; } public string FamilyName => Family?.Name ?? ""; }
    public class FamilyInstance : Element { public override ElementId GetTypeId() => Symbol?.Id ?? ElementId.InvalidElementId; public FamilySymbol Symbol { get; set; } public Element Host { get; set; } public Reference HostFace { get; set; } public FamilyInstance SuperComponent { get; set; } }
    /// <summary>
    /// Gives null and identity here, unlike Revit, which gives the loaded link's document and its
    /// placement.
    /// </summary>
    public class RevitLinkInstance : Element { public Document GetLinkDocument() => null; public Transform GetTotalTransform() => Transform.Identity; }
    public class ProjectInfo : Element { }
    public class SiteLocation : Element { public double Latitude { get; set; } public double Longitude { get; set; } public string PlaceName { get; set; } = ""; }
    public class ProjectPosition { public double Angle { get; set; } }
    public class ProjectLocation : Element
    {
        public ProjectPosition Position { get; set; } = new();
        public ProjectPosition GetProjectPosition(XYZ point) => Position;
    }
    public class Dimension : Element
    {
        public List<DimensionSegment> Segments { get; } = new();
        public List<Reference> References { get; } = new();
        public int NumberOfSegments => Segments.Count;
        public bool IsLocked { get; set; }
        public bool AreSegmentsEqual { get; set; }
    }
    public class BasePoint : Element
    {
        public XYZ Position { get; set; } = XYZ.Zero;
        public bool IsShared { get; set; }
        /// <summary>
        /// With no non-shared base point in the document, this gives a new BasePoint at the origin
        /// that belongs to no document.
        /// </summary>
        public static BasePoint GetProjectBasePoint(Document doc) =>
            doc.Elements.OfType<BasePoint>().FirstOrDefault(b => !b.IsShared) ?? new BasePoint();
    }

    public class ElementFilter { public virtual bool Passes(Element e) => true; }
    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory _category;
        private readonly bool _inverted;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) { _category = category; _inverted = inverted; }
        public override bool Passes(Element e) => ((e.Category?.BuiltInCategory ?? BuiltInCategory.INVALID) == _category) != _inverted;
    }

    public class Document
    {
        private readonly Dictionary<long, Element> _elements = new();
        private long _nextId = 100000;
        internal Transaction OpenTransaction;
        internal int GroupDepth;

        public Document(string title = "Model") { Title = title; ProjectInformation = Add(new ProjectInfo { Name = "Project Information" }); }
        public string Title { get; set; }
        public string PathName { get; set; } = "";
        public bool IsModified { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsLinked { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnlyFile { get; set; }
        public bool IsModelInCloud { get; set; }
        public Guid CreationGUID { get; } = Guid.NewGuid();
        public bool IsValidObject => true;
        public bool IsModifiable => OpenTransaction != null;
        public Guid DocumentId { get; } = Guid.NewGuid();
        public ProjectInfo ProjectInformation { get; }
        public SiteLocation SiteLocation { get; set; }
        public ProjectLocation ActiveProjectLocation { get; set; }
        public View ActiveView { get; set; }
        public ApplicationServices.Application Application { get; set; } = new();
        public IEnumerable<Element> Elements => _elements.Values;

        /// <summary>Puts an element into the document with a new id; for the host program that fills it.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements[element.Id.Value] = element;
            IsModified = true;
            return element;
        }
        internal bool Contains(Element e) => _elements.TryGetValue(e.Id.Value, out var x) && ReferenceEquals(x, e);
        internal Dictionary<long, Element> Copy() => new(_elements);
        internal void Restore(Dictionary<long, Element> copy) { _elements.Clear(); foreach (var kv in copy) _elements[kv.Key] = kv.Value; }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public ICollection<ElementId> Delete(ElementId id)
        {
            if (!IsModifiable) throw new Exceptions.ModificationOutsideTransactionException("Delete outside a transaction");
            // Removes only this element, unlike Revit, which also deletes the elements that depend
            // on it and returns all their ids.
            return _elements.Remove(id.Value) ? new List<ElementId> { id } : new List<ElementId>();
        }
        public void Regenerate() { }
        /// <summary>Loads a family file (.rfa) by path: the family is named after the file and gets one type of that name.</summary>
        public bool LoadFamily(string path, out Family family)
        {
            family = null;
            if (!File.Exists(path)) return false;
            // Each call adds a new Family and FamilySymbol without reading the file, even when a
            // family of that name is already there.
            family = Add(new Family { Name = Path.GetFileNameWithoutExtension(path) });
            Add(new FamilySymbol { Name = family.Name, Family = family });
            return true;
        }
        public bool LoadFamilySymbol(string path, string typeName, out FamilySymbol symbol)
        {
            symbol = null;
            // The file is read as text and the type must match one whole line, unlike Revit, which
            // reads the type from the family file.
            if (!File.Exists(path) || !File.ReadAllLines(path).Contains(typeName)) return false;
            var family = Elements.OfType<Family>().FirstOrDefault(f => f.Name == Path.GetFileNameWithoutExtension(path))
                ?? Add(new Family { Name = Path.GetFileNameWithoutExtension(path) });
            symbol = Add(new FamilySymbol { Name = typeName, Family = family });
            return true;
        }
        public bool Equals(Document other) => ReferenceEquals(this, other);
        /// <summary>
        /// Only clears IsModified; nothing is written to disk.
        /// </summary>
        public void Save() { IsModified = false; }
        public void Save(SaveOptions options) => Save();
        /// <summary>
        /// Writes the title as plain text and ignores the options.
        /// </summary>
        public void SaveAs(string path, SaveAsOptions options) { PathName = path; File.WriteAllText(path, Title); IsModified = false; }
        /// <summary>
        /// Has no effect: the document stays in the table and valid, unlike a document that Revit
        /// has closed.
        /// </summary>
        public bool Close(bool save) => true;
        public bool Export(string folder, string name, IList<ElementId> views, PDFExportOptions options)
        {
            // Writes a small fixed text file, adding .pdf when the name lacks it; the views and
            // options are ignored.
            File.WriteAllText(Path.Combine(folder, name.EndsWith(".pdf") ? name : name + ".pdf"), "%PDF-1.4\n%stand-in\n");
            return true;
        }
        /// <summary>Writes the views' PDF into the folder, telling the application before and after as Revit does.</summary>
        public bool Export(string folder, IList<ElementId> views, PDFExportOptions options)
        {
            var path = Path.Combine(folder, options.FileName + ".pdf");
            (Application as ApplicationServices.ControlledApplication)?.OnFileExporting(new Events.FileExportingEventArgs(this, path, "PDF"));
            File.WriteAllText(path, "%PDF-1.4\n%stand-in\n" + string.Join(",", views.Select(v => v.Value)) + "\n");
            (Application as ApplicationServices.ControlledApplication)?.OnFileExported(new Events.FileExportedEventArgs(this, path, "PDF", Events.RevitAPIEventStatus.Succeeded));
            return true;
        }
        public void ExportImage(ImageExportOptions options)
        {
            var ext = options.HLRandWFViewsFileType == ImageFileType.PNG ? ".png" : ".jpg";
            // Not a renderer: a PNG or JPEG export is a blank 32x32 placeholder image.
            File.WriteAllBytes(options.FilePath.EndsWith(ext) ? options.FilePath : options.FilePath + ext, ext == ".png"
                ? Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAGklEQVR42u3BAQEAAACCIP+vbkhAAQAAAO8GECAAAcm1w7EAAAAASUVORK5CYII=")
                : Convert.FromBase64String("/9j/2wBDAAEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQH/wAALCAAgACABAREA/8QAFAABAAAAAAAAAAAAAAAAAAAAAP/EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAD8AAAAAAP/Z"));
        }
    }

    public class SaveOptions { }
    public class SaveAsOptions { public bool OverwriteExistingFile { get; set; } public int MaximumBackups { get; set; } }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public interface IFailuresPreprocessor { FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor); }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }
    public class FailuresAccessor { public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>(); public void DeleteWarning(FailureMessageAccessor m) { } }
    public class FailureMessageAccessor { public FailureSeverity GetSeverity() => FailureSeverity.Warning; public string GetDescriptionText() => ""; }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public class FailureHandlingOptions
    {
        public IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool v) => this;
    }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private Dictionary<long, Element> _before;
        private FailureHandlingOptions _options = new();
        public Transaction(Document doc, string name) { _doc = doc; Name = name; }
        public string Name { get; }
        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;
        public bool HasStarted() => Status == TransactionStatus.Started;
        public TransactionStatus GetStatus() => Status;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions o) => _options = o;
        public TransactionStatus Start()
        {
            if (_doc.OpenTransaction != null) throw new InvalidOperationException("A transaction is already open");
            if (_doc.IsReadOnly) throw new InvalidOperationException("The document is read-only");
            _before = _doc.Copy();
            _doc.OpenTransaction = this;
            return Status = TransactionStatus.Started;
        }
        public TransactionStatus Commit()
        {
            if (Status != TransactionStatus.Started) throw new InvalidOperationException("Not started");
            // The preprocessor sees no failures and its result is ignored, so it cannot make
            // Commit roll back.
            _options.Preprocessor?.PreprocessFailures(new FailuresAccessor());
            _doc.OpenTransaction = null;
            _doc.IsModified = true;
            Status = TransactionStatus.Committed;
            var now = _doc.Copy();
            (_doc.Application as ApplicationServices.ControlledApplication)?.OnDocumentChanged(new Events.DocumentChangedEventArgs(_doc,
                now.Keys.Except(_before.Keys).Select(k => new ElementId(k)).ToList(), new List<ElementId>(),
                _before.Keys.Except(now.Keys).Select(k => new ElementId(k)).ToList(), new List<string> { Name }));
            return Status;
        }
        public TransactionStatus RollBack()
        {
            if (Status == TransactionStatus.Started) { _doc.Restore(_before); _doc.OpenTransaction = null; }
            return Status = TransactionStatus.RolledBack;
        }
        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private Dictionary<long, Element> _before;
        public TransactionGroup(Document doc, string name) { _doc = doc; Name = name; }
        public string Name { get; }
        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;
        public bool HasStarted() => Status == TransactionStatus.Started;
        public TransactionStatus GetStatus() => Status;
        public TransactionStatus Start() { _before = _doc.Copy(); _doc.GroupDepth++; return Status = TransactionStatus.Started; }
        public TransactionStatus Assimilate() { _doc.GroupDepth--; return Status = TransactionStatus.Committed; }
        /// <summary>
        /// Same as Assimilate here; in Revit, Commit keeps the group's transactions as separate
        /// undo steps and Assimilate merges them.
        /// </summary>
        public TransactionStatus Commit() => Assimilate();
        public TransactionStatus RollBack()
        {
            if (Status == TransactionStatus.Started) { _doc.Restore(_before); _doc.GroupDepth--; }
            return Status = TransactionStatus.RolledBack;
        }
        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;
        public FilteredElementCollector(Document doc) { _items = doc.Elements.ToList(); }
        /// <summary>The elements visible in the view: not views, not another view's, not hidden in it.</summary>
        public FilteredElementCollector(Document doc, ElementId viewId) { _items = doc.Elements.Where(e => e is not View && (!e.ViewSpecific || e.OwnerViewId == viewId) && !(doc.GetElement(viewId) is View v && v.IsHidden(e))).ToList(); }
        /// <summary>
        /// The link id is ignored, so this collects the host document's own elements.
        /// </summary>
        public FilteredElementCollector(Document doc, ElementId viewId, ElementId linkId) : this(doc, viewId) { }
        public FilteredElementCollector OfClass(Type t) { _items = _items.Where(t.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory c) { _items = _items.Where(e => e.Category?.BuiltInCategory == c); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _items = _items.Where(e => e is not ElementType); return this; }
        public FilteredElementCollector WhereElementIsElementType() { _items = _items.Where(e => e is ElementType); return this; }
        public FilteredElementCollector WhereElementIsViewIndependent() { _items = _items.Where(e => !e.ViewSpecific); return this; }
        public FilteredElementCollector WherePasses(ElementFilter f) { _items = _items.Where(f.Passes); return this; }
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public IList<Element> ToElements() => _items.ToList();
        public Element FirstElement() => _items.FirstOrDefault();
        public int GetElementCount() => _items.Count();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string m) : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string m) : base(m) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string m) : base(m) { } }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public string SubVersionNumber { get; set; } = "2025.0";
        public string VersionBuild { get; set; } = "25.0.0.0";
        public string Username { get; set; } = Environment.UserName;
        public Dictionary<string, string> LibraryPaths { get; } = new();
        public IDictionary<string, string> GetLibraryPaths() => LibraryPaths;
    }
    /// <summary>The application's document and export events; the stand-in document raises them.</summary>
    public class ControlledApplication : Application
    {
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentSavedEventArgs> DocumentSavedAs;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentSavedEventArgs> DocumentSynchronizedWithCentral;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentSavedEventArgs> DocumentReloadedLatest;
        public event EventHandler<Autodesk.Revit.DB.Events.FileExportedEventArgs> FileExported;
        public event EventHandler<Autodesk.Revit.DB.Events.FileExportingEventArgs> FileExporting;
        internal void OnDocumentChanged(Autodesk.Revit.DB.Events.DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);
        internal void OnFileExporting(Autodesk.Revit.DB.Events.FileExportingEventArgs e) => FileExporting?.Invoke(this, e);
        internal void OnFileExported(Autodesk.Revit.DB.Events.FileExportedEventArgs e) => FileExported?.Invoke(this, e);
    }
}
