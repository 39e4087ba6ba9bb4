/*
 * Keeps a per-document model of the host's undo and redo stacks, built from the transactions the
 * host reports, and uses it to tell units this add-in committed from foreign ones. A caller
 * announces a command with ExpectCommit, the host's transaction arrives through Observe, which
 * matches it by document key and label and records it as ours, and TakeCommit then returns what
 * was recorded. Marks taken with Mark record a stack depth, so LostEditsSince can later count
 * foreign units pushed above it. Members touching the tracks, units, marks or pending commit all
 * take one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace DraraNex.Bridge.V2;

/// <summary>What the host recorded for one of our proposals.</summary>
public sealed class UndoUnit
{
    /// A unit is ours when it carries the command that made it.
    public bool Ours => CommandId is not null;

    /// Label, plan, and command identity -- never content or element ids.
    public string Label = string.Empty;
    /// <summary>
    /// Set only on units Observe records from an expected commit; foreign and unknown units leave
    /// it null, which is what Ours tests.
    /// </summary>
    public string? CommandId;
    public string? PlanId;
    /// <summary>
    /// Either rvt-unit-N, from a counter shared across every document, or "unknown" for placeholder
    /// units that stand in for history Observe cannot follow.
    /// </summary>
    public string UnitId = string.Empty;
    /// <summary>
    /// A placeholder for lost history: it never matches an undo and makes LostEditsSince inexact.
    /// </summary>
    public bool Unknown;
}

/// <summary>One open document's undo history.</summary>
public sealed class DocTrack
{
    public string Key = string.Empty;            // path || "#scratch"
    public string DocumentId = string.Empty;     // carried wire
    public string Epoch = string.Empty;          // new whenever a track is created; never on save
    public long Counter;                         // revision counter; never on save
    /// <summary>
    /// Taken from the tracker's counter starting at 1, so a close and reopen of the same key gives
    /// a new number that old marks no longer match.
    /// </summary>
    public int Binding;                          // per-tracker binding number
    public bool Closed;
    /// Bumped whenever the history is discarded without removing its entries
    /// (a save). Detaches outstanding marks, because a discard need not
    /// remove anything that marks a depth.
    public int Cleared;                          // discards -- saves today
    public List<UndoUnit> Undo = [];             // bottom ... top
    public List<UndoUnit> Redo = [];
    /// <summary>
    /// E.g. epoch 1a2b3c4d at counter 7 gives r1a2b3c4d-7; Counter rises once per observed
    /// transaction that is not absorbed.
    /// </summary>
    public string Revision => $"r{Epoch}-{Counter}";
}

/// <summary>A mark on one document's history, taken when we touch it.</summary>
public sealed class UndoMark
{
    public string Key = string.Empty;
    public int Binding;
    /// <summary>
    /// The number of undo units present when the mark was taken; units from this index up are what
    /// LostEditsSince counts.
    /// </summary>
    public int Depth;
    /// <summary>
    /// The track's Cleared count at mark time; a later save clear makes them differ and the result
    /// inexact.
    /// </summary>
    public int Cleared;
    public bool Inexact;                         // a transaction changed history wholesale
}

/// <summary>
/// What the host recorded for our changes.
///
/// This is the measured truth for WHICH DOCUMENT a change touched and WHICH
/// transaction names it -- not for whether the label is ours: a transaction
/// with our label that we did not expect still records as foreign.
///
/// The state is host-wide: marks, tracks, and the unknown fallbacks bind the
/// document explicitly by key and binding.
/// </summary>
public sealed class UndoTracker
{
    public const int LostLabelsMax = 20;
    public const int LostLabelLength = 120;

    /// What the host did between our marks that we cannot name. Lost
    /// attribution, not a lost record -- the change remains.
    public const string UnknownLabel = "(unknown: the host lost track of the undo stack)";

    /// Cap on the marks kept; the oldest go first.
    public const int MaxMarks = 500;

    private readonly Dictionary<string, DocTrack> _tracks = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a command id to the track and unit recorded for it. Entries survive undo, redo, save
    /// clears and close, and only DiscardOwn removes one, so StateOf can still report Undone or
    /// Lost later.
    /// </summary>
    private readonly Dictionary<string, (DocTrack Track, UndoUnit Unit)> _units = new(StringComparer.Ordinal);
    /// <summary>
    /// Every mark handed out, oldest first, so Observe can flag those an undo has cut below.
    /// </summary>
    private readonly List<UndoMark> _marks = [];

    private readonly object _lock = new();
    /// <summary>
    /// A single pending slot: a new ExpectCommit replaces an unseen commit, and TakeCommit empties
    /// the slot whether or not it matches.
    /// </summary>
    private Commit? _expected;
    /// <summary>
    /// Shared across documents, so unit ids do not repeat within one tracker.
    /// </summary>
    private int _seq;
    private int _bindings;

    /// <summary>
    /// When set, Saved empties both stacks of the document; otherwise a save leaves the model
    /// alone.
    /// </summary>
    public bool SaveClearsHistory { get; set; }

    private readonly Func<string> _epoch;

    /// <summary>
    /// Passing an epoch function fixes the epoch text; by default NewEpoch supplies 8 lowercase hex
    /// characters from 4 random bytes.
    /// </summary>
    public UndoTracker(Func<string>? epoch = null) => _epoch = epoch ?? NewEpoch;

    /// A revision counter is only comparable within one (path, epoch) pair,
    /// so the epoch goes on every wire revision and a new one mints whenever
    /// a track is created.
    public static string NewEpoch() => Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();

    /// Returns the track for this binding, creating it on first sight.
    public DocTrack Bind(string key, string documentId)
    {
        lock (_lock)
        {
            // An open track is reused as is, keeping its document id and epoch; Close removes
            // tracks, so a key seen again after Close gets a fresh track.
            if (_tracks.TryGetValue(key, out var track) && !track.Closed)
            {
                return track;
            }

            track = new DocTrack
            {
                Key = key,
                DocumentId = documentId,
                Epoch = _epoch(),
                Counter = 0,
            };

            // Bindings count up from 1, so no track ever carries the -1 that Mark uses when no
            // track exists.
            track.Binding = ++_bindings;

            _tracks[key] = track;

            return track;
        }
    }

    /// The open track for this key, else null.
    public DocTrack? Track(string key)
    {
        lock (_lock)
        {
            return _tracks.TryGetValue(key, out var track) && !track.Closed ? track : null;
        }
    }

    /// The revision a wire caller may cite. Null when this host has none.
    public string? Revision(string key)
    {
        lock (_lock)
        {
            return _tracks.TryGetValue(key, out var track) && !track.Closed ? track.Revision : null;
        }
    }

    public void Close(string key)
    {
        lock (_lock)
        {
            if (_tracks.TryGetValue(key, out var track))
            {
                // Closed is set before removal because _units still holds the track, and StateOf
                // and IsTop read that flag.
                track.Closed = true;
                _tracks.Remove(key);
            }
        }
    }

    public void ClearHistory(string key)
    {
        lock (_lock)
        {
            if (!_tracks.TryGetValue(key, out var track))
            {
                return;
            }

            // Only the stacks are emptied and _units keeps its entries, so a unit cleared here
            // later reads as Lost in StateOf, and the Cleared bump makes earlier marks inexact.
            track.Undo.Clear();
            track.Redo.Clear();
            track.Cleared++;
        }
    }

    public void Saved(string key)
    {
        if (SaveClearsHistory)
        {
            ClearHistory(key);
        }
    }

    /// A command is expected to take its NAMED transaction on this document.
    public void ExpectCommit(string key, string commandId, string label, string? planId)
    {
        lock (_lock)
        {
            _expected = new Commit { TrackKey = key, CommandId = commandId, Label = label, PlanId = planId };
        }
    }

    /// The result Commit for this command, if the host recorded it.
    public Commit? TakeCommit(string commandId)
    {
        lock (_lock)
        {
            // The slot is emptied before the check, so a call with the wrong command id also
            // discards the pending commit.
            var expected = _expected;
            _expected = null;

            return expected is not null && expected.CommandId == commandId && expected.Seen ? expected : null;
        }
    }

    /// The start of one pass's assimilation: a transaction with the one
    /// (key, label) it names, directly over our own top unit with that label,
    /// is absorbed into that unit.
    public void BeginAssimilate(string key, string label) { lock (_lock) { _assimilating = (key, label); } }

    /// The end of a pass: every subsequent unit is foreign until the next pass.
    public void EndAssimilate() { lock (_lock) { _assimilating = null; } }

    /// Drops ONE unit from the top of the stack, only when it is exactly the
    /// unit we recorded for this label and command.
    public bool DiscardOwn(string key, string label, string commandId)
    {
        lock (_lock)
        {
            if (!_tracks.TryGetValue(key, out var track) || track.Undo.Count == 0)
            {
                return false;
            }

            // Only the top unit is considered: a top unit with no command id is dropped when its
            // label matches, while one from another command or an unknown placeholder is kept.
            var top = track.Undo[^1];
            if (top.Unknown || top.Label != label || (top.CommandId is not null && top.CommandId != commandId))
            {
                return false;
            }

            // Redo and the track's Counter are left untouched here.
            track.Undo.RemoveAt(track.Undo.Count - 1);

            if (top.CommandId is not null)
            {
                _units.Remove(top.CommandId);
            }

            return true;
        }
    }

    /// Records one observed transaction. Committed labels go on top;
    /// undoing or redoing a label the history cannot account for replaces
    /// the history with an unknown unit rather than guess.
    public Outcome Observe(
        string key, string documentId, DocOp op, IReadOnlyList<string> names,
        IReadOnlyCollection<long> added, IReadOnlyCollection<long> modified,
        IReadOnlyCollection<long> deleted)
    {
        var outcome = new Outcome();

        lock (_lock)
        {
            // A track is created here when none is open, numbered as Bind numbers them, so a
            // transaction on an unbound document is still recorded.
            if (!_tracks.TryGetValue(key, out var track) || track.Closed)
            {
                track = new DocTrack { Key = key, DocumentId = documentId, Epoch = _epoch(), Counter = 0 };
                track.Binding = ++_bindings;
                _tracks[key] = track;
            }

            switch (op)
            {
                case DocOp.Committed:
                    // One transaction named as the pass on THIS document,
                    // directly over our own top unit with that exact label,
                    // is absorbed.
                    if (_assimilating is { } assimilating && assimilating.Key == key
                        && names.Count == 1 && names[0] == assimilating.Label
                        && track.Undo.Count > 0 && track.Undo[^1].Label == assimilating.Label && track.Undo[^1].Ours)
                    {
                        outcome.Absorbed = true;
                        break;
                    }

                    // Only the first matching transaction counts: once Seen is set, a second one
                    // with the same label records as foreign. A transaction with several names
                    // never matches, even when one of them is the expected label.
                    if (_expected is { Seen: false } commit && commit.TrackKey == key && names.Count == 1
                        && names[0] == commit.Label)
                    {
                        commit.Seen = true;

                        var unique = $"rvt-unit-{++_seq}";
                        commit.UnitId = unique;

                        // Element ids go only to the Commit, never onto the unit, which keeps just
                        // label, plan and command identity.
                        commit.Added.AddRange(added);
                        commit.Modified.AddRange(modified);
                        commit.Deleted.AddRange(deleted);

                        var unit = new UndoUnit { Label = commit.Label, CommandId = commit.CommandId, PlanId = commit.PlanId, UnitId = commit.UnitId };
                        track.Undo.Add(unit);
                        // A later commit with the same command id overwrites this entry.
                        _units[commit.CommandId] = (track, unit);
                    }
                    else
                    {
                        // An empty name list still records one unit labelled (unnamed
                        // transaction), so every foreign commit grows the stack.
                        foreach (var label in names.DefaultIfEmpty("(unnamed transaction)"))
                        {
                            track.Undo.Add(new UndoUnit { Label = label, UnitId = $"rvt-unit-{++_seq}" });
                        }

                        outcome.ForeignCommit = true;
                    }

                    // Any commit, ours or foreign, empties the redo stack.
                    track.Redo.Clear();
                    track.Counter++;
                    break;

                case DocOp.Undone:
                    // Names are matched against the undo top one at a time, e.g. undo [A, B] with
                    // names [B, A] moves B and then A, leaving redo [B, A].
                    foreach (var label in names.DefaultIfEmpty("(unnamed transaction)"))
                    {
                        var onTop = track.Undo.Count > 0 ? track.Undo[^1] : null;
                        if (onTop is not null && !onTop.Unknown && onTop.Label == label)
                        {
                            track.Undo.RemoveAt(track.Undo.Count - 1);
                            track.Redo.Add(onTop);
                            if (onTop.CommandId is not null)
                            {
                                outcome.UndoneCommandIds.Add(onTop.CommandId);
                            }
                        }
                        else
                        {
                            // On the first name that does not match, the whole undo stack
                            // collapses to one unknown unit and redo empties; break leaves only
                            // the foreach, so the mark check and counter bump still run. An
                            // unknown unit on top never matches, so any later undo collapses
                            // again.
                            track.Undo.Clear();
                            track.Undo.Add(new UndoUnit { Label = UnknownLabel, UnitId = "unknown", Unknown = true });
                            track.Redo.Clear();
                            break;
                        }
                    }

                    // A mark deeper than what remains of this binding's
                    // history no longer describes it exactly.
                    foreach (var mark in _marks)
                    {
                        // Marks from older bindings of the same key are skipped; a mark whose
                        // depth now exceeds the stack stays inexact for good, since nothing resets
                        // the flag.
                        if (mark.Key == key && mark.Binding == track.Binding && track.Undo.Count < mark.Depth)
                        {
                            mark.Inexact = true;
                        }
                    }

                    track.Counter++;
                    break;

                case DocOp.Redone:
                    foreach (var label in names.DefaultIfEmpty("(unnamed transaction)"))
                    {
                        var onTop = track.Redo.Count > 0 ? track.Redo[^1] : null;
                        // Redo matches on label only, so with redo [B, A], names [A, B] restore
                        // undo [A, B].
                        if (onTop is not null && onTop.Label == label)
                        {
                            track.Redo.RemoveAt(track.Redo.Count - 1);
                            track.Undo.Add(onTop);
                        }
                        else
                        {
                            // Here the unknown unit goes on top of the existing undo units instead
                            // of replacing them, and redo empties.
                            track.Undo.Add(new UndoUnit { Label = UnknownLabel, UnitId = "unknown", Unknown = true });
                            track.Redo.Clear();
                            break;
                        }
                    }

                    track.Counter++;
                    break;
            }
        }

        return outcome;
    }

    /// Where a command's unit stands, or None when nothing of ours is there.
    /// Lost covers both a closed document and one the host has since dropped
    /// the unit from.
    public UnitState StateOf(string commandId, out UndoUnit? unit, out DocTrack? track)
    {
        lock (_lock)
        {
            unit = null;
            track = null;

            if (!_units.TryGetValue(commandId, out var pair))
            {
                return UnitState.None;
            }

            (track, unit) = pair;
            // The live track must be the very object the unit was recorded on; after a close and
            // reopen of the key a new track sits there, so the unit reads as Lost.
            var current = _tracks.TryGetValue(pair.Track.Key, out var live) && ReferenceEquals(live, pair.Track);

            if (pair.Track.Closed || !current)
            {
                return UnitState.Lost;
            }

            if (pair.Track.Undo.Contains(pair.Unit))
            {
                return UnitState.OnStack;
            }

            // A unit on neither stack was removed by a save clear or an unknown collapse, and also
            // reads as Lost.
            return pair.Track.Redo.Contains(pair.Unit) ? UnitState.Undone : UnitState.Lost;
        }
    }

    /// The unit is on top -- what an undo would take right now.
    public bool IsTop(string commandId)
    {
        lock (_lock)
        {
            // Only the Closed flag is checked, not whether the key now has a newer track.
            return _units.TryGetValue(commandId, out var pair) && !pair.Track.Closed
                && pair.Track.Undo.Count > 0 && ReferenceEquals(pair.Track.Undo[^1], pair.Unit);
        }
    }

    /// The top of the host's stack, newest first. What LatestActions reports.
    public List<UndoUnit> TopUnits(string key, int n)
    {
        lock (_lock)
        {
            // Newest first, at most n units; a closed or unknown key, or n of zero or less, gives
            // an empty list.
            return _tracks.TryGetValue(key, out var track)
                 ? [.. track.Undo.AsEnumerable().Reverse().Take(n)]
                 : [];
        }
    }

    /// For the change manifest: the label on top now, after our commit.
    public string? TopLabel(string key)
    {
        lock (_lock)
        {
            return _tracks.TryGetValue(key, out var track) && track.Undo.Count > 0 ? track.Undo[^1].Label : null;
        }
    }

    /// A mark on this key's open track, taken when we touch it.
    public UndoMark Mark(string key)
    {
        lock (_lock)
        {
            // Closed tracks are removed from _tracks, so a mark on a closed key is taken as if no
            // track existed.
            var track = _tracks.TryGetValue(key, out var live) ? live : null;
            var mark = new UndoMark
            {
                Key = key,
                Binding = track?.Binding ?? -1,
                Depth = track?.Undo.Count ?? 0,
                Cleared = track?.Cleared ?? 0,

                // Without a track the base is unknowable: fail toward
                // inexact rather than claim the count is known.
                Inexact = track is null,
            };

            _marks.Add(mark);

            // Dropping from the front keeps the newest 500; a dropped mark still works in
            // LostEditsSince but is no longer flagged by later undos.
            while (_marks.Count > MaxMarks)
            {
                _marks.RemoveAt(0);
            }

            return mark;
        }
    }

    /// Everything above the mark is a change we did NOT make. None of it was
    /// undone.
    ///
    /// Exact when the history is where the mark left it and nothing beneath us
    /// has been cleared. Otherwise the count is a guess and says so.
    public LostEdits LostEditsSince(UndoMark? mark)
    {
        lock (_lock)
        {
            // A mark whose binding has since been replaced (a close and reopen
            // on the same path) is nothing, not zero.
            if (mark is null || !_tracks.TryGetValue(mark.Key, out var current) || current.Binding != mark.Binding)
            {
                return new LostEdits(0, [], false, false);
            }

            // Exact needs an unflagged mark, no save clear since, and a stack at least as deep as
            // the mark.
            var exact = !mark.Inexact
                && current.Cleared == mark.Cleared
                && current.Undo.Count >= mark.Depth;

            // Units from the mark's depth up, minus our own: depth 3 with five units whose fourth
            // is ours counts only the fifth; if the stack shrank to 2, Skip(2) yields nothing and
            // the result is inexact.
            var above = current.Undo.Skip(Math.Min(mark.Depth, current.Undo.Count)).Where(u => !u.Ours).ToList();

            if (above.Any(u => u.Unknown))
            {
                exact = false;
            }

            // Labels run newest first and only the first 20 are returned, with a flag for whether
            // more existed; the count still covers all of them.
            var labels = above.AsEnumerable().Reverse()
                .Select(u => u.Unknown ? "edit (unknown)" : CadV2Envelopes.Truncate(u.Label, LostLabelLength, "…[truncated]"))
                .ToList();

            return new LostEdits(above.Count, [.. labels.Take(LostLabelsMax)], labels.Count > LostLabelsMax, exact);
        }
    }

    private (string Key, string Label)? _assimilating;

    /// A command the host has announced and is waiting to see take its named
    /// transaction. TrackKey is the document a transaction must be observed on
    /// to be that name.
    public sealed class Commit
    {
        public string CommandId = string.Empty;
        public string Label = string.Empty;
        public string TrackKey = string.Empty;
        public string? PlanId;
        public string? UnitId;
        /// <summary>
        /// Set by the first matching Observe; TakeCommit hands the commit back only once this is
        /// true.
        /// </summary>
        public bool Seen;
        /// <summary>
        /// Element ids from the matched transaction, appended once, when it is seen.
        /// </summary>
        public List<long> Added = [];
        public List<long> Modified = [];
        public List<long> Deleted = [];
    }

    public sealed class Outcome
    {
        /// <summary>
        /// True when Observe recorded the transaction as units that are not ours.
        /// </summary>
        public bool ForeignCommit;
        public bool Absorbed;
        /// <summary>
        /// Command ids of our units an undo moved to redo, in the order they were popped.
        /// </summary>
        public List<string> UndoneCommandIds = [];
    }

    /// <summary>
    /// None means no entry for the command; Lost means the track is closed or replaced, or the unit
    /// is on neither stack.
    /// </summary>
    public enum UnitState { None, OnStack, Undone, Lost }
}
