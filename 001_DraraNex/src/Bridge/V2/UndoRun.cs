/*
 * Drives a native undo of several units as a small state machine. The host posts an Undo, stamps
 * it with Posted, and feeds Revit's undo and redo notifications into OnUndone and OnRedone, each
 * of which answers with the next Step to take. Progress is held in Next, Undone and the element
 * lists. A wrong unit on top switches the run into Redoing, and from then on only OnRedone acts.
 * CheckTimeout, OnDocumentClosed and Abort record stale or failed states, and Result folds
 * everything into one status tuple.
 */
namespace DraraNex.Bridge.V2;

/// <summary>
/// A native undo of several units, newest first, one posted Undo at a time. When another action
/// is on top at the posted Undo, it is redone and the run stops.
/// </summary>
public sealed class UndoRun
{
    /// <summary>How long a posted command may take before the run counts as stale.</summary>
    public const int TimeoutMs = 30000;

    public string CommandId = string.Empty;
    public string TrackKey = string.Empty;
    public List<UndoUnit> Targets = new();
    /// <summary>
    /// Command ids of the accepted units, in the order Revit undid them.
    /// </summary>
    public List<string> Undone = new();
    /// <summary>
    /// Element ids Revit reported as added by the accepted undos, that is, elements that came back.
    /// </summary>
    public List<long> CreatedBack = new();
    /// <summary>
    /// Element ids Revit reported as deleted by the accepted undos.
    /// </summary>
    public List<long> Removed = new();

    /// <summary>
    /// Index into Targets of the unit expected next; it equals Targets.Count once every unit is
    /// undone, and Target clamps it to the last unit.
    /// </summary>
    public int Next;
    public bool Redoing;
    public List<string>? WrongNames;
    public string? FailCode;
    public string? FailMessage;
    public bool? RedoConfirmed;
    public DateTime? PostedAt;
    public bool Stale;
    public bool Finished;

    public enum Step
    {
        Wait,
        PostUndo,
        PostRedo,
        Finish,
    }

    /// <summary>The unit the next posted Undo is meant for.</summary>
    public UndoUnit Target => Targets[Math.Min(Next, Targets.Count - 1)];

    /// <summary>
    /// The time CheckTimeout measures from; it is cleared when an undo is accepted or a redo is
    /// started. Each posted command starts fresh, so it can go stale in its turn.
    /// </summary>
    public void Posted(DateTime now) { PostedAt = now; Stale = false; }

    /// <summary>
    /// Revit performed an Undo: the expected unit alone moves the run on, anything else is redone.
    /// </summary>
    public Step OnUndone(string key, IReadOnlyList<string> names, IReadOnlyCollection<string> undoneCommandIds,
        IReadOnlyCollection<long> added, IReadOnlyCollection<long> deleted)
    {
        // Notifications for another document, or any undo that arrives while a redo is pending,
        // leave the run waiting.
        if (Finished || key != TrackKey || Redoing)
            return Step.Wait;
        var target = Target;
        // A match needs exactly one undone name, equal to the target's label, plus the target's
        // command id among the undone ids; a target with a null CommandId never matches and is
        // treated as wrong.
        if (names.Count == 1 && names[0] == target.Label && target.CommandId != null
            && undoneCommandIds.Contains(target.CommandId))
        {
            Undone.Add(target.CommandId);
            Removed.AddRange(deleted);
            CreatedBack.AddRange(added);
            Next++;
            PostedAt = null;
            // With three targets, the third accepted undo sets Next to 3 and the run finishes;
            // before that, another Undo is posted.
            return Next < Targets.Count ? Step.PostUndo : Step.Finish;
        }
        // Any mismatch means Revit undid someone else's action; the names are kept so OnRedone can
        // check that exactly these come back.
        Redoing = true;
        WrongNames = names.ToList();
        FailCode = "NOT_ON_TOP";
        // When the posted command had already gone stale, the message adds the limit in seconds,
        // 30 with the default timeout.
        FailMessage = $"another action ({string.Join(", ", names)}) was on top when Revit performed the posted Undo{(Stale ? $" (more than {TimeoutMs / 1000} s late)" : "")}; it was redone";
        PostedAt = null;
        return Step.PostRedo;
    }

    /// <summary>Revit performed the Redo of a wrong undo: it is confirmed when the same actions came back.</summary>
    public Step OnRedone(string key, IReadOnlyList<string> names)
    {
        if (Finished || key != TrackKey || !Redoing)
            return Step.Wait;
        // The redo counts as confirmed only when the same names return in the same order; the run
        // finishes either way.
        RedoConfirmed = WrongNames != null && names.SequenceEqual(WrongNames);
        return Step.Finish;
    }

    /// <summary>True once, when a posted command has waited longer than the timeout.</summary>
    public bool CheckTimeout(DateTime now, int timeoutMs = TimeoutMs)
    {
        // Stale stays set until the next post, so the timeout is reported only the first time
        // this command crosses it.
        if (Finished || Stale || !PostedAt.HasValue || (now - PostedAt.Value).TotalMilliseconds < timeoutMs)
            return false;
        Stale = true;
        return true;
    }

    public bool OnDocumentClosed(string key)
    {
        if (Finished || key != TrackKey)
            return false;
        FailCode = "INTERNAL";
        // Nothing had happened only when no unit was undone, no command was pending and no redo
        // was under way.
        FailMessage = Undone.Count == 0 && !PostedAt.HasValue && !Redoing
            ? "the document closed before the undo started; nothing was undone"
            : "the document closed before Revit performed the posted command; the host cannot tell what it changed";
        return true;
    }

    /// <summary>Stops the run; while redoing, the reason is appended to the first failure.</summary>
    public void Abort(string code, string message)
    {
        if (Redoing)
        {
            // The NOT_ON_TOP code from the wrong undo is kept, and this reason is added after its
            // message.
            FailMessage = FailMessage + "; " + message;
            return;
        }
        FailCode = code;
        FailMessage = message;
    }

    /// <summary>
    /// The tuple holds a status, a reason code, a message and a flag that is true on success, false
    /// on rejection and null when the run failed.
    /// </summary>
    public (string, string?, string?, bool?) Result()
    {
        if (FailCode == null)
            return ("succeeded", null, $"undid {Undone.Count} unit(s) natively, newest first", true);
        // One accepted unit is enough to report success; for example, 2 of 5 undone reports that
        // the other 3 remain.
        if (Undone.Count > 0)
            return ("succeeded", null,
                $"partial: {Undone.Count} of {Targets.Count} unit(s) undone; stopped: {FailMessage}; the remaining {Targets.Count - Undone.Count} unit(s) were not undone (restore the plan's snapshot to go back to before the plan)",
                true);
        if (Redoing)
        {
            if (RedoConfirmed != true)
                return ("failed", "INTERNAL", FailMessage + "; the Redo was not confirmed, check the model", null);
            return ("rejected", "NOT_ON_TOP", FailMessage, false);
        }
        // A failure with a command still posted or already stale is reported as INTERNAL, because
        // what Revit changed is unknown.
        if (PostedAt.HasValue || Stale)
            return ("failed", "INTERNAL", FailMessage, null);
        return ("rejected", FailCode, FailMessage, false);
    }
}
