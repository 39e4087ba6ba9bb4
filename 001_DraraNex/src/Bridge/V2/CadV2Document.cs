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

    /// <summary>The words of export_document's receipts.</summary>
    public static ExportText Text { get; } = new("export_document", "PDF", ".pdf");

    /// <summary>The upload's file name for a view or sheet name.</summary>
    public static string FileName(string? viewName) => CadV2Export.SafeName(viewName, Text);

    /// <summary>ISO A sizes in mm, short side by long side, smallest first.</summary>
    private static readonly (string Name, double Short, double Long)[] IsoSizes = {
        ("ISO_A4", 210, 297), ("ISO_A3", 297, 420), ("ISO_A2", 420, 594), ("ISO_A1", 594, 841), ("ISO_A0", 841, 1189),
    };

    /// <summary>
    /// The smallest ISO A paper the outline (paper-space feet) fits on, turned to match it. A sheet
    /// prints at 100 percent and to scale; a view at sheet size. An outline larger than A0 is fitted
    /// onto A0 and is no longer to scale; an outline with no area has no paper.
    /// </summary>
    public static DocumentPaper? Paper(bool isSheet, double widthFt, double heightFt)
    {
        if (!(widthFt > 0) || !(heightFt > 0)) return null;
        var landscape = widthFt > heightFt;
        var shortMm = Math.Min(widthFt, heightFt) * 304.8;
        var longMm = Math.Max(widthFt, heightFt) * 304.8;
        foreach (var (name, shortSide, longSide) in IsoSizes)
            if (shortMm <= shortSide && longMm <= longSide)
                return new DocumentPaper(name, landscape, isSheet ? DocumentZoom.Zoom100 : DocumentZoom.SheetSize, true);
        return new DocumentPaper("ISO_A0", landscape, DocumentZoom.FitToPage, false);
    }

    public static string Describe(DocumentPaper paper) =>
        $"{paper.Paper} {(paper.Landscape ? "landscape" : "portrait")}, {paper.Zoom}{(paper.ToScale ? ", to scale" : "")}";

    /// <summary>
    /// A throw from Document.Export as a reason code and message: PDF export missing from this
    /// Revit is UNSUPPORTED, a refused argument INVALID_REQUEST, anything else INTERNAL.
    /// </summary>
    public static (string Code, string Message) ExportFailure(string typeName, string message) => typeName switch {
        "OptionalFunctionalityNotAvailableException" => ("UNSUPPORTED", "This Revit cannot export PDF: " + message),
        _ when typeName.EndsWith("ArgumentException", StringComparison.Ordinal)
            || typeName.EndsWith("ArgumentsInconsistentException", StringComparison.Ordinal)
            || typeName == "ArgumentOutOfRangeException" => ("INVALID_REQUEST", "Revit refused the export: " + message),
        _ => ("INTERNAL", "Revit could not export the PDF: " + message),
    };

    /// <summary>The message with every given path (longest first, case ignored) replaced by a marker, so no local path leaves the host.</summary>
    public static string Scrub(string message, IEnumerable<string?> paths)
    {
        foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p))
                     .Select(p => p!.TrimEnd('\\', '/'))
                     .Where(p => p.Length > 0).OrderByDescending(p => p.Length))
            message = message.Replace(path, "<path>", StringComparison.OrdinalIgnoreCase);
        return message;
    }
}
