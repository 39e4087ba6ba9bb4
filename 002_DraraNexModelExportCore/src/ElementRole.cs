namespace DraraNex.ModelExport.Core;

/// <summary>
/// The part an element's category plays in the export, in the order the scope log sorts by.
/// </summary>
public enum ElementRole
{
    /// <summary>Building fabric; its plan outline makes the footprint and it is always sent.</summary>
    Anchor,
    /// <summary>Anything else, kept when it lies inside the footprint.</summary>
    Other,
    /// <summary>Topography and site features, sent only when site geometry is included.</summary>
    SiteGeometry,
    /// <summary>People, plants and cars, dropped when entourage is excluded.</summary>
    Entourage,
    /// <summary>Annotation and other categories that never reach the model.</summary>
    NeverSent,
}
