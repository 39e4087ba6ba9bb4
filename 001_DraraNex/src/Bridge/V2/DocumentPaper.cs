namespace DraraNex.Bridge.V2;

/// <summary>
/// Document paper settings the Add-In applies before an exact export.
/// </summary>
/// <param name="Paper">The paper size's name.</param>
public sealed record DocumentPaper(string Paper, bool Landscape, DocumentZoom Zoom, bool ToScale);
