namespace DraraNex.ModelExport.Core;

/// <summary>One side of the texture budget, as counts and names.</summary>
/// <remarks>
/// What was kept, what was measured past the budget, what did not match any file, and what could
/// not be read.
/// </remarks>
public sealed record TextureImageReport(
  int Embedded, long EmbeddedBytes, int OverBudget, IReadOnlyList<string> NotFound,
  IReadOnlyList<string> Unreadable,
  // Base-colour PNGs that keep an alpha channel. Reported, not converted.
  IReadOnlyList<string> Alpha);
