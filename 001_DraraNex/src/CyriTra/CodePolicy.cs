/*
 * Checks one method body against a host policy by running one Walker over it twice. The syntax
 * pass resolves each expression, foreach and deconstruction to symbols and types. The operation
 * pass then catches uses the syntax only implies, such as operator methods, conversions,
 * using-disposal and property writes. Both passes feed CheckSymbol and CheckType, which share a
 * visited set, and Add, which drops repeated rule/match pairs. An exception during the walk
 * becomes one finding instead of escaping. Result splits the findings by layer and mode, and
 * RefusalText turns a list of findings into a short message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;

namespace CyriTra
{
    public static class CodePolicy
    {
        /// <summary>
        /// MaxFindings caps the kept list and the shadow list separately in Result. MaxInText caps
        /// how many distinct matches RefusalText names before it counts the rest.
        /// </summary>
        const int MaxFindings = 50;
        const int MaxInText = 5;

        /// <summary>Check one method body.</summary>
        public static PolicyResult Check(SyntaxNode body, SemanticModel model, PolicyData policy,
            IEnumerable<string> consents, PolicyMode mode)
        {
            // Only a null policy is rejected here; null consents become an empty set inside the
            // Walker.
            if (policy == null) throw new ArgumentNullException(nameof(policy));
            var walker = new Walker(model, policy, consents);
            try
            {
                // Syntax runs before operations, and both share the walker's visited set. So a
                // member or type already judged in the syntax pass is skipped later, and the
                // operation pass only adds what the syntax pass could not see.
                walker.WalkSyntax(body);
                walker.WalkOperations(body);
            }
            catch (Exception ex)
            {
                // Findings gathered before the failure are kept, and the added Internal finding is
                // one that Result never moves to report-only.
                walker.Failed(ex);
            }
            return walker.Result(mode);
        }

        /// <summary>The text the Model Builder writes into the refused tool's
        /// result: violations only, no verbose list of allowed work.</summary>
        public static string RefusalText(IReadOnlyList<PolicyFinding> findings)
        {
            // An empty list yields an empty string.
            if (findings.Count == 0) return string.Empty;
            // Findings are merged by Match alone, keeping the first in list order, so one member
            // hit by two rules is shown once under the earlier rule's Why and Hint.
            var distinct = findings.GroupBy(f => f.Match, StringComparer.Ordinal).Select(g => g.First()).ToList();
            var text = new System.Text.StringBuilder("BLOCKED_API: ");
            var whys = new HashSet<string>(StringComparer.Ordinal);
            var hints = new HashSet<string>(StringComparer.Ordinal);
            // With seven distinct matches, the first five are written and the text ends with " (+2
            // more.)".
            for (int i = 0; i < distinct.Count && i < MaxInText; i++)
            {
                var f = distinct[i];
                // The first finding opens the sentence and says nothing ran. Later ones follow as
                // "Also X", and their Why is repeated only when no earlier finding used the same
                // Why, so a second net-list finding reads just "Also B.".
                if (i == 0)
                    text.Append(f.Match).Append(' ').Append(f.Why).Append(". Nothing ran.");
                else
                    text.Append(" Also ").Append(f.Match).Append(whys.Contains(f.Why) ? string.Empty : " " + f.Why).Append('.');
                whys.Add(f.Why);
                // Each distinct hint text is written once, and empty hints are skipped; Hint must
                // not be null, since its Length is read directly.
                if (f.Hint.Length > 0 && hints.Add(f.Hint)) text.Append(' ').Append(f.Hint);
            }
            if (distinct.Count > MaxInText) text.Append(" (+").Append(distinct.Count - MaxInText).Append(" more.)");
            return text.ToString();
        }

        /// <summary>A named type in the language's own metadata spelling:
        /// generic arguments and nullability omitted.</summary>
        internal static string Meta(ITypeSymbol type)
        {
            // The original definition drops constructed generic arguments while MetadataName keeps
            // the arity suffix, so List<int> gives System.Collections.Generic.List`1. Nested types
            // join their container with '+', as in Outer+Inner, and a type in the global namespace
            // gets no prefix.
            var t = type.OriginalDefinition;
            if (t.ContainingType != null) return Meta(t.ContainingType) + "+" + t.MetadataName;
            return (t.ContainingNamespace == null || t.ContainingNamespace.IsGlobalNamespace
                ? string.Empty : t.ContainingNamespace.ToDisplayString() + ".") + t.MetadataName;
        }

        // The delegate-invocation operators, by their compiled names.
        static readonly HashSet<string> DelegateOperators = new HashSet<string>(StringComparer.Ordinal)
            { "op_Equality", "op_Inequality", "op_Addition", "op_Subtraction" };

        /// <summary>
        /// Holds the state of one check: the policy, the consents as an ordinal set, the findings
        /// in discovery order, the rule/match pairs already reported and the symbols already
        /// judged. None of these sets is ever cleared.
        /// </summary>
        sealed class Walker
        {
            readonly SemanticModel _model;
            readonly PolicyData _policy;
            readonly HashSet<string> _consents;
            readonly List<PolicyFinding> _findings = new List<PolicyFinding>();
            /// <summary>
            /// Keyed on the rule and the untrimmed match, so one member reported under two rules
            /// gives two findings, while a repeat under the same rule gives none.
            /// </summary>
            readonly HashSet<(string Rule, string Match)> _seen = new HashSet<(string, string)>();
            /// <summary>
            /// Shared by members and types: CheckMember and CheckType return at once for any symbol
            /// already here, so each is judged at its first use only.
            /// </summary>
            readonly HashSet<ISymbol> _visited = new HashSet<ISymbol>(SymbolEqualityComparer.Default);

            public Walker(SemanticModel model, PolicyData policy, IEnumerable<string> consents)
            {
                _model = model;
                _policy = policy;
                // Consent keys are compared ordinally, so their case must match the policy's gate
                // keys exactly.
                _consents = new HashSet<string>(consents ?? Array.Empty<string>(), StringComparer.Ordinal);
            }

            /// <summary>The language findings against the host's policy, the
            /// host's own findings on top. Generated-named code is internal to
            /// every execution plan the host prepares; when that execution has
            /// no enforcer behind it, the host runs in report-only: a finding
            /// on a layer the host marks shadows is logged and kept off the
            /// refusal, so neutral code over the public API clears the host's
            /// own rules while generated-named code and language findings do
            /// not. Enforced execution returns all findings.</summary>
            public PolicyResult Result(PolicyMode mode)
            {
                var keep = new List<PolicyFinding>();
                var shadow = new List<PolicyFinding>();
                foreach (var f in _findings)
                {
                    // A finding is kept if its layer is Envelope or Internal, if the mode is
                    // Enforce, or if the policy does not list its layer as a shadow layer. For
                    // example, a net-list finding in a non-enforcing mode, with Net listed, moves
                    // to the shadow list as rule "report-only:net-list".
                    if (f.Layer == PolicyLayer.Envelope || f.Layer == PolicyLayer.Internal ||
                        mode == PolicyMode.Enforce || !_policy.ShadowLayers.Contains(f.Layer)) keep.Add(f);
                    else shadow.Add(f with { Rule = "report-only:" + f.Rule });
                }
                // Both lists are cut after the split, so 60 kept findings report the first 50 in
                // discovery order.
                return new PolicyResult(keep.Take(MaxFindings).ToList(), shadow.Take(MaxFindings).ToList(), _policy, mode);
            }

            public void Failed(Exception ex)
            {
                // Only the exception's type name is recorded as the match, not its message.
                Add("policy check failed", ex.GetType().Name, "Nothing ran; the host could not check this code.",
                    PolicyLayer.Internal, "stopped the check");
            }

            void Add(string rule, string match, string hint, PolicyLayer layer, string why)
            {
                // The pair is deduplicated on the raw match, while the stored match is Short's
                // trimmed, single-line form.
                if (_seen.Add((rule, match))) _findings.Add(new PolicyFinding(rule, Short(match), hint, layer, why));
            }

            /// <summary>
            /// Rebuilt on each use, so it always names the policy's current ApiName.
            /// </summary>
            string NetWhy => "is not on this host's .NET list (collections, LINQ, Math, String, System.Text.StringBuilder, DateTime, Guid, Enum, exceptions, and " + _policy.ApiName + " are)";

            // ----- syntax layer: spellings and declared metadata -----

            public void WalkSyntax(SyntaxNode body)
            {
                // Every descendant node is visited, the body itself and any nested lambdas and
                // local functions included. After the switch, every expression node is also
                // resolved through Expression, whichever case matched.
                foreach (var node in body.DescendantNodesAndSelf())
                {
                    switch (node)
                    {
                        // Any attribute in the body, including on a lambda or local function, is
                        // an Envelope finding.
                        case AttributeSyntax _:
                            Add("attribute", node.ToString(), "Remove the attribute: no recorded body needs one.", PolicyLayer.Envelope, "is refused here (attribute)");
                            break;
                        // The match is the whole declaration text, which Short then trims to 160
                        // characters.
                        case BaseTypeDeclarationSyntax _:
                        case DelegateDeclarationSyntax _:
                            Add("type declaration", node.ToString(), "The code is one method body: use local functions and anonymous types.", PolicyLayer.Envelope, "is refused here (type declaration)");
                            break;
                        // A foreach calls GetEnumerator, MoveNext, Current and possibly Dispose
                        // without spelling them, so ForEachStatementInfo is asked for them.
                        case CommonForEachStatementSyntax each:
                            ForEach(_model.GetForEachStatementInfo(each));
                            if (each is ForEachVariableStatementSyntax deconstruct)
                                Deconstruct(_model.GetDeconstructionInfo(deconstruct));
                            break;
                        // Only deconstructing assignments, such as (a, b) = pair or var (x, y) =
                        // pair, bind a Deconstruct method or conversion that no expression names.
                        case AssignmentExpressionSyntax assignment when assignment.Left is TupleExpressionSyntax || assignment.Left is DeclarationExpressionSyntax:
                            Deconstruct(_model.GetDeconstructionInfo(assignment));
                            break;
                    }
                    if (node is ExpressionSyntax expression) Expression(expression);
                }
            }

            void Expression(ExpressionSyntax e)
            {
                // A resolved symbol is checked. Failing that, every candidate of an ambiguous or
                // inaccessible binding is checked, so one refused candidate is enough for a
                // finding. Only when there is neither is the text itself inspected.
                var info = _model.GetSymbolInfo(e);
                if (info.Symbol != null) CheckSymbol(info.Symbol);
                else if (info.CandidateSymbols.Length > 0) foreach (var candidate in info.CandidateSymbols) CheckSymbol(candidate);
                else Unresolved(e);
                // Both the natural and the converted type are checked, so an implicit conversion
                // to a refused type is caught even when the expression's own type is allowed.
                var types = _model.GetTypeInfo(e);
                CheckType(types.Type);
                CheckType(types.ConvertedType);
            }

            // A reference that resolved to nothing: an invocation whose target
            // slot holds an error, or a name the compiler made no symbol of.
            void Unresolved(ExpressionSyntax e)
            {
                // A bare unresolved name X is looked up as System.X in NetHints and reported only
                // if the policy has a hint under that key. This is skipped when X is the right
                // side of a member access or qualified name.
                if (e is IdentifierNameSyntax simple)
                {
                    bool isName = e.Parent is MemberAccessExpressionSyntax access && access.Name == e ||
                                  e.Parent is QualifiedNameSyntax qualified && qualified.Right == e;
                    string written = "System." + simple.Identifier.ValueText;
                    if (!isName && _policy.NetHints.TryGetValue(written, out var hint)) Add("net-list", written, hint, PolicyLayer.Net, NetWhy);
                    return;
                }
                // Only the outermost unresolved dotted name goes on, so A.B.C yields one finding
                // rather than one each for A.B and A.B.C.
                if (!(e is QualifiedNameSyntax || e is MemberAccessExpressionSyntax) ||
                    e.Parent is QualifiedNameSyntax || e.Parent is MemberAccessExpressionSyntax) return;
                // A missing member on a resolved type is not reported here; the type is judged
                // when its own node is visited.
                if (e is MemberAccessExpressionSyntax memberAccess && _model.GetSymbolInfo(memberAccess.Expression).Symbol is ITypeSymbol) return;
                // Spaces and global:: are removed and generic arguments cut, so
                // global::System.A.B<int> becomes System.A.B. Only System. or Microsoft. names
                // made of letters, digits, dots and underscores are reported.
                string name = e.ToString().Replace("global::", string.Empty).Replace(" ", string.Empty);
                int lt = name.IndexOf('<');
                if (lt >= 0) name = name.Substring(0, lt);
                if (!name.StartsWith("System.", StringComparison.Ordinal) && !name.StartsWith("Microsoft.", StringComparison.Ordinal)) return;
                if (name.Any(ch => !char.IsLetterOrDigit(ch) && ch != '.' && ch != '_')) return;
                // When the name is a call target, its last segment is the method, so
                // System.A.B(...) is reported as System.A.
                if (e.Parent is InvocationExpressionSyntax invocation && invocation.Expression == e && name.LastIndexOf('.') > 0)
                    name = name.Substring(0, name.LastIndexOf('.'));
                Add("net-list", name, HintFor(name), PolicyLayer.Net, NetWhy);
            }

            /// <summary>
            /// Null members and conversions without a user-defined method are ignored by
            /// CheckSymbol and CheckType.
            /// </summary>
            void ForEach(ForEachStatementInfo info)
            {
                CheckSymbol(info.GetEnumeratorMethod);
                CheckSymbol(info.MoveNextMethod);
                CheckSymbol(info.CurrentProperty);
                CheckSymbol(info.DisposeMethod);
                CheckType(info.ElementType);
                CheckType(info.GetEnumeratorMethod?.ReturnType);
                CheckSymbol(info.ElementConversion.MethodSymbol);
                CheckSymbol(info.CurrentConversion.MethodSymbol);
            }

            /// <summary>
            /// Recurses into nested deconstructions, so (a, (b, c)) = x also checks the inner
            /// Deconstruct.
            /// </summary>
            void Deconstruct(DeconstructionInfo info)
            {
                CheckSymbol(info.Method);
                CheckSymbol(info.Conversion?.MethodSymbol);
                foreach (var nested in info.Nested) Deconstruct(nested);
            }

            // ----- semantic layer: what the compiler resolved -----

            public void WalkOperations(SyntaxNode body)
            {
                // A body with no operation tree throws, and Check turns that into an Internal
                // finding.
                var root = _model.GetOperation(body) ?? throw new InvalidOperationException("the method body has no operation tree");
                Visit(root);
                // Visit never recurses; the flat Descendants list reaches every node.
                foreach (var op in root.Descendants()) Visit(op);
            }

            void Visit(IOperation op)
            {
                // this, base and implicit receivers are skipped, so the enclosing type is not
                // judged through them.
                if (op is IInstanceReferenceOperation) return;
                CheckType(op.Type);
                switch (op)
                {
                    case IInvocationOperation invocation: CheckSymbol(invocation.TargetMethod); break;
                    case IObjectCreationOperation creation: CheckSymbol(creation.Constructor); break;
                    // Reads go through CheckSymbol, which uses the visited set. CheckWrite does
                    // not, so every write is checked, even to a property that was read earlier.
                    case IPropertyReferenceOperation property:
                        CheckSymbol(property.Property);
                        if (IsWrite(property)) CheckWrite(property.Property); // assignment, increment or decrement
                        break;
                    case IFieldReferenceOperation field: CheckSymbol(field.Field); break;
                    case IEventReferenceOperation eventRef:
                        CheckSymbol(eventRef.Event);
                        // Every event reference is reported under the policy's single event rule,
                        // whatever the event. The match is TypeName.EventName, without the
                        // namespace.
                        Add(_policy.EventRule.Rule, eventRef.Event.ContainingType == null ? eventRef.Event.Name : eventRef.Event.ContainingType.Name + "." + eventRef.Event.Name,
                            _policy.EventRule.Hint, _policy.EventRule.Layer, "is refused here (" + _policy.EventRule.Rule + ")");
                        break;
                    case IMethodReferenceOperation methodRef: CheckSymbol(methodRef.Method); break;
                    // Operator methods are bound only for user-defined operators; built-in
                    // operators leave them null, and CheckSymbol ignores null.
                    case IBinaryOperation binary: CheckSymbol(binary.OperatorMethod); break;
                    case IUnaryOperation unary: CheckSymbol(unary.OperatorMethod); break;
                    case ICompoundAssignmentOperation compound:
                        CheckSymbol(compound.OperatorMethod);
                        CheckSymbol(compound.InConversion.MethodSymbol);
                        CheckSymbol(compound.OutConversion.MethodSymbol);
                        break;
                    case IIncrementOrDecrementOperation step: CheckSymbol(step.OperatorMethod); break;
                    case IConversionOperation conversion:
                        CheckSymbol(conversion.OperatorMethod);
                        // A conversion to IDisposable checks the parameterless Dispose found on
                        // the operand's type or its bases.
                        if (conversion.Type?.SpecialType == SpecialType.System_IDisposable) CheckDispose(conversion.Operand.Type);
                        break;
                    case IUsingOperation usingOp: CheckDispose(usingOp.Resources.Type); break;
                    case ITypeOfOperation typeOf: CheckType(typeOf.TypeOperand); break;
                    case ISizeOfOperation sizeOf: CheckType(sizeOf.TypeOperand); break;
                    case IVariableDeclaratorOperation declarator:
                        CheckType(declarator.Symbol.Type);
                        // The declarator's parent is the declaration and its grandparent the
                        // group. Only a group under a using statement or declaration triggers the
                        // Dispose check, as with using var s = ....
                        if (declarator.Parent?.Parent is IVariableDeclarationGroupOperation group &&
                            (group.Parent is IUsingOperation || group.Parent is IUsingDeclarationOperation)) CheckDispose(declarator.Symbol.Type);
                        break;
                    // Lambdas and local functions are judged by their return and parameter types,
                    // implicitly typed lambda parameters included.
                    case IAnonymousFunctionOperation lambda: Signature(lambda.Symbol); break;
                    case ILocalFunctionOperation local: Signature(local.Symbol); break;
                    case ICatchClauseOperation catchClause: CheckType(catchClause.ExceptionType); break;
                    case IDeclarationPatternOperation pattern: CheckType(pattern.MatchedType); break;
                    case ITypePatternOperation typePattern: CheckType(typePattern.MatchedType); break;
                    case IRecursivePatternOperation recursive:
                        CheckType(recursive.MatchedType);
                        CheckSymbol(recursive.DeconstructSymbol);
                        break;
                    // Every await is refused, with the hint looked up under System.Threading.
                    case IAwaitOperation _:
                        Add("threading", "await", HintFor("System.Threading"), PolicyLayer.Net, "is refused here (threading)");
                        break;
                }
            }

            // A using statement or declaration over a value spells no Dispose
            // call, so the symbol map holds no call there to refuse.
            void CheckDispose(ITypeSymbol type)
            {
                // Walks up base types and stops at the first one declaring a parameterless
                // Dispose. If none declares one, or the type is not a named type, nothing is
                // checked.
                for (var named = type as INamedTypeSymbol; named != null; named = named.BaseType)
                {
                    var dispose = named.GetMembers("Dispose").OfType<IMethodSymbol>().FirstOrDefault(m => m.Parameters.Length == 0);
                    if (dispose != null) { CheckSymbol(dispose); return; }
                }
            }

            static bool IsWrite(IPropertyReferenceOperation property)
            {
                IOperation node = property;
                var parent = property.Parent;
                // Tuple wrappers are climbed, so a property inside (p.X, y) = pair counts as
                // written, the whole tuple being the assignment's target.
                for (; parent is ITupleOperation; parent = parent.Parent) node = parent;
                // IAssignmentOperation covers simple, compound and deconstruction assignments, so
                // p.X += 1 is also a write.
                return parent switch
                {
                    IAssignmentOperation assignment => assignment.Target == node,
                    IIncrementOrDecrementOperation step => step.Target == node,
                    _ => false
                };
            }

            void CheckWrite(IPropertySymbol property)
            {
                var owner = property.ContainingType;
                if (owner == null) return;
                string ns = owner.ContainingNamespace?.ToDisplayString() ?? string.Empty;
                // A namespace entry N matches N and every namespace under it, such as N.Sub.
                if (_policy.NoSetterNamespaces.Any(n => InNamespace(ns, n)))
                    Add("no-setter", Meta(owner) + "." + property.Name, "Read it; " + ns + " is global state the code may not change.",
                        PolicyLayer.Net, "is refused here (no setter)");
                foreach (var rule in _policy.Rules)
                {
                    bool forbidden = rule.SetterNamespaces.Any(n => InNamespace(ns, n));
                    // Setter entries are also tried on base types. So if the list names Base.Name,
                    // a write is refused even when the property is declared on a derived type.
                    for (var type = owner; !forbidden && type != null; type = type.BaseType) forbidden = rule.Setters.Contains(Meta(type) + "." + property.Name);
                    if (forbidden)
                        Add(rule.Rule, Meta(owner) + "." + property.Name, rule.Hint, rule.Layer, "is refused here (" + rule.Rule + ")");
                }
            }

            void Signature(IMethodSymbol method)
            {
                CheckType(method.ReturnType);
                foreach (var parameter in method.Parameters) CheckType(parameter.Type);
                // Only extern local functions can reach this check through a signature.
                if (method.IsExtern) Add("P/Invoke", method.Name, "Native calls are not available.", PolicyLayer.Envelope, "is refused here (P/Invoke)");
            }

            // ----- symbol layer: what a symbol binds to -----

            void CheckSymbol(ISymbol? symbol)
            {
                // Range variables, labels and discards carry nothing to judge.
                if (symbol == null || symbol is IRangeVariableSymbol || symbol is ILabelSymbol || symbol is IDiscardSymbol) return;
                switch (symbol)
                {
                    case INamespaceSymbol ns:
                        if (InNamespace(ns.ToDisplayString(), _policy.GeneratedNamespace)) Generated(ns.ToDisplayString());
                        return;
                    case ITypeSymbol type: CheckType(type); return;
                    case ILocalSymbol local: CheckType(local.Type); return;
                    case IParameterSymbol parameter: CheckType(parameter.Type); return;
                    // Lambdas and local functions are judged by their signatures, not as members
                    // of a type.
                    case IMethodSymbol method when method.MethodKind is MethodKind.AnonymousFunction or MethodKind.LocalFunction: Signature(method); return;
                    // Methods, properties, fields and events go on to CheckMember; every other
                    // symbol kind stops here.
                    case IMethodSymbol or IPropertySymbol or IFieldSymbol or IEventSymbol: break;
                    default: return;
                }
                CheckMember(symbol);
            }

            void CheckMember(ISymbol member)
            {
                // Marked visited before any check, so a member is judged once even if it has no
                // containing type.
                if (!_visited.Add(member)) return;
                var owner = member.ContainingType;
                if (owner == null) return;
                if (member is IMethodSymbol && member.IsExtern) Add("P/Invoke", member.Name, "Native calls are not available.", PolicyLayer.Envelope, "is refused here (P/Invoke)");
                if (member is IMethodSymbol targeted) foreach (var argument in targeted.TypeArguments) CheckType(argument); // arguments the call infers
                // Members of anonymous and tuple types are judged only through their type, so
                // Item1 or an anonymous property adds no member finding.
                if (owner.IsAnonymousType || owner.IsTupleType) { CheckType(owner); return; }
                string meta = Meta(owner), name = member.Name, written = meta + "." + name;
                // A gated member skips every other check: with its consent key it passes outright,
                // and without it the finding names the bare member and uses the gate's value as
                // hint.
                if (_policy.Gated.TryGetValue(written, out var gate))
                {
                    if (!_consents.Contains(gate.Capability)) Add("consent-required:" + gate.Capability, name, gate.Hint,
                        PolicyLayer.Consent, "needs the user's acceptance (" + gate.Capability + "), which this command does not carry");
                    return;
                }
                string ns = owner.ContainingNamespace?.ToDisplayString() ?? string.Empty;
                if (InNamespace(ns, _policy.GeneratedNamespace))
                {
                    // The host's own helpers returning values are the documented
                    // way to use generated types. Any other generated-named
                    // member is internal machinery.
                    if (!string.Equals(meta, _policy.EntryType, StringComparison.Ordinal) || !_policy.Helpers.Contains(name))
                        Generated(written);
                    return;
                }
                // Host members are judged by the policy's rules and allow lists, then by their
                // owner type, and never by the .NET checks below.
                if (IsHost(meta)) { HostMember(owner, meta, name); CheckType(owner); return; }
                // Matched case-sensitively, and the checks below still run after this finding.
                if (name.Contains("Unsafe", StringComparison.Ordinal))
                    Add("net-member", written, HintFor("unsafe"), PolicyLayer.Net, NetWhy);
                if (_policy.NoSetterMembers.Contains(written))
                    Add("no-setter", written, "Read it; " + owner.ContainingNamespace?.ToDisplayString() + " is global state the code may not change.",
                        PolicyLayer.Net, "is refused here (no setter)");
                // A restricted type allows only its listed members, and AsType says whether the
                // type itself may be used. The delegate and owner checks below are skipped either
                // way.
                if (_policy.NetRestricted.TryGetValue(meta, out var restricted))
                {
                    if (!restricted.Members.Contains(name)) Add("net-member", written, restricted.Hint,
                        PolicyLayer.Net, NetWhy);
                    if (restricted.AsType) CheckType(owner);
                    return;
                }
                // WithoutArity lets an entry such as System.Func cover Func`2. Listed delegates
                // may be invoked, constructed, compared and combined, and any other member is
                // refused.
                if (owner.TypeKind == TypeKind.Delegate && _policy.NetDelegates.Contains(WithoutArity(meta)))
                {
                    if (name != "Invoke" && name != ".ctor" && !DelegateOperators.Contains(name))
                        Add("net-member", written, HintFor("System.Delegate"), PolicyLayer.Net, NetWhy);
                    CheckType(owner);
                    return;
                }
                // Any other member is judged only through its owner type, so members of an allowed
                // type pass.
                CheckType(owner);
            }

            void HostMember(INamedTypeSymbol owner, string meta, string name)
            {
                foreach (var rule in _policy.Rules)
                {
                    // A rule blocks a host member by bare name, by name prefix, or by Type.Name on
                    // the owner or any base type. Each matching rule adds its own finding.
                    bool blocked = rule.MemberNames.Contains(name) || rule.MemberPrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal));
                    for (var type = owner; !blocked && type != null; type = type.BaseType) blocked = rule.Members.Contains(Meta(type) + "." + name);
                    if (blocked)
                        Add(rule.Rule, meta + "." + name, rule.Hint, rule.Layer, "is refused here (" + rule.Rule + ")");
                }
                string ns = owner.ContainingNamespace?.ToDisplayString() ?? string.Empty;
                foreach (var allow in _policy.AllowLists)
                {
                    bool listed, reported;
                    // A list scoped to a type holds bare member names, and one scoped to a
                    // namespace holds Type.Name; a list with neither scope is ignored. With a
                    // namespace list for N holding N.A.Get, calling N.A.Set is refused, while
                    // N.A.Get and types outside N pass.
                    if (allow.Type != null)
                    {
                        reported = string.Equals(meta, allow.Type, StringComparison.Ordinal);
                        listed = reported && allow.Members.Contains(name);
                    }
                    else if (allow.Namespace != null)
                    {
                        reported = InNamespace(ns, allow.Namespace);
                        listed = reported && allow.Members.Contains(meta + "." + name);
                    }
                    else continue;
                    if (reported && !listed)
                        Add(allow.Rule, meta + "." + name, allow.Hint, allow.Layer, "is refused here (" + allow.Rule + ")");
                }
            }

            // ----- types -----

            void CheckType(ITypeSymbol? type)
            {
                // The visited check means a type is judged once, even when it is reached again as
                // an argument, element or owner.
                if (type == null || type is IErrorTypeSymbol || !_visited.Add(type)) return;
                switch (type)
                {
                    case IDynamicTypeSymbol _:
                        Add("dynamic", "dynamic", HintFor("dynamic"), PolicyLayer.Net, "is refused here (dynamic)"); break;
                    case IPointerTypeSymbol _:
                    case IFunctionPointerTypeSymbol _:
                        Add("unsafe", type.ToDisplayString(), HintFor("unsafe"), PolicyLayer.Net, "is refused here (unsafe)"); break;
                    // Arrays are judged through their element type, and type parameters pass
                    // without a finding.
                    case IArrayTypeSymbol array: CheckType(array.ElementType); break;
                    case ITypeParameterSymbol _: break;
                    case INamedTypeSymbol named: CheckNamed(named); return;
                    default: return;
                }
            }

            void CheckNamed(INamedTypeSymbol type)
            {
                // An anonymous type is judged by its property types only.
                if (type.IsAnonymousType)
                {
                    foreach (var property in type.GetMembers().OfType<IPropertySymbol>()) CheckType(property.Type);
                    return;
                }
                // Generic arguments and containing types are checked first, so a refused argument
                // is reported even when the generic type itself is allowed.
                foreach (var argument in type.TypeArguments) CheckType(argument);
                if (type.ContainingType != null) CheckType(type.ContainingType);
                if (type.SpecialType == SpecialType.System_Void) return;
                string meta = Meta(type);
                string ns = type.ContainingNamespace?.ToDisplayString() ?? string.Empty;
                // Types in the generated namespace are reported as generated and skip every rule
                // and list below.
                if (InNamespace(ns, _policy.GeneratedNamespace)) { Generated(meta); return; }
                bool reported = false;
                foreach (var rule in _policy.Rules)
                {
                    // A rule matches a type by exact metadata name, or by namespace prefix unless
                    // its ExceptTypes names the type; each matching rule adds its own finding.
                    if (rule.Types.Contains(meta) || (rule.Namespaces.Any(n => InNamespace(ns, n)) && !rule.ExceptTypes.Contains(meta)))
                    {
                        reported = true;
                        Add(rule.Rule, Display(type), rule.Hint, rule.Layer, "is refused here (" + rule.Rule + ")");
                    }
                }
                // The .NET list judges only types that no rule reported and that lie outside the
                // host namespaces.
                if (reported || IsHost(meta) || NetAllowed(type, meta, ns)) return;
                Add("net-list", Display(type), HintFor(meta), PolicyLayer.Net, NetWhy);
            }

            static string Display(INamedTypeSymbol type)
            {
                // IntPtr and UIntPtr get fixed spellings. Other types show namespace, containing
                // types and type parameters, as in System.Collections.Generic.List<T>.
                return type.SpecialType switch
                {
                    SpecialType.System_IntPtr => "System.IntPtr",
                    SpecialType.System_UIntPtr => "System.UIntPtr",
                    _ => type.OriginalDefinition.ToDisplayString(NameFormat)
                };
            }

            bool NetAllowed(INamedTypeSymbol type, string meta, string ns)
            {
                // NetNamespaces must match exactly: listing System.Collections does not admit
                // System.Collections.Generic.
                if (_policy.NetTypes.Contains(meta) || _policy.NetNamespaces.Contains(ns)) return true;
                if (_policy.NetRestricted.TryGetValue(meta, out var restricted)) return restricted.AsType;
                if (type.TypeKind == TypeKind.Delegate && _policy.NetDelegates.Contains(WithoutArity(meta))) return true;
                var outer = type.ContainingType;
                // A nested type is allowed when a containing type is, passing along the nested
                // type's namespace.
                return outer != null && NetAllowed(outer, Meta(outer), ns);
            }

            void Generated(string name)
            {
                Add("generated-internal", name, _policy.GeneratedHint, PolicyLayer.Internal, "is the host's generated code");
            }

            /// <summary>
            /// Matches on a whole namespace segment, so a host namespace H covers H.X but not HX.
            /// </summary>
            bool IsHost(string meta) => _policy.HostNamespaces.Any(ns => meta.StartsWith(ns + ".", StringComparison.Ordinal));

            string HintFor(string name)
            {
                string? best = null;
                // The longest matching key wins, and a key may be followed by '.', '`' or '+'. For
                // System.Threading.Tasks.Task`1 with keys System and System.Threading, the hint
                // comes from System.Threading; with no match, DefaultHint is used.
                foreach (var key in _policy.NetHints.Keys)
                    if (name == key || name.StartsWith(key + ".", StringComparison.Ordinal) || name.StartsWith(key + "`", StringComparison.Ordinal) || name.StartsWith(key + "+", StringComparison.Ordinal))
                        if (best == null || key.Length > best.Length) best = key;
                return best == null ? _policy.DefaultHint : _policy.NetHints[best];
            }

            /// <summary>
            /// System.Text matches itself and System.Text.Json, but not System.TextX.
            /// </summary>
            static bool InNamespace(string ns, string prefix) => ns == prefix || ns.StartsWith(prefix + ".", StringComparison.Ordinal);

            static string WithoutArity(string meta)
            {
                // System.Func`2 becomes System.Func; a name without a backtick is returned
                // unchanged.
                int backtick = meta.IndexOf('`');
                return backtick >= 0 ? meta.Substring(0, backtick) : meta;
            }

            static string Short(string s)
            {
                // Line breaks become spaces. A text over 160 characters keeps its first 157 plus
                // "...", which is exactly 160.
                s = s.Replace("\r", " ").Replace("\n", " ");
                return s.Length <= 160 ? s : s.Substring(0, 157) + "...";
            }

            /// <summary>
            /// Omits global::, qualifies with namespace and containing types, and keeps type
            /// parameters, which Display uses for every type but IntPtr and UIntPtr.
            /// </summary>
            static readonly SymbolDisplayFormat NameFormat = new SymbolDisplayFormat(
                SymbolDisplayGlobalNamespaceStyle.Omitted,
                SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
                SymbolDisplayGenericsOptions.IncludeTypeParameters);
        }
    }
}
