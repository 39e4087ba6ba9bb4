/*
 * Gathers triangles into one bucket per material, each position scaled to metres and turned to
 * Y-up, with degenerate or non-finite triangles dropped and corners shared within a call merged.
 * Material must be called first to get an index that AddTriangles accepts. When no normals are
 * given, AddTriangles sums face normals for each corner. Build recentres everything on the base of
 * the overall bounding box. It then writes a JSON chunk and a BIN chunk in the GLB container
 * layout and hashes the finished bytes with SHA-256. EstimatedBytes follows the same counts, so a
 * caller can check how much the file will grow before adding a mesh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraraNex.Export;

/// <summary>
/// The finished model as it is handed back: the GLB bytes, how many triangles were written, and the numbers
/// that describe it.
/// </summary>
public sealed class GlbModel
{
    /// <summary>
    /// The whole file: 12-byte header, JSON chunk and BIN chunk.
    /// </summary>
    public byte[] Bytes;
    /// <summary>
    /// Triangles kept after filtering, not the number handed in.
    /// </summary>
    public int TriangleCount;

    /// <summary>The size of the model in metres along the GLB's x, y (up) and z. Three numbers.</summary>
    public double[] BboxM;

    /// <summary>Where the GLB's origin lies in Revit's own axes, in metres.</summary>
    public double[] OriginalOffsetM;

    /// <summary>
    /// Lowercase hex of the SHA-256 over Bytes, 64 characters.
    /// </summary>
    public string Sha256Hex;
}

/// <summary>
/// Writes one binary glTF out of triangles in model units. Every position is scaled to metres and turned from
/// Revit's Z-up to glTF's Y-up; that turn is the one change made to a shape. Each material is written as its
/// own primitive.
/// </summary>
public sealed class GlbWriter : IAsyncDisposable
{
    private const uint Magic = 0x46546C67;      // "glTF"
    private const uint Version = 2;

    private const uint ChunkJson = 0x4E4F534A;  // "JSON"
    private const uint ChunkBin = 0x004E4942;   // "BIN\0"

    private const int Float = 5126;             // GL_FLOAT
    private const int UnsignedInt = 5125;       // GL_UNSIGNED_INT
    /// <summary>
    /// The glTF target for the position and normal views.
    /// </summary>
    private const int ArrayBuffer = 34962;
    /// <summary>
    /// The glTF target for the index views.
    /// </summary>
    private const int ElementArrayBuffer = 34963;

    /// <summary>A triangle whose edges are parallel has no normal, and is not written.</summary>
    private const double MinCrossLenSq = 1e-24;

    /// <summary>About what the file asset, scene and node write before there are any materials.</summary>
    private const int JsonBaseBytes = 320;

    /// <summary>About what one material, one primitive, and the accessors it writes come to.</summary>
    private const int JsonPerPrimitiveBytes = 960;
    /// <summary>
    /// Written as asset.generator in the JSON.
    /// </summary>
    private const string Generator = "Contoso Model Writer";

    /// <summary>
    /// Metres per model unit. Every position is scaled by it as it is written out.
    /// </summary>
    private readonly double _scale;
    /// <summary>One per material, each written as its own POSITION, NORMAL and index trio.</summary>
    private readonly List<Bucket> _buckets = new();
    /// <summary>
    /// Ordinal comparison, so keys that differ only in case get separate materials.
    /// </summary>
    private readonly Dictionary<string, int> _byKey = new(StringComparer.Ordinal);
    /// <summary>
    /// These bounds are in metres and Y-up, before recentring, and span every bucket. They start at
    /// the extremes so the first kept vertex sets them.
    /// </summary>
    private double _minX = double.MaxValue, _minY = double.MaxValue, _minZ = double.MaxValue;
    private double _maxX = double.MinValue, _maxY = double.MinValue, _maxZ = double.MinValue;
    /// <summary>
    /// Counts of what was kept; EstimatedBytes is built from these and _usedBuckets.
    /// </summary>
    private int _triangles;
    private long _vertices, _indices;

    public GlbWriter(double metresPerUnit)
    {
        // Every position is multiplied by the scale, so NaN, infinity, zero and negative values
        // are refused here.
        if (double.IsNaN(metresPerUnit) || double.IsInfinity(metresPerUnit) || metresPerUnit <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(metresPerUnit), "metresPerUnit must be a positive finite number");
        _scale = metresPerUnit;
    }

    /// <summary>How many materials have triangles, so the file carries one primitive per material used.</summary>
    private int _usedBuckets;

    /// <summary>The triangles of one material, held apart from the others so it keeps its own colour.</summary>
    private sealed class Bucket
    {
        /// <summary>
        /// Each is held already clamped into 0-1 by Factor.
        /// </summary>
        public double R, G, B, A;
        public readonly List<double> Positions = new();
        public readonly List<float> Normals = new();
        public readonly List<int> Indices = new();
        /// <summary>
        /// Positions hold three doubles per vertex, so 300 entries are 100 vertices.
        /// </summary>
        public int VertexCount => Positions.Count / 3;
    }

    /// <summary>
    /// Returns the material for a key. The first time a key is seen a material is made with its colour and
    /// opacity clamped into 0-1; later calls with the same key get the same material whatever colour they give.
    /// </summary>
    public int Material(string key, double r, double g, double b, double a)
    {
        // Keys are looked up in a dictionary, so a null key is refused before the lookup.
        if (key is null) throw new ArgumentNullException(nameof(key));
        // The first colour wins: Material("wall", 1, 0, 0, 1) and then Material("wall", 0, 1, 0,
        // 1) both return the red material's index.
        if (_byKey.TryGetValue(key, out var existing)) return existing;

        // Clamping turns 1.5 into 1 and -0.2 into 0, and NaN into 1.
        _buckets.Add(new Bucket { R = Factor(r), G = Factor(g), B = Factor(b), A = Factor(a) });
        existing = _buckets.Count - 1;
        _byKey[key] = existing;
        return existing;
    }

    /// <summary>
    /// Adds triangles made of three corners each, in model units: (x, y, z) triples, and three indices a
    /// triangle. Normals, where given, are one (x, y, z) triple per corner.
    /// </summary>
    /// <param name="material">Which material these triangles belong to.</param>
    public void AddTriangles(int material, IList<double> positions, IList<int> indices, IList<double>? normals)
    {
        // Only an index returned by Material is in range.
        if (material < 0 || material >= _buckets.Count) throw new ArgumentOutOfRangeException(nameof(material));
        if (positions == null) throw new ArgumentNullException(nameof(positions));
        if (indices == null) throw new ArgumentNullException(nameof(indices));
        if (positions.Count % 3 != 0) throw new ArgumentException("positions must be xyz triples", nameof(positions));
        if (indices.Count % 3 != 0) throw new ArgumentException("indices must be three to a triangle", nameof(indices));
        // Given normals must match the positions one for one, three numbers per corner.
        if (normals != null && normals.Count != positions.Count)
            throw new ArgumentException("normals must be one xyz triple per vertex", nameof(normals));

        // Every index is checked before anything is added, so a bad index throws with the bucket
        // unchanged.
        var corners = positions.Count / 3;
        for (int i = 0; i < indices.Count; i++)
        {
            if (indices[i] < 0 || indices[i] >= corners)
                throw new ArgumentOutOfRangeException(nameof(indices), "an index is outside the positions");
        }
        // Empty index lists add nothing and do not mark the material as used.
        if (indices.Count == 0) return;

        // glTF is Y-up and in metres.
        var px = new double[corners * 3];
        // Finiteness is tested after scaling, so a coordinate that overflows when scaled also
        // counts as not finite.
        var finite = new bool[corners];
        for (int i = 0; i < corners; i++)
        {
            // Scaling happens before the turn, so px holds metres in glTF axes.
            var x = positions[3 * i] * _scale;
            var y = positions[3 * i + 1] * _scale;
            var z = positions[3 * i + 2] * _scale;
            // Z up becomes Y up, and Y becomes -Z, which is a rotation and so keeps the winding.
            px[3 * i] = x; px[3 * i + 1] = z; px[3 * i + 2] = -y;
            // A corner that is not a number leaves out every triangle that uses it.
            finite[i] = IsFinite(x) && IsFinite(y) && IsFinite(z);
        }

        // Turned the same way the positions are turned.
        var pn = new double[corners * 3];
        // Given normals are turned but not scaled; they are normalised when written.
        if (normals != null)
        {
            // The same swap as for positions: (nx, ny, nz) becomes (nx, nz, -ny).
            for (int i = 0; i < corners; i++) { pn[3 * i] = normals[3 * i]; pn[3 * i + 1] = normals[3 * i + 2]; pn[3 * i + 2] = -normals[3 * i + 1]; }
        }

        // Zero-area triangles and triangles with a corner that is not finite go, and so does every vertex
        // nothing uses.
        var keepIndices = new List<int>(indices.Count);
        // Each set of three indices is one triangle; only the kept ones reach keepIndices.
        for (int i = 0; i < indices.Count; i += 3)
        {
            var a = indices[i]; var b = indices[i + 1]; var c = indices[i + 2];
            if (!finite[a] || !finite[b] || !finite[c]) continue;
            // Edges b-a and c-a; their cross product is normal to the face and twice its area in
            // length.
            var ex = px[3 * b] - px[3 * a]; var ey = px[3 * b + 1] - px[3 * a + 1]; var ez = px[3 * b + 2] - px[3 * a + 2];
            var fx = px[3 * c] - px[3 * a]; var fy = px[3 * c + 1] - px[3 * a + 1]; var fz = px[3 * c + 2] - px[3 * a + 2];
            var nx = ey * fz - ez * fy; var ny = ez * fx - ex * fz; var nz = ex * fy - ey * fx;
            // A squared length of 1e-24 is a cross length of 1e-12, so faces smaller than about
            // 5e-13 square metres are dropped.
            if (nx * nx + ny * ny + nz * nz <= MinCrossLenSq) continue;     // collinear, or a repeated corner

            keepIndices.Add(a); keepIndices.Add(b); keepIndices.Add(c);
            // The normal handed over is kept where there was one. Where there was none it is worked out
            // from the corners, summed over every triangle that uses the corner.
            if (normals == null) { pn[3 * a] += nx; pn[3 * a + 1] += ny; pn[3 * a + 2] += nz; pn[3 * b] += nx; pn[3 * b + 1] += ny; pn[3 * b + 2] += nz; pn[3 * c] += nx; pn[3 * c + 1] += ny; pn[3 * c + 2] += nz; }
        }
        // A call whose triangles were all dropped leaves the bucket untouched.
        if (keepIndices.Count == 0) return;

        var bucket = _buckets[material];
        // A bucket is counted as used once, when it first receives indices.
        if (bucket.Indices.Count == 0) _usedBuckets++;

        // Maps this call's corner indices to bucket vertices. Only corners shared within one call
        // are merged, so indices 0,1,2 and 2,1,3 give four new vertices.
        var map = new int[corners];
        for (int i = 0; i < corners; i++) map[i] = -1;
        int added = 0;
        foreach (var old in keepIndices)
        {
            if (map[old] < 0)
            {
                // The bucket's count before the add is the new vertex's index.
                map[old] = bucket.VertexCount;

                var x = px[3 * old]; var y = px[3 * old + 1]; var z = px[3 * old + 2];
                bucket.Positions.Add(x); bucket.Positions.Add(y); bucket.Positions.Add(z);
                // Bounds cover only corners some kept triangle uses.
                if (x < _minX) _minX = x; if (x > _maxX) _maxX = x;
                if (y < _minY) _minY = y; if (y > _maxY) _maxY = y;
                if (z < _minZ) _minZ = z; if (z > _maxZ) _maxZ = z;

                var nx = pn[3 * old]; var ny = pn[3 * old + 1]; var nz = pn[3 * old + 2];
                var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // A normal of zero or non-finite length becomes straight up, (0, 1, 0).
                if (!IsFinite(len) || len < 1e-12) { nx = 0; ny = 1; nz = 0; len = 1; }
                // Normals are stored as floats, as they will be written.
                bucket.Normals.Add((float)(nx / len)); bucket.Normals.Add((float)(ny / len)); bucket.Normals.Add((float)(nz / len));
                added++;
            }
            bucket.Indices.Add(map[old]);
        }

        // Each kept triangle contributed three entries to keepIndices.
        _triangles += keepIndices.Count / 3;
        _vertices += added;
        _indices += keepIndices.Count;
    }

    /// <summary>Triangles written so far, once the zero-area ones have been left out.</summary>
    public int TriangleCount => _triangles;

    /// <summary>How big the file would be if it were finished now, for a caller holding to its bytes.</summary>
    public long EstimatedBytes => 20 + Pad4(JsonBaseBytes + (long)JsonPerPrimitiveBytes * _usedBuckets) + 8 + 24 * _vertices + 4 * _indices;

    /// <summary>The finished file, readable from the start, once DisposeAsync has built it.</summary>
    public Stream DataStream { get; private set; } = Stream.Null;

    /// <summary>Builds the file off the caller's thread; the writer takes no more triangles after this.</summary>
    public ValueTask DisposeAsync()
    {
        DataStream = new MemoryStream(Build().Bytes, writable: false);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Produces the GLB from everything added so far; the buckets are not cleared, so it can be
    /// called again.
    /// </summary>
    public GlbModel Build()
    {
        // An empty file is refused rather than written without primitives.
        if (_triangles == 0) throw new InvalidOperationException("there are no triangles to export");
        // BlockCopy writes floats and ints in the machine's byte order, and GLB needs
        // little-endian.
        if (!BitConverter.IsLittleEndian) throw new PlatformNotSupportedException("the GLB writer needs a little-endian machine");

        // Centred in plan and set on the lowest point, so the model stands on its origin.
        var originX = (_minX + _maxX) / 2.0;
        // The lowest y becomes the origin, so the model stands on y = 0; an x range of 2 to 10
        // gives originX 6.
        var originY = _minY;
        var originZ = (_minZ + _maxZ) / 2.0;

        // The materials that had triangles to give.
        var kept = new List<Bucket>();
        // The POSITION accessor needs min and max, taken here from the same float values that are
        // written below.
        var minima = new List<float[]>();
        var maxima = new List<float[]>();
        long binLength = 0;
        foreach (var bucket in _buckets)
        {
            // Materials never used get no primitive, so primitive n and material n refer to the
            // nth kept bucket.
            if (bucket.Indices.Count == 0) continue;
            var min = new float[] { float.MaxValue, float.MaxValue, float.MaxValue };
            var max = new float[] { float.MinValue, float.MinValue, float.MinValue };
            for (int i = 0; i < bucket.Positions.Count; i += 3)
            {
                var x = (float)(bucket.Positions[i] - originX);
                var y = (float)(bucket.Positions[i + 1] - originY);
                var z = (float)(bucket.Positions[i + 2] - originZ);
                if (x < min[0]) min[0] = x; if (x > max[0]) max[0] = x;
                if (y < min[1]) min[1] = y; if (y > max[1]) max[1] = y;
                if (z < min[2]) min[2] = z; if (z > max[2]) max[2] = z;
            }
            kept.Add(bucket);
            minima.Add(min);
            maxima.Add(max);
            // 12 bytes of position and 12 of normal per vertex, and 4 per index: 100 vertices and
            // 150 indices come to 3000. All three are multiples of 4, so the views need no padding
            // between them.
            binLength += 12L * bucket.VertexCount + 12L * bucket.VertexCount + 4L * bucket.Indices.Count;
        }

        // Hands out mesh.primitives[n], accessors[3n .. 3n+2], bufferViews[3n .. 3n+2]: corners, normals, indices.
        var json = new StringBuilder(JsonBaseBytes + JsonPerPrimitiveBytes * kept.Count);
        json.Append("{\"asset\":{\"version\":\"2.0\",\"generator\":\"").Append(Generator).Append("\"}");
        json.Append(",\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}]");
        json.Append(",\"meshes\":[{\"primitives\":[");
        for (int n = 0; n < kept.Count; n++)
        {
            if (n > 0) json.Append(',');
            // Primitive n uses accessors 3n, 3n+1 and 3n+2 and material n; mode 4 means triangle
            // lists.
            json.Append("{\"attributes\":{\"POSITION\":").Append(I(3 * n)).Append(",\"NORMAL\":").Append(I(3 * n + 1)).Append("},\"indices\":").Append(I(3 * n + 2)).Append(",\"material\":").Append(I(n)).Append(",\"mode\":4}");
        }
        json.Append("]}]");

        // metallic 0, so viewers that do not light PBR in full still show the colour; a material that is not
        // opaque is blended.
        json.Append(",\"materials\":[");
        for (int n = 0; n < kept.Count; n++)
        {
            var bucket = kept[n];
            if (n > 0) json.Append(',');
            json.Append("{\"pbrMetallicRoughness\":{\"baseColorFactor\":[").Append(D(bucket.R)).Append(',').Append(D(bucket.G)).Append(',').Append(D(bucket.B)).Append(',').Append(D(bucket.A)).Append("],\"metallicFactor\":0,\"roughnessFactor\":0.9}");
            // Opaque materials keep the default alpha mode.
            if (bucket.A < 1.0) json.Append(",\"alphaMode\":\"BLEND\"");
            // Both faces are drawn, so faces wound away from the viewer still show.
            json.Append(",\"doubleSided\":true}");
        }
        json.Append(']');

        json.Append(",\"accessors\":[");
        for (int n = 0; n < kept.Count; n++)
        {
            var bucket = kept[n];
            if (n > 0) json.Append(',');
            // The position accessor refers to view 3n and carries the bounds worked out above.
            json.Append("{\"bufferView\":").Append(I(3 * n)).Append(",\"componentType\":").Append(I(Float)).Append(",\"count\":").Append(I(bucket.VertexCount)).Append(",\"type\":\"VEC3\",\"min\":[").Append(F(minima[n][0])).Append(',').Append(F(minima[n][1])).Append(',').Append(F(minima[n][2])).Append("],\"max\":[").Append(F(maxima[n][0])).Append(',').Append(F(maxima[n][1])).Append(',').Append(F(maxima[n][2])).Append("]}");
            json.Append(",{\"bufferView\":").Append(I(3 * n + 1)).Append(",\"componentType\":").Append(I(Float)).Append(",\"count\":").Append(I(bucket.VertexCount)).Append(",\"type\":\"VEC3\"}");
            json.Append(",{\"bufferView\":").Append(I(3 * n + 2)).Append(",\"componentType\":").Append(I(UnsignedInt)).Append(",\"count\":").Append(I(bucket.Indices.Count)).Append(",\"type\":\"SCALAR\"}");
        }
        json.Append(']');

        json.Append(",\"bufferViews\":[");
        long offset = 0;
        for (int n = 0; n < kept.Count; n++)
        {
            var bucket = kept[n];
            // The offsets build up in the same order the bytes are written below: positions,
            // normals, indices for each kept bucket.
            long points = 12L * bucket.VertexCount, faces = 12L * bucket.VertexCount, ends = 4L * bucket.Indices.Count;
            if (n > 0) json.Append(',');
            json.Append("{\"buffer\":0,\"byteOffset\":").Append(L(offset)).Append(",\"byteLength\":").Append(L(points)).Append(",\"target\":").Append(I(ArrayBuffer)).Append('}'); offset += points;
            json.Append(",{\"buffer\":0,\"byteOffset\":").Append(L(offset)).Append(",\"byteLength\":").Append(L(faces)).Append(",\"target\":").Append(I(ArrayBuffer)).Append('}'); offset += faces;
            json.Append(",{\"buffer\":0,\"byteOffset\":").Append(L(offset)).Append(",\"byteLength\":").Append(L(ends)).Append(",\"target\":").Append(I(ElementArrayBuffer)).Append('}'); offset += ends;
        }
        json.Append(']');
        // The buffer length is binLength, which is already a multiple of 4.
        json.Append(",\"buffers\":[{\"byteLength\":").Append(L(binLength)).Append("}]}");

        var jsonBytes = Encoding.UTF8.GetBytes(json.ToString());
        // GLB needs each chunk to have a length that is a multiple of 4.
        var jsonPadded = Pad4(jsonBytes.Length);
        var binPadded = Pad4(binLength);
        // 12 bytes of file header, plus 8 for each chunk header, plus the two padded chunks.
        var total = 12L + 8 + jsonPadded + 8 + binPadded;
        // The whole file is one byte array indexed by int, so a larger total cannot be built.
        if (total > int.MaxValue) throw new InvalidOperationException("the model is too large for one GLB in memory");

        var glb = new byte[total];
        U32(glb, 0, Magic);
        U32(glb, 4, Version);
        // The file length, stored at byte 8 of the header.
        U32(glb, 8, (uint)total);
        // The chunk length is the padded one, so the spaces belong to the chunk.
        U32(glb, 12, (uint)jsonPadded);
        U32(glb, 16, ChunkJson);
        Buffer.BlockCopy(jsonBytes, 0, glb, 20, jsonBytes.Length);
        // The JSON is padded with spaces, which a JSON parser ignores.
        for (int i = 20 + jsonBytes.Length; i < 20 + jsonPadded; i++) glb[i] = 0x20;

        // The int cast holds because the total was checked above.
        var binHeader = 20 + (int)jsonPadded;
        U32(glb, binHeader, (uint)binPadded);
        U32(glb, binHeader + 4, ChunkBin);
        var at = binHeader + 8;

        // 49,152 entries, a multiple of 3, so a batch never splits a position triple.
        const int scratch = 12 * 4096;
        var floats = new float[scratch];
        var ints = new int[scratch];
        foreach (var bucket in kept)
        {
            for (int start = 0; start < bucket.Positions.Count;)
            {
                // The last batch may be short; start then passes the end and the loop stops.
                var count = Math.Min(floats.Length, bucket.Positions.Count - start);
                for (int i = 0; i < count; i += 3)
                {
                    // The origin is taken off in double before narrowing to float, so positions
                    // far from the origin keep their precision.
                    floats[i] = (float)(bucket.Positions[start + i] - originX);
                    floats[i + 1] = (float)(bucket.Positions[start + i + 1] - originY);
                    floats[i + 2] = (float)(bucket.Positions[start + i + 2] - originZ);
                }
                Buffer.BlockCopy(floats, 0, glb, at, count * 4); at += count * 4; start += floats.Length;
            }
            for (int start = 0; start < bucket.Normals.Count;)
            {
                var count = Math.Min(floats.Length, bucket.Normals.Count - start);
                // Normals are already floats and unit length, so they are copied as stored.
                bucket.Normals.CopyTo(start, floats, 0, count);
                Buffer.BlockCopy(floats, 0, glb, at, count * 4); at += count * 4; start += floats.Length;
            }
            for (int start = 0; start < bucket.Indices.Count;)
            {
                var count = Math.Min(ints.Length, bucket.Indices.Count - start);
                bucket.Indices.CopyTo(start, ints, 0, count);
                Buffer.BlockCopy(ints, 0, glb, at, count * 4); at += count * 4; start += ints.Length;
            }
        }

        string hash;
        using (var sha = SHA256.Create())
        {
            // The hash covers the whole file, headers and padding included.
            var digest = sha.ComputeHash(glb);
            var hex = new StringBuilder(64);
            // "x2" gives two lowercase hex digits per byte.
            foreach (var b in digest) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            hash = hex.ToString();
        }

        // The offset turns the origin back to Z-up: Revit x is x, Revit y is -z and Revit z is y.
        // Adding 0.0 turns a negative zero into zero.
        return new GlbModel
        {
            Bytes = glb,
            TriangleCount = _triangles,
            BboxM = new[] { _maxX - _minX, _maxY - _minY, _maxZ - _minZ },
            OriginalOffsetM = new[] { originX + 0.0, -originZ + 0.0, originY + 0.0 },
            Sha256Hex = hash,
        };
    }

    /// <summary>
    /// True for any number that is neither NaN nor an infinity.
    /// </summary>
    private static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);

    /// <summary>A colour factor clamped into what glTF allows; one that is not a number becomes 1.</summary>
    private static double Factor(double f)
    {
        // A colour or opacity that is not a number becomes 1.
        if (!IsFinite(f)) return 1.0;
        // Values below 0 become 0 and values above 1 become 1; in-range values pass through
        // unchanged.
        return f < 0.0 ? 0.0 : f > 1.0 ? 1.0 : f;
    }

    /// <summary>Rounds up to the next 4 bytes, which is what GLB places each chunk on.</summary>
    private static long Pad4(long n) => (n + 3) & ~3L;

    // ---- little-endian writers -------

    private static void U32(byte[] buffer, int at, uint v)
    {
        // The low byte is written first, so 0x46546C67 is written as 67 6C 54 46.
        buffer[at] = (byte)(v & 0xFF); buffer[at + 1] = (byte)((v >> 8) & 0xFF); buffer[at + 2] = (byte)((v >> 16) & 0xFF); buffer[at + 3] = (byte)((v >> 24) & 0xFF);
    }

    /// <summary>
    /// Invariant culture keeps the JSON numbers free of locale digits and separators.
    /// </summary>
    private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);
    private static string L(long v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>Enough for a float to come back exactly, so the JSON agrees with the bytes under it.</summary>
    private static string F(float v) => v.ToString("G9", CultureInfo.InvariantCulture);

    /// <summary>A colour factor is 0-1, so six decimals are enough.</summary>
    private static string D(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
}
