/*
 * Cuts one export_model walk into slices that each hold the Revit thread for a short while. Every
 * slice starts with BeginSlice, which ends the export when the model or its sources changed or the
 * command's time budget is spent; Run then steps the walk until it finishes, grows past the byte
 * limit, meets an element too slow to read, runs out of budget, or has used its slice and yields.
 * Times are read on one millisecond clock, NowMs unless another is handed in.
 */
using System.Diagnostics;

namespace DraraNex.Bridge.V2;

public sealed class ExportSlicer
{
    /// <summary>How long one slice may hold the Revit thread before it yields.</summary>
    public const double SliceMs = 50;

    private readonly int _timeBudgetMs;
    private readonly long _maxBytes;
    private readonly string? _revision;
    private readonly Func<double> _clock;
    private readonly double _startMs;

    /// <param name="revision">The model's revision at admission; a slice that sees another ends the export.</param>
    /// <param name="clock">Milliseconds; null reads <see cref="NowMs"/>.</param>
    /// <param name="startMs">The admission time on that clock, from which the budget counts.</param>
    public ExportSlicer(int timeBudgetMs, long maxBytes, string? revision, Func<double>? clock, double startMs)
    {
        _timeBudgetMs = timeBudgetMs;
        _maxBytes = maxBytes;
        _revision = revision;
        _clock = clock ?? NowMs;
        _startMs = startMs;
    }

    public static double NowMs() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    /// <summary>Slices begun so far.</summary>
    public int Slices { get; private set; }

    /// <summary>Milliseconds spent stepping the walk once its ids were collected.</summary>
    public long TessellateMs { get; private set; }

    // Phases of a walk that isolates, schedules and composites views; the walk in this build only
    // collects and tessellates, so these stay 0 in the log line.
    public long HygieneMs { get; }
    public long OutsideContextMs { get; }
    public long OutsideDrainMs { get; }
    public long InsideContextMs { get; }
    public long InsideContextEncodeMs { get; }
    public long GeometryOnlyMs { get; }
    public long ScheduleMs { get; }
    public long CompositeMs { get; }
    public long EncodeMs { get; }
    public long MarksMs { get; }
    public long RestoreMs { get; }

    private bool OverBudget(double now) => now - _startMs >= _timeBudgetMs;

    public ExportStep BeginSlice(bool sourcesValid, string? revision)
    {
        Slices++;
        if (!sourcesValid || revision != _revision)
            return ExportStep.Changed;
        return OverBudget(_clock()) ? ExportStep.TimeBudget : ExportStep.Collecting;
    }

    public ExportStep Run(IExportWork work)
    {
        double sliceStart = _clock();
        bool Pause() { var now = _clock(); return now - sliceStart >= SliceMs || OverBudget(now); }
        while (true)
        {
            bool collected = work.Collected;
            double before = _clock();
            work.Step(Pause);
            if (collected) TessellateMs += (long)(_clock() - before);

            if (work.OverSize || work.EstimatedBytes > _maxBytes) return ExportStep.TooLarge;
            if (work.TooSlow) return ExportStep.TooSlow;
            if (work.Done) return ExportStep.Finished;
            if (OverBudget(_clock())) return ExportStep.TimeBudget;
            if (Pause()) return ExportStep.Yield;
        }
    }
}
