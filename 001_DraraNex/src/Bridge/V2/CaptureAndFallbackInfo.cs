/*
 * Immutable positional records describe a captured view image and a snapshot fallback, which nests
 * the lost-edit details in a separate record.
 */
using System.Collections.Generic;

namespace DraraNex.Bridge.V2;

public sealed record CaptureInfo(
    string CaptureId,
    string View,
    string Format,
    int Width,
    int Height,
    int Bytes,
    string Sha256,
    int Chunks);

public sealed record FallbackInfo(
    string SnapshotId,
    string Reason,
    LostEdits LostEdits);

/// <summary>
/// Record equality compares Labels by reference, so two instances holding equal labels in different
/// lists are unequal.
/// </summary>
public sealed record LostEdits(
    int Count,
    IReadOnlyList<string> Labels,
    bool Truncated,
    bool Exact);
