/*
 * Helpers for the undo of a batch. WithNotes builds short messages from request notes, and
 * TryViewId and Same read and compare view inputs. ChangedNothing and CameraOnly classify a ledger
 * entry's receipt, and PlanUndo uses them to split the executed entries into three lists. ForUndo
 * reduces an entry's camera records to one record per view before those cameras are restored.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using RevitView = Autodesk.Revit.DB.View;

namespace DraraNex.Bridge.V2;

/// <summary>
/// The CAD v2 view helpers: notes spelled into messages, view references, saved camera records
/// and the plan of a batch's undo.
/// </summary>
public static class CadV2Views
{
    /// <summary>
    /// How many notes are spelled back into a message; the overflow is said in a number rather
    /// than repeated.
    /// </summary>
    public const int MaxNotes = 6;

    /// <summary>
    /// How long one note is spelled back in a message, so the message stays short however long a
    /// note grows.
    /// </summary>
    public const int NoteLength = 160;

    /// <summary>
    /// Puts the notes in front of a message: at most MaxNotes of them, each cut to NoteLength,
    /// the rest counted.
    /// </summary>
    public static string WithNotes(IReadOnlyList<string> notes, string rest)
    {
        // With no notes, the message comes back unchanged, with no separator added.
        if (notes.Count == 0)
            return rest;
        // For example, nine notes give the first six, each cut to 160 characters with the
        // truncation marker, followed by "+3 more".
        var spelled = notes.Take(MaxNotes)
            .Select(n => CadV2Envelopes.Truncate(n, NoteLength, "…[truncated]")).ToList();
        if (notes.Count > MaxNotes)
            spelled.Add($"+{notes.Count - MaxNotes} more");
        // Notes and the rest of the message are all separated by "; ".
        return string.Join("; ", spelled) + "; " + rest;
    }

    /// <summary>A reference is a view id (a whole positive number) or a name.</summary>
    public static bool TryViewId(string reference, out long id) =>
        long.TryParse(reference.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out id) && id > 0;

    /// <summary>
    /// Whether two camera vectors are equal in length and agree in every component within the
    /// tolerance.
    /// </summary>
    public static bool Same(double[] a, double[] b, double tolerance = 1e-6) =>
        a.Length == b.Length && a.Zip(b).All(p => Math.Abs(p.First - p.Second) <= tolerance);

    /// <summary>
    /// A result that changed nothing: it succeeded without the document changing and without an
    /// undo unit.
    /// </summary>
    public static bool ChangedNothing(ReceiptPayload outcome) =>
        outcome is { Status: "succeeded", DocumentChanged: false, Undo: null };

    /// <summary>
    /// An entry that moved only saved cameras: it succeeded without an undo unit and at least one
    /// of its camera records was saved without one.
    /// </summary>
    public static bool CameraOnly(ReceiptPayload outcome, IReadOnlyList<CameraRecord> cameras) =>
        outcome is { Status: "succeeded", Undo: null }
        && cameras != null
        && cameras.Any(c => c.SavedWithoutUndo);

    /// <summary>
    /// The cameras to restore from an entry's records: one per view id, in the order the views
    /// first appear, holding the last record of that view. A view's save flags are the union of
    /// its records' flags.
    /// </summary>
    public static List<CameraRecord> ForUndo(IEnumerable<CameraRecord> newestFirst)
    {
        // byView keeps the merged record for each view, and order keeps the sequence in which
        // views first appear.
        var byView = new Dictionary<long, CameraRecord>();
        var order = new List<long>();
        foreach (var rec in newestFirst)
        {
            if (byView.TryGetValue(rec.ViewId, out var kept))
            {
                // The newer record in the loop replaces the kept one, but the save flags are ORed
                // together. With input newest first, the record that survives is the oldest, so
                // its pre-change position dates from before the earliest change.
                byView[rec.ViewId] = rec with
                {
                    Saved = rec.Saved || kept.Saved,
                    SavedWithoutUndo = rec.SavedWithoutUndo || kept.SavedWithoutUndo,
                };
            }
            else
            {
                // Example: records for views 7, 9, 7 give the order [7, 9], and view 7 keeps the
                // third record with flags merged from both of its records.
                byView[rec.ViewId] = rec;
                order.Add(rec.ViewId);
            }
        }
        // The order list is used so the result follows first appearance rather than dictionary
        // order.
        return order.Select(id => byView[id]).ToList();
    }

    /// <summary>
    /// How a batch's undo runs: the entries that changed the document, the entries that moved
    /// only saved cameras, and the entries that changed nothing.
    /// </summary>
    public static (List<CadV2Ledger.Entry> Changed, List<CadV2Ledger.Entry> CamerasOnly, List<CadV2Ledger.Entry> Noop) PlanUndo(
        IEnumerable<CadV2Ledger.Entry> executed)
    {
        var changed = new List<CadV2Ledger.Entry>();
        var camerasOnly = new List<CadV2Ledger.Entry>();
        var noop = new List<CadV2Ledger.Entry>();
        foreach (var e in executed)
        {
            // The camera-only test runs first, so a succeeded entry without an undo unit that has
            // a camera saved without one is counted here even if its document did not change.
            if (CameraOnly(e.Outcome, e.Cameras))
                camerasOnly.Add(e);
            else if (ChangedNothing(e.Outcome))
                noop.Add(e);
            else
                changed.Add(e);
        }
        // Every other entry, including failed ones and any with an undo unit, lands in Changed;
        // each list keeps the input order.
        return (changed, camerasOnly, noop);
    }

    /// <summary>
    /// A saved camera: the view, its position right before the change, and the saved position,
    /// with flags for whether it was saved and whether it was saved without an undo unit.
    /// </summary>
    public sealed record CameraRecord(
        long ViewId, string Name, double[] Eye, double[] Up, double[] Forward,
        double[] SavedEye, double[] SavedUp, double[] SavedForward, bool Saved,
        bool SavedWithoutUndo);
}
