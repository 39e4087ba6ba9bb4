/*
 * Holds the strings and paths that differ per host when snippets are compiled: the snippet's
 * parameter list, using namespaces, reference assembly paths, policy host and policy data, and
 * helper source text. The Revit factory fills every member from shared pieces, merging the runtime
 * references with the two Revit API assembly paths and generating helper source from the two
 * template methods. The generated class holds static delegate fields. The generated wrapper
 * methods call those fields and throw InvalidOperationException while a field is null. The host
 * therefore has to assign the delegates before a snippet calls a library helper.
 */
namespace DraraNex.Bridge.V2;

/// <summary>Host-specific strings for the shared compiler/checker. The code, the rules, and the
/// wording are shared; only these differ.</summary>
public sealed class CodeProfile
{
    public string Parameters { get; init; } = "";                      // e.g. "Document doc, UIDocument uidoc"
    public IReadOnlyList<string> Usings { get; init; } = [];
    public IReadOnlyList<string> ReferencePaths { get; init; } = [];   // assemblies to reference to compile
    public string? PolicyHost { get; init; }                           // e.g. "revit"
    public CyriTra.PolicyData? Policy { get; init; }
    /// <summary>
    /// Source text, injected as is; empty means no helper types are added.
    /// </summary>
    public string HelperTypes { get; init; } = "";
    public string HelperMethods { get; init; } = "";

    /// <summary>The injected library-helper names every host shares — wrappers over the enclosing class's
    /// loader/finder delegates. Hosts differ only in their parameter/return types.</summary>
    public const string LoadFamilyHook = "LoadFamily";
    public const string LoadSymbolHook = "LoadSymbol";
    /// <summary>
    /// LibraryHelperMethods reads the field through this constant, but LibraryHelperTypes spells
    /// the field name out, so the two must keep the same value.
    /// </summary>
    public const string FindHook = "Find";
    /// <summary>The fields open_view writes: the last view asked for and how many were asked for;
    /// the compiler reads them back after the run.</summary>
    public const string ViewRequestField = "ViewRequest";
    public const string ViewRequestsField = "ViewRequests";

    /// <summary>The helper delegates' declarations, typed per host.</summary>
    public static string LibraryHelperTypes(string familyType, string symbolType) =>
        "public static class __Library {\n" +
        $"  public static System.Func<string, {familyType}> {LoadFamilyHook}; public static System.Func<string, string, {symbolType}> {LoadSymbolHook};\n" +
        "  public static System.Func<string, System.Collections.Generic.IReadOnlyList<string>> Find;\n" +
        $"  public static object {ViewRequestField}; public static int {ViewRequestsField};\n}}\n";

    /// <summary>The helper methods' bodies (inside the class), typed per host.</summary>
    public static string LibraryHelperMethods(string familyType, string symbolType) =>
        $"  private static {familyType} LoadLibraryFamily(string libraryRelativePath) {{ if (__Library.{LoadFamilyHook} == null) throw new System.InvalidOperationException(\"LoadLibraryFamily is not available in this command; a write the user accepted may load a family.\"); return __Library.{LoadFamilyHook}(libraryRelativePath); }}\n" +
        $"  private static {symbolType} LoadLibraryFamilySymbol(string libraryRelativePath, string typeName) {{ if (__Library.{LoadSymbolHook} == null) throw new System.InvalidOperationException(\"LoadLibraryFamilySymbol is not available in this command; a write the user accepted may load a family.\"); return __Library.{LoadSymbolHook}(libraryRelativePath, typeName); }}\n" +
        $"  private static System.Collections.Generic.IReadOnlyList<string> FindLibraryFamilies(string nameContains) {{ if (__Library.{FindHook} == null) throw new System.InvalidOperationException(\"FindLibraryFamilies is not available in this command.\"); return __Library.{FindHook}(nameContains); }}\n" +
        $"  private static void open_view(object view) {{ __Library.{ViewRequestField} = view; __Library.{ViewRequestsField}++; }}\n";

    /// <summary>The namespaces a Revit snippet is compiled with.</summary>
    public static readonly IReadOnlyList<string> RevitUsings =
        ["System", "System.Linq", "System.Collections.Generic", "Autodesk.Revit.DB", "Autodesk.Revit.DB.Architecture", "Autodesk.Revit.DB.Structure"];

    /// <summary>The Revit snippet's reference set — runtime assemblies plus the Revit API assemblies.</summary>
    public static CodeProfile Revit(string revitApiPath, string revitApiUiPath) => new()
    {
        Parameters = "Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uidoc",
        Usings = RevitUsings,
        ReferencePaths = [.. RuntimeReferences(), revitApiPath, revitApiUiPath],
        PolicyHost = "revit",
        Policy = CyriTra.PolicyData.Embedded("revit"),
        HelperTypes = LibraryHelperTypes("Autodesk.Revit.DB.Family", "Autodesk.Revit.DB.FamilySymbol"),
        HelperMethods = LibraryHelperMethods("Autodesk.Revit.DB.Family", "Autodesk.Revit.DB.FamilySymbol"),
    };

    /// <summary>Runtime references the compiled methods need for primitive types, object,
    /// and LINQ.</summary>
    public static IReadOnlyList<string> RuntimeReferences()
    {
        // The core library's folder is also where System.Runtime.dll and System.Collections.dll
        // are looked for, so both paths assume those files sit beside it.
        var coreDir = Path.GetDirectoryName(typeof(object).Assembly.Location)!;
        // Four paths: the core library, the two files in its folder, and whichever assembly
        // defines Enumerable, which supplies LINQ.
        return
        [
            typeof(object).Assembly.Location,
            Path.Combine(coreDir, "System.Runtime.dll"),
            Path.Combine(coreDir, "System.Collections.dll"),
            typeof(Enumerable).Assembly.Location,
        ];
    }
}
