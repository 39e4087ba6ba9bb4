/*
 * Exposes three hooks through LibraryFamilyPaths.Hooks: a name search over the application's
 * library paths, a family load and a family-type load. Both loads first resolve the given path
 * against those same roots and throw InvalidOperationException when it does not resolve. A load
 * then searches the document by family name, or by family and type name, and only calls Revit's
 * loader when nothing matches.
 */
using Autodesk.Revit.DB;

namespace DraraNex.Bridge.V2;

/// <summary>
/// The revit.library-families hooks: find library families under Revit's
/// library paths and load a family or one of its types into the document.
/// A family or type already in the project is returned as it is.
/// </summary>
internal static class RevitLibraryFamilies
{
    public const string Capability = "revit.library-families";

    public static IReadOnlyDictionary<string, Delegate> Hooks(Document doc, IEnumerable<string> consents) =>
        LibraryFamilyPaths.Hooks<Family, FamilySymbol>(consents,
            nameContains => LibraryFamilyPaths.Find(nameContains, Roots(doc), 50000, null),
            path => LoadFamily(doc, path),
            (path, typeName) => LoadSymbol(doc, path, typeName));

    /// <summary>
    /// Find and Resolve both search these roots, the values of the application's library path map.
    /// </summary>
    private static IEnumerable<string> Roots(Document doc) =>
        doc.Application.GetLibraryPaths().Values;

    /// <summary>
    /// The helper name prefixes the message so the caller sees which load failed, followed by the
    /// resolver's error and code.
    /// </summary>
    private static string Resolved(Document doc, string path, string helper)
    {
        var resolved = LibraryFamilyPaths.Resolve(path, Roots(doc), null);
        if (!resolved.Ok)
            throw new InvalidOperationException($"{helper}: {resolved.Error} ({resolved.Code}); nothing was loaded.");
        return resolved.FullPath;
    }

    /// <summary>Returns the project's family of the same name when there is
    /// one; otherwise loads the family from the resolved path.</summary>
    private static Family LoadFamily(Document doc, string path)
    {
        var full = Resolved(doc, path, "LoadLibraryFamily");
        // The family name comes from the file name and is matched case-insensitively: a resolved
        // path ending in Desk.rfa matches a project family named desk.
        var stem = System.IO.Path.GetFileNameWithoutExtension(full);
        var existing = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
            .FirstOrDefault(f => string.Equals(f.Name, stem, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing;
        return doc.LoadFamily(full, out var loaded) && loaded != null
            ? loaded
            : throw new InvalidOperationException("LoadLibraryFamily: Revit did not load " + path + ".");
    }

    private static FamilySymbol LoadSymbol(Document doc, string path, string typeName)
    {
        var full = Resolved(doc, path, "LoadLibraryFamilySymbol");
        // The type name is checked after the path, so an unresolvable path is reported first even
        // when the type name is blank.
        if (string.IsNullOrWhiteSpace(typeName))
            throw new InvalidOperationException("LoadLibraryFamilySymbol: name the family type; nothing was loaded.");
        var stem = System.IO.Path.GetFileNameWithoutExtension(full);
        // The type name must match exactly, case included, while the family name taken from the
        // file stem matches case-insensitively.
        var existing = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(s => string.Equals(s.Name, typeName, StringComparison.Ordinal)
                && string.Equals(s.Family?.Name, stem, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing;
        // A false return or a null symbol, as when the file has no type of that name, becomes an
        // exception.
        return doc.LoadFamilySymbol(full, typeName, out var symbol) && symbol != null
            ? symbol
            : throw new InvalidOperationException($"LoadLibraryFamilySymbol: {path} has no type {typeName}.");
    }
}
