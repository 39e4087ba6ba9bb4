/*
 * Turns raw environment-variable text, possibly null, into developer switches for the v2 bridge:
 * host writes, scope-consequence announcements and injected scope faults. Each parser applies a
 * fixed string rule. ScopeFaults produces a lower-case name set of the kind ScopeFaultFires checks
 * against a message summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraraNex.Bridge.V2;

/// <summary>
/// V2's debug-only environment knobs.
/// </summary>
public static class CadV2Env
{
    public const string WritesVariable = "INTERSTITIAL_DEV_HOST_WRITES";
    public const string SnapshotDirVariable = "INTERSTITIAL_DEV_SNAPSHOT_DIR";
    public const string SaveBeforePlanVariable = "INTERSTITIAL_DEV_SAVE_BEFORE_PLAN";
    public const string ScopeConsequencesVariable = "INTERSTITIAL_SCOPE_CONSEQUENCES";
    public const string ScopeFaultVariable = "INTERSTITIAL_SCOPE_FAULT";

    /// <summary>"1" arms the host-write path; anything else is the locked-host posture.</summary>
    public static bool WritesEnabled(string? raw) => string.Equals(raw, "1", StringComparison.Ordinal);

    /// <summary>Default ON — only "0" flips it off.</summary>
    public static bool ScopeConsequencesAnnounced(string? raw) =>
        !string.Equals(raw, "0", StringComparison.Ordinal);

    /// <summary>
    /// Comma-separated fault names; only "reconcile" and "rollback" are kept, case-insensitively.
    /// </summary>
    public static HashSet<string> ScopeFaults(string? raw) => new(
        (raw ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.ToLowerInvariant()).Where(s => s is "reconcile" or "rollback"),
        StringComparer.Ordinal);

    /// <summary>
    /// Fires only when the fault is armed and the summary holds the exact, case-sensitive tag. For
    /// example, armed {"rollback"} with summary "move [fault:rollback]" fires for "rollback" but
    /// not for "reconcile", and a null summary never fires.
    /// </summary>
    public static bool ScopeFaultFires(ISet<string> armed, string fault, string? summary) =>
        armed.Contains(fault) && summary is not null && summary.Contains($"[fault:{fault}]", StringComparison.Ordinal);
}
