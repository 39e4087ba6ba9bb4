/*
 * Decides from a document's facts and the user's save consent whether a Plan apply may take a
 * snapshot, and turns each state that cannot be taken into refusal text. SaveConsent keeps that
 * consent as one JSON boolean in a per-user settings file. An explicit override value wins over
 * the file, and any read problem counts as off. SnapshotRecord holds the details of one snapshot
 * taken, and SnapshotException carries a failure message together with whether the document had
 * been saved.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraraNex.Bridge.V2;

// ------------------------------------------------------------------------- Snapshot safety

/// <summary>The document facts a snapshot decision depends on.</summary>
public sealed record SnapshotDocInfo(
    string DocumentId,
    string PathName,
    bool IsModified,
    bool IsWorkshared,
    bool IsModelInCloud,
    bool IsReadOnlyFile);

/// <summary>
/// Whether a Plan apply against this document may take a snapshot, and what the data
/// reports.
/// </summary>
public static class SnapshotRules
{
    public static CadV2Envelopes.SnapshotStateInfo State(SnapshotDocInfo? d, bool consent)
    {
        // Checks run in a fixed order and the first match wins. A model that is workshared, in the
        // cloud and read-only reports "workshared".
        if (d is null)
            return new("unavailable", "no_capability", consent);
        if (d.IsWorkshared)
            return new("unavailable", "workshared", consent);
        if (d.IsModelInCloud)
            return new("unavailable", "cloud", consent);
        if (d.IsReadOnlyFile)
            return new("unavailable", "read_only", consent);
        // Checked only after all unavailable cases. A null or empty path means the document was
        // never saved, so no file exists to copy.
        if (string.IsNullOrEmpty(d.PathName))
            return new("needs_path", "never_saved", consent);
        // An unmodified document can be copied as it stands, whatever the consent.
        if (!d.IsModified)
            return new("copy", null, consent);
        // A modified document needs a save before the copy, which is allowed only with consent.
        return consent
            ? new("save_then_copy", null, consent)
            : new("needs_save", "modified_no_consent", consent);
    }

    /// <summary>The refusal text for a snapshot state that cannot be taken.</summary>
    public static string Refusal(CadV2Envelopes.SnapshotStateInfo s) => s.Mode switch
    {
        "needs_save" => "the document has unsaved changes and \"Ludwig may save my model before a plan\" is off: save it in Revit first, or continue with undo only",
        "needs_path" => "the document has never been saved: save it in Revit first (File > Save), or continue with undo only",
        _ => s.Reason switch
        {
            "workshared" => "snapshots of workshared models are not taken: native undo only",
            "cloud" => "snapshots of cloud models are not taken: native undo only",
            "read_only" => "the document was opened from a read-only file: native undo only",
            _ => "no document is open",
        },
    };
}

/// <summary>
/// Run-level consent to save the current document before a Plan, persisted in a settings
/// file.
///
/// <para>Fail-closed: any read error or absent file means "off".</para>
/// </summary>
public static class SaveConsent
{
    /// <summary>The settings file name.</summary>
    public const string FileName = "revit-production.json";

    /// <summary>
    /// The environment is read through the given function.
    /// </summary>
    public static string SettingsPath(Func<string, string?> env)
    {
        // LOCALAPPDATA when set, the temp dir otherwise.
        var local = env("LOCALAPPDATA");
        // Unset, empty and whitespace-only values all fall back to the temp directory.
        if (string.IsNullOrWhiteSpace(local))
            // Never the current directory.
            local = Path.GetTempPath();
        return Path.Combine(local, "SyraTec", "settings", FileName);
    }

    public static bool FromFile(string settingsPath)
    {
        try
        {
            // A missing file means off.
            if (!File.Exists(settingsPath)) return false;
            // True only when the root is a JSON object whose saveBeforePlan holds a boolean true.
            // A missing key, another value type or a non-object root gives false.
            return JsonNode.Parse(File.ReadAllText(settingsPath)) is JsonObject o
                   && o["saveBeforePlan"] is JsonValue v
                   && v.TryGetValue<bool>(out var b)
                   && b;
        }
        catch
        {
            // Any exception, such as malformed JSON or an I/O error, also means off.
            return false;
        }
    }

    /// <summary>The env value when present, else the file.</summary>
    public static bool Current(string? envOverride, string settingsPath) =>
        envOverride is not null
            ? string.Equals(envOverride, "1", StringComparison.Ordinal)
            : FromFile(settingsPath);

    /// <summary>Flips and persists; returns the new value.</summary>
    public static bool Toggle(string settingsPath)
    {
        // Starts from the current file value, so an unreadable or missing file counts as off and
        // the toggle writes true.
        var next = !FromFile(settingsPath);
        // Creates the settings directory when it is missing before the write.
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        // Rewrites the whole file, so afterwards it holds only this key.
        File.WriteAllText(settingsPath, new JsonObject { ["saveBeforePlan"] = next }.ToJsonString());
        return next;
    }
}

// -------------------------------------------------------------------- The snapshot chain

/// <summary>The record of one snapshot taken.</summary>
public sealed class SnapshotRecord
{
    public string Id = "";
    public string Path = "";
    public long Bytes;
    public long Ms;
    public string DocumentId = "";
    public string? PlanId;
    public string SourcePath = "";
    /// <summary>
    /// The defaults describe a plain copy of a file with the .rvt extension until the taker sets
    /// other values.
    /// </summary>
    public string Extension = ".rvt";
    public string Sha256 = "";
    public string Mode = "copy";
    public string CommandId = "";
    public DateTime TakenAt;
    public UndoMark Mark;
    public string? Note;
}

/// <summary>
/// Why a snapshot failed, and whether the document was saved before the failure.
/// </summary>
public sealed class SnapshotException : Exception
{
    public bool Saved { get; }

    /// <summary>
    /// Saved is fixed at construction and tells the catcher whether the document was already saved
    /// before the failure.
    /// </summary>
    public SnapshotException(string message, bool saved) : base(message)
    {
        Saved = saved;
    }
}
