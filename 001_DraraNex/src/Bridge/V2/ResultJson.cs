/*
 * Converts a snippet's returned object into a JsonNode tree by recursing from Serialize through
 * ToNode. Leaf CLR values map straight to JSON, Autodesk-namespace objects go to an optional
 * callback, and dictionaries, sequences and other objects are expanded member by member. One Walk
 * per call is shared across the recursion. It counts nodes and watches a deadline, and once it
 * records a stop marker, every later ToNode call returns that marker and every loop breaks.
 * Sequence enumeration runs through Items, which wraps failures in ReturnedValueFailed. Serialize
 * rethrows that but turns any other exception into a short text node, and it checks the finished
 * tree against a UTF-8 byte cap.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;

namespace DraraNex.Bridge.V2;

/// <summary>Serialises a returned object for the envelope. Common CLR types are handled directly;
/// unknown objects fall back to their public properties and fields;
/// Autodesk objects use the host's optional special serializer. Depth, node, item, and wall-clock limits
/// bound a hostile object graph. A failure of the returned value's own enumeration is reported separately,
/// so RUN_FAILED and RESULT_NOT_SERIALIZABLE stay distinct.</summary>
public static class ResultJson
{
    /// <summary>Hard bounds on the walk; a limit sets Truncated rather than failing the run.</summary>
    public const int MaxDepth = 8;
    /// <summary>
    /// Counted separately for each dictionary or sequence, whereas MaxNodes counts across the whole
    /// walk.
    /// </summary>
    public const int MaxItems = 1000;
    public const int MaxNodes = 50_000;
    public const int MaxWalkMs = 5000;

    /// <summary>
    /// Mutable state shared by one Serialize call; once Stopped is set it stays set, so every later
    /// Enter returns false.
    /// </summary>
    private sealed class Walk(int maxMs)
    {
        /// <summary>Non-null when a limit stopped the walk; the value written in place of the rest.</summary>
        public string? Stopped;
        /// <summary>
        /// Deadline in Stopwatch ticks: with maxMs 5000 and a frequency of 10,000,000 ticks per
        /// second, 50,000,000 ticks are added to the start.
        /// </summary>
        private readonly long _deadline =
            System.Diagnostics.Stopwatch.GetTimestamp()
            + (long)(maxMs * (double)System.Diagnostics.Stopwatch.Frequency / 1000.0);
        private int _nodes;
        public bool Truncated;
        public bool Enter()
        {
            if (Stopped != null) return false;
            // The count rises before the comparison, so the 50,001st Enter trips the limit; a walk
            // already stopped returns before counting.
            if (++_nodes > MaxNodes) Stopped = "…[node limit]";
            else if (System.Diagnostics.Stopwatch.GetTimestamp() > _deadline) Stopped = "…[time limit]";
            if (Stopped is null) return true;
            Truncated = true;
            return false;
        }
    }

    /// <summary>Byte-capped serialisation. The cap is measured in encoded UTF-8 bytes; on overflow the
    /// text is cut and Truncated is set. <paramref name="maxWalkMs"/> bounds the walk by wall-clock
    /// (default 5000). <paramref name="special"/> handles Autodesk objects, even at terminal depth.</summary>
    /// <exception cref="ReturnedValueFailed">Enumerating the returned value failed; that distinguishes
    /// RESULT_NOT_SERIALIZABLE from ordinary RUN_FAILED.</exception>
    public static (JsonNode? Node, bool Truncated) Serialize(object? value, Func<object, JsonNode>? special, int maxBytes, int maxWalkMs = MaxWalkMs)
    {
        // A null result yields a null node and no truncation.
        if (value is null) return (null, false);
        try
        {
            var walk = new Walk(maxWalkMs);
            var node = ToNode(value, special, 0, walk);
            // ToNode returns null for a null value, which is rendered as the text null for the
            // size check.
            var whole = node?.ToJsonString() ?? "null";
            // The byte count covers the whole compact JSON text, so the tree is returned intact
            // only when all of it fits.
            if (System.Text.Encoding.UTF8.GetByteCount(whole) <= maxBytes) return (node, walk.Truncated);
            // On overflow the structure is dropped: the JSON text is cut by
            // CadV2Envelopes.Truncate with half of maxBytes and returned as one string node.
            return (JsonValue.Create(CadV2Envelopes.Truncate(whole, maxBytes / 2, "…[truncated]")), true);
        }
        catch (ReturnedValueFailed) { throw; }
        catch (Exception ex)
        {
            // Any other failure becomes a single message string, cut with a limit of 500, and is
            // reported as truncated.
            return (JsonValue.Create(CadV2Envelopes.Truncate($"[the returned value is not serialisable: {ex.Message}]", 500, "…[truncated]")), true);
        }
    }

    /// <summary>
    /// Lazy wrapper: failures surface during the consuming foreach in ToNode and propagate out
    /// through Serialize's rethrow.
    /// </summary>
    private static IEnumerable<object?> Items(IEnumerable sequence)
    {
        IEnumerator enumerator;
        try { enumerator = sequence.GetEnumerator(); }
        catch (Exception ex) { throw new ReturnedValueFailed(ex); }
        try
        {
            while (true)
            {
                object? item;
                try
                {
                    if (!enumerator.MoveNext()) break;
                    item = enumerator.Current;
                }
                catch (Exception ex) { throw new ReturnedValueFailed(ex); }
                // The yield sits outside the catching try because C# forbids yield return inside a
                // try with a catch clause; the outer finally still disposes the enumerator when
                // the consumer breaks early.
                yield return item;
            }
        }
        finally { try { (enumerator as IDisposable)?.Dispose(); } catch (Exception ex) { throw new ReturnedValueFailed(ex); } }
    }

    /// <summary>
    /// Keeps the inner exception's message as its own, so the reported text matches the original
    /// failure.
    /// </summary>
    public sealed class ReturnedValueFailed(Exception inner) : Exception(inner.Message, inner);

    /// <summary>
    /// An exception is reduced to its type name and message; its other properties are not walked.
    /// </summary>
    private static JsonObject ExceptionNode(Exception ex) => new()
    {
        ["type"] = ex.GetType().FullName ?? ex.GetType().Name,
        ["message"] = ex.Message,
    };

    /// <summary>"Class.Member" for any reflection member.</summary>
    private static string MemberName(MemberInfo m)
    {
        var owner = m.DeclaringType?.FullName ?? m.DeclaringType?.Name;
        return owner is null ? m.Name : owner + "." + m.Name;
    }

    private static JsonNode? ToNode(object? value, Func<object, JsonNode>? special, int depth, Walk walk)
    {
        // Enter runs before the null and leaf checks, so every value, including null and
        // primitives, counts toward the node limit.
        if (!walk.Enter()) return JsonValue.Create(walk.Stopped);
        if (value is null) return null;
        // Leaves emit their value — no CLR type names (a bare string, not System.String; primitives as
        // numbers/booleans; non-finite floating values as text).
        switch (value)
        {
            case string s: return JsonValue.Create(s);
            case bool b: return JsonValue.Create(b);
            case char c: return JsonValue.Create(c.ToString());
            // Non-finite values go out as text, e.g. positive infinity becomes "Infinity", NaN
            // becomes "NaN".
            case double d: return double.IsFinite(d) ? JsonValue.Create(d)
                : JsonValue.Create(d.ToString(CultureInfo.InvariantCulture));
            case float f: return float.IsFinite(f) ? JsonValue.Create(f)
                : JsonValue.Create(f.ToString(CultureInfo.InvariantCulture));
            // All integer types pass through decimal, which holds every one exactly, e.g.
            // ulong.MaxValue 18446744073709551615.
            case int or long or short or byte or sbyte or uint or ulong or ushort or decimal:
                return JsonValue.Create(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
            // Enums are written by name, so a flags value prints its names joined, and an
            // undefined value prints its number as text.
            case Enum e: return JsonValue.Create(e.ToString());
            case DateTime dt: return JsonValue.Create(dt.ToString("O", CultureInfo.InvariantCulture));
            case DateTimeOffset dto: return JsonValue.Create(dto.ToString("O", CultureInfo.InvariantCulture));
            case Guid gu: return JsonValue.Create(gu.ToString("D"));
            case System.Type tp: return JsonValue.Create(tp.FullName ?? tp.Name);
            // Reflection members are projected as their name ("Class.member"),
            // not wrapped into uninformative "[System.Reflection.RuntimeFieldInfo]" blobs.
            case MemberInfo mi: return JsonValue.Create(MemberName(mi));
            case Assembly asm: return JsonValue.Create(asm.GetName().Name);
            case Module mod: return JsonValue.Create(mod.Name);
            case Delegate del: return JsonValue.Create(MemberName(del.Method));
            case Exception ex: return ExceptionNode(ex);
        }
        var type = value.GetType();
        // Reflection objects not caught above are named, not walked, so their runtime graphs are
        // never expanded.
        if (type.Namespace == "System.Reflection" || type.Namespace?.StartsWith("System.Reflection.", StringComparison.Ordinal) == true)
            return JsonValue.Create($"[{type.FullName ?? type.Name}]");
        // This comes before the depth check, so Autodesk objects reach the callback even at
        // terminal depth; whatever it builds is not counted by Walk.
        if (special != null && type.Namespace?.StartsWith("Autodesk.", StringComparison.Ordinal) == true) return special(value);
        // The root is depth 0, so values eight levels down are replaced by the marker.
        if (depth >= MaxDepth) { walk.Truncated = true; return JsonValue.Create("…[depth limit]"); }
        // Checked before IEnumerable because a dictionary is also enumerable and would otherwise
        // become an array of entries.
        if (value is IDictionary dict)
        {
            var obj = new JsonObject();
            int count = 0;
            // Enumerated directly rather than through Items, so a failure here reaches Serialize's
            // general catch and becomes the not-serialisable message.
            foreach (DictionaryEntry de in dict)
            {
                if (++count > MaxItems) { walk.Truncated = true; break; }
                // Keys become invariant strings; if two keys format the same, e.g. 1 and "1", the
                // first entry wins.
                var key = Convert.ToString(de.Key, CultureInfo.InvariantCulture) ?? "null";
                if (!obj.ContainsKey(key)) obj[key] = ToNode(de.Value, special, depth + 1, walk);
                if (walk.Stopped != null) break;
            }
            return obj;
        }
        if (value is IEnumerable seq)
        {
            var arr = new JsonArray();
            int count = 0;
            foreach (var item in Items(seq))
            {
                // The first 1000 items are kept; reaching the 1001st sets Truncated and ends the
                // array.
                if (++count > MaxItems) { walk.Truncated = true; break; }
                arr.Add(ToNode(item, special, depth + 1, walk));
                // The stop marker is already the last element when the loop breaks, so the array
                // ends with it.
                if (walk.Stopped != null) break;
            }
            return arr;
        }
        var node = new JsonObject();
        // Properties come first, then fields; indexers and write-only properties are skipped.
        foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (p.GetIndexParameters().Length > 0 || !p.CanRead) continue;
            object? v;
            try { v = p.GetValue(value); }
            catch (Exception ex) { v = "[" + (ex.InnerException ?? ex).GetType().Name + "]"; }
            node[p.Name] = ToNode(v, special, depth + 1, walk);
            // On a stop the partly built object is returned, ending with the member that holds the
            // marker.
            if (walk.Stopped != null) return node;
        }
        foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            // A field whose name matches an already written property is skipped.
            if (!node.ContainsKey(f.Name)) node[f.Name] = ToNode(f.GetValue(value), special, depth + 1, walk);
            if (walk.Stopped != null) return node;
        }
        return node;
    }
}
