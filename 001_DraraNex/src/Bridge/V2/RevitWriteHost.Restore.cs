/*
 * restore_snapshot: returns the open model to one of this document's snapshots. The snapshot must
 * be known and intact, and edits made since it are discarded only when the page confirms their
 * count with acceptLostEdits. The snapshot is copied to a restore file (keeping a copy of the
 * document's own file), opened in place of the document, and saved back to the document's own path
 * unless something appeared there that no copy was kept of.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DraraNex.Bridge.V2;

partial class RevitWriteHost
{
    private void Restore(UIApplication app, V2Message m, V2Host host)
    {
        var sw = Stopwatch.StartNew();
        const string kind = "restore_snapshot";
        Document? doc = CallbackChecks(app, m, host, out string? code, out string? text);
        if (doc == null)
        {
            Reject(host, m.Id, m.CommandId, kind, m.Document, m.Host, code!, text!, true, true);
            return;
        }
        SnapshotRecord? record = _snapshots.FindForDocument(m.SnapshotId!, DocId(doc));
        if (record == null || !_snapshots.Intact(record))
        {
            Reject(host, m.Id, m.CommandId, kind, m.Document, m.Host, "NOT_FOUND", record == null
                ? $"no snapshot {m.SnapshotId} of this document is known; nothing was restored"
                : $"snapshot {m.SnapshotId} is missing or damaged on disk; nothing was restored", true);
            return;
        }
        LostEdits lost = _tracker.LostEditsSince(record.Mark);
        if (lost.Count > 0 && m.AcceptLostEdits != lost.Count)
        {
            Reject(host, m.Id, m.CommandId, kind, m.Document, m.Host, "LOST_EDITS",
                $"returning to snapshot {record.Id} discards {lost.Count} edit(s) made since it; send acceptLostEdits {lost.Count} to confirm; nothing was restored",
                true, lostEdits: lost);
            return;
        }

        string own = doc.PathName;
        string restorePath, ondiskPath;
        try { (restorePath, ondiskPath) = _snapshots.PrepareRestore(record, own); }
        catch (Exception ex) when (ex is SnapshotException or IOException or UnauthorizedAccessException)
        {
            Reject(host, m.Id, m.CommandId, kind, m.Document, m.Host, "INTERNAL", ex.Message + "; nothing was restored", true);
            return;
        }

        // Revit cannot close the active document, so the restore copy is opened and made active
        // first; the document with the discarded edits is then closed without saving.
        Document restored;
        try
        {
            restored = app.OpenAndActivateDocument(restorePath).Document;
            doc.Close(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Which documents are open now is not known, so the receipt says the state is unknown.
            Reject(host, m.Id, m.CommandId, kind, m.Document, m.Host, "INTERNAL",
                $"the snapshot could not be opened in place of the document ({ex.Message}); the restore copy is at {restorePath}", true, true);
            return;
        }

        bool atOwn = false;
        string? saveError = null;
        string? refusal = SnapshotStore.SaveToOwnPathRefusal(own, ondiskPath);
        if (refusal == null)
        {
            try
            {
                restored.SaveAs(own, new SaveAsOptions { OverwriteExistingFile = true });
                atOwn = true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { saveError = ex.Message; }
        }
        bool restoreKept = false;
        if (atOwn)
        {
            try { File.Delete(restorePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { restoreKept = true; }
        }
        SendReceipt(m, host, SnapshotStore.RestoreReceipt(m.CommandId, record.Id, own, restorePath, ondiskPath, lost,
            atOwn, saveError!, refusal!, restoreKept, sw.ElapsedMilliseconds), true, true);
    }
}
