using DraraNex.Bridge.V2;
using Xunit;

namespace DraraNex.Tests;

/// <summary>The export_document wait: when a PDF check ends the wait, answers, or waits on.</summary>
public class DocumentWaitTests
{
    private static DocumentWaitStep At(double now, bool answered = false, bool complete = false, bool present = false,
        double? eventAt = null, bool succeeded = true) =>
        CadV2Document.Decide(new DocumentWaitInput(now, 10000, answered, 4000, complete, present, eventAt, succeeded));

    [Fact]
    public void The_wait_weighs_the_file_the_event_the_budget_and_the_receipt()
    {
        Assert.Equal(DocumentWaitStep.Ready, At(500, complete: true, present: true));
        Assert.Equal(DocumentWaitStep.EventFailed, At(500, eventAt: 400, succeeded: false));
        Assert.Equal(DocumentWaitStep.Wait, At(2000, eventAt: 400));
        Assert.Equal(DocumentWaitStep.NotWritten, At(3400, eventAt: 400));
        Assert.Equal(DocumentWaitStep.Wait, At(3400, present: true, eventAt: 400));
        Assert.Equal(DocumentWaitStep.TimeBudget, At(10000, present: true));
        Assert.Equal(DocumentWaitStep.WorkerEnded, At(6000, answered: true, complete: true));
        Assert.Equal(DocumentWaitStep.Wait, At(6000, answered: true, present: true));
        Assert.Equal(DocumentWaitStep.LingerOver, At(124000, answered: true, present: true));
    }

    [Fact]
    public void The_pdf_counts_as_written_once_it_stops_changing_between_checks()
    {
        var watch = new DocumentWatch();
        var t = new DateTime(2026, 1, 1);
        Assert.False(watch.Observe(false, 0, default, 250));
        Assert.False(watch.Observe(true, 0, t, 500));
        Assert.False(watch.Observe(true, 100, t.AddSeconds(1), 750));
        Assert.True(watch.Observe(true, 100, t.AddSeconds(1), 1000));
        Assert.False(watch.Observe(true, 200, t.AddSeconds(2), 1250));
        Assert.Equal(200, watch.Size);
    }
}

/// <summary>The export_document folders: held while a job lives, swept when nobody holds them.</summary>
public class DocumentFolderTests
{
    [Fact]
    public void A_held_folder_survives_the_sweep_and_a_released_one_does_not()
    {
        var root = Path.Combine(Path.GetTempPath(), "dn-sweep-" + Guid.NewGuid().ToString("N"));
        var held = CadV2Document.CreateFolder(root, out var owner);
        var left = CadV2Document.CreateFolder(root, out var gone);
        gone.Dispose();
        Directory.CreateDirectory(Path.Combine(root, "someone-else"));
        Assert.Equal((1, 2), CadV2Document.Sweep(root));
        Assert.False(Directory.Exists(left));
        Assert.True(CadV2Document.IsUnder(held, Path.Combine(held, "export.pdf")));
        Assert.False(CadV2Document.IsUnder(held, held + "-x/export.pdf"));
        var pdf = Path.Combine(held, "export.pdf");
        Assert.False(CadV2Document.Stat(pdf).Exists);
        using (var writer = new FileStream(pdf, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
            writer.Write(new byte[] { 1, 2, 3 });
            writer.Flush();
            Assert.Equal(3, CadV2Document.Stat(pdf).Size);
        }
        Assert.True(CadV2Document.ClosedForWriting(pdf));
        Assert.True(CadV2Document.Remove(held, owner));
        Assert.False(Directory.Exists(held));
        Directory.Delete(root, true);
    }
}

/// <summary>The paper a view prints on, and how an export failure reaches the page.</summary>
public class DocumentPaperAndFailureTests
{
    [Fact]
    public void The_outline_picks_the_smallest_iso_paper_it_fits()
    {
        var a3Sheet = CadV2Document.Paper(true, 420 / 304.8, 297 / 304.8)!;
        Assert.Equal(("ISO_A3", true, DocumentZoom.Zoom100, true), (a3Sheet.Paper, a3Sheet.Landscape, a3Sheet.Zoom, a3Sheet.ToScale));
        var tallView = CadV2Document.Paper(false, 0.5, 0.9)!;
        Assert.Equal(("ISO_A4", false, DocumentZoom.SheetSize), (tallView.Paper, tallView.Landscape, tallView.Zoom));
        var huge = CadV2Document.Paper(false, 10, 5)!;
        Assert.Equal(("ISO_A0", DocumentZoom.FitToPage, false), (huge.Paper, huge.Zoom, huge.ToScale));
        Assert.Null(CadV2Document.Paper(true, 0, 1));
    }

    [Fact]
    public void A_failure_is_coded_by_its_cause_and_carries_no_local_path()
    {
        var upload = CadV2Export.FailedBy("c1", new HttpRequestException("refused", null, System.Net.HttpStatusCode.BadGateway), 1000, 5, CadV2Document.Text);
        Assert.Equal(("export_document", "failed", "INTERNAL", true), (upload.Kind, upload.Status, upload.ReasonCode, upload.Retryable));
        Assert.Equal("TIME_BUDGET", CadV2Export.FailedBy("c2", new TaskCanceledException(), 1000, 5).ReasonCode);
        Assert.Equal("INVALID_REQUEST", CadV2Export.FailedBy("c3", new OutOfMemoryException(), 1 << 20, 5).ReasonCode);
        Assert.Equal("UNSUPPORTED", CadV2Document.ExportFailure("OptionalFunctionalityNotAvailableException", "no PDF").Code);
        Assert.Equal("INVALID_REQUEST", CadV2Document.ExportFailure("InvalidPathArgumentException", "bad").Code);
        Assert.Equal("copy of <path> failed in <path>",
            CadV2Document.Scrub(@"copy of C:\Temp\job failed in c:\temp", new[] { @"C:\Temp", @"C:\Temp\job\", null }));
    }
}
