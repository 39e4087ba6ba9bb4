/*
 * Walks every syntax node of a script body and, for each expression, local variable declarator and
 * parameter, asks the Roslyn semantic model for its type and converted type. It rejects the script
 * with a message when a type nests too deeply, has too many nodes, holds too large a value, builds
 * a chained exception, or passes large or open type arguments to a generic local function, and
 * also when large values add up past a budget. Depth, Size and ValueBytes each keep their own
 * reference-keyed memo for one Check call, so each type symbol is measured once per measure.
 * BigStack runs such work on a dedicated 256 MB thread with a deadline, and Check polls BigStack's
 * thread-static token at each node, so only inside BigStack.Run can the deadline cut it short. A
 * check that overruns is cancelled, and after a grace period it is abandoned and counted in a
 * process-wide tally that refuses new checks once it reaches two.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace DraraNex.Bridge.V2;

/// <summary>
/// The caps on the types a script's code uses: how deeply they nest (a tuple nested in tuples nested in tuples), how many parts
/// they have, and how many bytes their values take. A tuple, a generic type, an array, an anonymous type: the checker reads
/// them all in <c>SemanticModel.GetTypeInfo</c>, so the check looks at the code's syntax before anything runs.
/// </summary>
internal static class TypeCap
{
    /// <summary>The most type nodes (named types plus array and pointer wrappers) one type may have.</summary>
    internal const int MaxTypeNodes = 4096;

    /// <summary>The depth past which a type's depth is no longer measured exactly.</summary>
    internal const int MaxTypeLevels = 64;

    /// <summary>What a generic or anonymous named type adds to a type's depth.</summary>
    internal const int NamedLevelCost = 1;

    /// <summary>The deepest a type may nest.</summary>
    internal const int MaxTypeDepth = 64;

    /// <summary>The most bytes a single value may take.</summary>
    internal const int MaxValueBytes = 4096;

    /// <summary>The most bytes of large values (over 16 bytes each) one script may use, counted once per expression.</summary>
    internal const int MaxValueExpressionBytes = 100 * 1024; // 100 KB

    internal const int FrameBudgetBytes = 64 * 1024;

    /// <summary>Why the script's types are too deep, too large or too big for the host, or null when they are within the caps.</summary>
    internal static string? Check(SyntaxNode body, SemanticModel model)
    {
        // There are three separate memo tables because Depth, Size and ValueBytes each store a
        // different number under the same type symbol key. Reference equality keys the tables by
        // symbol instance rather than by the symbols' own Equals.
        var memo = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        var shape = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        var small = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        // The running total, in bytes, of values over 16 bytes across the whole body. It is
        // compared with MaxValueExpressionBytes after each value expression.
        var sizeCost = 0L;
        // Visits the body and every node below it in document order. The first cap that is broken
        // ends the walk with its message, so later nodes are never examined.
        foreach (var node in body.DescendantNodesAndSelf())
        {
            // Throws OperationCanceledException once BigStack cancels this check. Outside
            // BigStack.Run the token is the default one, which never fires.
            BigStack.CheckDeadline();
            // the node's type and, for an expression, the type it is converted to
            (ITypeSymbol? type, ITypeSymbol? converted) cast;
            switch (node)
            {
                case ExpressionSyntax expression:
                {
                    // Type is the expression's natural type and ConvertedType the type after any
                    // implicit conversion. Either may be null: a method group has no Type, and a
                    // null literal has only a ConvertedType.
                    var info = model.GetTypeInfo(expression, BigStack.Token);
                    cast = (info.Type, info.ConvertedType);
                    break;
                }
                // Only a local variable's declarator yields a type here. A field declarator's
                // symbol is not an ILocalSymbol, so its type comes out null.
                case VariableDeclaratorSyntax declarator:
                    cast = ((model.GetDeclaredSymbol(declarator, BigStack.Token) as ILocalSymbol)?.Type, null);
                    break;
                case ParameterSyntax parameter:
                    cast = (model.GetDeclaredSymbol(parameter, BigStack.Token)?.Type, null);
                    break;
                default:
                    cast = (null, null);
                    break;
            }

            // Both types are tested, so a small value converted to a deeply nested target type is
            // still caught. Error types, from code that does not bind, are skipped here and by
            // every later cap.
            foreach (var type in new[] { cast.type, cast.converted })
            {
                if (type is not null && type is not IErrorTypeSymbol && Depth(type, shape) > MaxTypeDepth)
                {
                    return
                        $"the code builds a type nested more than {MaxTypeDepth} levels deep (a tuple, generic or anonymous type that holds the last one, through many statements; an array counts a seventh of a level), which the host can't run safely: build it in fewer steps, or split the work into local functions. Nothing ran.";
                }
            }

            // Only object creations whose type, or failing that converted type, is
            // System.Exception or derives from it are examined.
            if (node is BaseObjectCreationExpressionSyntax creation && IsException(cast.type ?? cast.converted))
            {
                // an exception built with another exception, or with a constructor that takes one, can chain to any depth
                var overload = model.GetSymbolInfo(creation, BigStack.Token).Symbol as IMethodSymbol;
                // wrapping matches any constructor with an exception anywhere in a parameter type,
                // such as Exception(string, Exception), even when the argument passed is null.
                // carried matches an argument whose own or converted type holds one, so an
                // exception passed to an object parameter is still seen.
                var wrapping = overload is not null && overload.Parameters.Any(p => IsOrContainsException(p.Type));
                var carried = creation.ArgumentList is not null && creation.ArgumentList.Arguments.Any(a =>
                {
                    var other = model.GetTypeInfo(a.Expression, BigStack.Token);
                    return IsOrContainsException(other.Type) || IsOrContainsException(other.ConvertedType);
                });
                if (wrapping || carried)
                {
                    return
                        "the code builds an exception with an inner exception, which can chain to any depth and overflow the stack when formatted: pass a message string instead (new Exception(\"...\")). Nothing ran.";
                }
            }

            // Matches both the call and the name of a generic local function. The symbol is the
            // constructed method, so TypeArguments are the concrete arguments, written or
            // inferred.
            if (node is ExpressionSyntax
                && model.GetSymbolInfo(node, BigStack.Token).Symbol is IMethodSymbol local
                && local.MethodKind == MethodKind.LocalFunction && local.IsGenericMethod)
            {
                // a generic local function's type arguments must be small and concrete
                foreach (var argument in local.TypeArguments)
                {
                    if (argument is IErrorTypeSymbol) continue;
                    // Example: Foo<(long, long, long)>() has a 24-byte argument and is rejected.
                    // Foo<T2>() inside another generic function passes, because a bare type
                    // parameter is allowed and sizes as 8, while Foo<List<T2>>() is rejected as
                    // built from one.
                    if (ValueBytes(argument, small) > 16
                        || argument.TypeKind != TypeKind.TypeParameter && ContainsTypeParameter(argument))
                    {
                        return
                            $"the code calls a generic local function with a type argument over 16 bytes or built from a type parameter ({argument}), which can grow a value on the stack at run time: pass smaller or concrete types, or use a non-generic local function. Nothing ran.";
                    }
                }
            }

            // Only value expressions are counted. A TypeSyntax that binds to a type, such as int
            // in a declaration, is skipped so that type names do not count as values.
            if (node is ExpressionSyntax
                && (node is not TypeSyntax || model.GetSymbolInfo(node, BigStack.Token).Symbol is not ITypeSymbol))
            {
                // a value over 16 bytes counts against the script's budget once per expression, at the larger of its type and converted type
                var declared = cast.type is not null && cast.type.IsValueType && cast.type is not IErrorTypeSymbol
                    ? ValueBytes(cast.type, small) : 0;
                var converted = cast.converted is not null && cast.converted.IsValueType && cast.converted is not IErrorTypeSymbol
                    ? ValueBytes(cast.converted, small) : 0;
                // Taking the larger of the two, rather than their sum, counts each expression
                // once. Example: a (long, long, long) literal is 24 bytes and adds 24, while an
                // (int, int) is 8 and adds nothing.
                var above = Math.Max(declared, converted);
                if (above > 16)
                {
                    sizeCost += above;
                }
                // a by-value parameter over 16 bytes that no argument fills counts too
                if (node is InvocationExpressionSyntax or BaseObjectCreationExpressionSyntax
                    && model.GetSymbolInfo(node, BigStack.Token).Symbol is IMethodSymbol method
                    && method.Parameters.Length > 0)
                {
                    var arguments = (node as InvocationExpressionSyntax)?.ArgumentList
                        ?? (node as BaseObjectCreationExpressionSyntax)?.ArgumentList;
                    // named marks each parameter some argument fills: by name when the argument
                    // has a name colon, otherwise by position. Positional arguments past the
                    // parameter count, as with params, are ignored.
                    var named = new bool[method.Parameters.Length];
                    if (arguments is not null)
                    {
                        for (var argument = 0; argument < arguments.Arguments.Count; argument++)
                        {
                            var colon = arguments.Arguments[argument].NameColon;
                            if (colon is not null)
                            {
                                var name = colon.Name.Identifier.ValueText;
                                for (var parameter = 0; parameter < method.Parameters.Length; parameter++)
                                {
                                    if (method.Parameters[parameter].Name == name)
                                    {
                                        named[parameter] = true;
                                        break;
                                    }
                                }
                            }
                            else if (argument < named.Length)
                            {
                                named[argument] = true;
                            }
                        }
                    }

                    for (var parameter = 0; parameter < method.Parameters.Length; parameter++)
                    {
                        var p = method.Parameters[parameter];
                        // Filled parameters are already counted through their argument
                        // expressions. ref, out and in parameters are passed by reference, so
                        // neither kind is counted here.
                        if (named[parameter] || p.RefKind != RefKind.None) continue;
                        // Example: calling M() for a method M(S s = default), where S is a 32-byte
                        // struct, adds 32.
                        if (p.Type is { IsValueType: true } value && value is not IErrorTypeSymbol)
                        {
                            var byteSize = ValueBytes(p.Type, small);
                            if (byteSize > 16)
                            {
                                sizeCost += byteSize;
                            }
                        }
                    }
                }

                // This test runs after every value expression, so the message comes at the first
                // expression that pushes the total past 102400 bytes.
                if (sizeCost > MaxValueExpressionBytes)
                {
                    return
                        $"the code uses more than {MaxValueExpressionBytes / 1024} KB of large values (tuples and structs over 16 bytes, counted once per expression), which the host can't bound on the stack of a thread it doesn't own: use fewer large values in one script, or smaller tuples. Nothing ran.";
                }
            }

            // ValueBytes stops at 4097, so any value past the cap is reported without summing the
            // rest of its fields.
            foreach (var type in new[] { cast.type, cast.converted })
            {
                if (type is not null && type is not IErrorTypeSymbol
                    && ValueBytes(type, small) > MaxValueBytes)
                {
                    return
                        $"the code holds a value of more than {MaxValueBytes} bytes (a tuple or struct stores all its parts inside it, so tuples that hold tuples that hold tuples grow fast), which the host can't keep on the stack of a thread it doesn't own: use smaller tuples or fewer parts. Nothing ran.";
                }
            }

            // The node count is tested last for each node, after depth, exceptions, local function
            // arguments, the byte budget and single value size.
            foreach (var type in new[] { cast.type, cast.converted })
            {
                if (type is not null && type is not IErrorTypeSymbol && Size(type, memo) > MaxTypeNodes)
                {
                    return
                        $"the code builds a type with more than {MaxTypeNodes} parts (a tuple, generic or array type nested in itself through many statements), which the host can't check in time: build it in fewer steps, or split the work into local functions. Nothing ran.";
                }
            }
        }

        return null;
    }

    /// <summary>The bytes a value of a type takes: a primitive its own size, an enum its underlying type's, a reference or pointer
    /// an address, and a struct or tuple the sum of its instance fields rounded up to 8, capped just past <see cref="MaxValueBytes"/>.</summary>
    internal static int ValueBytes(ITypeSymbol type, Dictionary<object, int> memo)
    {
        // Primitives are sized by their special type first, so an int is 4 without looking at its
        // fields.
        switch (type.SpecialType)
        {
            case SpecialType.System_Boolean or SpecialType.System_SByte or SpecialType.System_Byte:
                return 1;
            case SpecialType.System_Int16 or SpecialType.System_UInt16 or SpecialType.System_Char:
                return 2;
            case SpecialType.System_Int32 or SpecialType.System_UInt32 or SpecialType.System_Single:
                return 4;
            case SpecialType.System_Int64 or SpecialType.System_UInt64 or SpecialType.System_Double
                 or SpecialType.System_IntPtr or SpecialType.System_UIntPtr:
                return 8;
            case SpecialType.System_Decimal:
                return 16;
        }

        if (type.TypeKind == TypeKind.Enum)
        {
            // An enum takes its underlying type's size. When no underlying type is available, 4 is
            // used.
            return type is INamedTypeSymbol { EnumUnderlyingType: { } enumType } ? ValueBytes(enumType, memo) : 4;
        }

        // Classes, interfaces, delegates, arrays, pointers and type parameters all count as 8.
        // That includes struct-constrained type parameters, which are not named types.
        if (!type.IsValueType || type is not INamedTypeSymbol)
        {
            return 8; // a reference, a pointer or a function pointer has the size of an address
        }

        // A struct measured before returns its stored size. The entry is written only once the
        // fields have been summed.
        if (memo.TryGetValue(type, out var done))
        {
            return done;
        }

        var sum = 0L;
        // For a tuple, members come from TupleUnderlyingType when Roslyn supplies one, and
        // otherwise from the type itself. Only instance, non-const fields add to the sum, and a
        // tuple's Rest field is summed as one more struct.
        foreach (var member in ((type as INamedTypeSymbol)?.TupleUnderlyingType as INamespaceOrTypeSymbol ?? (INamespaceOrTypeSymbol)type).GetMembers())
        {
            if (member is IFieldSymbol { IsConst: false } field && !member.IsStatic)
            {
                sum += ValueBytes(field.Type, memo);
                if (sum > MaxValueBytes) break; // past the cap: the exact size no longer matters
            }
        }

        // Fields are summed with no padding between them; only the total is rounded. Example:
        // (byte, int) sums 5 and rounds to 8, (long, long, int) sums 20 and rounds to 24, an empty
        // struct is raised to 8, and any sum over 4096 stores 4097.
        var bytes = (int)Math.Min(Math.Max(8L, (sum + 7) & ~7L), MaxValueBytes + 1); // at least pointer alignment, rounded up
        memo[type] = bytes;
        return bytes;
    }

    /// <summary>How deep a type nests, memoised per type: one level for the type itself (none for a plain named type),
    /// plus the deepest of its element, type arguments, containing type and anonymous type's members; capped just past <see cref="MaxTypeLevels"/>.</summary>
    internal static int Depth(ITypeSymbol type, Dictionary<object, int> memo)
    {
        if (memo.TryGetValue(type, out var done)) return done;
        var deepest = 0;
        // Visit folds one part's memoised or computed depth into deepest. Once deepest is past 64,
        // further parts are not measured at all.
        void Visit(ITypeSymbol part)
        {
            if (deepest <= MaxTypeLevels) // past the ceiling the exact depth no longer matters
            {
                deepest = Math.Max(deepest, Depth(part, memo));
            }
        }

        // Arrays and pointers add one level each. A named type adds NamedLevelCost only when it is
        // generic or anonymous, so a plain type such as string adds none.
        var own = 1;
        switch (type)
        {
            case IArrayTypeSymbol array:
                Visit(array.ElementType);
                break;
            case IPointerTypeSymbol pointer:
                Visit(pointer.PointedAtType);
                break;
            case INamedTypeSymbol named:
                own = named.TypeArguments.Length > 0 || named.IsAnonymousType ? NamedLevelCost : 0;
                foreach (var arg in named.TypeArguments) Visit(arg);
                // The containing type counts too. Example: Outer<(int, int)>.Inner carries Outer's
                // depth of 2, since the tuple is 1 and Outer adds 1 over it.
                if (named.ContainingType is not null) Visit(named.ContainingType);
                if (named.IsAnonymousType)
                {
                    // An anonymous type with an invoke method is a delegate made by the compiler
                    // and is measured by its return and parameter types. Other anonymous types are
                    // measured by their property types.
                    if (named.DelegateInvokeMethod is { } invoke)
                    {
                        Visit(invoke.ReturnType);
                        foreach (var p in invoke.Parameters) Visit(p.Type);
                    }
                    else
                    {
                        foreach (var m in named.GetMembers())
                        {
                            if (m is IPropertySymbol prop) Visit(prop.Type);
                        }
                    }
                }
                break;
        }

        // Example: ((int, int), int) has an inner tuple of 1 and an outer tuple of 1 + 1 = 2, and
        // int[][] is 2. Totals stop at 65, which is still above MaxTypeDepth, so Check rejects
        // such a type.
        var total = Math.Min(deepest + own, MaxTypeLevels + 1);
        memo[type] = total;
        return total;
    }

    /// <summary>How many type nodes one type has, memoised per type: itself plus its element, type arguments, containing type
    /// and anonymous type's members. Stops once the number no longer matters.</summary>
    internal static int Size(ITypeSymbol type, Dictionary<object, int> memo)
    {
        if (memo.TryGetValue(type, out var done)) return done;
        // The type itself is one node. A named type with no type arguments, containing type or
        // anonymous members stays at 1.
        var nodes = 1L;
        switch (type)
        {
            case IArrayTypeSymbol array:
                nodes += Size(array.ElementType, memo);
                break;
            case IPointerTypeSymbol pointer:
                nodes += Size(pointer.PointedAtType, memo);
                break;
            case INamedTypeSymbol named:
                foreach (var arg in named.TypeArguments)
                {
                    nodes += Size(arg, memo);
                    // Stops adding once past MaxTypeNodes, since any count over 4096 gives the
                    // same verdict.
                    if (nodes > MaxTypeNodes) break;
                }

                if (nodes <= MaxTypeNodes && named.ContainingType is not null)
                {
                    nodes += Size(named.ContainingType, memo);
                }

                if (named.IsAnonymousType)
                {
                    if (named.DelegateInvokeMethod is { } invoke)
                    {
                        nodes += Size(invoke.ReturnType, memo);
                        foreach (var p in invoke.Parameters)
                        {
                            if (nodes > MaxTypeNodes) break;
                            nodes += Size(p.Type, memo);
                        }
                    }
                    else
                    {
                        foreach (var m in named.GetMembers())
                        {
                            if (nodes > MaxTypeNodes) break;
                            if (m is IPropertySymbol prop) nodes += Size(prop.Type, memo);
                        }
                    }
                }

                break;
        }

        // Example: Dictionary<int, List<string>> is 1 + 1 for int + 2 for List<string> = 4. A part
        // that occurs twice, as in (List<int>, List<int>) = 5, counts each time but is computed
        // once through the memo.
        var total = (int)Math.Min(nodes, MaxTypeNodes + 1);
        memo[type] = total;
        return total;
    }

    /// <summary>Whether a type is or derives from System.Exception.</summary>
    private static bool IsException(ITypeSymbol? type)
    {
        // Walks the whole base-type chain, so a class that derives from System.Exception at any
        // distance matches.
        for (var walk = type; walk is not null; walk = walk.BaseType)
        {
            // the name and the namespace, both, not just the name
            if (walk.Name == "Exception" && walk.ContainingNamespace?.ToDisplayString() == "System")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether a type is an exception, or an array of or a generic type over one.</summary>
    private static bool IsOrContainsException(ITypeSymbol? type)
    {
        if (type is null) return false;
        if (IsException(type)) return true;
        // Example: Exception[] and List<ArgumentException> both match, as does an array of lists
        // of exceptions, through recursion on elements and type arguments.
        if (type is IArrayTypeSymbol array) return IsOrContainsException(array.ElementType);
        if (type is INamedTypeSymbol named)
        {
            foreach (var argument in named.TypeArguments)
            {
                if (IsOrContainsException(argument)) return true;
            }
        }

        return false;
    }

    /// <summary>Whether a type is a type parameter or is built from one: in its element, type arguments, containing type
    /// or anonymous type's members.</summary>
    private static bool ContainsTypeParameter(ITypeSymbol type)
    {
        // Returns on the first type parameter found and follows the same parts that Depth and Size
        // follow.
        if (type.TypeKind == TypeKind.TypeParameter)
        {
            return true;
        }

        if (type is IArrayTypeSymbol array)
        {
            return ContainsTypeParameter(array.ElementType);
        }

        if (type is IPointerTypeSymbol pointer)
        {
            return ContainsTypeParameter(pointer.PointedAtType);
        }

        if (type is INamedTypeSymbol named)
        {
            foreach (var argument in named.TypeArguments)
            {
                if (ContainsTypeParameter(argument))
                {
                    return true;
                }
            }

            if (named.ContainingType is not null && ContainsTypeParameter(named.ContainingType))
            {
                return true;
            }

            if (named.IsAnonymousType)
            {
                if (named.DelegateInvokeMethod is { } invoke)
                {
                    if (ContainsTypeParameter(invoke.ReturnType))
                    {
                        return true;
                    }

                    foreach (var parameter in invoke.Parameters)
                    {
                        if (ContainsTypeParameter(parameter.Type))
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    foreach (var member in named.GetMembers())
                    {
                        if (member is IPropertySymbol property && ContainsTypeParameter(property.Type))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }
}

/// <summary>
/// The script's check did not end in time and was stopped or given up on, or earlier checks that were given up on
/// are still running, so no new check is started.
/// </summary>
internal sealed class CompileTimedOut : Exception
{
    /// <summary>
    /// Carries only the message meant for the user and no inner exception.
    /// </summary>
    internal CompileTimedOut(string message) : base(message)
    {
    }
}

/// <summary>
/// Runs the script's check on a thread the host itself starts, with a large stack and a deadline. A check that doesn't
/// end in time is cancelled; if it doesn't end within a grace period after that, it is abandoned and counted, and once
/// too many abandoned checks are still running no more are started. Either way <see cref="CompileTimedOut"/> is raised.
/// </summary>
internal static class BigStack
{
    internal const int Bytes = 256 * 1024 * 1024; // the checking thread's stack size
    internal const int DeadlineMs = 20_000;       // a check's deadline once the host is warm
    internal const int GraceMs = 1_500;           // for a cancelled check to end before it's abandoned
    internal const int MaxAbandoned = 2;          // abandoned checks still running past which no more are started
    internal const int ColdDeadlineMs = 120_000;  // a check's deadline until a warm-up has finished
    /// <summary>
    /// _on marks a thread whose checks run in place: the checking thread itself, or any thread
    /// marked by SkipTheHopOnThisThread.
    /// </summary>
    [ThreadStatic] private static bool _on;
    /// <summary>
    /// Zero means no override, so Run falls back to the warm or cold deadline.
    /// </summary>
    [ThreadStatic] private static int _deadlineForThisThread;
    /// <summary>
    /// Set only on the checking thread. Any other thread sees the default token, which never
    /// cancels.
    /// </summary>
    [ThreadStatic] private static CancellationToken _token;
    /// <summary>
    /// Being per thread, a warm-up in progress keeps only its own thread on the cold deadline.
    /// </summary>
    [ThreadStatic] private static bool _warming;

    /// <summary>The deadline the last check on this thread used.</summary>
    [ThreadStatic] internal static int LastDeadlineMs;

    /// <summary>One warm-up state per host process.</summary>
    internal static readonly WarmState SharedWarm = new();

    /// <summary>The count of abandoned checks still running, shared by the process.</summary>
    internal static readonly Tally Shared = new();

    /// <summary>
    /// Warm is volatile, so a warm-up ended on one thread is seen by checks that start on others.
    /// </summary>
    internal sealed class WarmState
    {
        internal volatile bool Warm;
    }

    /// <summary>A count of abandoned checks still running.</summary>
    internal sealed class Tally
    {
        /// <summary>
        /// A field rather than a property, because Volatile.Read and Interlocked both need it by
        /// ref.
        /// </summary>
        internal int Count;
    }

    /// <summary>
    /// Pairs with EndWarmUp on the same thread, since the flag it sets is thread-static.
    /// </summary>
    internal static void BeginWarmUp() => _warming = true;

    internal static void EndWarmUp() => EndWarmUpFor(SharedWarm);

    /// <summary>
    /// Clears this thread's warm-up flag and marks the given state warm. From then on
    /// EffectiveDeadlineMs gives 20 s instead of 120 s on threads not warming up.
    /// </summary>
    internal static void EndWarmUpFor(WarmState state)
    {
        _warming = false;
        state.Warm = true;
    }

    /// <summary>The deadline a check uses now: the cold one until a warm-up has finished and while one is in progress
    /// on this thread, the warm one after.</summary>
    internal static int EffectiveDeadlineMs(WarmState state)
        => !_warming && state.Warm ? DeadlineMs : ColdDeadlineMs;

    /// <summary>Whether too many abandoned checks are still running for another to start.</summary>
    internal static bool Full => Volatile.Read(ref Shared.Count) >= MaxAbandoned;

    internal static int Abandoned => Volatile.Read(ref Shared.Count);

    /// <summary>Overrides the deadline checks use on the running thread.</summary>
    internal static void SetDeadlineOnThisThread(int ms) => _deadlineForThisThread = ms;

    /// <summary>Throws once the running check has been cancelled.</summary>
    internal static void CheckDeadline() => _token.ThrowIfCancellationRequested();

    /// <summary>
    /// Check passes this token into Roslyn calls, so cancellation can also interrupt work inside
    /// the semantic model, not only between nodes.
    /// </summary>
    internal static CancellationToken Token => _token;

    internal static T Run<T>(Func<T> work)
    {
        // Example: with no override, a check started before any warm-up has ended gets 120000 ms,
        // and one started afterwards gets 20000 ms. A positive override wins over both.
        var deadlineMs = _deadlineForThisThread > 0 ? _deadlineForThisThread : EffectiveDeadlineMs(SharedWarm);
        LastDeadlineMs = deadlineMs;
        return Run(work, deadlineMs, GraceMs, Shared);
    }

    /// <summary>Marks the running thread as one whose checks run in place, without a hop to a new thread.</summary>
    internal static void SkipTheHopOnThisThread() => _on = true;

    /// <summary>
    /// There are three outcomes: the work's result or rethrown exception within the deadline,
    /// CompileTimedOut saying stopped when cancellation ends it within the grace period, or
    /// CompileTimedOut saying gave up on after that.
    /// </summary>
    internal static T Run<T>(Func<T> work, int deadlineMs, int graceMs, Tally tally)
    {
        if (_on)
        {
            return work(); // already on the big thread: one thread of 256 mb per check, not two
        }

        // Refuses before starting a thread, so no further 256 MB thread is started while the tally
        // stands at MaxAbandoned or more.
        if (Volatile.Read(ref tally.Count) >= MaxAbandoned)
        {
            throw new CompileTimedOut(
                $"the host can't check scripts now: {tally.Count} earlier checks are still running in the background and can't be stopped. The program needs a restart. Nothing ran.");
        }

        T result = default!;
        ExceptionDispatchInfo? failure = null;
        // Captured on the caller so that the checking thread formats numbers and messages as the
        // caller would.
        var culture = CultureInfo.CurrentCulture;
        var uiCulture = CultureInfo.CurrentUICulture;
        var cancel = new CancellationTokenSource();
        var done = new ManualResetEvent(false);
        // One atomic operation on each side decides who owns the tally. If the runner finishes
        // first it sets 2, the caller's compare-exchange then fails, and nothing is counted. If
        // the caller abandons first it sets 1, and the runner's exchange later sees 1 and
        // decrements, so each abandoned thread is counted once and uncounted once.
        var abandonedFlag = 0; // 0 open, 1 abandoned, 2 finished
        // Bytes sets the new thread's stack to 256 MB. As a background thread it does not keep the
        // process alive.
        var runner = new Thread(() =>
        {
            _on = true;
            _token = cancel.Token;
            CultureInfo.CurrentCulture = culture;     // the caller's cultures, not the new thread's defaults
            CultureInfo.CurrentUICulture = uiCulture;
            try
            {
                result = work();
            }
            catch (Exception exception)
            {
                failure = ExceptionDispatchInfo.Capture(exception); // rethrown on the caller thread below
            }
            finally
            {
                if (Interlocked.Exchange(ref abandonedFlag, 2) == 1)
                {
                    Interlocked.Decrement(ref tally.Count); // an abandoned check has ended
                }
                done.Set();
            }
        }, Bytes) { IsBackground = true, Name = "IXRORA compile" };
        runner.Start();

        // result and failure are read only after done is signalled, which the runner does last, in
        // its finally.
        if (WaitFor(done, deadlineMs))
        {
            // ExceptionDispatchInfo rethrows the runner's exception with its original stack trace.
            failure?.Throw();
            return result;
        }

        cancel.Cancel(); // the checker honours this at its deep loops
        // Once a cancelled check ends within the grace period, any exception it threw, such as
        // OperationCanceledException, is replaced by CompileTimedOut.
        if (WaitFor(done, graceMs))
        {
            throw new CompileTimedOut(TookTooLong(deadlineMs, stopped: true));
        }

        try // a check that is given up on runs at the lowest priority
        {
            runner.Priority = ThreadPriority.Lowest;
        }
        catch (ThreadStateException) // the thread has already ended
        {
        }

        if (Interlocked.CompareExchange(ref abandonedFlag, 1, 0) == 0)
        {
            Interlocked.Increment(ref tally.Count); // counted until the thread ends
        }
        throw new CompileTimedOut(TookTooLong(deadlineMs, stopped: false));
    }

    /// <summary>
    /// Example: a 20000 ms deadline reads as 20 s, since integer division drops any part of a
    /// second.
    /// </summary>
    private static string TookTooLong(int deadlineMs, bool stopped) =>
        $"checking this script took longer than {deadlineMs / 1000} s, so the host {(stopped ? "stopped" : "gave up on")} it. Nothing ran. The script is too heavy for the host to check: simplify it, with fewer or smaller expressions in each statement and less nesting of calls and lambdas (split it into locals, or run it in parts).";

    /// <summary>Whether <paramref name="signal"/> got signalled within <paramref name="ms"/>, waiting on the signal's own
    /// native event on Windows.</summary>
    private static bool WaitFor(ManualResetEvent signal, int ms)
    {
        // On Windows the wait goes straight to the kernel on the event's handle. A return of 0 is
        // WAIT_OBJECT_0, meaning signalled, while a timeout or failure reads as not on time.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var onTime = Native.WaitForSingleObject(signal.SafeWaitHandle.DangerousGetHandle(), (uint)ms) == 0;
            // Keeps the event object alive until the native wait returns, since only its raw
            // handle was passed.
            GC.KeepAlive(signal);
            return onTime;
        }
        // Elsewhere the managed WaitOne gives the same yes-or-no answer.
        return signal.WaitOne(ms);
    }

    private static class Native
    {
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    }
}
