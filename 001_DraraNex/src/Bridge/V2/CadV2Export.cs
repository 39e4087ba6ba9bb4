/*
 * The export_model rules shared by the walk and the write host.
 */
using DraraNex.ModelExport.Core;

namespace DraraNex.Bridge.V2;

public static partial class CadV2Export
{
    /// <summary>Terrain and site categories, by built-in name, that an exported model leaves out.</summary>
    public static bool Excluded(string builtInCategoryName) =>
        ElementRoles.Of(builtInCategoryName) == ElementRole.SiteGeometry;

    /// <summary>An upload URL for the log: scheme, host and path, without the query that carries its signature.</summary>
    public static string SafeUrl(Uri url) => url.GetLeftPart(UriPartial.Path);
}
