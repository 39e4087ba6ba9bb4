/*
 * Walks trees of nodes handed in by a caller and copies each leaf mesh into a shared GlbWriter, a
 * bounded number of vertices and triangles per step. Begin clears any half-done object and pushes
 * the roots. Run then drains a stack of enumerators: it resumes a half-copied mesh first,
 * otherwise advances the top enumerator, opens that node and either descends into its children or
 * starts copying its mesh, asking pause after each step. Native wraps the caller's Revit calls and
 * sets TooSlow, and Start sets OverSize from the writer's estimate. Begin does not clear either
 * flag, so once one is set, later Run calls return before doing any work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DraraNex.Export;

/// <summary>
/// The part of making a model that holds on to no objects from Revit at all. It is given the objects one at a
/// time, takes their graphics out, and writes the triangles into the GLB it is making.
///
/// It runs in small steps. Every so often its caller asks whether to stop, and the walk returns, so Revit gets
/// its time back. A later call carries on where the last one left off.
///
/// It also measures every call into Revit. A call about a single object that goes past NativeLimitMs stops the
/// walk at the next boundary.
///
/// It is told Revit by being given a way of opening a single object, so the loop asks Revit only through that
/// way.
/// </summary>
public sealed class ExportWalker<TNode, TCtx>
{
    /// <summary>How many vertices and triangles are copied out for each step. Small enough that a step comes back quickly.</summary>
    public const int ChunkUnits = 2048;

    /// <summary>
    /// The limit on a single call about an element, in ms. It is checked after the call has returned.
    /// </summary>
    public const double NativeLimitMs = 3000.0;

    /// <summary>How deep into children the walk will go before it treats a node as a thing to take a graphic from.</summary>
    public const int MaxDepth = 32;

    /// <summary>
    /// One writer receives the meshes of every object walked, so the size estimate grows across
    /// Begin calls.
    /// </summary>
    private readonly GlbWriter _writer;
    /// <summary>
    /// The byte cap that Start compares against the writer's estimate plus the next mesh's growth.
    /// </summary>
    private readonly long _maxBytes;
    /// <summary>
    /// The only way Run learns about a node: it maps a node and its context to children, a mesh, or
    /// neither.
    /// </summary>
    private readonly Func<TNode, TCtx, Opened<TNode, TCtx>> _open;
    /// <summary>
    /// Returns a time in ms; only differences between two readings are used, so its zero point does
    /// not matter.
    /// </summary>
    private readonly Func<double> _nowMs;
    /// <summary>
    /// Non-null while a mesh is part way copied; Run resumes it before taking anything more from
    /// the stack.
    /// </summary>
    private MeshCopy? _mesh;

    public ExportWalker(GlbWriter writer, long maxBytes, Func<TNode, TCtx, Opened<TNode, TCtx>> open,
        Func<double>? nowMs = null)
    {
        _writer = writer;
        _maxBytes = maxBytes;
        _open = open;
        // Ticks are turned into ms: at a frequency of 10,000,000 ticks a second, 25,000,000 ticks
        // is 2500 ms.
        _nowMs = nowMs ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }

    /// <summary>One enumerator per depth. Top to bottom is work still to do, so the last one is the one to take from.</summary>
    private readonly Stack<(IEnumerator<TNode> To, TCtx Context, IEnumerable<TNode> Source, object? Owner)> _stack = new();

    /// <summary>There is nothing left, and nothing is being copied.</summary>
    public bool Idle => _stack.Count == 0 && _mesh == null;

    /// <summary>
    /// Incremented only when a copy has finished and been handed to the writer, not when a mesh is
    /// started.
    /// </summary>
    public int Meshes { get; private set; }

    /// <summary>Objects that could not be read. They are left out rather than abandoned.</summary>
    public int Skipped { get; private set; }

    /// <summary>
    /// The model has gone past the size a GLB may be in memory, and the walk stopped. The triangles written
    /// before then are still there.
    /// </summary>
    public bool OverSize { get; private set; }

    /// <summary>
    /// A single call about an element went past NativeLimitMs, and the walk stopped at the next boundary.
    /// Everything written before that stays.
    /// </summary>
    public bool TooSlow { get; private set; }

    /// <summary>What the longest single call into Revit took, in ms, whether or not it finished.</summary>
    public double MaxNativeMs { get; private set; }

    /// <summary>The call that took it, so a report can say it was one call and not a pause in general.</summary>
    public string? SlowestCall { get; private set; }

    /// <summary>
    /// A call at least this long is reported through SlowCall as soon as it returns.
    /// </summary>
    public const double SlowCallMs = 250.0;

    /// <summary>Told what a call was and how long it took, the moment it returns. Never an exception the walk sees.</summary>
    public Action<string, double>? SlowCall { get; init; }

    /// <summary>
    /// Runs one call into Revit and measures it.
    ///
    /// "element" is false for a call that is not asking Revit about the thing being looked at. Only a call
    /// about an element can mark the walk as too slow.
    ///
    /// The time is taken afterwards rather than by a watchdog on a thread, because a Revit call blocks Revit.
    /// </summary>
    public T Native<T>(string what, Func<T> call, bool element = true)
    {
        // The clock is read before the call so that the finally block can time a call that throws
        // as well as one that returns.
        var before = _nowMs();
        // The finally block runs on both paths, so a call that throws is still recorded and can
        // still set TooSlow.
        try { return call(); }
        finally
        {
            var took = _nowMs() - before;
            // The longest call is kept whatever "element" says; a 4000 ms call about an element
            // also passes 3000 and sets TooSlow.
            if (took > MaxNativeMs) { MaxNativeMs = took; SlowestCall = what; }
            if (element && took > NativeLimitMs) { TooSlow = true; }
            // With the 250 ms threshold, a 300 ms call is reported and a 200 ms call is not.
            if (took >= SlowCallMs && SlowCall != null)
            {
                // A throwing callback is swallowed so it cannot replace the call's own result or
                // exception.
                try { SlowCall(what, took); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
            }
        }
    }

    /// <summary>Start an object over; anything not yet done is over.</summary>
    public void Begin(IEnumerable<TNode> roots, TCtx context, object? owner = null)
    {
        // Clearing first keeps the enumerators and partial mesh of the previous object from
        // running into this one.
        Abandon();
        // The owner is kept with the depth it speaks for.
        _stack.Push((roots.GetEnumerator(), context, roots, owner));
    }

    /// <summary>Forget the object that is half done, so none of it turns up in the next one.</summary>
    public void Abandon()
    {
        // Each popped enumerator is disposed, and a dispose that throws is swallowed so the rest
        // are still popped.
        while (_stack.Count > 0)
        {
            try { _stack.Pop().To.Dispose(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { /* nothing to leave behind */ }
        }
        // The partial copy is dropped whole; the writer has none of it, because Finish runs only
        // once a copy is complete.
        _mesh = null;
    }

    /// <summary>Count an object that could not be read, so it can still be reported at the end.</summary>
    public void Skip() => Skipped++;

    /// <summary>
    /// Runs until there is nothing left, until the walk has stopped, or until pause says to return, whichever
    /// comes first. Pause is asked after every step, so the caller can hand control back to Revit between calls.
    /// </summary>
    public void Run(Func<bool> pause)
    {
        // Any exception from the open function, an enumerator or a mesh read ends up in the catch
        // below.
        try
        {
            // Idle means the stack is empty and no copy is in progress.
            while (!Idle)
            {
                // A call that took too long or a model that grew too big stops the walk; the elements
                // written before this stay.
                if (TooSlow || OverSize) return;
                // A mesh in progress is copied before any new node is opened, so one mesh's data
                // is never interleaved with another's.
                if (_mesh != null)
                {
                    // A mesh of 3000 vertices and 1000 triangles takes two steps of 2048 units:
                    // 2048 vertices, then 952 vertices and 1000 triangles.
                    if (_mesh.Advance(ChunkUnits)) { _mesh.Finish(_writer); _mesh = null; Meshes++; }
                    if (pause()) return;        // part way copied: finish it next time
                    continue;
                }

                // Only the enumerator and context are needed to move on.
                var (to, context, _, _) = _stack.Peek();
                // An exhausted level is popped and disposed, and the loop returns to its parent's
                // enumerator.
                if (!to.MoveNext()) { _stack.Pop().To.Dispose(); continue; }

                // Children are pushed while the stack holds fewer than MaxDepth levels, and a node
                // that has children never has its mesh started. At the limit, the children of such
                // a node are passed over and only its mesh is used. A node with neither children
                // nor a mesh yields nothing.
                var opened = _open(to.Current, context);
                // Children first, with the depth kept to MaxDepth so the walk stays shallow.
                if (opened.Children != null && _stack.Count < MaxDepth)
                    _stack.Push((opened.Children.GetEnumerator(), opened.Context, opened.Children, opened.Owner));
                else if (opened.Mesh != null)
                    Start(opened.Mesh, opened.Material);

                // Pause is asked after each node, even one that yielded nothing.
                if (pause()) return;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Reading off Revit threw. What was already written is untouched, so the exception loses the
            // rest of this object and nothing before it.
            Skipped++;
            // The failed object is counted once, and its remaining enumerators and any partial
            // copy are dropped.
            Abandon();
        }
    }

    /// <summary>
    /// Checks the mesh against the byte cap before any array is allocated for it.
    /// </summary>
    private void Start(IExportMesh mesh, int material)
    {
        // Counts are read once here; MeshCopy sizes its arrays from the same properties.
        var vertexCount = mesh.VertexCount;
        var triangleCount = mesh.TriangleCount;
        // An empty mesh is left out without being counted as skipped.
        if (vertexCount <= 0 || triangleCount <= 0) return;

        // 24 bytes a vertex and 12 a triangle is what the GLB grows by. A caller's limit is what stops the
        // allocation, because nothing past it should be made.
        if (_writer.EstimatedBytes + 24L * vertexCount + 12L * triangleCount > _maxBytes)
        {
            // With the writer at 1,000,000 bytes, 10,000 vertices and 5,000 triangles add 240,000
            // + 60,000; against a cap of 1,200,000 this mesh is not copied and Run stops at its
            // next check.
            OverSize = true;
            return;
        }
        _mesh = new MeshCopy(mesh, material);
    }

    /// <summary>
    /// One mesh, read vertex by vertex and written in. A separate type rather than a method, because the next
    /// call may come at any point and has to find the vertex it got to.
    /// </summary>
    private sealed class MeshCopy
    {
        /// <summary>
        /// Holds one mesh's copy between Run calls; _vertex and _triangle mark how far it has got.
        /// </summary>
        private readonly IExportMesh _mesh;
        private readonly int _material;
        private readonly double[] _positions;
        private readonly int[] _indices;
        private int _vertex, _triangle;

        public MeshCopy(IExportMesh mesh, int material)
        {
            _mesh = mesh;
            _material = material;
            // Three doubles per vertex and three indices per triangle, filled in index order.
            _positions = new double[mesh.VertexCount * 3];
            _indices = new int[mesh.TriangleCount * 3];
        }

        /// <summary>Reads up to "units" of what is left. Returns true when everything has been read.</summary>
        public bool Advance(int units)
        {
            // Later reads are bounded by the array sizes fixed at construction, not by the mesh's
            // current counts.
            var vertices = _positions.Length / 3;
            var triangles = _indices.Length / 3;
            // Vertices come before triangles, and both loops draw on the same unit budget.
            while (units > 0 && _vertex < vertices)
            {
                _mesh.Vertex(_vertex, out var x, out var y, out var z);
                _positions[3 * _vertex] = x; _positions[3 * _vertex + 1] = y; _positions[3 * _vertex + 2] = z;
                units--; _vertex++;
            }
            while (units > 0 && _triangle < triangles)
            {
                _mesh.Triangle(_triangle, out var a, out var b, out var c);
                _indices[3 * _triangle] = a; _indices[3 * _triangle + 1] = b; _indices[3 * _triangle + 2] = c;
                units--; _triangle++;
            }
            // A mesh with nothing left to read reports done on its first call.
            return _vertex >= vertices && _triangle >= triangles;
        }

        /// <summary>
        /// No normals are passed, so the writer works them out from the corners.
        /// </summary>
        public void Finish(GlbWriter writer) => writer.AddTriangles(_material, _positions, _indices, normals: null);
    }
}
