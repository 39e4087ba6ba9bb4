/*
 * Compiles a page's C# snippet with Roslyn and runs the image. Compile wraps the code as the body
 * of one static method whose parameters the profile names, checks it on BigStack's thread (TypeCap's
 * caps, CSharpScreen's syntax and semantic passes, then the host policy when the profile carries
 * one) and emits it; a snippet the compiler or the check refuses comes back with COMPILE_ERROR and
 * no image. Run loads the image
 * into a collectible context (with its symbols, when given), sets the library helpers' hooks, calls
 * the method with the host's arguments, hands its value to the caller, reports the views the
 * snippet asked open_view for, and answers RUNTIME_ERROR for a throw, RESULT_NOT_SERIALIZABLE for a
 * returned value that failed while it was read, and TIME_BUDGET for a run that outlasted its budget.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace DraraNex.Bridge.V2;

public static class CSharpCompiler
{
    private const string ClassName = "__Snippet";
    private const string MethodName = "__Run";

    public static CompileResult Compile(string code, CodeProfile profile, IEnumerable<string> consents, CyriTra.PolicyMode? policyMode)
    {
        var clock = Stopwatch.StartNew();
        var prefix = string.Concat(profile.Usings.Select(u => $"using {u};\n")) + profile.HelperTypes +
            $"public static class {ClassName} {{\n{profile.HelperMethods}  public static object {MethodName}({profile.Parameters}) {{\n{{\n";
        var source = prefix + code + "\n}\n    return null;\n  }\n}\n";
        var codeLine = prefix.Count(c => c == '\n');
        var tree = CSharpSyntaxTree.ParseText(source, new CSharpParseOptions(LanguageVersion.Latest));
        var compilation = CSharpCompilation.Create("snippet-" + Guid.NewGuid().ToString("N"), new[] { tree },
            profile.ReferencePaths.Where(File.Exists).Distinct().Select(p => MetadataReference.CreateFromFile(p)),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Disable));

        var errors = compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error).Take(5).ToList();
        if (errors.Count > 0)
            return Refused(string.Join("; ", errors.Select(d => $"line {d.Location.GetLineSpan().StartLinePosition.Line - codeLine + 1}: {d.GetMessage()}")), new ScreenResult(false, []), clock);

        var body = tree.GetRoot().DescendantNodes().OfType<MethodDeclarationSyntax>().Single(m => m.Identifier.Text == MethodName).Body!;
        var model = compilation.GetSemanticModel(tree);
        // The check (the type caps, the screen's passes, the policy) runs on BigStack's thread with
        // its deadline; types past the caps end it before the screen reads them.
        List<ScreenFinding> findings;
        string? tooLarge;
        try
        {
            (tooLarge, findings) = BigStack.Run(() =>
            {
                if (TypeCap.Check(body, model) is { } cap) return (cap, new List<ScreenFinding>());
                var found = CSharpScreen.ScreenSyntax(body).Concat(CSharpScreen.ScreenSemantics(body, model)).ToList();
                if (profile.Policy is { } policy)
                {
                    var verdict = CyriTra.CodePolicy.Check(body, model, policy, consents, policyMode ?? policy.Mode);
                    found.AddRange(verdict.Refusals.Select(f => new ScreenFinding(f.Rule, f.Match)));
                }
                return ((string?)null, found);
            });
        }
        catch (CompileTimedOut e) { return Refused(e.Message, new ScreenResult(false, []), clock); }
        if (tooLarge is not null) return Refused(tooLarge, new ScreenResult(false, []), clock);
        // The two screen passes and the policy can name the same finding; it is kept once.
        findings = CSharpScreen.Dedupe(findings);
        var screen = new ScreenResult(findings.Count > 0, findings);
        if (screen.Blocked)
            return Refused("the screen refused: " + string.Join("; ", findings.Take(5).Select(f => f.Rule + " (" + f.Match + ")")), screen, clock);

        using var image = new MemoryStream();
        using var pdb = new MemoryStream();
        var emitted = compilation.Emit(image, pdb, options: new Microsoft.CodeAnalysis.Emit.EmitOptions(debugInformationFormat: Microsoft.CodeAnalysis.Emit.DebugInformationFormat.PortablePdb));
        if (!emitted.Success)
            return Refused(string.Join("; ", emitted.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Take(5).Select(d => d.GetMessage())), screen, clock);
        return new CompileResult { Image = image.ToArray(), Pdb = pdb.ToArray(), CompileMs = clock.ElapsedMilliseconds, Screen = screen, Facts = CSharpScreen.Facts(body, model) };
    }

    /// <summary>Compiles an empty snippet so the compiler is loaded before the first real command; the failure's text, or null.</summary>
    public static string? WarmUp(CodeProfile profile)
    {
        // The warm-up's own check keeps the cold deadline; the checks after it get the warm one.
        BigStack.BeginWarmUp();
        try { var warm = Compile("", profile, [], null); return warm.Ok ? null : warm.Message; }
        catch (Exception e) { return e.Message; }
        finally { BigStack.EndWarmUp(); }
    }

    private static CompileResult Refused(string message, ScreenResult screen, Stopwatch clock) =>
        new() { ReasonCode = "COMPILE_ERROR", Message = message, Screen = screen, CompileMs = clock.ElapsedMilliseconds };

    public static RunResult Run(byte[]? image, object?[] args, int budgetMs, Action<object?> result,
        byte[]? pdb = null, IReadOnlyDictionary<string, Delegate>? hooks = null)
    {
        if (image is null) return new RunResult { ReasonCode = "INTERNAL", Message = "there is no compiled image to run" };
        var context = new AssemblyLoadContext("snippet", isCollectible: true);
        var clock = Stopwatch.StartNew();
        try
        {
            var assembly = pdb is null ? context.LoadFromStream(new MemoryStream(image)) : context.LoadFromStream(new MemoryStream(image), new MemoryStream(pdb));
            // The helpers read these delegates; a hook that is not handed over stays null, and its
            // helper says it is not available in this command.
            var library = assembly.GetType("__Library");
            foreach (var (name, hook) in hooks ?? new Dictionary<string, Delegate>())
                library?.GetField(name)?.SetValue(null, hook);
            var method = assembly.GetType(ClassName)!.GetMethod(MethodName)!;
            object? value;
            try { value = method.Invoke(null, args); }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                return new RunResult { ReasonCode = "RUNTIME_ERROR", Message = ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, ElapsedMs = clock.ElapsedMilliseconds };
            }
            if (budgetMs > 0 && clock.ElapsedMilliseconds > budgetMs)
                return new RunResult { ReasonCode = "TIME_BUDGET", Message = $"the code ran {clock.ElapsedMilliseconds} ms; the budget is {budgetMs} ms", ElapsedMs = clock.ElapsedMilliseconds };
            try { result(value); }
            catch (ResultJson.ReturnedValueFailed ex)
            {
                return new RunResult { ReasonCode = "RESULT_NOT_SERIALIZABLE", Message = "the returned value could not be read: " + ex.Message, ElapsedMs = clock.ElapsedMilliseconds };
            }
            // open_view's requests, read back from the helper fields; the host opens the view after the run.
            return new RunResult
            {
                Value = value, ElapsedMs = clock.ElapsedMilliseconds,
                ViewRequest = library?.GetField(CodeProfile.ViewRequestField)?.GetValue(null),
                ViewRequests = library?.GetField(CodeProfile.ViewRequestsField)?.GetValue(null) as int? ?? 0,
            };
        }
        finally { context.Unload(); }
    }
}
