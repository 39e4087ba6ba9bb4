/*
 * Screens C# source in three passes over Roslyn trees, and reports each refused construct as a
 * finding that pairs a rule with a trimmed snippet. ScreenSyntax works on tokens and syntax nodes
 * alone: keywords, pointer syntax, import attributes, and fully qualified names matched by text
 * prefix. ScreenSemantics binds each name, access, creation, invocation, operator, using and write
 * through the semantic model, then asks RuleFor, TypeRule and the native-signature checks for a
 * rule. Dedupe groups both lists by rule and snippet and caps them at 50. Facts walks the tree on
 * its own and gathers up to ten reasons: non-deterministic reads, unlisted or non-observable host
 * edits, and late-bound expressions. The passes share only the static lookup tables and a weak
 * cache of type rules, and each calls BigStack.CheckDeadline once per visited node.
 */
using System.Collections.Generic;
namespace DraraNex.Bridge.V2
{
    using System;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;
    using Microsoft.CodeAnalysis.CSharp.Syntax;

    /// <summary>
    /// The safety screen for agent code. A syntax pass and a semantic pass refuse files, network,
    /// processes, reflection, unsafe code, threading, UI and the document envelope, each by name,
    /// together with the reason. A facts pass records edits the host cannot observe.
    /// </summary>
    public static class CSharpScreen
    {
        /// <summary>
        /// The first pass: the refusals that syntax alone decides.
        /// </summary>
        public static List<ScreenFinding> ScreenSyntax(SyntaxNode root)
        {
            var findings = new List<ScreenFinding>();
            // ContainsDirectives lets a tree without directives skip the trivia walk. When
            // directives are present, each directive is refused with its own trimmed text as the
            // match. Directives live in trivia, which DescendantNodes enters only with
            // descendIntoTrivia set.
            if (root.ContainsDirectives)
                foreach (var directive in root.DescendantNodes(descendIntoTrivia: true).OfType<DirectiveTriviaSyntax>())
                    Refuse("preprocessor", directive, directive.ToString().Trim(), findings);
            // Each token is checked once by kind, so a keyword is refused wherever it appears. The
            // match is the keyword text, not the parent node, so two `unsafe` blocks collapse into
            // one finding in Dedupe.
            foreach (var token in root.DescendantTokens())
                switch (token.Kind())
                {
                    case SyntaxKind.UnsafeKeyword: Refuse("unsafe", token.Parent, "unsafe", findings); break;
                    case SyntaxKind.FixedKeyword: Refuse("unsafe", token.Parent, "fixed", findings); break;
                    case SyntaxKind.StackAllocKeyword: Refuse("unsafe", token.Parent, "stackalloc", findings); break;
                    case SyntaxKind.ExternKeyword: Refuse("P/Invoke", token.Parent, "extern", findings); break;
                    case SyntaxKind.GotoKeyword: Refuse("unbounded control flow", token.Parent, "goto", findings); break;
                    // async, await and lock all fall under the threading rule but carry different
                    // matches, so a program using all three yields three findings.
                    case SyntaxKind.AsyncKeyword: Refuse("threading", token.Parent, "async", findings); break;
                    case SyntaxKind.AwaitKeyword: Refuse("threading", token.Parent, "await", findings); break;
                    case SyntaxKind.LockKeyword: Refuse("threading", token.Parent, "lock", findings); break;
                    // __arglist, __makeref, __reftype and __refvalue reach raw typed references
                    case SyntaxKind.ArgListKeyword:
                    case SyntaxKind.MakeRefKeyword:
                    case SyntaxKind.RefTypeKeyword:
                    case SyntaxKind.RefValueKeyword:
                        // token.Text is the keyword's own spelling, so each of the four keywords
                        // used gets its own finding under the unsafe rule.
                        Refuse("unsafe", token.Parent, token.Text, findings);
                        break;
                    // `dynamic` and `await` need no using directive, so under semantic analysis
                    // they can be plain type names and still reach every member of whatever they
                    // name; the keywords are refused here, where no semantic model is needed
                    case SyntaxKind.IdentifierToken:
                        // Only an identifier whose parent is a simple name counts. A local
                        // declared as `int dynamic = 0;` has a variable declarator as the token's
                        // parent and passes, while a use of that name as an expression is refused.
                        if (token.ValueText == "dynamic" && token.Parent is IdentifierNameSyntax)
                            Refuse("dynamic", token.Parent, "dynamic", findings);
                        else if (token.ValueText == "await" && token.Parent is IdentifierNameSyntax)
                            Refuse("threading", token.Parent, "await", findings);
                        break;
                }
            // This walk does not enter trivia, so qualified names written in comments or disabled
            // regions are never text-matched here.
            foreach (var node in root.DescendantNodes())
            {
                // BigStack.CheckDeadline runs once per visited node, before that node is checked.
                BigStack.CheckDeadline();
                switch (node)
                {
                    // Pointer and function pointer types are refused by syntax alone, with the
                    // whole type text as the match, for example `int*` or `delegate*<void>`.
                    case PointerTypeSyntax: Refuse("unsafe", node, findings: findings); break;
                    case FunctionPointerTypeSyntax: Refuse("unsafe", node, findings: findings); break;
                    case AttributeSyntax attribute:
                        // Every occurrence of `Attribute` is removed from the written name, so
                        // `DllImport`, `DllImportAttribute` and
                        // `System.Runtime.InteropServices.DllImportAttribute` all end in DllImport
                        // for the EndsWith test.
                        var attributeName = attribute.Name.ToString().Replace("Attribute", "", StringComparison.Ordinal);
                        if (attributeName.EndsWith("DllImport", StringComparison.Ordinal)
                            || attributeName.EndsWith("LibraryImport", StringComparison.Ordinal))
                            Refuse("P/Invoke", node, findings: findings);
                        break;
                    // Only the outermost qualified name is checked. In `System.IO.File`, the inner
                    // `System.IO` is skipped, so one spelling yields one finding.
                    case QualifiedNameSyntax qualified when qualified.Parent is not QualifiedNameSyntax:
                        CheckText(qualified.ToString(), qualified, findings);
                        break;
                    // a member access is checked in its entirety: checking the partial text
                    // would match its leftmost identifier path and refuse it a second time
                    case MemberAccessExpressionSyntax member when member.Parent is not MemberAccessExpressionSyntax:
                        // For `System.IO.File.ReadAllText(p)` the outermost access is
                        // `System.IO.File.ReadAllText`, because the invocation is not a member
                        // access, so the argument list never enters the matched text.
                        CheckText(member.ToString(), member, findings);
                        break;
                }
            }
            // Findings are grouped by rule and match text, the first of each group is kept, and at
            // most 50 are returned.
            return Dedupe(findings);
        }

        /// <summary>
        /// Both RuleFor, for RequestViewChange, and the ActiveView assignment check in
        /// ScreenSemantics report this same text, so either route leads to one message.
        /// </summary>
        public const string OpenViewRule = "UI (use open_view(view): the host makes it the active view after your code ends; RequestViewChange and setting ActiveView cannot run inside the host's transaction)";
        /// <summary>
        /// RuleFor returns this for LoadFamily and LoadFamilySymbol on Revit types, before the
        /// broader RevitBlockedMembers entry that lists the same two names.
        /// </summary>
        public const string LoadFamilyRule = "file (load a library family with LoadLibraryFamily)";
        /// <summary>
        /// CheckText compares this against the qualified text after `global::` and spaces are
        /// stripped.
        /// </summary>
        const string NewLineText = "System.Environment.NewLine";
        /// <summary>
        /// Shared by the semantic write check on System.Globalization properties and the
        /// SetAllDateTimePatterns entry in RuleFor.
        /// </summary>
        public const string GlobalizationSetterRule = "global state (System.Globalization has no setters here)";

        /// <summary>
        /// Matches the written text of a qualified name or member access against TextPrefixes, and
        /// adds at most one finding: the one for the first prefix that fits.
        /// </summary>
        static void CheckText(string text, SyntaxNode node, List<ScreenFinding> findings)
        {
            // Stripping `global::` and spaces turns `global::System . IO.File` into
            // `System.IO.File`, so the global alias and stray spaces do not change the match.
            var spaced = text.Replace("global::", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal);
            // the host separator is as innocent as the Environment class it hangs on: refusing the
            // line it is used in would disarm every program that writes one
            if (spaced == NewLineText || spaced.StartsWith("System.Environment.NewLine.", StringComparison.Ordinal))
                return;
            // The second test trims a trailing dot and appends `(`, so a prefix such as
            // `System.IO.` also matches a text spelled `System.IO(`. Prefixes without a dot, such
            // as `System.Environment`, already match any continuation.
            foreach (var (prefix, rule) in TextPrefixes)
                if (spaced.StartsWith(prefix, StringComparison.Ordinal)
                    || spaced.StartsWith(prefix.TrimEnd('.') + "(", StringComparison.Ordinal))
                {
                    // The finding quotes the node's original text rather than the normalized one,
                    // shortened by Short to at most 160 characters.
                    findings.Add(new ScreenFinding(rule, Short(node.ToString())));
                    // Stopping at the first match means the array order decides the rule whenever
                    // two prefixes fit the same text.
                    return;
                }
        }

        /// <summary>
        /// The second pass: every member the program uses is resolved through the semantic model.
        /// A syntax walk sees names, not what they name.
        /// </summary>
        public static List<ScreenFinding> ScreenSemantics(SyntaxNode body, SemanticModel model)
        {
            var findings = new List<ScreenFinding>();
            // DescendantNodesAndSelf includes the body node itself, so a body that is a single
            // statement or expression is checked as well.
            foreach (var node in body.DescendantNodesAndSelf())
            {
                // The deadline check runs before any binding for the node, so a long tree is
                // checked node by node against it.
                BigStack.CheckDeadline();
                // a write to a locale property changes the host session's language from that call on
                foreach (var target in WrittenBy(node))
                {
                    // Each written expression is bound to a symbol. Only a property whose
                    // containing type lies directly in System.Globalization is refused, so
                    // `CultureInfo.CurrentCulture = c` is caught, while a write to a local or
                    // field is not.
                    var assigned = model.GetSymbolInfo(target).Symbol;
                    if (assigned is IPropertySymbol property && property.ContainingType is { } owner
                        && owner.ContainingNamespace?.ToDisplayString() == "System.Globalization")
                        findings.Add(new ScreenFinding(GlobalizationSetterRule, Short(node.ToString())));
                }
                // a registered event handler runs on Revit's thread after the command has returned
                if (node is AssignmentExpressionSyntax { } assignment
                    && (assignment.IsKind(SyntaxKind.AddAssignmentExpression)
                        || assignment.IsKind(SyntaxKind.SubtractAssignmentExpression))
                    && model.GetSymbolInfo(assignment.Left).Symbol is IEventSymbol)
                    findings.Add(new ScreenFinding("event subscription (outlives the command)", Short(assignment.ToString())));
                // setting the active view cannot take effect inside the host's transaction, whatever
                // assignment (plain, `??=` or a deconstruction) writes it
                foreach (var viewTarget in WrittenBy(node))
                    if (model.GetSymbolInfo(viewTarget).Symbol is IPropertySymbol viewSetter
                        && viewSetter.ContainingType is not null
                        && MetadataName(viewSetter.ContainingType) == "Autodesk.Revit.UI.UIDocument"
                        && viewSetter.Name is "ActiveView" or "ActiveGraphicalView")
                        findings.Add(new ScreenFinding(OpenViewRule, Short(node.ToString())));
                // The switch picks one check per node kind. The write, event and view checks above
                // run for every node regardless of its kind.
                switch (node)
                {
                    // a using over a document, IDisposable or a type parameter could dispose the host's document
                    case UsingStatementSyntax used:
                        // A using statement with a declaration binds the declared type; otherwise
                        // it binds the type of its expression. For `using (var d = doc)` the `var`
                        // binds to the inferred type, here the document's type.
                        CheckUsing(used.Declaration is not null
                            ? model.GetTypeInfo(used.Declaration.Type).Type
                            : used.Expression is not null ? model.GetTypeInfo(used.Expression).Type : null,
                            used, findings);
                        break;
                    // UsingKeyword.RawKind is 0 when the keyword is absent, so only `using var x =
                    // ...;` declarations reach CheckUsing.
                    case LocalDeclarationStatementSyntax { UsingKeyword.RawKind: not 0 } declaration:
                        CheckUsing(model.GetTypeInfo(declaration.Declaration.Type).Type, declaration, findings);
                        break;
                    // Operators are bound to their operator method, built in or user-defined, and
                    // are judged only on whether that method's signature carries a native type.
                    case BinaryExpressionSyntax or PrefixUnaryExpressionSyntax or PostfixUnaryExpressionSyntax or CastExpressionSyntax:
                        CheckOperator(node, model, findings);
                        break;
                    // Each name-like or call-like node is checked on its own. A called
                    // `File.Exists(p)` is therefore visited as the invocation, the access and both
                    // simple names, and each may add its own finding.
                    case SimpleNameSyntax or MemberAccessExpressionSyntax or ObjectCreationExpressionSyntax
                        or ImplicitObjectCreationExpressionSyntax or InvocationExpressionSyntax or ElementAccessExpressionSyntax
                        or QualifiedNameSyntax or AnonymousFunctionExpressionSyntax:
                        CheckNode(node, model, findings);
                        break;
                }
            }
            // The same grouping and 50-finding cap as the syntax pass.
            return Dedupe(findings);
        }

        /// <summary>`Environment.NewLine`, the host separator inside the Environment class the policy refuses.</summary>
        static bool IsNewLineReceiver(SyntaxNode node, SemanticModel model)
        {
            // When the node is the right-hand name of an access, the access becomes the candidate
            // receiver. In `System.Environment.NewLine`, the name `Environment` steps up to
            // `System.Environment`, the receiver of `.NewLine`.
            SyntaxNode expression = node;
            if (node.Parent is MemberAccessExpressionSyntax { Name: var name } && name == node)
                expression = (MemberAccessExpressionSyntax)node.Parent;
            // True only when the next access up has this expression as its receiver and binds to
            // Environment.NewLine. A bare `Environment` before `.Exit()` therefore stays subject
            // to its BlockedTypes rule.
            return expression.Parent is MemberAccessExpressionSyntax { Expression: var receiver } member
                && receiver == expression
                && IsNewLine(model.GetSymbolInfo(member).Symbol);
        }

        /// <summary>
        /// True only for a property named NewLine declared on System.Environment, matched by
        /// metadata name, so a NewLine property on another type does not qualify.
        /// </summary>
        static bool IsNewLine(ISymbol? symbol)
            => symbol is IPropertySymbol && symbol.Name == "NewLine"
                && symbol.ContainingType is { } owner
                && MetadataName(owner) == "System.Environment";

        /// <summary>
        /// Decides one node in a fixed order: the NewLine exemption, unresolved blocked names, each
        /// bound or candidate symbol through RuleFor, the expression's own value type through
        /// TypeRule, then native types in the bound symbol's signature. The first test that yields
        /// a rule adds the node's only finding.
        /// </summary>
        static void CheckNode(SyntaxNode node, SemanticModel model, List<ScreenFinding> findings)
        {
            // The Environment receiver of a NewLine read returns here, before its BlockedTypes
            // entry can refuse it.
            if (IsNewLineReceiver(node, model))
                return;
            var symbolInfo = model.GetSymbolInfo(node);
            // When binding fails or is ambiguous, every candidate symbol is judged, so an overload
            // resolution error does not leave a blocked member unseen.
            var symbols = symbolInfo.Symbol is { } bound ? new ISymbol[] { bound } : symbolInfo.CandidateSymbols.ToArray();
            // a name that binds to nothing is still refused when it names a blocked type the
            // program did not import
            if (symbols.Length == 0
                && node is IdentifierNameSyntax { Identifier.ValueText: { } unbound }
                && UnresolvedNames.TryGetValue(unbound, out var nameRule)
                && model.GetTypeInfo(node).Type is null or IErrorTypeSymbol)
            {
                // Reached only when the identifier binds to nothing and has no real type. A
                // program whose own class named File compiles is therefore not refused here, while
                // an unimported `File` gets the file rule with `File` as the match.
                findings.Add(new ScreenFinding(nameRule, Short(((IdentifierNameSyntax)node).Identifier.ValueText)));
                return;
            }
            // Symbols are tried in order and the first with a rule wins. Among candidates, a
            // single blocked one is enough.
            foreach (var symbol in symbols)
                if (RuleFor(symbol) is { } rule)
                {
                    findings.Add(new ScreenFinding(rule, Short(node.ToString())));
                    return;
                }
            // The value type is checked apart from the symbol. An allowed method whose return type
            // lies in System.IO, such as a stream, is refused through the invocation's type, which
            // TypeRule resolves to the file rule.
            if (node is ExpressionSyntax expression && model.GetTypeInfo(expression).Type is { } valueType
                && valueType is not IErrorTypeSymbol
                && TypeRule(valueType) is { } valueRule)
            {
                findings.Add(new ScreenFinding(valueRule, Short(node.ToString())));
                return;
            }
            // Only the bound symbol, not the candidates, reaches the native-signature check. That
            // check runs last and can add only the unsafe rule.
            if (HostSignatureRule(symbolInfo.Symbol, node, model) is { } hostRule)
                findings.Add(new ScreenFinding(hostRule, Short(node.ToString())));
        }

        // a pointer, function pointer or native-sized integer anywhere in a type, its type
        // arguments or its delegate signature
        internal static bool ContainsNative(ITypeSymbol type, HashSet<ISymbol>? seen = null)
        {
            // Recurses through element types, type arguments and delegate Invoke signatures.
            // `Func<int, IntPtr>` is native through its second type argument, and `List<int*[]>`
            // is native through the array's element type.
            switch (type)
            {
                case IPointerTypeSymbol or IFunctionPointerTypeSymbol:
                    return true;
                case IArrayTypeSymbol array:
                    return ContainsNative(array.ElementType, seen);
                case INamedTypeSymbol named:
                    // IntPtr and UIntPtr count as native, and `nint` and `nuint` bind to these
                    // same special types.
                    if (named.SpecialType is SpecialType.System_IntPtr or SpecialType.System_UIntPtr)
                        return true;
                    seen ??= new HashSet<ISymbol>(SymbolEqualityComparer.Default);
                    // One seen set is shared across a traversal, so a delegate whose signature
                    // names itself cannot recurse forever. A type seen again returns false and
                    // leaves the answer to its first visit.
                    if (!seen.Add(named))
                        return false;
                    foreach (var argument in named.TypeArguments)
                        if (ContainsNative(argument, seen))
                            return true;
                    // A delegate is native when its Invoke return type or any parameter type is,
                    // so `delegate void D(IntPtr p)` qualifies.
                    return named.DelegateInvokeMethod is { } invoke && SignatureHasNative(invoke, seen);
                default:
                    return false;
            }
        }

        static bool SignatureHasNative(IMethodSymbol method, HashSet<ISymbol>? seen = null)
        {
            // Checks the return type first, then each parameter in order. The seen set passes
            // through, so one traversal never revisits a named type.
            if (ContainsNative(method.ReturnType, seen)) return true;
            foreach (var parameter in method.Parameters)
                if (ContainsNative(parameter.Type, seen)) return true;
            return false;
        }

        /// <summary>
        /// A member whose signature carries a native type.
        /// </summary>
        internal static string? NativeSignatureRule(ISymbol symbol) => symbol switch
        {
            // the program's own lambdas and local functions
            IMethodSymbol { MethodKind: MethodKind.AnonymousFunction or MethodKind.LocalFunction } => null,
            IMethodSymbol method => SignatureHasNative(method) ? "unsafe" : null,
            IPropertySymbol property => ContainsNative(property.Type)
                || property.Parameters.Any(parameter => ContainsNative(parameter.Type))
                ? "unsafe" : null,
            IFieldSymbol field => ContainsNative(field.Type) ? "unsafe" : null,
            IEventSymbol @event => ContainsNative(@event.Type) ? "unsafe" : null,
            _ => null,
        };

        /// <summary>
        /// Applies the native-signature test to the bound symbol, then to any conversion the
        /// expression undergoes.
        /// </summary>
        static string? HostSignatureRule(ISymbol? symbol, SyntaxNode node, SemanticModel model)
        {
            // Type and namespace names carry no signature. Members declared on IntPtr and UIntPtr
            // themselves, such as ToString on an nint, pass here.
            if (symbol is ITypeSymbol or INamespaceSymbol
                || symbol?.ContainingType?.SpecialType is SpecialType.System_IntPtr or SpecialType.System_UIntPtr)
                return null;
            // A symbol whose own signature names a native type is refused before the conversion
            // test is tried.
            if (symbol is not null && NativeSignatureRule(symbol) is { } rule)
                return rule;
            if (node is not ExpressionSyntax expression)
                return null;
            var typeInfo = model.GetTypeInfo(expression);
            // Refused when the converted type is native but the value's own type is not. An int
            // passed where an nint is expected, or a lambda converted to a delegate with an IntPtr
            // parameter, is caught even though the lambda itself has no type.
            return ContainsNative(typeInfo.ConvertedType!) && !ContainsNative(typeInfo.Type!)
                ? "unsafe" : null;
        }

        // `using` on an Autodesk.Revit.DB.Document is refused: documents are the host's, and
        // disposing one takes its unsaved state away.
        public const string DocDisposeRule = "revit envelope (documents are the host's)";
        // a using over IDisposable or a type parameter may be carrying the host's document
        public const string InterfaceDisposeRule = "revit envelope (IDisposable.Dispose is refused, it could dispose the host's document: call Dispose on the concrete value, or use a using on it)";

        /// <summary>
        /// Judges the resource type of a using statement or using declaration. A null type, from an
        /// unbound expression, adds nothing.
        /// </summary>
        static void CheckUsing(ITypeSymbol? resource, SyntaxNode node, List<ScreenFinding> findings)
        {
            // A resource typed as a type parameter, or as IDisposable itself, could hold a
            // Document, so it is refused without knowing the actual value.
            if (resource is { TypeKind: TypeKind.TypeParameter } or { SpecialType: SpecialType.System_IDisposable })
            {
                findings.Add(new ScreenFinding(InterfaceDisposeRule, Short(node.ToString())));
                return;
            }
            // The document rule applies only to a type whose metadata name is exactly
            // Autodesk.Revit.DB.Document, the same comparison IsDocument uses everywhere.
            if (resource is INamedTypeSymbol named && IsDocument(named))
                findings.Add(new ScreenFinding(DocDisposeRule, Short(node.ToString())));
        }

        // binary, prefix, postfix and cast operators, user-defined or built in, whose signature
        // carries a native type
        static void CheckOperator(SyntaxNode node, SemanticModel model, List<ScreenFinding> findings)
        {
            // Operators whose containing type is IntPtr or UIntPtr are exempt. Any other operator
            // whose return or parameter types carry a native type adds the unsafe rule.
            if (model.GetSymbolInfo(node).Symbol is { } symbol && symbol.ContainingType?.SpecialType is not (SpecialType.System_IntPtr or SpecialType.System_UIntPtr)
                && NativeSignatureRule(symbol) is { } rule)
                findings.Add(new ScreenFinding(rule, Short(node.ToString())));
        }

        /// <summary>
        /// Maps one bound symbol to its rule, or to null when it is allowed. The tests run in a
        /// fixed order, so an earlier exemption beats a later refusal.
        /// </summary>
        public static string? RuleFor(ISymbol symbol)
        {
            // a namespace symbol is not a type and has no containing type
            if (symbol is INamespaceSymbol namespaces)
            {
                var spelled = namespaces.ToDisplayString();
                // System.Diagnostics is listed in DecidedPerType, so naming the namespace itself
                // passes and its types are judged one by one. Any other namespace gets its
                // BlockedNamespaces rule.
                return DecidedPerType.Contains(spelled) ? null : NamespaceRule(spelled);
            }
            // A type symbol is judged entirely by TypeRule, including its type arguments and
            // containing type.
            if (symbol is ITypeSymbol topType)
                return TypeRule(topType);
            // lambdas, local functions, parameters, locals, range variables: no rule reads their names
            if (symbol is IMethodSymbol { MethodKind: MethodKind.AnonymousFunction or MethodKind.LocalFunction } or ILocalSymbol or IParameterSymbol
                or IRangeVariableSymbol or ILabelSymbol or IDiscardSymbol)
                return null;
            var type = symbol.ContainingType;
            // Apart from namespaces and types, a symbol with no containing type has no owner to
            // judge and is allowed.
            if (type is null)
                return null;
            // Any extern method counts as P/Invoke, whatever type declares it.
            if (symbol is IMethodSymbol { IsExtern: true })
                return "P/Invoke";
            // Environment.NewLine is exempted before the owner's BlockedTypes rule below is
            // applied.
            if (IsNewLine(symbol))
                return null;
            // Dispose through IDisposable or on a Document could dispose the host's document
            if (symbol is IMethodSymbol { Name: "Dispose" })
            {
                // Dispose called through IDisposable gets the interface rule, and Dispose on
                // Document gets the document rule. Dispose on any other concrete type goes on to
                // the owner checks.
                if (type.SpecialType == SpecialType.System_IDisposable)
                    return InterfaceDisposeRule;
                if (IsDocument(type))
                    return DocDisposeRule;
            }
            // The owner's rule is computed here but applied only after the reflection, UI and
            // application exemptions. A TypeInfo member listed in TypeAllowedMembers therefore
            // returns null, although its owner's namespace rule is reflection.
            var owner = TypeRule(type);
            var metadata = MetadataName(type);
            var name = symbol.Name;
            // The test is a substring match on the member name. Any member containing `Unsafe` on
            // a non-Autodesk type is refused, a program's own class included. Anonymous and tuple
            // members are spared, since their names come from the program.
            if (name.Contains("Unsafe", StringComparison.Ordinal) && !metadata.StartsWith("Autodesk.", StringComparison.Ordinal) && !type.IsAnonymousType && !type.IsTupleType)
                return "unsafe";
            if (metadata == "System.Globalization.DateTimeFormatInfo" && name == "SetAllDateTimePatterns")
                return GlobalizationSetterRule;
            // Members of Type, TypeInfo and MemberInfo pass only when listed in
            // TypeAllowedMembers: `t.Name` passes, and `t.GetMethods()` gets reflection.
            if (metadata == "System.Type" || metadata == "System.Reflection.TypeInfo" || metadata == "System.Reflection.MemberInfo")
                return TypeAllowedMembers.Contains(name) ? null : "reflection";
            // GetType on object is allowed, and what can be done with the returned Type is then
            // limited by the test above.
            if (metadata == "System.Object" && name == "GetType")
                return null;
            // Every Autodesk.Revit.UI member is decided by its qualified name. RequestViewChange
            // gets the view rule, a listed member passes, and anything else, such as
            // TaskDialog.Show, is refused as UI.
            if (metadata.StartsWith("Autodesk.Revit.UI", StringComparison.Ordinal))
                return ViewSwitchMembers.Contains(metadata + "." + name)
                    ? OpenViewRule
                    : UiAllowedMembers.Contains(metadata + "." + name)
                        ? null : "UI (modal prompts, commands and document switching are the host's)";
            // Application members pass only when listed, as VersionNumber is. OpenDocumentFile
            // gets the envelope rule here, before the Revit member lists below are reached.
            if (metadata == "Autodesk.Revit.ApplicationServices.Application")
                // a read of the session's version or locale: the answer is never a document, and
                // every other member of the class opens or saves one
                return ApplicationAllowedMembers.Contains(name) ? null
                    : "revit envelope (documents, events and files are the host's)";
            // Past the member exemptions, a blocked owner type blocks every member, so any member
            // of a System.IO type returns file.
            if (owner != null)
                return owner;
            // The remaining Revit checks run only when the owner's type rule was null, in this
            // order: family loading, qualified entries, blocked member names, then file prefixes.
            if (metadata.StartsWith("Autodesk.Revit", StringComparison.Ordinal))
            {
                if (LoadFamilyMembers.Contains(name))
                    return LoadFamilyRule;
                if (RevitBlockedQualified.TryGetValue(metadata + "." + name, out var reason))
                    return reason;
                // A name listed in RevitBlockedMembers is refused on any Revit type, so
                // Document.Save and a Save method on any other Revit class get the same rule.
                if (RevitBlockedMembers.Contains(name))
                    return "file / revit envelope";
                // The prefixes match the start of the name only. ExportImage is refused, while a
                // name that contains Export later, such as CanExport, is not.
                foreach (var prefix in RevitFileMemberPrefixes)
                    if (name.StartsWith(prefix, StringComparison.Ordinal))
                        return "file";
            }
            // Members of types that are neither listed nor blocked default to allowed.
            return null;
        }

        /// <summary>
        /// Cached per type symbol. A miss computes the rule and stores it, null answers included,
        /// so a repeated allowed type is not recomputed.
        /// </summary>
        static string? TypeRule(ITypeSymbol type)
            => TypeRules.TryGetValue(type, out var cached) ? cached.Rule : StoreTypeRule(type);

        static string? StoreTypeRule(ITypeSymbol type)
        {
            var rule = TypeRuleUncached(type);
            // AddOrUpdate replaces an entry instead of failing when the same type was stored in
            // the meantime.
            TypeRules.AddOrUpdate(type, new TypeRuleAnswer { Rule = rule });
            return rule;
        }

        /// <summary>
        /// The structural checks come first, so a generic or array over a blocked type inherits
        /// that type's rule: `List&lt;FileInfo&gt;` is file through its type argument, and
        /// `Stream[]` through its element type.
        /// </summary>
        static string? TypeRuleUncached(ITypeSymbol type)
        {
            switch (type)
            {
                case IPointerTypeSymbol or IFunctionPointerTypeSymbol:
                    return "unsafe";
                case IDynamicTypeSymbol:
                    return "dynamic";
                case IArrayTypeSymbol array:
                    // a Stream[] argument is refused exactly as a `Stream` one is
                    return TypeRule(array.ElementType);
                case INamedTypeSymbol named:
                    // Only type arguments are inspected here. The generic definition itself falls
                    // through to the name checks below, so `Lazy<int>` reaches BlockedTypes as
                    // System.Lazy`1.
                    if (named.IsGenericType)
                        foreach (var argument in named.TypeArguments)
                            if (TypeRule(argument) is { } argumentRule)
                                return argumentRule;
                    break;
            }
            var metadata = MetadataName(type);
            // object and Type are allowed outright, and Stopwatch is allowed through AllowedTypes
            // before its System.Diagnostics namespace can refuse it.
            if (metadata == "System.Type" || metadata == "System.Object" || AllowedTypes.Contains(metadata))
                return null;
            // An exact metadata-name entry decides the type before its namespace is consulted.
            if (BlockedTypes.TryGetValue(metadata, out var blocked))
                return blocked;
            // A nested type inherits its containing type's rule, so `Environment.SpecialFolder`
            // gets environment.
            if (type.ContainingType is { } nestedInType && TypeRule(nestedInType) is { } nested)
                return nested;
            // the Revit UI and application types are decided member by member, not by namespace
            if (metadata.StartsWith("Autodesk.Revit.UI", StringComparison.Ordinal)
                || metadata == "Autodesk.Revit.ApplicationServices.Application")
                return null;
            // Anything else is judged by its namespace. The global namespace displays as `<global
            // namespace>` and matches no prefix.
            var ns = type.ContainingNamespace?.ToDisplayString() ?? string.Empty;
            return NamespaceRule(ns);
        }

        static string? NamespaceRule(string ns)
        {
            // Prefixes match whole namespace segments: System.IO and System.IO.Compression both
            // match System.IO, while a namespace spelled System.IOx would not.
            foreach (var (prefix, rule) in BlockedNamespaces)
                if (ns == prefix || ns.StartsWith(prefix + ".", StringComparison.Ordinal))
                    // what a program uses of Autodesk.Revit.UI and the application services is
                    // decided member by member (UiAllowedMembers, ApplicationAllowedMembers)
                    return prefix is "Autodesk.Revit.UI" or "Autodesk.Revit.ApplicationServices" ? null : rule;
            return null;
        }

        /// <summary>
        /// Builds the CLR-style name from the original definition, so nested types join with `+`
        /// and generics keep their arity. `Dictionary&lt;string, int&gt;.Enumerator` becomes
        /// System.Collections.Generic.Dictionary`2+Enumerator.
        /// </summary>
        static string MetadataName(ITypeSymbol type)
        {
            var definition = type.OriginalDefinition;
            var ns = definition.ContainingNamespace?.ToDisplayString();
            // A nested type takes its container's full name as the qualifier. Top-level types in
            // the global namespace get no qualifier.
            var qualifier = definition.ContainingType is not null ? MetadataName(definition.ContainingType) + "+"
                : string.IsNullOrEmpty(ns) || ns == "<global namespace>" ? "" : ns + ".";
            return qualifier + definition.MetadataName;
        }

        static string Short(string s)
        {
            s = s.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
            // Line breaks become spaces, and text longer than 160 characters is cut to its first
            // 157 plus `...`, so every match is one line of at most 160 characters.
            return s.Length <= 160 ? s : s[..157] + "...";
        }

        /// <summary>
        /// Same rule and match means the same finding. The first occurrence is kept and the list is
        /// capped at 50.
        /// </summary>
        internal static List<ScreenFinding> Dedupe(List<ScreenFinding> findings)
            => findings.GroupBy(f => (f.Rule, f.Match)).Select(g => g.First()).Take(50).ToList();

        /// <summary>Facts about a program submitted to the screen: what a receipt records in the trace.</summary>
        public static ScreenFacts Facts(SyntaxNode body, SemanticModel model)
        {
            // Reasons form a bounded, ordered set: Add ignores duplicates and anything past the
            // tenth reason.
            var reasons = new List<string>();
            void Add(string why)
            {
                if (reasons.Count < 10 && !reasons.Contains(why))
                    reasons.Add(why);
            }
            // The try covers the whole walk, so a failure keeps the reasons found so far and adds
            // the failure as one more reason, if fewer than ten are held.
            try
            {
                foreach (var node in body.DescendantNodesAndSelf())
                {
                    BigStack.CheckDeadline();
                    switch (node)
                    {
                        case AssignmentExpressionSyntax assignment:
                            // A tuple target yields each of its elements, so `(a.Name, b.Pinned) =
                            // (x, y)` checks both setters.
                            foreach (var target in WriteTargets(assignment.Left))
                                CheckWrite(target, model, Add);
                            break;
                        // Increment and decrement write their operand just as an assignment does.
                        case PostfixUnaryExpressionSyntax { } post when post.IsKind(SyntaxKind.PostIncrementExpression) || post.IsKind(SyntaxKind.PostDecrementExpression):
                            CheckWrite(post.Operand, model, Add);
                            break;
                        case PrefixUnaryExpressionSyntax { } pre when pre.IsKind(SyntaxKind.PreIncrementExpression) || pre.IsKind(SyntaxKind.PreDecrementExpression):
                            CheckWrite(pre.Operand, model, Add);
                            break;
                        // A call is classified by its bound method, or by the first candidate when
                        // binding is ambiguous.
                        case InvocationExpressionSyntax invocation when Bound(model, invocation) is IMethodSymbol called:
                            CheckMethod(called, invocation, Add);
                            break;
                        // referenced as a delegate without being called
                        case MemberAccessExpressionSyntax or IdentifierNameSyntax when node.Parent is not InvocationExpressionSyntax { } asCallee || asCallee.Expression != node:
                            // the outermost member of a chained access is the one to classify: binding its
                            // parts separately would check `DateTime` for `DateTime.Now.Ticks`
                            if (node is IdentifierNameSyntax && node.Parent is MemberAccessExpressionSyntax { } chained && chained.Name == node)
                                break;
                            // The outermost access binds to the member it names: `DateTime.Now`
                            // binds to the Now property, and a method group passed as a delegate
                            // binds to its method.
                            switch (Bound(model, node))
                            {
                                case IMethodSymbol method: CheckMethod(method, node, Add); break;
                                // a clock or identity read
                                case IPropertySymbol property when property.ContainingType is not null && NonDeterministicMembers.Contains(MetadataName(property.ContainingType) + "." + property.Name):
                                    Add("non-deterministic: " + property.ContainingType.Name + "." + property.Name);
                                    break;
                                // live state by type alone: where the type's own read does not appear.
                                case INamedTypeSymbol type when NonDeterministicTypes.Contains(MetadataName(type)):
                                    // In `Random.Shared.Next()` the receiver `Random` is the
                                    // access's expression, not its name, so it is bound here to
                                    // the Random type and recorded, although Shared itself is in
                                    // no list.
                                    Add("non-deterministic: " + type.Name);
                                    break;
                            }
                            break;
                        // constructing a random source or a stopwatch
                        case ObjectCreationExpressionSyntax or ImplicitObjectCreationExpressionSyntax
                            when model.GetTypeInfo(node).Type is INamedTypeSymbol created && NonDeterministicTypes.Contains(MetadataName(created)):
                            Add("non-deterministic: " + created.Name);
                            // A seeded `new Random(1)` is recorded just as an unseeded one is,
                            // since only the constructed type is checked.
                            break;
                    }
                    // `dynamic` mentions no host type the screens above see: a late-bound call to a
                    // host setter is the one escape that leaves no name
                    if (node is ExpressionSyntax { } expr && model.GetTypeInfo(expr).Type is IDynamicTypeSymbol)
                        Add("dynamic");
                }
            }
            catch (Exception ex)
            {
                // a pass that could not finish is recorded, not hidden
                Add("the facts pass failed (" + ex.GetType().Name + ")");
            }
            // The flag passed first is true exactly when at least one reason was recorded.
            return new ScreenFacts(reasons.Count > 0, reasons);
        }

        /// <summary>
        /// Returns the bound symbol, else the first candidate, and null when nothing binds.
        /// </summary>
        static ISymbol? Bound(SemanticModel model, SyntaxNode node)
        {
            var info = model.GetSymbolInfo(node);
            return info.Symbol ?? info.CandidateSymbols.FirstOrDefault();
        }

        /// <summary>Every expression a node writes through: an assignment's target tuple decomposes.</summary>
        static IEnumerable<ExpressionSyntax> WrittenBy(SyntaxNode node) => node switch
        {
            AssignmentExpressionSyntax assignment => WriteTargets(assignment.Left),
            PostfixUnaryExpressionSyntax { } post when post.IsKind(SyntaxKind.PostIncrementExpression) || post.IsKind(SyntaxKind.PostDecrementExpression) => [post.Operand],
            PrefixUnaryExpressionSyntax { } pre when pre.IsKind(SyntaxKind.PreIncrementExpression) || pre.IsKind(SyntaxKind.PreDecrementExpression) => [pre.Operand],
            _ => [],
        };

        /// <summary>The expressions an assignment's left-hand side takes a value into.</summary>
        static IEnumerable<ExpressionSyntax> WriteTargets(ExpressionSyntax left)
        {
            // Nested tuples flatten, so `((a.X, b), c.Y) = ...` yields a.X, b and c.Y in order.
            switch (left)
            {
                case TupleExpressionSyntax tuple:
                    foreach (var element in tuple.Arguments)
                        foreach (var inner in WriteTargets(element.Expression))
                            yield return inner;
                    break;
                case DeclarationExpressionSyntax:
                    // deconstruction creating new variables writes no host state
                    break;
                default:
                    // Any other left-hand side, a member access, name or element access, is itself
                    // the write target.
                    yield return left;
                    break;
            }
        }

        /// <summary>
        /// A write is judged by the property it binds to. Writes to fields and locals add nothing
        /// here unless the target's type is dynamic.
        /// </summary>
        static void CheckWrite(ExpressionSyntax target, SemanticModel model, Action<string> add)
        {
            if (Bound(model, target) is IPropertySymbol { ContainingType: { } owner } property)
                CheckSetter(owner, property.Name, add);
            // a late-bound write binds to no host symbol anywhere in the tree
            if (model.GetTypeInfo(target).Type is IDynamicTypeSymbol)
                add("dynamic");
        }

        static void CheckSetter(INamedTypeSymbol type, string property, Action<string> add)
        {
            // Writes to types outside the element family, and to any View, record nothing, so a
            // property write on a View subclass passes silently.
            if (!ElementBound(type) || IsView(type))
                return;
            // JoinType and ElementsAtJoin are reported as non-observable before the
            // observed-setter list is consulted.
            if (property == "JoinType" || property == "ElementsAtJoin")
            {
                add("non-observable edit: " + type.Name + "." + property);
                return;
            }
            // Any other setter is recorded unless its name is in ObservedSetters: `elem.Pinned =
            // true` passes, and a write to a property with any other name is recorded with the
            // type's short name.
            if (!ObservedSetters.Contains(property))
                add("property write: " + type.Name + "." + property);
        }

        /// <summary>
        /// Classifies a called or referenced method in order: non-deterministic sources first,
        /// then, for Revit-owned methods only, non-observable edits, property accessors, Parameter
        /// members and unlisted host-side mutators.
        /// </summary>
        static void CheckMethod(IMethodSymbol m, SyntaxNode node, Action<string> add)
        {
            if (m.ContainingType is not { } owner)
                return;
            var owning = MetadataName(owner);
            // Every method of Random or Stopwatch counts, as do the listed members of other types.
            // `Guid.NewGuid` is matched as System.Guid.NewGuid.
            if (NonDeterministicTypes.Contains(owning) || NonDeterministicMembers.Contains(owning + "." + m.Name))
            {
                add("non-deterministic: " + owner.Name + "." + m.Name);
                return;
            }
            // only the Revit API is known: library and BCL calls run against memory the host never reads back
            if (!owning.StartsWith("Autodesk.Revit.", StringComparison.Ordinal))
                return;
            // NonObservableMembers matches by method name on any Revit type, while
            // NonObservableQualified matches by short type name plus method. SlabEdge.AddSegment
            // is recorded, but an AddSegment on a class not listed there is not.
            if (NonObservableMembers.Contains(m.Name)
                || NonObservableQualified.Contains(owner.Name + "." + m.Name))
            {
                add("non-observable edit: " + owner.Name + "." + m.Name);
                return;
            }
            switch (m.MethodKind)
            {
                // A property getter, reached as a method, records nothing.
                case MethodKind.PropertyGet:
                    return;
                case MethodKind.PropertySet:
                    // AssociatedSymbol gives the property name. Without it, `set_Name` loses its
                    // prefix and becomes Name.
                    CheckSetter(owner, m.AssociatedSymbol?.Name ?? m.Name.Replace("set_", "", StringComparison.Ordinal), add);
                    return;
            }
            // every Parameter accessor is a read except the setters and SetValueString, all observed
            if (owning == "Autodesk.Revit.DB.Parameter")
            {
                // Parameter members pass when their names look like getters or they are listed as
                // observed. Set and AsString pass, and any other name is recorded as unlisted.
                if (!Getter(m.Name) && !ObservedParameterMembers.Contains(m.Name))
                    add("unlisted mutator: Parameter." + m.Name);
                return;
            }
            // Host-side means a Document, a non-View Element subclass, a Creation type, or a
            // static Utils class whose method takes a Document, Element, ElementId, or a generic
            // over Element or ElementId. Calls outside this set record nothing.
            var hostSide = IsDocument(owner) || (DerivesFrom(owner, "Autodesk.Revit.DB.Element") && !IsView(owner))
                || owning.StartsWith("Autodesk.Revit.Creation.", StringComparison.Ordinal)
                // a static helper class whose name ends in "Utils" edits the element it is handed
                || (owner.IsStatic && owner.Name.EndsWith("Utils", StringComparison.Ordinal) && TakesModel(m));
            if (!hostSide)
                return;
            // Getter-like names, observed mutators and every method of an observed utility class
            // pass, so ElementTransformUtils.MoveElement records nothing.
            if (Getter(m.Name) || ObservedMutators.Contains(m.Name) || ObservedUtilities.Contains(owner.Name))
                return;
            // Creation-namespace methods starting with New pass, such as NewFamilyInstance on the
            // creation document.
            if (owning.StartsWith("Autodesk.Revit.Creation.", StringComparison.Ordinal) && m.Name.StartsWith("New", StringComparison.Ordinal))
                return;
            // Static Create factories pass on any host-side type, so `Wall.Create(...)` records
            // nothing. AssemblyInstance.Create has already been recorded through
            // NonObservableQualified.
            if (m.IsStatic && m.Name.StartsWith("Create", StringComparison.Ordinal))
                return;
            // Whatever remains is recorded with the owner's short name, such as an instance method
            // on an Element subclass whose name appears in no list.
            add("unlisted mutator: " + owner.Name + "." + m.Name);
        }

        // every member the list decides by name alone -- getters, disposals, equality, copies and extractions
        static bool Getter(string name) => name is "Equals" or "ToString" or "GetHashCode" or "Dispose" or "Evaluate"
            || new[] { "Get", "get_", "Is", "Has", "Can", "Are", "Lookup", "Find", "Contains", "Validate" }
                .Any(p => name.StartsWith(p, StringComparison.Ordinal));

        /// <summary>The parameter list names a Document or an Element: the type qualifies as host-side document API.</summary>
        static bool TakesModel(IMethodSymbol m) => m.Parameters.Any(p =>
            p.Type is INamedTypeSymbol t && (IsDocument(t) || DerivesFrom(t, "Autodesk.Revit.DB.Element")
                || MetadataName(t) == "Autodesk.Revit.DB.ElementId"
                || t.IsGenericType && t.TypeArguments.Any(a => a is INamedTypeSymbol g && (MetadataName(g) == "Autodesk.Revit.DB.ElementId" || DerivesFrom(g, "Autodesk.Revit.DB.Element")))));

        static bool IsDocument(INamedTypeSymbol t) => MetadataName(t) == "Autodesk.Revit.DB.Document";

        /// <summary>
        /// Any class that reaches View along its base-type chain, View itself included.
        /// </summary>
        static bool IsView(INamedTypeSymbol t) => DerivesFrom(t, "Autodesk.Revit.DB.View");

        /// <summary>
        /// The types whose property writes CheckSetter considers: Element and its subclasses,
        /// Document, Location and its subclasses, and the two curtain types matched by exact name.
        /// </summary>
        static bool ElementBound(INamedTypeSymbol t) => DerivesFrom(t, "Autodesk.Revit.DB.Element")
            || IsDocument(t) || DerivesFrom(t, "Autodesk.Revit.DB.Location")
            || MetadataName(t) is "Autodesk.Revit.DB.CurtainGrid" or "Autodesk.Revit.DB.CurtainCell";

        /// <summary>
        /// Walks the base-type chain by metadata name, the type itself included. Interfaces are
        /// never visited.
        /// </summary>
        static bool DerivesFrom(INamedTypeSymbol t, string metadataName)
        {
            for (var cursor = (INamedTypeSymbol?)t; cursor is not null; cursor = cursor.BaseType)
                if (MetadataName(cursor) == metadataName)
                    return true;
            return false;
        }

        /// <summary>Namespaces refused as a whole, with their rule.</summary>
        static readonly (string prefix, string rule)[] BlockedNamespaces =
        [
            ("System.IO", "file"), ("System.Net", "network"), ("Microsoft.Win32", "registry"),
            ("System.Reflection", "reflection"), ("System.Runtime", "interop/runtime"),
            ("System.Threading", "threading"), ("System.Security", "crypto/security"),
            ("System.Diagnostics", "process"), ("System.Linq.Expressions", "reflection"),
            ("System.Resources", "reflection"), ("System.CodeDom", "reflection"),
            ("System.Timers", "threading"), ("System.Windows", "UI"),
            ("Microsoft.CodeAnalysis", "reflection"), ("DraraNex", "host internals"),
            // decided member by member rather than by the namespace (see NamespaceRule)
            ("Autodesk.Revit.UI", "UI"), ("Autodesk.Revit.ApplicationServices", "revit envelope"),
        ];

        /// <summary>Namespaces decided type by type rather than as a whole.</summary>
        static readonly HashSet<string> DecidedPerType = new(StringComparer.Ordinal)
        {
            "System.Diagnostics",
        };

        /// <summary>The host-provided Stopwatch: the screen otherwise forbids the whole System.Diagnostics namespace, Process included.</summary>
        static readonly HashSet<string> AllowedTypes = new(StringComparer.Ordinal)
        {
            "System.Diagnostics.Stopwatch",
        };

        /// <summary>Member type by member type where the namespace is not everything.</summary>
        static readonly Dictionary<string, string> BlockedTypes = new(StringComparer.Ordinal)
        {
            ["System.Diagnostics.Process"] = "process", ["System.Diagnostics.ProcessStartInfo"] = "process",
            ["System.Diagnostics.Debugger"] = "process", ["System.Diagnostics.EventLog"] = "process",
            ["System.Activator"] = "reflection", ["System.AppDomain"] = "reflection", ["System.AppContext"] = "reflection",
            ["System.Environment"] = "environment", ["System.GC"] = "runtime", ["System.Console"] = "process",
            ["System.Buffer"] = "unsafe", ["System.TypedReference"] = "unsafe", ["System.ArgIterator"] = "unsafe",
            ["System.RuntimeTypeHandle"] = "reflection", ["System.RuntimeMethodHandle"] = "reflection",
            ["System.RuntimeFieldHandle"] = "reflection", ["System.ModuleHandle"] = "reflection",
            ["System.Delegate"] = "reflection", ["System.MulticastDelegate"] = "reflection",
            ["System.Lazy`1"] = "threading", ["System.Lazy`2"] = "threading", ["System.Progress`1"] = "threading",
            ["System.TimeProvider"] = "threading", ["System.Numerics.Vector"] = "unsafe", ["System.Numerics.Vector`1"] = "unsafe",
            ["System.Buffers.ArrayPool`1"] = "unsafe", ["System.Buffers.MemoryPool`1"] = "unsafe",
            // the one transaction is the host's: every other could seal the task's edits mid-run
            ["Autodesk.Revit.DB.Transaction"] = "transaction (the host opens the one Transaction)",
            ["Autodesk.Revit.DB.TransactionGroup"] = "transaction (the host opens the one Transaction)",
            // registry state that outlives the command and runs host-side later
            ["Autodesk.Revit.DB.UpdaterRegistry"] = "revit envelope (outlives the command)",
            ["Autodesk.Revit.DB.ExternalService.ExternalServiceRegistry"] = "revit envelope (outlives the command)",
            // documents are the host's: reading a file's metadata or renaming a project is what the host does.
            ["Autodesk.Revit.DB.BasicFileInfo"] = "file",
            ["Autodesk.Revit.DB.ModelPathUtils"] = "file",
            ["Autodesk.Revit.DB.TransmissionData"] = "file",
            ["Autodesk.Revit.DB.WorksharingUtils"] = "revit envelope",
            ["Autodesk.Revit.DB.OpenOptions"] = "file",
            ["Autodesk.Revit.DB.SaveAsOptions"] = "file",
            ["Autodesk.Revit.DB.SaveOptions"] = "file",
        };
        /// <summary>Read-only reflection members a program may use on a type.</summary>
        static readonly HashSet<string> TypeAllowedMembers = new(StringComparer.Ordinal)
        {
            "Name", "FullName", "Namespace", "IsAssignableFrom", "IsInstanceOfType", "IsSubclassOf",
            "BaseType", "IsClass", "IsEnum", "IsInterface", "IsValueType", "IsAbstract", "IsGenericType",
            "ToString", "Equals", "GetHashCode", "op_Equality", "op_Inequality",
        };
        /// <summary>The members of the host's UI surface a program may use: everything else in the namespaces stays refused.</summary>
        static readonly HashSet<string> UiAllowedMembers = new(StringComparer.Ordinal)
        {
            // a program may inspect the session and manage its selection
            "Autodesk.Revit.UI.UIDocument.Document", "Autodesk.Revit.UI.UIDocument.Selection",
            "Autodesk.Revit.UI.UIDocument.ActiveView", "Autodesk.Revit.UI.UIDocument.ActiveGraphicalView",
            "Autodesk.Revit.UI.UIDocument.ShowElements", "Autodesk.Revit.UI.UIDocument.RefreshActiveView",
            "Autodesk.Revit.UI.UIDocument.GetOpenUIViews",
            "Autodesk.Revit.UI.Selection.Selection.GetElementIds", "Autodesk.Revit.UI.Selection.Selection.SetElementIds",
            "Autodesk.Revit.UI.Selection.Selection.GetReferences", "Autodesk.Revit.UI.Selection.Selection.SetReferences",
            "Autodesk.Revit.UI.UIView.ZoomToFit", "Autodesk.Revit.UI.UIView.GetZoomCorners", "Autodesk.Revit.UI.UIView.ViewId",
        };

        /// <summary>
        /// RequestViewChange is the one UI member that RuleFor answers with the open-view rule
        /// instead of the generic UI refusal.
        /// </summary>
        static readonly HashSet<string> ViewSwitchMembers = new(StringComparer.Ordinal)
        {
            "Autodesk.Revit.UI.UIDocument.RequestViewChange",
        };
        /// <summary>Session reads of the application object: versions, language and tolerances.</summary>
        static readonly HashSet<string> ApplicationAllowedMembers = new(StringComparer.Ordinal)
        {
            "VersionNumber", "VersionName", "VersionBuild", "SubVersionNumber", "Language",
            "ShortCurveTolerance", "VertexTolerance", "AngleTolerance", "Create", "IsValidObject",
        };
        /// <summary>Export, save-as and print members inside the Revit envelope, caught by name alone.</summary>
        static readonly string[] RevitFileMemberPrefixes = ["Export", "SaveAs", "SaveToProjectAsImage", "Print"];
        /// <summary>Document, file and command members that belong to the host's control.</summary>
        static readonly HashSet<string> RevitBlockedMembers = new(StringComparer.Ordinal)
        {
            "Save", "Close", "Import", "Link", "LoadFamily", "LoadFamilySymbol", "EditFamily", "Reload",
            "ReloadFrom", "LoadFrom", "SaveCloudModel", "SynchronizeWithCentral", "ReloadLatest",
            "EnableWorksharing", "PostFailure", "OpenDocumentFile", "OpenAndActivateDocument",
            "PostCommand", "PurgeReleasedAPIObjects", "WriteJournalComment", "CopyModel", "NewProjectDocument",
            "NewFamilyDocument", "NewProjectTemplateDocument",
            "OpenSharedParameterFile",
        };
        /// <summary>The Document members that load library geometry into the project the host owns.</summary>
        static readonly HashSet<string> LoadFamilyMembers = new(StringComparer.Ordinal)
        {
            "LoadFamily", "LoadFamilySymbol",
        };

        /// <summary>Revit API entry points blocked by their qualified name, with their reason.</summary>
        static readonly Dictionary<string, string> RevitBlockedQualified = new(StringComparer.Ordinal)
        {
            ["Autodesk.Revit.DB.Analysis.ViewSystemsAnalysisReport.RequestSystemsAnalysis"] = "process (starts an analysis the code cannot wait for)",
            ["Autodesk.Revit.DB.Analysis.ViewHVACLoadsReport.RunLoadsAnalysis"] = "process (starts an analysis the code cannot wait for)",
        };
        /// <summary>Blocked type names written without a usable using line: structured findings the retry can act on.</summary>
        static readonly Dictionary<string, string> UnresolvedNames = new(StringComparer.Ordinal)
        {
            ["Process"] = "process", ["ProcessStartInfo"] = "process", ["File"] = "file", ["Directory"] = "file",
            ["FileInfo"] = "file", ["DirectoryInfo"] = "file", ["FileStream"] = "file", ["StreamWriter"] = "file",
            ["Registry"] = "registry", ["RegistryKey"] = "registry", ["Assembly"] = "reflection", ["Activator"] = "reflection",
            ["Thread"] = "threading", ["ThreadPool"] = "threading", ["Task"] = "threading", ["Parallel"] = "threading",
            ["Marshal"] = "interop/runtime", ["DllImport"] = "P/Invoke", ["LibraryImport"] = "P/Invoke", ["WebClient"] = "network",
            ["HttpClient"] = "network", ["WebRequest"] = "network", ["Socket"] = "network", ["TcpClient"] = "network", ["UdpClient"] = "network",
            ["Environment"] = "environment", ["AppDomain"] = "reflection", ["Aes"] = "crypto/security", ["RSA"] = "crypto/security",
            ["SHA256"] = "crypto/security", ["MD5"] = "crypto/security", ["Console"] = "process",
            ["TaskDialog"] = "UI", ["MessageBox"] = "UI",
        };

        // prefixes of fully qualified names written in the source
        static readonly (string prefix, string rule)[] TextPrefixes =
        [
            ("System.IO.", "file"), ("System.Net.", "network"), ("System.Diagnostics.Process", "process"),
            ("Microsoft.Win32.", "registry"), ("System.Reflection.", "reflection"), ("System.Runtime.", "interop/runtime"),
            ("System.Threading.", "threading"), ("System.Security.", "crypto/security"), ("System.Environment", "environment"),
            ("System.Activator", "reflection"), ("System.Linq.Expressions.", "reflection"), ("System.AppDomain", "reflection"),
            ("System.Diagnostics.Debugger", "process"),
        ];

        /// <summary>A cached type rule; a null rule is cached too.</summary>
        sealed class TypeRuleAnswer { public string? Rule; }
        /// <summary>
        /// Keys are held weakly, so cached answers live only as long as the symbols they describe.
        /// </summary>
        static readonly ConditionalWeakTable<ITypeSymbol, TypeRuleAnswer> TypeRules = [];

        /// <summary>The Autodesk.Revit.DB methods whose edit raises no observable callback.</summary>
        static readonly HashSet<string> NonObservableMembers = new(StringComparer.Ordinal)
        {
            "SetCompoundStructure", "Paint", "RemovePaint", "AutoJoinElements", "JoinGeometry", "UnjoinGeometry",
            "SwitchJoinOrder", "AddInstanceVoidCut", "RemoveInstanceVoidCut", "AddCutBetweenSolids",
            "RemoveCutBetweenSolids", "AddAttachment", "RemoveAttachment", "NewOpening", "AddGridLine", "AddMullions",
            "CreateParts", "DivideParts", "SetEntity", "DeleteEntity", "DeleteSubelements", "SetShape",
            "AddCoping", "RemoveCoping", "set_JoinType", "set_ElementsAtJoin",
            "AssociateWithGlobalParameter", "DissociateFromGlobalParameter", "AssociateElementParameterToFamilyParameter",
        };

        /// <summary>The Autodesk.Revit.DB.Parameter members the host observes (SetValueString included).</summary>
        static readonly HashSet<string> ObservedParameterMembers = new(StringComparer.Ordinal)
        {
            "Set", "SetValueString", "ClearValue", "SetMultiple",
            "AsDouble", "AsDoubleInForgeStorageUnit", "AsElementId", "AsInteger", "AsString", "AsValueString",
        };

        /// <summary>Edits that are not observed on particular classes only: qualified entries.</summary>
        static readonly HashSet<string> NonObservableQualified = new(StringComparer.Ordinal)
        {
            "CurtainGridLine.AddSegment", "CurtainGridLine.RemoveSegment", "HostedSweep.AddSegment", "HostedSweep.RemoveSegment",
            "SlabEdge.AddSegment", "Fascia.AddSegment", "Gutter.AddSegment", "AssemblyInstance.Create",
        };

        /// <summary>Element methods the host raises the change callbacks for.</summary>
        static readonly HashSet<string> ObservedMutators = new(StringComparer.Ordinal)
        {
            "ChangeTypeId", "flipFacing", "flipHand", "Flip", "AllowWallJoinAtEnd", "DisallowWallJoinAtEnd",
            "Duplicate", "Activate", "Delete", "Regenerate", "Move", "Rotate",
        };

        /// <summary>The host setters whose assignment Revit observes.</summary>
        static readonly HashSet<string> ObservedSetters = new(StringComparer.Ordinal)
        {
            "Symbol", "WallType", "FloorType", "RoofType", "Name", "Pinned", "Curve", "Point", "Elevation",
        };

        /// <summary>The Revit static helpers whose methods modify the host's elements and that are observed by name alone.</summary>
        static readonly HashSet<string> ObservedUtilities = new(StringComparer.Ordinal)
        {
            "ElementTransformUtils",
        };

        /// <summary>Generation-time state: the clock, fresh identities and the user's selection.</summary>
        static readonly HashSet<string> NonDeterministicMembers = new(StringComparer.Ordinal)
        {
            "System.DateTime.Now", "System.DateTime.UtcNow", "System.DateTime.Today",
            "System.DateTimeOffset.Now", "System.DateTimeOffset.UtcNow",
            "System.Guid.NewGuid", "System.Environment.TickCount", "System.Environment.TickCount64",
            // the view the UI shows follows the user's selection, whoever opened the program
            "Autodesk.Revit.UI.Selection.Selection.SetElementIds", "Autodesk.Revit.UI.Selection.Selection.SetReferences",
        };

        /// <summary>
        /// Facts records any mention of these types as non-deterministic, whether constructed,
        /// named or called. Stopwatch stays allowed by the screen through AllowedTypes while still
        /// being recorded here.
        /// </summary>
        static readonly HashSet<string> NonDeterministicTypes = new(StringComparer.Ordinal)
        {
            "System.Random", "System.Diagnostics.Stopwatch",
        };

        /// <summary>A finding this pass names itself, for its own messages.</summary>
        static void Refuse(string rule, SyntaxNode node, string? match = null, List<ScreenFinding>? findings = null)
            => findings!.Add(new ScreenFinding(rule, Short(match ?? node.ToString())));
    }
}
