using Autodesk.Revit.DB;
using DraraNex.Bridge.V2;
using DraraNex.ExampleHost;
using Xunit;

namespace DraraNex.Tests;

/// <summary>A page's C# plan: screened, compiled against the Revit API and run on the document.</summary>
public class CSharpCompilerTests
{
    private static readonly CodeProfile Revit = CodeProfile.Revit(typeof(Document).Assembly.Location, typeof(Autodesk.Revit.UI.UIDocument).Assembly.Location);

    [Fact]
    public void A_plan_compiles_and_runs_on_the_open_document_and_its_value_comes_back()
    {
        var doc = StandInModel.Open();
        var compiled = CSharpCompiler.Compile("return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).GetElementCount();", Revit, [], null);
        object? handed = null;

        var run = CSharpCompiler.Run(compiled.Image, [doc, new Autodesk.Revit.UI.UIDocument(doc)], 5000, v => handed = v);

        Assert.True(compiled.Ok, compiled.Message);
        Assert.True(run.Ok, run.Message);
        Assert.Equal(3, handed);
    }

    [Fact]
    public void A_plan_the_screen_or_the_compiler_refuses_gets_no_image_and_a_throw_is_a_runtime_error()
    {
        var screened = CSharpCompiler.Compile("System.IO.File.Delete(\"/tmp/model.rvt\"); return null;", Revit, [], null);
        var broken = CSharpCompiler.Compile("return nothingHere;", Revit, [], null);
        var throwing = CSharpCompiler.Compile("throw new System.InvalidOperationException(\"no\");", Revit, [], null);
        var run = CSharpCompiler.Run(throwing.Image, [new Document(), null], 5000, _ => { });

        Assert.Null(screened.Image);
        Assert.True(screened.Screen.Blocked);
        Assert.Equal("COMPILE_ERROR", broken.ReasonCode);
        Assert.StartsWith("line 1:", broken.Message);
        Assert.Equal("RUNTIME_ERROR", run.ReasonCode);
    }
}
