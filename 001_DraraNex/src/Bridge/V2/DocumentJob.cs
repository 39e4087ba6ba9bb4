/*
 * The one export_document in flight: what the write host set up for it, the times and signals its
 * checks weigh, and the watch on the expected PDF.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;

namespace DraraNex.Bridge.V2;

public sealed class DocumentJob
{
    public V2Message M = null!;
    public V2Host Host = null!;
    public string Key = null!;
    public string Folder = null!;
    public string Expected = null!;
    public IDisposable OwnerLock = null!;
    public PDFExportOptions Options = null!;
    public Uri Url = null!;
    public Stopwatch Clock = null!;
    public DocumentView Entry = null!;
    public string FileName = null!;
    public string? ProjectName;
    public string PluginVersion = null!;
    public string AppVersion = null!;
    public double CallStartMs, CallEndMs;
    public string? Revision;
    public bool Returned, Answered, Ended, Reading;
    public double AnsweredAtMs;
    public int Polls;
    public double? ExportingAtMs, EventAtMs;
    public bool EventSucceeded;
    public string? EventNote, CallEventNote;
    public DocumentWatch Watch = new();
}

/// <summary>Watches the expected PDF across checks: stable once it is present, not empty, and unchanged since the previous check.</summary>
public sealed class DocumentWatch
{
    private (long Size, DateTime Modified)? _last;

    public bool Present { get; private set; }
    public long Size { get; private set; }

    public bool Observe(bool observed, long size, DateTime modified, double nowMs)
    {
        Present = observed;
        Size = observed ? size : 0;
        var seen = observed ? (size, modified) : ((long, DateTime)?)null;
        var stable = observed && size > 0 && _last == seen;
        _last = seen;
        return stable;
    }
}
