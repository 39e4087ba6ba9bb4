/*
 * Exports the geometry of one Revit 3D view to a GLB writer. It covers the host model and the
 * models linked directly into it. Each Step call first works through a queue of models to collect
 * visible ids. A step either runs one collector call or scans one slice of up to 2048 ids, and
 * links found in the host become new sources with their own queue entries. Only after all
 * collection ends are the collected elements begun one at a time and handed to the walker, which
 * calls Open to expand solids, faces, meshes and instances into triangles. Materials are resolved
 * within the model each node came from, cached under that model's key prefix, and registered once
 * with the writer.
 */
using System.Collections;
using System.Globalization;
using Autodesk.Revit.DB;
using DraraNex.Bridge.V2;

namespace DraraNex.Export;

/// <summary>
/// Writes the Revit 3D view as one GLB. Revit geometry is in feet in the model coordinates; the writer
/// is told the foot-to-metre factor. The axes are left in Revit's own Z-up coordinates.
/// </summary>
/// <remarks>
/// One walk in the generic library over Revit's own types: <see cref="ExportWalker{TNode,TCtx}" /> drives
/// Open, which is Revit's element/solid/face/mesh/instance descent. Every Revit call goes through the
/// walker's Native so its time is measured. Collection of ids comes first, in slices, then one element
/// at a time is begun and walked.
/// </remarks>
internal sealed class RevitModelExport : IExportWork
{
    /// <summary>Level of detail handed to Face.Triangulate.</summary>
    public const double LevelOfDetail = 0.4;

    /// <summary>Revit's length unit.</summary>
    public const double MetresPerFoot = 0.3048;

    /// <summary>Neutral grey for faces with no material colour.</summary>
    private const double Grey = 0.7;

    /// <summary>How many collected ids one collect step looks at.</summary>
    private const int Sliver = 2048;

    /// <summary>Revit categories left out, chosen by name so a new Revit version's additions count.</summary>
    private static readonly HashSet<BuiltInCategory> Excluded = new(Enum.GetNames(typeof(BuiltInCategory)).Where(CadV2Export.Excluded).Select(n => (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), n)));

    /// <summary>
    /// One descent per model: each link carries its own document, the transform that places it, a key
    /// prefix and its own options. The host's transform is null.
    /// </summary>
    private sealed record Source(Document Doc, Transform? Transform, string Prefix, Options Options);

    /// <summary>One collected element: which model it is in, and its id there.</summary>
    private readonly record struct Item(int SourceIndex, ElementId Id);

    /// <summary>
    /// Index 0 is always the host, added in the constructor; every later entry is a link added by
    /// AddLink, so Links is this count minus one.
    /// </summary>
    private readonly List<Source> _sources = [];
    private readonly Document _doc;
    private readonly View3D _view;

    private readonly ExportWalker<GeometryObject, Ctx> _walker;
    /// <summary>
    /// Models still waiting for id collection: a source index and, for a link, the link instance's
    /// id to collect through; null means the host view itself.
    /// </summary>
    private readonly Queue<(int Source, ElementId? Container)> _collect = new();
    /// <summary>
    /// Ids from the last collector call, still being scanned; null means no scan is in progress, so
    /// the next CollectStep dequeues.
    /// </summary>
    private List<ElementId>? _ids;
    /// <summary>
    /// _idNext is the scan position in _ids, and _idSource is the index of the model those ids
    /// belong to.
    /// </summary>
    private int _idNext, _idSource;
    private int _skipped;
    /// <summary>
    /// Elements that passed Wanted, in collection order; Next walks through this list and never
    /// goes back.
    /// </summary>
    private readonly List<Item> _items = [];
    /// <summary>
    /// Writer material index per key, where a key is a model prefix plus a material id, or the word
    /// "default".
    /// </summary>
    private readonly Dictionary<string, int> _materials = new(StringComparer.Ordinal);
    /// <summary>
    /// Resolved style material per model-prefixed style id; a miss is stored as InvalidElementId so
    /// it is looked up only once.
    /// </summary>
    private readonly Dictionary<string, ElementId?> _styleMaterials = new(StringComparer.Ordinal);

    /// <summary>What the walk carries down the descent: which model the node came from (its materials
    /// are looked up in THAT model), and the fallback material.</summary>
    private readonly record struct Ctx(Source Source, ElementId? Fallback);

    public GlbWriter Writer { get; } = new(MetresPerFoot);

    public int Next { get; private set; }
    public int Count => _items.Count;
    public int Links => _sources.Count - 1;
    public int Elements { get; private set; }
    public int Faces { get; private set; }
    /// <summary>
    /// Adds elements that failed during collection or begin to the failures the walker counted
    /// during descent.
    /// </summary>
    public int Skipped => _skipped + _walker.Skipped;
    public double MaxNativeMs => _walker.MaxNativeMs;
    public string? SlowestCall => _walker.SlowestCall;
    public static int ExcludedCategoryCount => Excluded.Count;
    /// <summary>Collected ids that no longer resolved to an element when their walk began.</summary>
    public int UnresolvedReferenceCount { get; private set; }
    private readonly List<string> _warnings = new();
    /// <summary>The ids of collected elements that had no geometry of their own.</summary>
    public IReadOnlyList<string> Warnings() => _warnings;

    /// <summary>
    /// True once the queue is empty and no id list is half scanned; Step does no geometry work
    /// until then.
    /// </summary>
    public bool Collected => _collect.Count == 0 && _ids is null;

    /// <summary>
    /// Normal completion needs collection finished, the walker idle and every item begun; a size or
    /// time limit reported by the walker ends the export early regardless.
    /// </summary>
    public bool Done => (Collected && _walker.Idle && Next >= _items.Count) || _walker.OverSize || _walker.TooSlow;

    public bool OverSize => _walker.OverSize;
    public bool TooSlow => _walker.TooSlow;

    /// <param name="slowCall">Told of slow Revit calls made through the walker.</param>
    public RevitModelExport(Document doc, View3D view, long maxBytes, Action<string, double>? slowCall = null)
    {
        _doc = doc;
        _view = view;

        // The walker calls back into Open for each node and writes into Writer, stopping once
        // output passes maxBytes.
        _walker = new ExportWalker<GeometryObject, Ctx>(Writer, maxBytes, Open) { SlowCall = slowCall };

        // The host reads geometry through the view itself, so its visibility and detail settings
        // apply, and it has no transform and an empty key prefix.
        _sources.Add(new Source(doc, null, "",
            new Options { View = view, ComputeReferences = false, IncludeNonVisibleObjects = false }));

        // Phase zero, ahead of any element: the host view's own ids.
        _collect.Enqueue((0, null));
    }

    /// <summary>Whether the view and every model being read are still valid Revit objects.</summary>
    public bool SourcesValid()
    {
        try
        {
            // Reading IsValidObject on a Revit object that has been closed or deleted may itself
            // throw; the catch below treats that as invalid too.
            if (!_view.IsValidObject) return false;
            foreach (var source in _sources)
            {
                if (!source.Doc.IsValidObject) return false;
            }

            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// The view that sets both the geometry's level of detail and which elements are picked: the active
    /// 3D view if that is what is being looked at, else a standard one, else any 3D view that is not
    /// itself a template.
    /// </summary>
    public static View3D? ViewToExport(Document doc)
    {
        // An active 3D view wins outright, even when it is not one of the standard named views.
        if (doc.ActiveView is View3D v && !v.IsTemplate) return v;

        string? username = null;
        // If the user name cannot be read, this stays null and only the plain "{3D}" name can
        // match below.
        try { username = "{3D - " + doc.Application.Username + "}"; } catch (Exception e) when (e is not OutOfMemoryException) { /* works out the same without it */ }

        View3D? fallback = null;
        foreach (var element in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
        {
            if (element is not View3D view || view.IsTemplate) continue;
            if (view.Name is "{3D}" || view.Name == username) return view;
            // Keeps the first non-template view whose name starts with "{3D", used only if no
            // exact match turns up later in the loop.
            fallback ??= view.Name.StartsWith("{3D", StringComparison.Ordinal) ? view : null;
        }

        return fallback;
    }

    public void Step(Func<bool> pause)
    {
        // Collect every model's visible ids before the first geometry call.
        if (!Collected)
        {
            // Each call does one unit of collection: either one collector call or one slice of
            // ids.
            CollectStep();
            return;
        }

        if (_walker.Idle)
        {
            if (Next >= _items.Count) return;
            // Next moves forward before BeginElement runs, so an element that fails to begin is
            // dropped and the next Step tries the one after it.
            if (!BeginElement(_items[Next++])) return;
        }

        // The walker decides how much of the current element to process before pause says to
        // yield.
        _walker.Run(pause);
    }

    /// <summary>
    /// Either collects the ids of the next queued model in the view, or scans up to <see cref="Sliver"/>
    /// of the ids already collected: links found in the host are queued, wanted elements become items.
    /// </summary>
    private void CollectStep()
    {
        if (_ids is null)
        {
            // Safe to dequeue: CollectStep runs only while Collected is false, and with _ids null
            // that means the queue still holds an entry.
            var (sourceIndex, container) = _collect.Dequeue();
            // With a container id, the collector returns elements of the linked document that are
            // visible in the host view through that link instance.
            var collector = container is null
                            ? new FilteredElementCollector(_doc, _view.Id)
                            : new FilteredElementCollector(_doc, _view.Id, container);
            // Element types and view-specific elements such as annotations are left out at this
            // stage, before any element is loaded.
            _ids = _walker.Native(container is null ? "collect view" : "collect link",
                                  () => new List<ElementId>(collector
                                                            .WhereElementIsNotElementType()
                                                            .WhereElementIsViewIndependent()
                                                            .ToElementIds()));
            _idNext = 0;
            _idSource = sourceIndex;
            // Scanning starts on the next call, which keeps the collector call and the scan in
            // separate steps.
            return;
        }

        var doc = _sources[_idSource].Doc;
        var scan = 0;
        // At most Sliver ids per call; a 5000-id model, for example, needs three scan calls (2048,
        // 2048, 904).
        while (scan < Sliver && _idNext < _ids.Count)
        {
            var id = _ids[_idNext];
            try
            {
                var element = doc.GetElement(id);
                var link = element as RevitLinkInstance;
                if (link is not null)
                {
                    if (_idSource == 0) AddLink(link); // a link's own links are not followed
                }
                else if (Wanted(element))
                {
                    _items.Add(new Item(_idSource, id));
                }
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // A failing id is counted and passed over, and the scan moves on.
                _skipped++;
            }
            scan++;
            _idNext++;
        }

        // Clearing the list lets the next call dequeue the next model, or lets Collected become
        // true.
        if (_idNext >= _ids.Count) _ids = null;
    }

    private void AddLink(RevitLinkInstance link)
    {
        var linked = link.GetLinkDocument();
        // An unloaded link gives no document; it adds no source and no queue entry.
        if (linked is null) return; // not loaded — nothing there to draw
        var transform = link.GetTotalTransform();

        // The prefix, for example "link123:" for link id 123, keeps this link's material and style
        // keys apart from the host's and from other links'.
        Source source = new(linked, transform, "link" + link.Id.Value.ToString(CultureInfo.InvariantCulture) + ":",
            new Options { DetailLevel = _view.DetailLevel, ComputeReferences = false, IncludeNonVisibleObjects = false });
        _sources.Add(source);
        // The link's ids are collected later through the host view, with the link instance as
        // container.
        _collect.Enqueue((_sources.Count - 1, link.Id));
    }

    private static bool Wanted(Element? e)
        => e is not Group && e?.Category is { CategoryType: CategoryType.Model } c && !Excluded.Contains(c.BuiltInCategory);

    /// <summary>
    /// Starts the walk of one collected element with its geometry. An unresolvable id is a removed element.
    /// </summary>
    private bool BeginElement(Item item)
    {
        var source = _sources[item.SourceIndex];
        try
        {
            var element = source.Doc.GetElement(item.Id);
            // A removed element is dropped without counting it as skipped; it is counted as a
            // reference that did not resolve.
            if (element is null) { UnresolvedReferenceCount++; return false; }

            // The category material is the first fallback, used when neither a face nor its solid
            // or mesh has a material.
            var fallback = element.Category?.Material?.Id;
            var geometry = _walker.Native("get_Geometry", () => element.get_Geometry(source.Options), element: true);
            if (geometry is null) { _warnings.Add(item.Id.Value.ToString(CultureInfo.InvariantCulture)); return false; }

            // Elements counts only elements whose geometry was obtained and handed to the walker.
            Elements++;
            _walker.Begin(geometry, new Ctx(source, fallback), element);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _skipped++;
            return false;
        }
    }

    /// <summary>
    /// One step of the descent: a Solid becomes its Faces, a Face and a Mesh become triangles, an
    /// instance and a geometry element are walked into.
    /// </summary>
    private Opened<GeometryObject, Ctx> Open(GeometryObject node, Ctx ctx)
    {
        // The solid's graphics style material becomes the fallback for every face below it.
        if (node is Solid solid)
        {
            var faces = solid.Faces;
            if (faces.Size == 0) return Opened<GeometryObject, Ctx>.Nothing;

            // The solid's style material replaces the inherited fallback for its faces; if the
            // style gives none, the element's fallback carries on.
            Ctx next = ctx with { Fallback = StyleMaterial(ctx.Source, solid.GraphicsStyleId) ?? ctx.Fallback };
            return Opened<GeometryObject, Ctx>.Walk(faces.Cast<GeometryObject>(), next, solid);
        }

        // A face is triangulated; its own material wins over the fallback.
        if (node is Face face)
        {
            Mesh? mesh;
            try
            {
                mesh = _walker.Native("Face.Triangulate", () => face.Triangulate(LevelOfDetail), element: true);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // A face that fails to triangulate is counted through the walker and yields
                // nothing, so its siblings and the element continue.
                _walker.Skip();
                return Opened<GeometryObject, Ctx>.Nothing;
            }

            if (mesh is null) return Opened<GeometryObject, Ctx>.Nothing;

            // Faces counts triangulated faces, not triangles.
            Faces++;
            return Opened<GeometryObject, Ctx>.Copy(Adapt(mesh, ctx.Source.Transform, face), Material(ctx.Source, face.MaterialElementId, ctx.Fallback));
        }

        // A mesh uses its own material, else its graphics style's, else the fallback.
        if (node is Mesh mesh2)
        {
            // Free meshes have no face owner; their fallback chain checks their own style before
            // the inherited fallback.
            return Opened<GeometryObject, Ctx>.Copy(
                Adapt(mesh2, ctx.Source.Transform, null),
                Material(ctx.Source, mesh2.MaterialElementId, StyleMaterial(ctx.Source, mesh2.GraphicsStyleId) ?? ctx.Fallback));
        }

        // The instance's geometry is walked with the instance handed along for its transform.
        if (node is GeometryInstance instance)
        {
            GeometryElement? inside;
            try
            {
                inside = _walker.Native("GetInstanceGeometry", () => instance.GetInstanceGeometry(), element: true);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                _walker.Skip();
                return Opened<GeometryObject, Ctx>.Nothing;
            }

            // A null instance geometry yields nothing and is not counted as skipped.
            return inside is null ? Opened<GeometryObject, Ctx>.Nothing : Opened<GeometryObject, Ctx>.Walk(inside, ctx, owner: instance);
        }

        if (node is GeometryElement element) return Opened<GeometryObject, Ctx>.Walk(element, ctx);

        return Opened<GeometryObject, Ctx>.Nothing;
    }

    private RevitMesh Adapt(Mesh mesh, Transform? transform, Face? owner)
        => new(mesh,
               _walker.Native("Mesh.Vertices", () => mesh.Vertices, element: true)!,
               _walker.Native("Mesh.NumTriangles", () => mesh.NumTriangles, element: true),
               transform,
               owner);

    /// <summary>
    /// The material of a graphics style's category, cached per model and style id.
    /// </summary>
    private ElementId? StyleMaterial(Source source, ElementId? styleId)
    {
        // Null and invalid style ids short-circuit and are not cached.
        if (styleId is null || styleId == ElementId.InvalidElementId) return null;
        // Style id 55 becomes the key "55" in the host and "link123:55" in link 123.
        var key = source.Prefix + styleId.Value.ToString(CultureInfo.InvariantCulture);
        if (!_styleMaterials.TryGetValue(key, out var resolved))
        {
            resolved = (source.Doc.GetElement(styleId) as GraphicsStyle)?.GraphicsStyleCategory?.Material?.Id ?? ElementId.InvalidElementId;
            _styleMaterials[key] = resolved;
        }

        return resolved == ElementId.InvalidElementId ? null : resolved;
    }

    /// <summary>
    /// The writer's material for a face or mesh, registered once per model and material. Without a
    /// material the colour is grey; transparency 0 to 100 becomes alpha.
    /// </summary>
    private int Material(Source source, ElementId? faceMaterial, ElementId? fallback)
    {
        // A valid face or mesh material wins; otherwise fallback, which may itself be null or
        // invalid.
        var id = faceMaterial is not null && faceMaterial != ElementId.InvalidElementId ? faceMaterial : fallback;
        var hasMaterial = id is not null && id != ElementId.InvalidElementId;

        // Keyed on the model as well: a link's material and the host's may share an id.
        var key = source.Prefix + (hasMaterial ? id!.Value.ToString(CultureInfo.InvariantCulture) : "default");
        if (_materials.TryGetValue(key, out var registered)) return registered;

        // Defaults to opaque grey; an id that does not resolve to a Material also keeps these
        // values but is still cached under its id key.
        var (r, g, b, a) = (Grey, Grey, Grey, 1.0);
        if (hasMaterial && source.Doc.GetElement(id!) is Material material)
        {
            var color = material.Color;
            if (color is not null && color.IsValid) (r, g, b) = (color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0);
            // Transparency 30 gives alpha 0.7, and colour 255, 128, 0 gives about 1.0, 0.502, 0.0.
            a = Math.Clamp(1.0 - material.Transparency / 100.0, 0, 1);
        }

        // Each key is registered once; later faces with the same model and material reuse the
        // stored index.
        registered = Writer.Material(key, r, g, b, a);
        _materials[key] = registered;
        return registered;
    }

    /// <summary>
    /// The project's site: latitude and longitude in degrees, and the project position's angle in
    /// degrees in [0, 360). Null where there is no site or it cannot be read.
    /// </summary>
    public static ModelGeo? Geo(Document doc)
    {
        try
        {
            // Revit stores latitude and longitude in radians; both are converted to degrees below.
            if (doc.SiteLocation is not { } site) return null;

            var rotation = 0.0;
            if (doc.ActiveProjectLocation?.GetProjectPosition(XYZ.Zero) is { } position)
                rotation = position.Angle * 180d / Math.PI;

            // Folds any angle into [0, 360), for example -30 into 330 and 390 into 30.
            rotation = (rotation % 360 + 360) % 360;

            // An empty place name is recorded as none.
            var label = site.PlaceName;
            return new ModelGeo(site.Latitude * 180d / Math.PI, site.Longitude * 180d / Math.PI, rotation,
                                "site_location", string.IsNullOrWhiteSpace(label) ? null! : label);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A failed read of any site value gives no site at all rather than a partial one.
            return null;
        }
    }

    public long EstimatedBytes => Writer.EstimatedBytes;

    /// <summary>
    /// A Revit mesh seen through the library's read API, with the link's transform applied to each vertex.
    /// </summary>
    private sealed class RevitMesh(Mesh mesh, IList<XYZ> vertices, int triangles, Transform? transform, Face? owner) : IExportMesh
    {
        public object? Owner => owner;
        public int VertexCount => vertices.Count;
        public int TriangleCount { get; } = triangles;

        /// <summary>
        /// Applies the link's placement to each vertex as it is read, so host and linked geometry
        /// end up in the host's coordinates.
        /// </summary>
        public void Vertex(int i, out double x, out double y, out double z)
        {
            var p = transform is null ? vertices[i] : transform.OfPoint(vertices[i]);
            x = p.X; y = p.Y; z = p.Z;
        }

        public void Triangle(int t, out int a, out int b, out int c)
        {
            // Revit's triangle indices are unsigned; they are cast to int to match the read API.
            var triangle = mesh.get_Triangle(t);
            a = (int)triangle.get_Index(0);
            b = (int)triangle.get_Index(1);
            c = (int)triangle.get_Index(2);
        }
    }
}
