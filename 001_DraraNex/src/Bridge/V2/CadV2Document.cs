/*
 * The export_document wait: what one check of the PDF export sees (DocumentWaitInput), the view it
 * exports (DocumentView), and Decide, which turns a check into the next DocumentWaitStep. Each
 * export writes into its own folder under ExportRoot, held by an owner file while the job lives;
 * Remove deletes it once the hold is released, and Sweep clears folders no running job holds.
 */
namespace DraraNex.Bridge.V2;

/// <summary>The view or sheet one export_document prints, as the job and its log carry it.</summary>
public sealed record DocumentView(long Id, string Name, string ViewType, string? SheetNumber, string Paper, bool ToScale);

/// <summary>One check of the export: times in ms since admission; EventAtMs is the first FileExported after the call.</summary>
public sealed record DocumentWaitInput(double NowMs, int TimeBudgetMs, bool Answered, double AnsweredAtMs,
    bool Complete, bool Present, double? EventAtMs, bool EventSucceeded);

/// <summary>What one look at the expected PDF saw.</summary>
public readonly record struct DocumentFileStat(bool Exists, long Size, DateTime Modified);

public static partial class CadV2Document
{
    /// <summary>How long after FileExported a PDF may still appear.</summary>
    public const double GraceMs = 3000;
    /// <summary>How long after the receipt the worker is waited for.</summary>
    public const double LingerMs = 120000;

    /// <summary>
    /// Before the receipt: a complete PDF is Ready; a failed FileExported is EventFailed; a
    /// FileExported with no PDF after the grace is NotWritten; past the budget is TimeBudget. After
    /// the receipt the wait only learns when the worker ends: a complete PDF, or FileExported plus
    /// the grace with no PDF, is WorkerEnded, and LingerMs after the receipt is LingerOver.
    /// </summary>
    public static DocumentWaitStep Decide(DocumentWaitInput w)
    {
        var silentAfterEvent = w.EventAtMs is { } e && !w.Present && w.NowMs - e >= GraceMs;
        if (w.Answered)
            return w.Complete || silentAfterEvent ? DocumentWaitStep.WorkerEnded
                : w.NowMs - w.AnsweredAtMs >= LingerMs ? DocumentWaitStep.LingerOver
                : DocumentWaitStep.Wait;
        if (w.Complete) return DocumentWaitStep.Ready;
        if (w.EventAtMs.HasValue && !w.EventSucceeded) return DocumentWaitStep.EventFailed;
        if (silentAfterEvent) return DocumentWaitStep.NotWritten;
        return w.NowMs >= w.TimeBudgetMs ? DocumentWaitStep.TimeBudget : DocumentWaitStep.Wait;
    }

    private const string OwnerFile = ".owner";

    /// <summary>Where the export folders are made.</summary>
    public static string ExportRoot() => Path.Combine(Path.GetTempPath(), "DraraNex", "export_document");

    /// <summary>A new folder under root, held by its open owner file until <see cref="Remove"/>.</summary>
    public static string CreateFolder(string root, out IDisposable owner)
    {
        var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        owner = new FileStream(Path.Combine(folder, OwnerFile), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        return folder;
    }

    /// <summary>Releases the hold and deletes the folder; false while a file in it is still open.</summary>
    public static bool Remove(string folder, IDisposable owner)
    {
        owner.Dispose();
        try { Directory.Delete(folder, true); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return !Directory.Exists(folder); }
    }

    /// <summary>Deletes the folders under root whose owner file nobody holds; keeps held ones and
    /// folders without an owner file (not this plug-in's).</summary>
    public static (int Deleted, int Kept) Sweep(string root)
    {
        int deleted = 0, kept = 0;
        if (!Directory.Exists(root)) return (0, 0);
        foreach (var folder in Directory.GetDirectories(root)) {
            var ownerPath = Path.Combine(folder, OwnerFile);
            try {
                if (!File.Exists(ownerPath)) { kept++; continue; }
                using (new FileStream(ownerPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                Directory.Delete(folder, true);
                deleted++;
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { kept++; }
        }
        return (deleted, kept);
    }

    /// <summary>Whether path lies inside folder (an export event's path may be empty).</summary>
    public static bool IsUnder(string folder, string? path) =>
        !string.IsNullOrEmpty(path) && LibraryFamilyPaths.IsInside(folder, path);

    /// <summary>An outline with no width or no height (a missing outline reads all zeros).</summary>
    public static bool IsEmptyOutline(double minU, double minV, double maxU, double maxV) => maxU <= minU || maxV <= minV;

    public static DocumentFileStat Stat(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? new(true, info.Length, info.LastWriteTimeUtc) : new(false, 0, default);
    }

    /// <summary>Whether nobody holds the file open for writing: it opens for reading with others only reading.</summary>
    public static bool ClosedForWriting(string path)
    {
        try { using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
