/*
 * Keeps, per document and Plan, which binding ids a Plan's create answers produced, each with its
 * type id, and turns them back into current element ids only when an undo sweep asks. Record fills
 * the inner maps, and Created resolves each binding through a function the caller supplies. Forget
 * adds marks to a separate per-document set; Created skips entries whose type id is marked only
 * when asked with underGate. ForgetDocument clears both dictionaries for one document, since a new
 * document can reuse the same integer ids.
 */
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace DraraNex.Bridge.V2;

/// <summary>
/// Names the Plan bindings this server created, per document and Plan, so a later undo
/// can sweep the bindings on exactly those ids.
///
/// Resolution happens at undo time, not at binding time: an id may die before undo.
/// Document-keyed because element ids are per-document integers and two open documents
/// do not share a namespace.
/// </summary>
public sealed class PlanCreated
{
    // (document, Plan) -> bindingId -> typeId.
    private readonly Dictionary<(string Document, string Plan), Dictionary<string, string>> _created = new();

    /// <summary>
    /// Ids marked by <see cref="Forget"/>, per document: <see cref="Created"/> subtracts
    /// these at sweep time when called under the gate. Cleared by
    /// <see cref="ForgetDocument"/>.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _userTouched = new(StringComparer.Ordinal);

    /// <summary>
    /// Record what one successful create answer named. Pairs with an empty id on either
    /// side are skipped.
    /// </summary>
    public void Record(
        string documentId, string planId, IEnumerable<(string TypeId, string BindingId)> created)
    {
        // Get or create the Plan's inner map, so repeated Record calls for one Plan merge into it;
        // a binding id seen again keeps the last type id.
        if (!_created.TryGetValue((documentId, planId), out var seen))
            _created[(documentId, planId)] = seen = new(StringComparer.Ordinal);
        // The inner map exists even when every pair is skipped or the list is empty, so Knows and
        // Any report the Plan from then on.
        foreach (var (typeId, bindingId) in created)
            if (!string.IsNullOrEmpty(bindingId) && !string.IsNullOrEmpty(typeId))
                seen[bindingId] = typeId;
    }

    /// <summary>
    /// The ids this Plan's recorded bindings resolve to right now; empty when nothing
    /// resolves.
    /// <para>
    /// <paramref name="resolve"/> maps each recorded binding id to its current element id
    /// text, or null when the element is gone.
    /// </para>
    /// </summary>
    /// <param name="underGate">
    /// Whether entries marked by <see cref="Forget"/> in this document are left out.
    /// </param>
    public HashSet<string> Created(
        string documentId, string planId, Func<string, string?> resolve,
        bool underGate = false)
    {
        // A new set on each call; an unknown document or Plan returns it empty, and resolve is
        // never called.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (!_created.TryGetValue((documentId, planId), out var map)) return ids;
        // One membership copy per sweep, NOT per entry, so this method is O(entries),
        // not O(entries × baseline).
        var touched = underGate && _userTouched.TryGetValue(documentId, out var held) ? held : null;
        foreach (var (bindingId, typeId) in map)
        {
            // The marks are matched against the recorded type id, the value side of the map, not
            // against the binding id.
            if (touched != null && touched.Contains(typeId)) continue;
            // Only entries that are not excluded reach resolve; two bindings that resolve to the
            // same element id end up as one entry in the set.
            var id = resolve(bindingId);
            // A null or empty result means the element is gone, so it adds nothing.
            if (id is { Length: > 0 }) ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Distinct binding ids recorded across the document's Plans, WITHOUT resolving.
    /// </summary>
    /// <remarks>
    /// Ordinal, because these ids key an element selection.
    /// </remarks>
    public List<string> UniqueIds(string documentId) =>
        _created.Where(kv => string.Equals(kv.Key.Document, documentId, StringComparison.Ordinal))
            .SelectMany(kv => kv.Value.Keys)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Whether any Plan in the document has recorded bindings (resolvable or not).
    /// </summary>
    public bool Any(string documentId) =>
        _created.Keys.Any(k => string.Equals(k.Document, documentId, StringComparison.Ordinal));

    /// <summary>Whether this layer ever recorded the Plan.</summary>
    public bool Knows(string documentId, string planId) => _created.ContainsKey((documentId, planId));

    /// <summary>
    /// Mark the given ids in the document as forgotten. Returns how many recorded entries
    /// carry an id that was newly marked by this call.
    /// </summary>
    public int Forget(string documentId, IEnumerable<string> ids)
    {
        // The marks are remembered BEFORE the count, so ids that match no recorded entry
        // are still excluded from later sweeps.
        if (!_userTouched.TryGetValue(documentId, out var touched))
            _userTouched[documentId] = touched = new(StringComparer.Ordinal);
        // touched.Add records the mark and passes only ids not marked before, when ToHashSet
        // enumerates. Null and empty ids are ignored. With A already marked, the input [A, B, B]
        // gives fresh = {B}.
        var fresh = ids.Where(id => !string.IsNullOrEmpty(id) && touched.Add(id)).ToHashSet(StringComparer.Ordinal);
        // Nothing newly marked, so there is nothing to count.
        if (fresh.Count == 0) return 0;
        // Counts the recorded entries in all of the document's Plans whose type id is newly
        // marked. Type B under two bindings in Plan P and one in Plan Q returns 3.
        return _created
            .Where(kv => string.Equals(kv.Key.Document, documentId, StringComparison.Ordinal))
            .Sum(kv => kv.Value.Values.Count(fresh.Contains));
    }

    /// <summary>
    /// Drop everything recorded for the document, including its forgotten marks: a fresh
    /// document can reuse the same integer ids. Returns how many Plans were dropped.
    /// </summary>
    public int ForgetDocument(string documentId)
    {
        // ToList copies the keys first, because removing from the dictionary while enumerating its
        // Keys would throw.
        var keys = _created.Keys
            .Where(k => string.Equals(k.Document, documentId, StringComparison.Ordinal)).ToList();
        foreach (var k in keys) _created.Remove(k);
        // The marks go even when the document had no Plans; the return value counts Plans only.
        _userTouched.Remove(documentId);
        return keys.Count;
    }
}
