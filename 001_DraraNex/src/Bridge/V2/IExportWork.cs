/*
 * Export work is advanced by repeated Step calls, each given a pause callback.
 */
using System;

namespace DraraNex.Bridge.V2;

public interface IExportWork
{
    bool Collected { get; }
    bool Done { get; }
    bool OverSize { get; }
    bool TooSlow { get; }
    long EstimatedBytes { get; }

    void Step(Func<bool> pause);
}
