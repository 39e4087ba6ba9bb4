/*
 * Collects triangles in Revit feet, groups them into one primitive per material, and turns them
 * into a single binary glTF. Callers register images with AddImage, then materials with
 * AddMaterial, which checks texture image indices against the images already added. Triangles then
 * go in through AddTriangle, and Build is called once at least one triangle has been accepted.
 * Each Primitive welds identical vertices and records 32-bit indices, and a textured material gets
 * an untextured sibling, made on demand, for faces that lack UVs. Build picks the export origin
 * from the bounding box, lays out every non-empty primitive and each referenced PNG in the BIN
 * chunk, writes JSON describing that layout, then copies header, JSON and BIN into one byte array
 * with statistics.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DraraNex.ModelExport.Core;

/// <summary>Accumulates tessellated triangles and writes a standard binary glTF.</summary>
/// <remarks>
/// Revit is Z-up and glTF is Y-up in metres.  Every vertex therefore becomes
/// <c>(x, z, -y)</c>, and every triangle keeps Revit's winding because the map has
/// determinant +1, which is a rotation.  The model origin is moved to the XY centre
/// and the bottom of its bounding box, and the offset from the project origin is recorded.
/// </remarks>
public sealed class GlbBuilder
{
    private const uint GlbMagic = 0x46546C67u; // "glTF"
    private const uint GlbVersion = 2;
    private const uint ChunkTypeJson = 0x4E4F534Au; // "JSON"
    private const uint ChunkTypeBin = 0x004E4942u; // "BIN\0"
    /// <summary>
    /// These glTF enum values for accessor component types, buffer view targets and sampler
    /// settings are written verbatim into the JSON.
    /// </summary>
    private const int Float = 5126;
    private const int UnsignedInt = 5125;
    private const int ArrayBuffer = 34962;
    private const int ElementArrayBuffer = 34963;
    private const int Linear = 9729;
    private const int LinearMipmapLinear = 9987; // trilinear
    private const int Repeat = 10497;
    /// <summary>
    /// The exact international foot; every position, the degenerate test and the reported sizes
    /// convert through it.
    /// </summary>
    private const double MetresPerFoot = 0.3048;
    /// <summary>
    /// This is compared against the squared length of the edges' cross product, with edges in
    /// metres. It therefore drops triangles whose cross length is at most 1e-12, that is, whose
    /// area is at most 5e-13 square metres.
    /// </summary>
    private const double MinCrossLengthSquared = 1e-24;

    /// <summary>
    /// Revit coordinates of the project origin in feet, used only to report how far the export
    /// origin sits from it.
    /// </summary>
    private readonly Double3 _projectZero;
    /// <summary>
    /// Indexed by the value AddMaterial returned; each entry holds that material's faces that
    /// either have texture coordinates or need none.
    /// </summary>
    private readonly List<Primitive> _primitives = [];
    /// <summary>
    /// Keyed by registered material index, this holds the untextured copy made by Untextured, at
    /// most one per material.
    /// </summary>
    private readonly Dictionary<int, Primitive> _untextured = [];
    /// <summary>
    /// Indexed by the result of AddImage; Build copies only those images that a non-empty textured
    /// primitive references.
    /// </summary>
    private readonly List<Image> _images = [];
    /// <summary>
    /// Counts accepted triangles per category string; rejected triangles never reach it.
    /// </summary>
    private readonly Dictionary<string, int> _trianglesByCategory = [];

    /// <summary>
    /// Accepted triangles; since every AddTriangle call bumps the source count first, source =
    /// accepted + degenerate + non-finite.
    /// </summary>
    private int _triangleCount;
    private int _sourceTriangleCount;
    private int _degenerateSkipped;
    private int _nonFiniteSkipped;

    public GlbBuilder(Double3 projectZero)
    {
        _projectZero = projectZero;
    }

    public int TriangleCount => _triangleCount;

    /// <summary>Registers a PNG and returns the index to put in a <see cref="GlbTexture"/>.</summary>
    /// <remarks>Images that no exported material references are not written.</remarks>
    public int AddImage(byte[] png, string name)
    {
        // The bytes are kept as given and later copied verbatim into the BIN chunk under mimeType
        // image/png, so they must already be PNG encoded.
        _images.Add(new Image(png, name));
        return _images.Count - 1;
    }

    /// <summary>Registers a material and returns its index.</summary>
    public int AddMaterial(GlbMaterial material)
    {
        // Images must be added before any material that uses them; with two images registered
        // (indices 0 and 1), a texture index of 2 throws.
        if (material.Texture is { } texture && (texture.Image < 0 || texture.Image >= _images.Count))
        {
            throw new ArgumentOutOfRangeException(nameof(material), texture.Image,
                "No image was added with this index.");
        }
        // Each material owns exactly one primitive here, so the returned index addresses
        // _primitives directly.
        _primitives.Add(new Primitive(material));
        return _primitives.Count - 1;
    }

    /// <summary>Adds one triangle, wound counter-clockwise seen from outside (Revit), ft.</summary>
    /// <returns><c>false</c> when the triangle has no area or an invalid coordinate.</returns>
    public bool AddTriangle(int material, string category, GlbVertex a, GlbVertex b, GlbVertex c)
    {
        // Counted before validation, so the statistics show every triangle offered, including
        // rejected ones.
        _sourceTriangleCount++;
        // The finite check comes before the area test because a NaN cross product compares false
        // against the threshold and would pass as non-degenerate.
        if (!IsFinite(a.Position) || !IsFinite(b.Position) || !IsFinite(c.Position))
        {
            _nonFiniteSkipped++;
            return false;
        }
        if (IsDegenerate(a.Position, b.Position, c.Position))
        {
            _degenerateSkipped++;
            return false;
        }

        // A face without texture coordinates cannot use its material's texture, so it
        // is drawn with an untextured copy of that material.
        var primitive = _primitives[material];
        if (primitive.Material.Texture is not null && (a.Uv is null || b.Uv is null || c.Uv is null))
        {
            // Untextured is keyed by the registered index, so all UV-less faces of one material
            // share one copy. A triangle counts as UV-less if any one of its three vertices lacks
            // a coordinate.
            primitive = Untextured(material, primitive.Material, primitive.Material.Texture);
        }

        // Vertices are appended in a, b, c order, which keeps the Revit winding; AddVertex may
        // return an earlier index when an identical vertex was already stored.
        primitive.Indices.Add(primitive.AddVertex(a));
        primitive.Indices.Add(primitive.AddVertex(b));
        primitive.Indices.Add(primitive.AddVertex(c));
        _triangleCount++;
        // GetValueOrDefault yields 0 for a new category, so the first triangle stores 1.
        _trianglesByCategory[category] = _trianglesByCategory.GetValueOrDefault(category) + 1;
        return true;
    }

    /// <summary>The flat-shaded primitive a material's untextured faces draw with, made on demand.</summary>
    private Primitive Untextured(int material, GlbMaterial textured, GlbTexture texture)
    {
        if (!_untextured.TryGetValue(material, out var separate))
        {
            // The texture's own untextured colour takes precedence; without one, the material's
            // base colour is reused.
            var colour = texture.Untextured ?? new Rgb(textured.Red, textured.Green, textured.Blue);
            // The record copy keeps the remaining material properties such as name and alpha.
            // Clearing Texture makes AddVertex store zero UVs and makes PrimitiveLayout omit a
            // texture-coordinate view.
            separate = new Primitive(textured with
            {
                Red = colour.Red,
                Green = colour.Green,
                Blue = colour.Blue,
                Texture = null,
            });
            _untextured.Add(material, separate);
        }
        return separate;
    }

    /// <summary>Each registered material's primitive, followed by its untextured copy if one was made.</summary>
    private IEnumerable<Primitive> Primitives()
    {
        // Build walks this sequence twice, once for the bounding box and once for layout, and both
        // passes see the same order.
        for (var i = 0; i < _primitives.Count; i++)
        {
            yield return _primitives[i];
            if (_untextured.TryGetValue(i, out var flat))
            {
                yield return flat;
            }
        }
    }

    private static bool IsFinite(Double3 p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);

    /// <summary>
    /// True when the triangle has vanishingly little area, judged by the squared
    /// length of its edges' cross product in metres.
    /// </summary>
    private static bool IsDegenerate(Double3 a, Double3 b, Double3 c)
    {
        // Edges are converted to metres before the cross product so the threshold applies in
        // metric units.
        var ux = (b.X - a.X) * MetresPerFoot;
        var uy = (b.Y - a.Y) * MetresPerFoot;
        var uz = (b.Z - a.Z) * MetresPerFoot;
        var vx = (c.X - a.X) * MetresPerFoot;
        var vy = (c.Y - a.Y) * MetresPerFoot;
        var vz = (c.Z - a.Z) * MetresPerFoot;

        // Example: a = (0,0,0), b = (1,0,0), c = (0,1,0) ft gives n = (0, 0, 0.0929), whose square
        // 0.00863 is far above the threshold.
        var nx = uy * vz - uz * vy;
        var ny = uz * vx - ux * vz;
        var nz = ux * vy - uy * vx;
        return nx * nx + ny * ny + nz * nz <= MinCrossLengthSquared;
    }

    public GlbBuildResult Build(string generator)
    {
        // An empty model would leave the bounding box at its MaxValue/MinValue seeds and produce
        // no primitives.
        if (_triangleCount == 0)
        {
            throw new InvalidOperationException("no triangles to export");
        }

        // Bounding box of the model in Revit feet; the export origin is its XY
        // centre at its lowest point.
        var (minX, minY, minZ) = (double.MaxValue, double.MaxValue, double.MaxValue);
        var (maxX, maxY, maxZ) = (double.MinValue, double.MinValue, double.MinValue);
        // Only welded vertices are scanned, so the box covers accepted triangles; a primitive
        // without faces has no vertices and adds nothing.
        foreach (var p in Primitives())
        {
            foreach (var v in p.Vertices)
            {
                minX = Math.Min(minX, v.Position.X);
                maxX = Math.Max(maxX, v.Position.X);
                minY = Math.Min(minY, v.Position.Y);
                maxY = Math.Max(maxY, v.Position.Y);
                minZ = Math.Min(minZ, v.Position.Z);
                maxZ = Math.Max(maxZ, v.Position.Z);
            }
        }

        // Example: a box from (0,0,2) to (10,4,5) ft gives the origin (5, 2, 2), so the model is
        // centred in plan and its lowest point rests at glTF Y = 0.
        var frame = new ExportFrame((minX + maxX) / 2, (minY + maxY) / 2, minZ);

        // ---- layout ----
        var layouts = new List<PrimitiveLayout>();
        // Running byte offset within the BIN data; each primitive's views start where the previous
        // one ended.
        long binLength = 0;
        foreach (var primitive in Primitives())
        {
            if (primitive.Indices.Count == 0)
            {
                continue; // every face went to another primitive or none was added
            }
            // Positions and normals take 12 bytes per vertex, UVs 8 and indices 4, so every range
            // stays 4-byte aligned without padding.
            var layout = new PrimitiveLayout(primitive, binLength, frame);
            layouts.Add(layout);
            binLength = layout.End;
        }

        // Images follow the geometry, each starting on a 4-byte boundary.
        var imageLayouts = new List<ImageLayout>();
        var imageIndex = new Dictionary<int, int>();
        // Each image referenced by a written primitive is included once, in ascending source
        // index; untextured copies contribute nothing because their Texture is null.
        foreach (var img in layouts.Select(static l => l.Source.Material.Texture?.Image)
                                   .OfType<int>().Distinct().Order())
        {
            // Maps the source image index to its position in the glTF textures and images arrays,
            // which WriteJson uses for baseColorTexture.
            imageIndex[img] = imageLayouts.Count;
            // PNG lengths are arbitrary, so each image start is rounded up; an image ending at
            // byte 1001 puts the next one at 1004.
            binLength = PadTo4(binLength);
            imageLayouts.Add(new ImageLayout(_images[img], new ByteRange(binLength, _images[img].Png.Length)));
            binLength += _images[img].Png.Length;
        }

        // The JSON needs the final binLength for the buffer's byteLength, so it is written only
        // after every offset is known.
        var json = WriteJson(generator, layouts, imageLayouts, imageIndex, binLength);
        var jsonChunk = PadTo4(json.Length);
        var binChunk = PadTo4(binLength);
        // A 12-byte file header plus an 8-byte length-and-type header for each of the two chunks.
        var total = 12 + 8 + jsonChunk + 8 + binChunk;
        // One byte array cannot exceed Array.MaxLength, so larger outputs are refused before
        // allocation.
        if (total > Array.MaxLength)
        {
            throw new InvalidOperationException(
                $"the 3D model needs {total / (1024 * 1024)} MB, more than one file can hold");
        }

        // ---- chunks ----
        var bytes = new byte[total];
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span[..], GlbMagic);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], GlbVersion);
        // The header's length covers the whole file, padding included.
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], (uint)total);

        // Chunk lengths are the padded sizes, so the BIN chunk starts on a 4-byte boundary.
        BinaryPrimitives.WriteUInt32LittleEndian(span[12..], (uint)jsonChunk);
        BinaryPrimitives.WriteUInt32LittleEndian(span[16..], ChunkTypeJson);
        json.CopyTo(span[20..]);
        span.Slice(20 + json.Length, (int)(jsonChunk - json.Length)).Fill((byte)' '); // JSON chunks pad with spaces

        var binOffset = 20 + (int)jsonChunk;
        BinaryPrimitives.WriteUInt32LittleEndian(span[binOffset..], (uint)binChunk);
        BinaryPrimitives.WriteUInt32LittleEndian(span[(binOffset + 4)..], ChunkTypeBin);
        // Only the unpadded part is handed out; the trailing pad bytes stay zero from the freshly
        // allocated array, as a BIN chunk's padding should be.
        var bin = span.Slice(binOffset + 8, (int)binLength);
        foreach (var layout in layouts)
        {
            // Each layout writes only into its own ranges, so the order of these writes does not
            // affect the result.
            layout.Write(bin, frame);
        }

        foreach (var (image, range) in imageLayouts)
        {
            image.Png.AsSpan().CopyTo(bin.Slice((int)range.Offset, (int)range.Length));
        }

        // Box size is reported in glTF axis order (X, Revit Z, Revit Y), while the offset from the
        // project origin stays in Revit axis order. MaterialCount counts written primitives, so an
        // untextured copy counts as a separate material.
        var stats = new GlbBuildStats
        {
            TriangleCount = _triangleCount,
            VertexCount = layouts.Sum(static l => l.Source.Vertices.Count),
            MaterialCount = layouts.Count,
            ImageCount = imageLayouts.Count,
            ImageBytes = imageLayouts.Sum(static i => i.Bytes.Length),
            SourceTriangleCount = _sourceTriangleCount,
            DegenerateSkipped = _degenerateSkipped,
            NonFiniteSkipped = _nonFiniteSkipped,
            BoundingBoxMetres = new Double3(
                (maxX - minX) * MetresPerFoot, (maxZ - minZ) * MetresPerFoot, (maxY - minY) * MetresPerFoot),
            OriginalOffsetMetres = new Double3(
                (frame.OffsetX - _projectZero.X) * MetresPerFoot,
                (frame.OffsetY - _projectZero.Y) * MetresPerFoot,
                (frame.OffsetZ - _projectZero.Z) * MetresPerFoot),
            TrianglesByCategory = new Dictionary<string, int>(_trianglesByCategory),
        };
        return new GlbBuildResult(bytes, stats);
    }

    // ---- JSON ----------------------------------------------------------------

    private static byte[] WriteJson(
        string generator,
        List<PrimitiveLayout> layouts,
        List<ImageLayout> images,
        Dictionary<int, int> imageIndex,
        long binLength)
    {
        // Accessors are written in the same order as their buffer views, so each
        // accessor shares its view's index.
        var views = new List<(ByteRange Range, int? Target)>();
        // Returns the index the view gets in bufferViews; image views are added after all geometry
        // views.
        int AddView(ByteRange range, int? target)
        {
            views.Add((range, target));
            return views.Count - 1;
        }

        // For each layout, views are added as position, normal, optional texcoord, then index. The
        // accessors loop below repeats exactly this sequence, which is why a view index doubles as
        // the accessor index.
        var accessorViews = layouts.Select(l => (
            Position: AddView(l.Positions, ArrayBuffer),
            Normal: AddView(l.Normals, ArrayBuffer),
            TexCoord: l.TexCoords is { } t ? (int?)AddView(t, ArrayBuffer) : null,
            Index: AddView(l.Indices, ElementArrayBuffer))).ToList();
        // Image views carry no target because they hold image data rather than vertex attributes
        // or indices.
        var imageViews = images.Select(i => AddView(i.Bytes, null)).ToList();

        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            // One scene with one node pointing at one mesh; every layout becomes a primitive of
            // that mesh.
            w.WriteStartObject();
            w.WriteStartObject("asset");
            w.WriteString("version", "2.0");
            w.WriteString("generator", generator);
            w.WriteEndObject();
            w.WriteNumber("scene", 0);
            w.WriteStartArray("scenes");
            w.WriteStartObject();
            w.WriteStartArray("nodes");
            w.WriteNumberValue(0);
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteEndArray();
            w.WriteStartArray("nodes");
            w.WriteStartObject();
            w.WriteNumber("mesh", 0);
            w.WriteEndObject();
            w.WriteEndArray();
            w.WriteStartArray("meshes");
            w.WriteStartObject();
            w.WriteStartArray("primitives");
            for (var i = 0; i < layouts.Count; i++)
            {
                w.WriteStartObject();
                w.WriteStartObject("attributes");
                w.WriteNumber("POSITION", accessorViews[i].Position);
                w.WriteNumber("NORMAL", accessorViews[i].Normal);
                if (accessorViews[i].TexCoord is { } tv)
                {
                    w.WriteNumber("TEXCOORD_0", tv);
                }
                w.WriteEndObject();
                w.WriteNumber("indices", accessorViews[i].Index);
                // Materials are written one per layout in the same order, so primitive i uses
                // material i, including the untextured copies.
                w.WriteNumber("material", i);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteEndArray();
            w.WriteStartArray("materials");
            foreach (var layout in layouts)
            {
                var material = layout.Source.Material;
                // A cut-out's transparency comes from the image's alpha, so its
                // colour factor stays opaque.
                var opacity = material.Texture?.Cutout == true ? 1 : ClampToUnit(material.Alpha, 1);
                w.WriteStartObject();
                w.WriteString("name", material.Name);
                w.WriteStartObject("pbrMetallicRoughness");
                w.WriteStartArray("baseColorFactor");
                // Non-finite colour components become 0 and non-finite alpha becomes 1; finite
                // values are clamped to 0..1, so alpha 1.4 becomes 1.
                w.WriteNumberValue(ClampToUnit(material.Red, 0));
                w.WriteNumberValue(ClampToUnit(material.Green, 0));
                w.WriteNumberValue(ClampToUnit(material.Blue, 0));
                w.WriteNumberValue(opacity);
                w.WriteEndArray();
                if (material.Texture is { } texture)
                {
                    w.WriteStartObject("baseColorTexture");
                    // This is the texture entry number, not the source image index, since textures
                    // are numbered in imageLayouts order.
                    w.WriteNumber("index", imageIndex[texture.Image]);
                    w.WriteEndObject();
                }
                w.WriteNumber("metallicFactor", GlbMaterial.Metallic);
                // Revit materials are generally diffuse.
                w.WriteNumber("roughnessFactor", GlbMaterial.Roughness);
                w.WriteEndObject();
                if (material.Texture?.Cutout == true)
                {
                    // 0.5 is glTF's default cut-off.
                    w.WriteString("alphaMode", "MASK");
                    w.WriteNumber("alphaCutoff", GlbMaterial.CutoutAlpha);
                }
                else if (opacity < GlbMaterial.OpaqueAlpha)
                {
                    w.WriteString("alphaMode", "BLEND");
                }
                // Faces are drawn from both sides whatever their winding.
                w.WriteBoolean("doubleSided", true);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            // Samplers, textures and images are left out entirely when nothing is textured,
            // because glTF does not allow these arrays to be empty.
            if (images.Count > 0)
            {
                // A single shared sampler with trilinear minification and repeat wrapping on both
                // axes, so UVs outside 0..1 tile.
                w.WriteStartArray("samplers");
                w.WriteStartObject();
                w.WriteNumber("magFilter", Linear);
                w.WriteNumber("minFilter", LinearMipmapLinear);
                w.WriteNumber("wrapS", Repeat);
                w.WriteNumber("wrapT", Repeat);
                w.WriteEndObject();
                w.WriteEndArray();
                w.WriteStartArray("textures");
                // Texture i sources image i one to one, so imageIndex values serve for both.
                for (var i = 0; i < images.Count; i++)
                {
                    w.WriteStartObject();
                    w.WriteNumber("sampler", 0);
                    w.WriteNumber("source", i);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteStartArray("images");
                for (var i = 0; i < images.Count; i++)
                {
                    w.WriteStartObject();
                    w.WriteNumber("bufferView", imageViews[i]);
                    w.WriteString("mimeType", "image/png");
                    w.WriteString("name", images[i].Source.Name);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            // The per-layout order here must match the views: position, normal, optional texcoord,
            // then index.
            w.WriteStartArray("accessors");
            for (var i = 0; i < layouts.Count; i++)
            {
                var layout = layouts[i];
                // Normals and texcoords share the vertex count; the index accessor uses its own
                // count, three per triangle.
                var vertexCount = layout.Source.Vertices.Count;
                w.WriteStartObject();
                w.WriteNumber("bufferView", accessorViews[i].Position);
                w.WriteNumber("componentType", Float);
                w.WriteNumber("count", vertexCount);
                w.WriteString("type", "VEC3");
                // glTF requires min and max on position accessors.
                w.WriteStartArray("min");
                // These bounds come from the same float conversions Write uses, so they match the
                // stored positions exactly.
                foreach (var value in layout.PositionMin) { w.WriteNumberValue(value); }
                w.WriteEndArray();
                w.WriteStartArray("max");
                foreach (var value in layout.PositionMax) { w.WriteNumberValue(value); }
                w.WriteEndArray();
                w.WriteEndObject();

                WriteAccessor(w, accessorViews[i].Normal, Float, vertexCount, "VEC3");
                if (accessorViews[i].TexCoord is { } coordView)
                {
                    WriteAccessor(w, coordView, Float, vertexCount, "VEC2");
                }
                WriteAccessor(w, accessorViews[i].Index, UnsignedInt, layout.Source.Indices.Count, "SCALAR");
            }
            w.WriteEndArray();
            w.WriteStartArray("bufferViews");
            foreach (var (range, target) in views)
            {
                w.WriteStartObject();
                w.WriteNumber("buffer", 0);
                w.WriteNumber("byteOffset", range.Offset);
                w.WriteNumber("byteLength", range.Length);
                if (target is { } t)
                {
                    w.WriteNumber("target", t);
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("buffers");
            w.WriteStartObject();
            // The buffer length is the unpadded BIN content; the chunk's pad bytes lie outside it.
            w.WriteNumber("byteLength", binLength);
            w.WriteEndObject();
            w.WriteEndArray();
            w.WriteEndObject();
        }

        // Leaving the using block disposes the writer, which flushes all JSON into the stream
        // before it is read.
        return stream.ToArray();
    }

    private static void WriteAccessor(Utf8JsonWriter w, int index, int componentType, int count, string type)
    {
        w.WriteStartObject();
        w.WriteNumber("bufferView", index);
        w.WriteNumber("componentType", componentType);
        w.WriteNumber("count", count);
        w.WriteString("type", type);
        w.WriteEndObject();
    }

    /// <summary>
    /// Example: 13 + 3 = 16, which the mask keeps as 16; 16 + 3 = 19, which the mask brings back to
    /// 16.
    /// </summary>
    private static long PadTo4(long length) => length + 3 & ~3L;

    /// <summary>
    /// ifUnknown replaces NaN and infinities, which Math.Clamp would not remove.
    /// </summary>
    private static double ClampToUnit(double value, double ifUnknown) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 1) : ifUnknown;

    /// <summary>One material's geometry.</summary>
    /// <remarks>
    /// Vertices with the same position, normal and texture coordinate are shared.
    /// Texture coordinates are mapped through the material's texture placement.
    /// </remarks>
    private sealed class Primitive(GlbMaterial material)
    {
        /// <summary>
        /// Maps each distinct vertex to its index in Vertices; equality is the record struct's
        /// field-by-field comparison.
        /// </summary>
        private readonly Dictionary<Vertex, uint> _weld = [];

        public GlbMaterial Material { get; } = material;

        public List<Vertex> Vertices { get; } = [];

        public List<uint> Indices { get; } = [];

        /// <summary>Appends the vertex, reusing an identical one already present.</summary>
        public uint AddVertex(GlbVertex v)
        {
            // Normals are normalised before keying, so normals that differ only in length weld
            // together.
            var (nx, ny, nz) = NormaliseOrUp(v.Normal);
            float u = 0, vv = 0;
            // Faces that reach a textured primitive always have all three UVs, because AddTriangle
            // diverts the rest, so the default value is not used there.
            if (Material.Texture is { } texture)
            {
                (u, vv) = texture.Placement.Map(v.Uv.GetValueOrDefault());
            }
            // Untextured primitives store UV (0, 0), so vertices that differ only in their
            // incoming UVs weld there.
            var key = new Vertex(v.Position, nx, ny, nz, u, vv);
            if (_weld.TryGetValue(key, out var existing))
            {
                return existing;
            }
            // Indices are 32-bit unsigned, matching the UnsignedInt accessor type.
            var index = (uint)Vertices.Count;
            Vertices.Add(key);
            _weld.Add(key, index);
            return index;
        }

        /// <summary>Unit normal in Z-up feet; degenerate input becomes up, which is harmless.</summary>
        private static (float X, float Y, float Z) NormaliseOrUp(Double3 n)
        {
            var length = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
            // Zero, near-zero or non-finite lengths fall back to +Z, Revit's up, which is exported
            // as glTF +Y.
            if (double.IsFinite(length) == false || length < 1e-12)
            {
                return (0, 0, 1);
            }

            return ((float)(n.X / length), (float)(n.Y / length), (float)(n.Z / length));
        }
    }

    /// <summary>
    /// Keeps the position in feet at double precision; conversion to metres and glTF axes happens
    /// only when writing.
    /// </summary>
    private readonly record struct Vertex(Double3 Position, float NX, float NY, float NZ, float U, float V);

    private sealed record Image(byte[] Png, string Name);

    /// <summary>Model-to-glTF conversion in metres: glTF = ((x - ox), (z - oz), -(y - oy)).</summary>
    private readonly record struct ExportFrame(double OffsetX, double OffsetY, double OffsetZ)
    {
        /// <summary>
        /// Example: position (10, 4, 3) ft with offsets (6, 2, 1) gives x = 4 × 0.3048 = 1.2192, y
        /// from Z = 0.6096, and z from Y = -0.6096.
        /// </summary>
        public float X(Vertex v) => (float)((v.Position.X - OffsetX) * MetresPerFoot);

        public float Y(Vertex v) => (float)((v.Position.Z - OffsetZ) * MetresPerFoot);

        public float Z(Vertex v) => (float)(-(v.Position.Y - OffsetY) * MetresPerFoot);
    }

    /// <summary>
    /// Offsets are relative to the start of the BIN chunk's data, which is byte 0 of glTF buffer 0.
    /// </summary>
    private readonly record struct ByteRange(long Offset, long Length)
    {
        public long End => Offset + Length;
    }

    private sealed record ImageLayout(Image Source, ByteRange Bytes);

    /// <summary>Byte layout of one primitive within the BIN chunk.</summary>
    private sealed class PrimitiveLayout
    {
        /// <summary>
        /// The offset is the running BIN position. Views are packed back to back as positions,
        /// normals, UVs only for textured materials, then indices.
        /// </summary>
        public PrimitiveLayout(Primitive source, long offset, ExportFrame frame)
        {
            Source = source;
            Positions = new ByteRange(offset, 12L * source.Vertices.Count);
            Normals = new ByteRange(Positions.End, 12L * source.Vertices.Count);
            TexCoords = source.Material.Texture is not null
                ? new ByteRange(Normals.End, 8L * source.Vertices.Count)
                : null;
            Indices = new ByteRange(TexCoords?.End ?? Normals.End, 4L * source.Indices.Count);

            // Bounds are taken after the axis swap, recentring and metre conversion, as the
            // POSITION accessor requires.
            foreach (var v in source.Vertices)
            {
                var x = frame.X(v);
                var y = frame.Y(v);
                var z = frame.Z(v);
                PositionMin[0] = Math.Min(PositionMin[0], x); PositionMax[0] = Math.Max(PositionMax[0], x);
                PositionMin[1] = Math.Min(PositionMin[1], y); PositionMax[1] = Math.Max(PositionMax[1], y);
                PositionMin[2] = Math.Min(PositionMin[2], z); PositionMax[2] = Math.Max(PositionMax[2], z);
            }
        }

        public Primitive Source { get; }

        public ByteRange Positions { get; }

        public ByteRange Normals { get; }

        public ByteRange? TexCoords { get; }

        public ByteRange Indices { get; }

        public long End => Indices.End;

        public float[] PositionMin { get; } = [float.MaxValue, float.MaxValue, float.MaxValue];

        public float[] PositionMax { get; } = [float.MinValue, float.MinValue, float.MinValue];

        /// <summary>Writes positions, normals, texture coordinates and indices into the buffer.</summary>
        public void Write(Span<byte> bin, ExportFrame frame)
        {
            // The long ranges are cast to int, which is within range because Build has already
            // refused any output larger than Array.MaxLength.
            var positions = bin.Slice((int)Positions.Offset, (int)Positions.Length);
            var normals = bin.Slice((int)Normals.Offset, (int)Normals.Length);
            for (var i = 0; i < Source.Vertices.Count; i++)
            {
                var v = Source.Vertices[i];
                BinaryPrimitives.WriteSingleLittleEndian(positions[(12 * i)..], frame.X(v));
                BinaryPrimitives.WriteSingleLittleEndian(positions[(12 * i + 4)..], frame.Y(v));
                BinaryPrimitives.WriteSingleLittleEndian(positions[(12 * i + 8)..], frame.Z(v));
                // Normals transform exactly like positions for the rigid axis swap.
                BinaryPrimitives.WriteSingleLittleEndian(normals[(12 * i)..], v.NX);
                BinaryPrimitives.WriteSingleLittleEndian(normals[(12 * i + 4)..], v.NZ);
                BinaryPrimitives.WriteSingleLittleEndian(normals[(12 * i + 8)..], -v.NY);
            }

            if (TexCoords is { } uvs)
            {
                var coords = bin.Slice((int)uvs.Offset, (int)uvs.Length);
                for (var i = 0; i < Source.Vertices.Count; i++)
                {
                    BinaryPrimitives.WriteSingleLittleEndian(coords[(8 * i)..], Source.Vertices[i].U);
                    BinaryPrimitives.WriteSingleLittleEndian(coords[(8 * i + 4)..], Source.Vertices[i].V);
                }
            }

            // Each index is written as a little-endian uint32 at 4 bytes per entry, filling
            // exactly the Indices range.
            var indices = bin.Slice((int)Indices.Offset, (int)Indices.Length);
            for (var i = 0; i < Source.Indices.Count; i++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(indices[(4 * i)..], Source.Indices[i]);
            }
        }
    }
}
