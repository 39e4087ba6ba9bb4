/*
 * Turns Revit's export walk into glTF geometry: each polymesh Revit hands over becomes triangles
 * passed to the building scope, and each material is registered with the GlbBuilder. Two stacks
 * carry the walk's context. Start seeds them with the host document and an identity placement, and
 * instance and link callbacks push and pop them in pairs. Each polymesh is therefore placed by the
 * top transform, and its materials are looked up in the top document. OnMaterial sets the material
 * index that later polymeshes use. Read failures are counted, only the first is logged, and the
 * walk carries on.
 */
using DraraNex.ModelExport.Core;
using DraraNex.Utils;
using Autodesk.Revit.DB;

namespace DraraNex.ModelExport;

/// <summary>
/// Walks the model and records its geometry into a <see cref="GlbBuilder"/>.
///
/// Revit works through every element, every group instance, every family instance and
/// every link itself, and hands over the triangles that make up each one. This class
/// only places those triangles into the export being built.
/// </summary>
internal sealed class ModelExportContext : IModelExportContext
{
    /// <summary>
    /// Opaque grey used when no material has been set yet or a material fails to read; it goes
    /// through BuilderIndex like any other, so it is added to the builder at most once.
    /// </summary>
    private static readonly GlbMaterial FallbackMaterial = new("Default", 0.8, 0.8, 0.8, 1);

    private readonly Document _hostDocument;
    private readonly GlbBuilder _builder;
    private readonly BuildingScope _scope;
    private readonly TextureImages _images;
    private readonly int _levelOfDetail;

    /// <summary>
    /// The top entry is the document whose element ids are current, so element and material lookups
    /// resolve in the file being walked.
    /// </summary>
    private readonly Stack<Document> _documents = new();
    /// <summary>
    /// The top entry is the full transform from the node being walked to host model coordinates.
    /// </summary>
    private readonly Stack<Placement> _placements = new();

    /// <summary>
    /// Keyed by material id plus the document's path, so the same id in a host and in a link gets
    /// separate entries; values are builder indices.
    /// </summary>
    private readonly Dictionary<string, int> _byRevitMaterial = new();
    /// <summary>
    /// Deduplicates converted materials by GlbMaterial equality, so different Revit materials that
    /// convert to equal results share one builder index.
    /// </summary>
    private readonly Dictionary<GlbMaterial, int> _byGlbMaterial = new();
    /// <summary>
    /// Builder indices whose material has a texture; only polymeshes drawn with one of these get
    /// texture coordinates.
    /// </summary>
    private readonly HashSet<int> _textured = [];

    /// <summary>
    /// -1 means no material has arrived yet; AddPolymesh replaces it with the fallback.
    /// </summary>
    private int _currentMaterial = -1;

    public ModelExportContext(Document hostDocument, GlbBuilder builder, BuildingScope scope, TextureImages images, int levelOfDetail)
    {
        _hostDocument = hostDocument;
        _builder = builder;
        _scope = scope;
        _images = images;
        _levelOfDetail = levelOfDetail;
    }

    /// <summary>
    /// Counts every polymesh received, including those that then failed.
    /// </summary>
    public int PolymeshCount { get; private set; }
    public int Failures { get; private set; }
    public string? FirstFailure { get; private set; }

    /// <summary>
    /// Set in FaceCoordinates, once per polymesh drawn with a textured material.
    /// </summary>
    public int FacesInFeet { get; private set; }
    public int FacesRescaled { get; private set; }
    public int FacesWithoutImage { get; private set; }

    /// <summary>
    /// Clears both stacks so a reused context starts fresh, then seeds the bottom entries that
    /// every later Peek relies on.
    /// </summary>
    public bool Start()
    {
        _documents.Clear();
        _placements.Clear();
        _documents.Push(_hostDocument);
        _placements.Push(Placement.Identity);
        return true;
    }

    public void Finish()
    {
    }

    public bool IsCanceled() => false;

    public RenderNodeAction OnViewBegin(ViewNode node)
    {
        // Sets the tessellation level Revit uses for the whole view.
        node.LevelOfDetail = _levelOfDetail;
        return RenderNodeAction.Proceed;
    }

    public void OnViewEnd(ElementId elementId)
    {
    }

    /// <summary>
    /// An element whose category is null counts as visible; one with a non-model category is
    /// flagged invisible. If the lookup throws, the element still begins with an empty category and
    /// visible set to true.
    /// </summary>
    public RenderNodeAction OnElementBegin(ElementId elementId)
    {
        var category = string.Empty;
        var visible = true;
        try
        {
            var revitCategory = _documents.Peek().GetElement(elementId)?.Category;
            category = CategoryName(revitCategory);
            visible = revitCategory is null || revitCategory.CategoryType == CategoryType.Model;
        }
        catch (Exception ex)
        {
            RecordFailure($"element {elementId.Value}", ex);
        }

        // Runs even after a failure, because OnElementEnd always calls EndElement and the two must
        // stay paired.
        _scope.BeginElement(category, visible);
        return RenderNodeAction.Proceed;
    }

    public void OnElementEnd(ElementId elementId) => _scope.EndElement();

    public RenderNodeAction OnInstanceBegin(InstanceNode node)
    {
        // Composes the outer placement with the instance's own transform; OnInstanceEnd pops it.
        _placements.Push(_placements.Peek().Then(node.GetTransform()));
        return RenderNodeAction.Proceed;
    }

    public void OnInstanceEnd(InstanceNode node) => _placements.Pop();

    public RenderNodeAction OnLinkBegin(LinkNode node)
    {
        _placements.Push(_placements.Peek().Then(node.GetTransform()));
        // Pushed after the placement, and OnLinkEnd pops the two in reverse order.
        _documents.Push(node.GetDocument());
        return RenderNodeAction.Proceed;
    }

    public void OnLinkEnd(LinkNode node)
    {
        _documents.Pop();
        _placements.Pop();
    }

    public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;

    public void OnFaceEnd(FaceNode node)
    {
    }

    /// <summary>
    /// On failure this switches to grey instead of keeping the previous material, so the following
    /// meshes are not drawn with the wrong material.
    /// </summary>
    public void OnMaterial(MaterialNode node)
    {
        try
        {
            _currentMaterial = AcquireMaterial(node);
        }
        catch (Exception ex)
        {
            RecordFailure($"material {node.MaterialId.Value}", ex);
            _currentMaterial = BuilderIndex(FallbackMaterial);
        }
    }

    public void OnPolymesh(PolymeshTopology polymesh)
    {
        // Counted before the try, so failed meshes are included.
        PolymeshCount++;
        try
        {
            AddPolymesh(polymesh);
        }
        catch (Exception ex)
        {
            RecordFailure("polymesh", ex);
        }
    }

    public void OnRPC(RPCNode node)
    {
    }

    public void OnLight(LightNode node)
    {
    }

    /// <summary>
    /// Curves, polylines and points are skipped, so only surface geometry reaches the export.
    /// </summary>
    public RenderNodeAction OnCurve(CurveNode node) => RenderNodeAction.Skip;

    public RenderNodeAction OnPolyline(PolylineNode node) => RenderNodeAction.Skip;

    public void OnLineSegment(LineSegment segment)
    {
    }

    public void OnPolylineSegments(PolylineSegments segments)
    {
    }

    public void OnText(TextNode node)
    {
    }

    public RenderNodeAction OnPoint(PointNode node) => RenderNodeAction.Skip;

    private void AddPolymesh(PolymeshTopology polymesh)
    {
        if (_currentMaterial < 0)
        {
            _currentMaterial = BuilderIndex(FallbackMaterial);
        }

        // Points and normals are transformed once per vertex, not once per triangle corner.
        var placement = _placements.Peek();
        var rawPoints = polymesh.GetPoints();
        var points = new Double3[rawPoints.Count];
        for (var i = 0; i < rawPoints.Count; i++)
        {
            points[i] = placement.OfPoint(rawPoints[i]);
        }

        var rawNormals = polymesh.GetNormals();
        var normals = new Double3[rawNormals.Count];
        for (var i = 0; i < rawNormals.Count; i++)
        {
            normals[i] = placement.OfNormal(rawNormals[i]);
        }

        var distribution = polymesh.DistributionOfNormals;
        var raw = polymesh.GetFacets();

        // Texture coordinates are only needed where the current material carries a texture.
        var coordinates = _textured.Contains(_currentMaterial) ? FaceCoordinates(polymesh, points, raw) : null;

        for (var facet = 0; facet < raw.Count; facet++)
        {
            var f = raw[facet];
            var v1 = f.V1;
            var v2 = f.V2;
            var v3 = f.V3;
            if (placement.Mirrored)
            {
                // A mirrored placement turns each face inside-out; winding the triangles the
                // other way keeps them facing out.
                (v2, v3) = (v3, v2);
            }

            // The cross product of two edges, taken after any winding swap so it follows the final
            // winding; it is not normalised. Example: a=(0,0,0), b=(1,0,0), c=(0,1,0) gives
            // (0,0,1).
            var faceNormal = FaceNormal(points[v1], points[v2], points[v3]);
            _scope.AddTriangle(
                _currentMaterial,
                new GlbVertex(points[v1], NormalOrFace(normals, NormalIndex(distribution, v1, facet), faceNormal), coordinates?[v1]),
                new GlbVertex(points[v2], NormalOrFace(normals, NormalIndex(distribution, v2, facet), faceNormal), coordinates?[v2]),
                new GlbVertex(points[v3], NormalOrFace(normals, NormalIndex(distribution, v3, facet), faceNormal), coordinates?[v3]));
        }
    }

    /// <summary>
    /// Copies the UVs only when there is exactly one per point; otherwise an empty list goes to
    /// FaceScale.Of.
    /// </summary>
    private Uv?[]? FaceCoordinates(PolymeshTopology polymesh, Double3[] positions, IList<PolymeshFacet> facets)
    {
        // Coordinates are only used when there is one per vertex.
        var raw = polymesh.NumberOfUVs == positions.Length ? polymesh.GetUVs() : Array.Empty<UV>();
        var uv = new Uv[raw.Count];
        for (var i = 0; i < raw.Count; i++)
        {
            uv[i] = new Uv(raw[i].U, raw[i].V);
        }

        var triangles = new (int, int, int)[facets.Count];
        for (var i = 0; i < facets.Count; i++)
        {
            triangles[i] = (facets[i].V1, facets[i].V2, facets[i].V3);
        }

        // Each surface is measured on its own, so each gets its own scale.
        var scale = FaceScale.Of(positions, uv, triangles);
        // With no measured scale, the mesh is drawn without texture coordinates.
        if (scale is not FaceScale measured)
        {
            FacesWithoutImage++;
            return null;
        }

        // A result equal to Unit means the coordinates are already in feet; either way the
        // conversion below runs, and the branch only feeds the counters.
        if (measured == FaceScale.Unit)
        {
            FacesInFeet++;
        }
        else
        {
            FacesRescaled++;
        }

        var inFeet = new Uv?[uv.Length];
        for (var i = 0; i < uv.Length; i++)
        {
            inFeet[i] = measured.InFeet(uv[i]);
        }

        return inFeet;
    }

    /// <summary>
    /// Chooses which normal a corner uses. Per point it uses the vertex index and per facet the
    /// facet index, so with OnEachFacet all three corners of facet 5 read normals[5]. In any other
    /// case it uses index 0, a single normal for the mesh.
    /// </summary>
    private static int NormalIndex(DistributionOfNormals distribution, int point, int facet) => distribution switch
    {
        DistributionOfNormals.AtEachPoint => point,
        DistributionOfNormals.OnEachFacet => facet,
        _ => 0,
    };

    /// <summary>
    /// Falls back to the face normal when the index is past the end, for example when the mesh
    /// supplies no normals.
    /// </summary>
    private static Double3 NormalOrFace(Double3[] normals, int index, Double3 face) =>
        index < normals.Length ? normals[index] : face;

    private static Double3 FaceNormal(Double3 a, Double3 b, Double3 c)
    {
        var abX = b.X - a.X;
        var abY = b.Y - a.Y;
        var abZ = b.Z - a.Z;
        var acX = c.X - a.X;
        var acY = c.Y - a.Y;
        var acZ = c.Z - a.Z;
        return new Double3(
            (abY * acZ) - (abZ * acY),
            (abZ * acX) - (abX * acZ),
            (abX * acY) - (abY * acX));
    }

    /// <summary>
    /// Returns a builder index, caching per Revit material and document unless the view overrides
    /// the appearance.
    /// </summary>
    private int AcquireMaterial(MaterialNode node)
    {
        var document = _documents.Peek();

        // A node whose own appearance has been overridden by the view cannot be shared
        // with the material it was taken from.
        if (node.HasOverriddenAppearance)
        {
            var uncached = ReadMaterial(node, document);
            return BuilderIndex(uncached);
        }

        var key = $"{node.MaterialId.Value}|{document.PathName}";
        if (!_byRevitMaterial.TryGetValue(key, out var index))
        {
            var material = ReadMaterial(node, document);
            index = BuilderIndex(material);
            _byRevitMaterial.Add(key, index);
        }

        return index;
    }

    /// <summary>
    /// Resolves the Material element only for a valid id, and the name falls back to "Default". If
    /// the appearance cannot be read, the asset stays null and the conversion uses the shading
    /// colour.
    /// </summary>
    private GlbMaterial ReadMaterial(MaterialNode node, Document document)
    {
        var material = node.MaterialId != ElementId.InvalidElementId
            ? document.GetElement(node.MaterialId) as global::Autodesk.Revit.DB.Material
            : null;
        var name = material?.Name ?? "Default";

        AppearanceAsset? asset = null;
        try
        {
            asset = RevitAppearance.Copy(FindAppearance(node, material, document));
        }
        catch (Exception ex)
        {
            Logger.Warning($"Model export: could not read the appearance of material '{name}', " +
                $"using its shading colour: {ex.GetType().Name}: {ex.Message}");
        }

        // Used only when the material's colour is valid; transparency 0–100 maps to 0–1, so 40
        // becomes 0.4.
        MaterialShading? fallback = material is { Color.IsValid: true }
            ? new MaterialShading(ToRgb(material.Color), material.Transparency / 100.0)
            : null;

        var projectFolder = ProjectFolder(document);

        // Captures the recipe the converter passes to the image callback, so the log can report
        // what was requested even when no texture resulted.
        BaseColourImage? asked = null;
        var embedded = Appearance.ToGlbMaterial(
            name,
            asset,
            fallback,
            recipe =>
            {
                asked = recipe;
                return _images.Embed(recipe, projectFolder);
            });

        var described = asset is not null ? Appearance.Describe(asset) : string.Empty;
        Logger.Debug(FormattableString.Invariant(
                $"Model export: material '{name}' ({asset?.Schema ?? "no appearance"}): rgb {embedded.Red:0.###} {embedded.Green:0.###} {embedded.Blue:0.###}, alpha {embedded.Alpha:0.###}") +
            (described.Length > 0 ? ", " + described : string.Empty) +
            DescribeImage(embedded.Texture, asked));

        return embedded;
    }

    /// <summary>Describes the image a material asked for and how it was placed, in feet.</summary>
    private static string DescribeImage(GlbTexture? texture, BaseColourImage? recipe)
    {
        if (recipe is null)
        {
            return string.Empty;
        }

        var size = recipe.Image is not null ? $"image '{recipe.Image}'" : $"cut-out '{recipe.Cutout}'";
        if (texture?.Placement is not TexturePlacement p)
        {
            return $", {size} not sent, its colour stands in";
        }

        return FormattableString.Invariant($", {size} {p.Width:0.###} x {p.Height:0.###} ft, offset {p.OffsetX:0.###} {p.OffsetY:0.###} ft, angle {p.Angle:0.#}") +
            (recipe.Image is not null && recipe.Cutout is not null ? ", cut-out '" + recipe.Cutout + "'" : string.Empty) +
            (texture?.Cutout ?? false ? ", cut out (MASK)" : string.Empty);
    }

    /// <summary>
    /// Returns null for an empty or non-fully-qualified path, and for any exception; the result
    /// goes to _images.Embed with each recipe.
    /// </summary>
    private static string? ProjectFolder(Document document)
    {
        try
        {
            var path = document.PathName;
            return string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) ? null : Path.GetDirectoryName(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks in order: a view override, then the node's own appearance when there is no Material
    /// element, then the rendering asset of the material's appearance element. Returns null when
    /// that element is absent.
    /// </summary>
    private static global::Autodesk.Revit.DB.Visual.Asset? FindAppearance(MaterialNode node, global::Autodesk.Revit.DB.Material? material, Document document)
    {
        if (node.HasOverriddenAppearance)
        {
            return node.GetAppearanceOverride();
        }

        if (material is null)
        {
            return node.GetAppearance();
        }

        var asset = document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
        return asset?.GetRenderingAsset();
    }

    /// <summary>
    /// Adds a material to the builder the first time it is seen and records its index if it has a
    /// texture, which AddPolymesh then checks.
    /// </summary>
    private int BuilderIndex(GlbMaterial material)
    {
        if (!_byGlbMaterial.TryGetValue(material, out var index))
        {
            index = _builder.AddMaterial(material);
            _byGlbMaterial.Add(material, index);
            if (material.Texture is not null)
            {
                _textured.Add(index);
            }
        }

        return index;
    }

    /// <summary>
    /// Converts 0–255 channels to 0–1, so 204 becomes 0.8.
    /// </summary>
    private static Rgb ToRgb(global::Autodesk.Revit.DB.Color color) =>
        new(color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0);

    /// <summary>
    /// Uses the built-in category's enum name where there is one, otherwise the category's own
    /// name.
    /// </summary>
    private static string CategoryName(Category? category)
    {
        if (category is null)
        {
            return string.Empty;
        }

        var built = category.BuiltInCategory;
        return built == BuiltInCategory.INVALID ? category.Name : built.ToString();
    }

    /// <summary>
    /// Every failure is counted, but only the first is kept and logged, so a model with many
    /// failures does not flood the log.
    /// </summary>
    private void RecordFailure(string what, Exception ex)
    {
        Failures++;
        if (FirstFailure is null)
        {
            FirstFailure = $"{what}: {ex.GetType().Name}: {ex.Message}";
            Logger.Warning("Model export: could not read " + FirstFailure);
        }
    }

    /// <summary>
    /// The transform from a node's own coordinates to the model's, accumulated while
    /// Revit walks through instances and links.
    /// </summary>
    private sealed class Placement
    {
        public static readonly Placement Identity = new(Transform.Identity);

        private readonly Transform _transform;
        /// <summary>
        /// Lets OfPoint and OfNormal skip the matrix work for untransformed geometry.
        /// </summary>
        private readonly bool _isIdentity;
        private readonly XYZ _normalRowX;
        private readonly XYZ _normalRowY;
        private readonly XYZ _normalRowZ;

        private Placement(Transform transform)
        {
            _transform = transform;
            _isIdentity = transform.IsIdentity;
            // AddPolymesh reverses triangle winding when this is set.
            Mirrored = transform.HasReflection;

            // A normal transforms by the inverse's rows, not the matrix's own: a plane's
            // normal has to stay perpendicular to it, and only the transpose of the inverse
            // does that under a stretch as well as a rotation. Precomputed so the triangle
            // loop does one dot product a component, not a computed inverse.
            var inverse = transform.Inverse;
            _normalRowX = inverse.BasisX;
            _normalRowY = inverse.BasisY;
            _normalRowZ = inverse.BasisZ;
        }

        public bool Mirrored { get; }

        /// <summary>
        /// Multiplies this transform by the inner one, so the inner transform applies first and the
        /// outer one after it.
        /// </summary>
        public Placement Then(Transform inner) => new(_transform.Multiply(inner));

        public Double3 OfPoint(XYZ point)
        {
            var p = _isIdentity ? point : _transform.OfPoint(point);
            return new Double3(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// The result is not rescaled to unit length.
        /// </summary>
        public Double3 OfNormal(XYZ normal)
        {
            if (_isIdentity)
            {
                return new Double3(normal.X, normal.Y, normal.Z);
            }

            return new Double3(
                _normalRowX.DotProduct(normal),
                _normalRowY.DotProduct(normal),
                _normalRowZ.DotProduct(normal));
        }
    }
}
