/*
 * Carries a traversal step's answer as a plain value. Walk fills the children, context and
 * optional owner. Copy fills the mesh and its material index. Nothing is the default value, with
 * every member left unset.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DraraNex.ModelExport.Core;

namespace DraraNex.Export;

/// <summary>
/// One traversal step's answer: either a mesh to copy with its material, or a set of children to walk with the
/// context they need and an optional owner.
/// </summary>
/// <remarks>
/// Exactly one of the two modes below is meant to be used for any given step.
/// </remarks>
public readonly struct Opened<TNode, TCtx>
{
    /// <summary>
    /// Null in a Copy or Nothing result, since those leave it at its default.
    /// </summary>
    public IEnumerable<TNode> Children { get; init; }
    public TCtx? Context { get; init; }
    public object? Owner { get; init; }

    public IExportMesh? Mesh { get; init; }
    /// <summary>
    /// Zero in a Walk or Nothing result, so Mesh, not Material, shows whether a result is a Copy.
    /// </summary>
    public int Material { get; init; }

    public static Opened<TNode, TCtx> Walk(
        IEnumerable<TNode> children, TCtx context, object? owner = null)
        => new() { Children = children, Context = context, Owner = owner };

    public static Opened<TNode, TCtx> Copy(IExportMesh mesh, int material)
        => new() { Mesh = mesh, Material = material };

    public static Opened<TNode, TCtx> Nothing => default;
}
