/*
 * Tests the C# plan path from start to finish. CSharpCompiler.Compile screens a code snippet and
 * compiles it against the Revit profile into an image. CSharpCompiler.Run executes that image on a
 * model, with the document and an optional UIDocument passed in as an array, and hands the
 * returned value to a callback. The tests cover a good result, refusal by the screen, by the size
 * cap or by the compiler, runtime throws, view requests, a result that cannot be serialized, the
 * embedded policy lists, and library-family hooks that depend on a capability.
 */
using Autodesk.Revit.DB;
using DraraNex.Bridge.V2;
using DraraNex.ExampleHost;
using Xunit;

namespace DraraNex.Tests;

/// <summary>A page's C# plan: screened, compiled against the Revit API and run on the document.</summary>
public class CSharpCompilerTests
{
    /// <summary>
    /// One profile, built from the assembly files that define Document and UIDocument, is shared by
    /// every test.
    /// </summary>
    private static readonly CodeProfile Revit = CodeProfile.Revit(typeof(Document).Assembly.Location, typeof(Autodesk.Revit.UI.UIDocument).Assembly.Location);

    [Fact]
    public void A_plan_compiles_and_runs_on_the_open_document_and_its_value_comes_back()
    {
        var doc = StandInModel.Open();
        var compiled = CSharpCompiler.Compile("return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).GetElementCount();", Revit, [], null);
        object? handed = null;

        // The callback catches the plan's return value; the test expects it boxed as an int, so
        // Assert.Equal matches it against 3, the wall count the opened model should hold.
        var run = CSharpCompiler.Run(compiled.Image, [doc, new Autodesk.Revit.UI.UIDocument(doc)], 5000, v => handed = v);

        Assert.True(compiled.Ok, compiled.Message);
        Assert.True(run.Ok, run.Message);
        Assert.Equal(3, handed);
    }

    [Fact]
    public void A_plan_the_screen_the_type_caps_or_the_compiler_refuses_gets_no_image_and_a_throw_is_a_runtime_error()
    {
        var screened = CSharpCompiler.Compile("System.IO.File.Delete(\"/tmp/model.rvt\"); return null;", Revit, [], null);
        var broken = CSharpCompiler.Compile("return nothingHere;", Revit, [], null);
        // The snippet is a tuple of 300 decimal literals, "(1m,1m,…)", and the test expects it
        // refused for exceeding 4096 bytes.
        var heavy = CSharpCompiler.Compile("var t = (" + string.Join(",", Enumerable.Repeat("1m", 300)) + "); return t.Item1;", Revit, [], null);
        var throwing = CSharpCompiler.Compile("throw new System.InvalidOperationException(\"no\");", Revit, [], null);
        // The plan throws before it reads its arguments, so an empty Document and a null
        // UIDocument are enough to reach RUNTIME_ERROR.
        var run = CSharpCompiler.Run(throwing.Image, [new Document(), null], 5000, _ => { });

        Assert.Null(screened.Image);
        Assert.True(screened.Screen.Blocked);
        Assert.Equal("COMPILE_ERROR", broken.ReasonCode);
        Assert.StartsWith("line 1:", broken.Message);
        Assert.Null(heavy.Image);
        Assert.Contains("more than 4096 bytes", heavy.Message);
        Assert.Equal("RUNTIME_ERROR", run.ReasonCode);
    }

    [Fact]
    public void A_plans_open_view_request_comes_back_and_a_returned_value_that_fails_while_read_is_not_serializable()
    {
        var doc = StandInModel.Open();
        var opens = CSharpCompiler.Compile("open_view(\"nowhere\"); open_view(\"{3D}\"); return 1;", Revit, [], null);
        // Select is lazy, so 1 / 0 for i = 0 throws only when the callback serializes the result;
        // that failure is expected as RESULT_NOT_SERIALIZABLE, not RUNTIME_ERROR.
        var failing = CSharpCompiler.Compile("return Enumerable.Range(0, 2).Select(i => 1 / i);", Revit, [], null);

        var run = CSharpCompiler.Run(opens.Image, [doc, null], 5000, _ => { });
        var unread = CSharpCompiler.Run(failing.Image, [doc, null], 5000, v => ResultJson.Serialize(v, null, 40000, 5000));

        Assert.True(run.Ok, run.Message);
        // Both open_view calls are counted, the one naming no view included, yet the kept request
        // resolves to "{3D}".
        Assert.Equal(2, run.ViewRequests);
        Assert.Equal("{3D}", RevitViews.ResolveRequest(doc, run.ViewRequest).Name);
        Assert.Equal("RESULT_NOT_SERIALIZABLE", unread.ReasonCode);
    }

    [Fact]
    public void The_embedded_code_policy_refuses_what_is_off_its_lists_and_the_generated_code_and_lets_the_rest_through()
    {
        // System.Random is off the .NET list and is flagged under the "net-list" rule, whereas the
        // collections, LINQ and Math in the third snippet pass.
        var offList = CSharpCompiler.Compile("return new System.Random(1).Next(5);", Revit, [], null);
        var generated = CSharpCompiler.Compile("return __Library.Find;", Revit, [], null);
        var listed = CSharpCompiler.Compile("var names = new List<string>(); foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements()) names.Add(e.Name); return string.Join(\",\", names.OrderBy(n => n)) + Math.Max(1, 2);", Revit, [], null);

        Assert.Equal("1", Revit.Policy!.Version);
        Assert.Contains(offList.Screen.Findings, f => f.Rule == "net-list" && f.Match == "System.Random");
        Assert.Contains(generated.Screen.Findings, f => f.Rule == "generated-internal");
        Assert.True(listed.Ok, listed.Message);
    }

    [Fact]
    public void Library_families_are_found_for_any_plan_and_loaded_only_with_the_users_consent()
    {
        var library = Directory.CreateTempSubdirectory("draranex-library").FullName;
        File.WriteAllText(Path.Combine(library, "Desk.rfa"), "Desk");
        var doc = StandInModel.Open();
        doc.Application.LibraryPaths["Furniture"] = library;
        // The lower-case "desk" is expected to find "Desk.rfa", so the match ignores case and
        // found.Count is 1.
        var code = "var found = FindLibraryFamilies(\"desk\"); return found.Count + \" \" + LoadLibraryFamily(found[0]).Name;";
        var compiled = CSharpCompiler.Compile(code, Revit, [], null);
        string? loaded = null;

        // The same image runs twice; without RevitLibraryFamilies.Capability in the hooks,
        // LoadLibraryFamily fails with "not available", which surfaces as RUNTIME_ERROR.
        var refused = CSharpCompiler.Run(compiled.Image, [doc, null], 5000, _ => { }, compiled.Pdb, RevitLibraryFamilies.Hooks(doc, []));
        var allowed = CSharpCompiler.Run(compiled.Image, [doc, null], 5000, v => loaded = (string?)v, compiled.Pdb,
            RevitLibraryFamilies.Hooks(doc, [RevitLibraryFamilies.Capability]));

        Assert.Equal("RUNTIME_ERROR", refused.ReasonCode);
        Assert.Contains("not available", refused.Message);
        Assert.True(allowed.Ok, allowed.Message);
        Assert.Equal("1 Desk", loaded);
    }
}
