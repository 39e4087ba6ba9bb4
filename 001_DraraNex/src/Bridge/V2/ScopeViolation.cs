using System.Collections.Generic;

namespace DraraNex.Bridge.V2;

/// <summary>Recipe C — blocked scope: the out-of-scope modified and deleted elements.</summary>
public sealed record ScopeViolation(
    IReadOnlyList<string> Modified,
    IReadOnlyList<string> Deleted,
    bool Truncated,
    int Count,
    IReadOnlyList<CategoryCount>? ByCategory = null);
