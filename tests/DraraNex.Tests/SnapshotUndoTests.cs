/*
 * Covers three pieces: the snapshot store's copies and restore files, the SnapshotRules modes for
 * a document, and UndoTracker's record of commits and undos. Each instance gets its own temp root,
 * which the store finds through its environment lookup and which Dispose deletes afterwards.
 */
using DraraNex.Bridge.V2;
using Xunit;

namespace DraraNex.Tests;

/// <summary>
/// What a plan's snapshots and undo rest on: the snapshot store's copies, checks and restore
/// files, when a snapshot may be taken, and the host's undo history as the write host records it.
/// </summary>
public class SnapshotUndoTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps each test's files apart, because xUnit builds a fresh instance
    /// for every test.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "draranex-snapshots-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// The store reads the environment through this function; it answers only LOCALAPPDATA, with
    /// the temp root, and returns null for any other name.
    /// </summary>
    private SnapshotStore Store() => new(name => name == "LOCALAPPDATA" ? _root : null!);

    /// <summary>
    /// Each call overwrites the same house.rvt under the root and returns its path.
    /// </summary>
    private string Model(string text)
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, "house.rvt");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void A_snapshot_is_a_checked_copy_taken_once_per_plan_and_restored_beside_a_copy_of_the_own_file()
    {
        var store = Store();
        var doc = new SnapshotDocInfo("doc-1", Model("before"), false, false, false, false);
        Assert.True(store.Wanted("before_plan", "plan-1"));

        var taken = store.Take(doc, "copy", "plan-1", "c-1", new UndoMark(), () => { });
        // Changing the model after Take shows that the snapshot is a separate copy.
        File.WriteAllText(doc.PathName, "after");

        Assert.Equal("before", File.ReadAllText(taken.Path));
        Assert.True(store.Intact(taken));
        // Once plan-1 has a snapshot, before_plan is no longer wanted for it, while before_action
        // still is.
        Assert.False(store.Wanted("before_plan", "plan-1"));
        Assert.True(store.Wanted("before_action", "plan-1"));
        // Looking the snapshot up with a different document id finds nothing.
        Assert.Null(store.FindForDocument(taken.Id, "doc-2"));

        // Two files come back: one with the snapshot's content, "before", and one with the model's
        // current content, "after".
        var (restore, ondisk) = store.PrepareRestore(taken, doc.PathName);
        Assert.Equal("before", File.ReadAllText(restore));
        Assert.Equal("after", File.ReadAllText(ondisk));

        // Appending to the snapshot changes its content, so Intact now fails.
        File.AppendAllText(taken.Path, "tampered");
        Assert.False(store.Intact(taken));
    }

    [Fact]
    public void A_never_saved_workshared_or_modified_model_without_consent_gets_no_snapshot()
    {
        var saved = new SnapshotDocInfo("doc-1", Model("x"), false, false, false, false);

        // An unmodified model gives "copy"; a modified one gives "needs_save" when the second
        // argument is false and "save_then_copy" when it is true.
        Assert.Equal("copy", SnapshotRules.State(saved, false).Mode);
        Assert.Equal("needs_save", SnapshotRules.State(saved with { IsModified = true }, false).Mode);
        Assert.Equal("save_then_copy", SnapshotRules.State(saved with { IsModified = true }, true).Mode);
        Assert.Equal("workshared", SnapshotRules.State(saved with { IsWorkshared = true, IsReadOnlyFile = true }, true).Reason);
        Assert.Equal("needs_path", SnapshotRules.State(saved with { PathName = "" }, true).Mode);

        // Take with an empty path throws, and the exception reports no save.
        var refused = Assert.Throws<SnapshotException>(() => Store().Take(saved with { PathName = "" }, "copy", null!, "c-1", new UndoMark(), () => { }));
        Assert.False(refused.Saved);
        // The save callback throws, and the message says the model was not saved.
        var failedSave = Assert.Throws<SnapshotException>(() => Store().Take(saved, "save_then_copy", null!, "c-1", new UndoMark(), () => throw new IOException("disk full")));
        Assert.Contains("was not saved", failedSave.Message);
    }

    [Fact]
    public void Our_commit_is_tracked_through_undo_and_what_others_did_since_a_mark_is_counted()
    {
        var tracker = new UndoTracker(() => "e1");
        tracker.Bind("house", "doc-1");
        var mark = tracker.Mark("house");

        // The expected label lets the next commit carrying it count as ours, so it is not foreign
        // and TakeCommit gives back its added id, 7.
        tracker.ExpectCommit("house", "c-1", "Ludwig: walls", "plan-1");
        Assert.False(tracker.Observe("house", "doc-1", DocOp.Committed, new[] { "Ludwig: walls" }, new long[] { 7 }, [], []).ForeignCommit);
        Assert.Equal(new long[] { 7 }, tracker.TakeCommit("c-1")!.Added);
        // A commit under another label that modifies element 7 counts as foreign.
        Assert.True(tracker.Observe("house", "doc-1", DocOp.Committed, new[] { "Move" }, [], new long[] { 7 }, []).ForeignCommit);

        // That single foreign "Move" is counted exactly since the mark, and c-1 is no longer at
        // the top.
        var lost = tracker.LostEditsSince(mark);
        Assert.Equal((1, "Move", true), (lost.Count, lost.Labels.Single(), lost.Exact));
        Assert.False(tracker.IsTop("c-1"));

        // Undoing both labels reports c-1 as undone.
        var undone = tracker.Observe("house", "doc-1", DocOp.Undone, new[] { "Move", "Ludwig: walls" }, [], [], []);
        Assert.Equal(new[] { "c-1" }, undone.UndoneCommandIds);
        Assert.Equal(UndoTracker.UnitState.Undone, tracker.StateOf("c-1", out _, out _));

        // An undo the history cannot account for leaves it unknown, and no count is exact then.
        tracker.Observe("house", "doc-1", DocOp.Undone, new[] { "Paste" }, [], [], []);
        Assert.Equal(UndoTracker.UnknownLabel, tracker.TopLabel("house"));
        Assert.False(tracker.LostEditsSince(mark).Exact);
        // c-1 moves from Undone to Lost once the history is unknown.
        Assert.Equal(UndoTracker.UnitState.Lost, tracker.StateOf("c-1", out _, out _));
    }
}
