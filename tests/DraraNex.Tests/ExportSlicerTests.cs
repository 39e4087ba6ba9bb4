using DraraNex.Bridge.V2;
using Xunit;

namespace DraraNex.Tests;

/// <summary>How export_model's slicer ends, yields or goes on, on a clock the test moves.</summary>
public class ExportSlicerTests
{
    private sealed class Work(Action step) : IExportWork
    {
        public int Steps;
        public int DoneAfter = int.MaxValue;
        public long EstimatedBytes { get; set; }
        public bool Collected => true;
        public bool Done => Steps >= DoneAfter;
        public bool OverSize => false;
        public bool TooSlow => false;
        public void Step(Func<bool> pause) { Steps++; step(); }
    }

    [Fact]
    public void A_slice_yields_when_its_time_is_used_and_the_export_ends_on_change_budget_size_or_completion()
    {
        double now = 0;
        var slicer = new ExportSlicer(1000, 500, "r1", () => now, 0);
        var work = new Work(() => now += 20);

        Assert.Equal(ExportStep.Collecting, slicer.BeginSlice(true, "r1"));
        Assert.Equal(ExportStep.Yield, slicer.Run(work));
        Assert.Equal(3, work.Steps);

        work.DoneAfter = work.Steps + 1;
        Assert.Equal(ExportStep.Finished, slicer.Run(work));

        Assert.Equal(ExportStep.Changed, slicer.BeginSlice(true, "r2"));
        Assert.Equal(ExportStep.Changed, slicer.BeginSlice(false, "r1"));
        work.EstimatedBytes = 501;
        Assert.Equal(ExportStep.TooLarge, slicer.Run(work));
        now = 1000;
        Assert.Equal(ExportStep.TimeBudget, slicer.BeginSlice(true, "r1"));
    }
}
