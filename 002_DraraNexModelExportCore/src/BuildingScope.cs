using System;
using System.Collections.Generic;

namespace DraraNex.ModelExport.Core
{
    /// <summary>
    /// Decides which elements reach the model and keeps a count of what did not.
    /// </summary>
    /// <remarks>
    /// The scope cannot reject geometry until it knows a category is an entourage, which it learns
    /// from the element, not the geometry. So elements arrive one at a time:
    /// <see cref="BeginElement"/> says what it is, <see cref="AddTriangle"/> hands over
    /// something in model coordinates, and <see cref="EndElement"/> closes it.
    ///
    /// Geometry that arrives with no open element is treated as belonging to the building. The
    /// Revit mesher emits some triangles outside any element - round extrusions.
    ///
    /// A held-back element that is not yet inside the footprint when it closes is decided again
    /// after the last element has arrived and <see cref="Finish"/> has been called, when the
    /// footprint is complete.
    /// </remarks>
    public sealed class BuildingScope
    {
        /// <summary>
        /// Half of an element's plan area must lie inside the footprint. An element that straddles
        /// the edge exactly, at 0.5, is kept.
        /// </summary>
        private const double MinFractionInside = 0.5;

        // The mesh is in feet; the footprint is reported in metres.
        private const double MetresPerFoot = 0.3048;

        private readonly GlbBuilder _builder;
        private readonly ScopeOptions _options;
        private readonly Stack<Element> _open = new();
        private readonly List<Element> _heldBack = new();
        private readonly Dictionary<string, CategoryCount> _counts = new();
        private PlanRect _footprint = PlanRect.Empty;
        private bool _finished;

        public BuildingScope(GlbBuilder builder, ScopeOptions options)
        {
            _builder = builder;
            _options = options;

            // Geometry outside any element belongs to the building.
            _open.Push(new Element(category: "", ElementRole.Other, FateOf(ElementRole.Other)));
        }

        /// <summary>
        /// Opens an element. <paramref name="isModelCategory"/> distinguishes Revit's annotation
        /// categories from model ones.
        /// </summary>
        public void BeginElement(string category, bool isModelCategory = true)
        {
            ThrowIfFinished();
            var role = ElementRoles.Of(category, isModelCategory);
            _open.Push(new Element(category, role, FateOf(role)));
        }

        /// <summary>
        /// Adds a triangle in model (foot) coordinates, wound front-facing.
        /// </summary>
        public void AddTriangle(int material, GlbVertex a, GlbVertex b, GlbVertex c)
        {
            ThrowIfFinished();
            var element = _open.Peek();
            element.HasGeometry = true;

            switch (element.Fate)
            {
                case Fate.Send:
                    // Sent at once; the plan rectangle still grows for the footprint.
                    element.Grow(a, b, c);
                    _builder.AddTriangle(material, element.Category, a, b, c);
                    break;

                case Fate.HoldBack:
                    element.Grow(a, b, c);
                    element.Held.Add(new HeldTriangle(material, a, b, c));
                    break;

                case Fate.Drop:
                    break;
            }
        }

        /// <summary>
        /// Closes the innermost element.
        /// </summary>
        public void EndElement()
        {
            ThrowIfFinished();
            // The bottom of the stack is the sentinel for geometry outside any element, and it
            // must stay until Finish.
            if (_open.Count == 1)
                throw new InvalidOperationException("EndElement without a matching BeginElement.");

            Close(_open.Pop());
        }

        /// <summary>
        /// Closes any elements still open - geometry callbacks can be cut off by a Revit cancel -
        /// then makes the footprint decisions and returns the report.
        /// </summary>
        public ScopeReport Finish()
        {
            ThrowIfFinished();
            // Every element still open is closed before the sentinel, innermost first, so nested
            // elements close in the same order EndElement would have used.
            while (_open.Count > 1)
                Close(_open.Pop());

            // The sentinel element pushed by the constructor is closed last, so geometry that
            // arrived with no open element can widen the footprint or be counted before the
            // held-back decisions run.
            Close(_open.Pop());
            _finished = true;

            // Held-back elements stand or fall on the footprint, which by now is complete.
            var footprintKnown = !_footprint.IsEmpty;
            foreach (var element in _heldBack)
            {
                // With no anchor geometry at all, there is no footprint to test against, so every
                // held-back element is sent rather than all of them being dropped.
                if (!footprintKnown || IsInside(element))
                    SendHeld(element);
                else
                    Count(element, kept: false);
            }
            _heldBack.Clear();

            // For example, a footprint 100 ft across becomes 100 × 0.3048 = 30.48 m.
            var footprint = footprintKnown
                ? new FootprintSize(
                    (_footprint.MaxX - _footprint.MinX) * MetresPerFoot,
                    (_footprint.MaxY - _footprint.MinY) * MetresPerFoot)
                : (FootprintSize?)null;

            return new ScopeReport(footprint, new Dictionary<string, CategoryCount>(_counts));
        }

        private Fate FateOf(ElementRole role)
        {
            return role switch
            {
                ElementRole.Anchor => Fate.Send,
                ElementRole.NeverSent => Fate.Drop,
                ElementRole.SiteGeometry when !_options.IncludeSiteGeometry => Fate.Drop,
                ElementRole.Entourage when _options.ExcludeEntourage => Fate.Drop,
                _ => _options.BuildingOnly ? Fate.HoldBack : Fate.Send,
            };
        }

        private void Close(Element element)
        {
            // An element with no triangles is neither counted as kept nor as dropped, so empty
            // categories leave no entry in the report.
            if (!element.HasGeometry)
                return;

            switch (element.Fate)
            {
                case Fate.Send:
                    // The footprint comes from anchor elements only. Using all building geometry
                    // would let stray stair and roof triangles inflate it.
                    if (element.Role == ElementRole.Anchor)
                        _footprint = _footprint.Union(element.Plan);
                    Count(element, kept: true);
                    break;

                case Fate.HoldBack:
                    // An element decided here is tested against the footprint as it stands at this
                    // moment. Anchors that arrive later can only widen it, so a pass now stays a
                    // pass.
                    if (IsInside(element))
                        SendHeld(element);
                    else
                        _heldBack.Add(element);
                    break;

                case Fate.Drop:
                    Count(element, kept: false);
                    break;
            }
        }

        private bool IsInside(Element element) =>
            element.Plan.FractionInside(_footprint) >= MinFractionInside;

        private void SendHeld(Element element)
        {
            foreach (var triangle in element.Held)
                _builder.AddTriangle(triangle.Material, element.Category, triangle.A, triangle.B, triangle.C);
            // Clearing the held triangles releases them once they have been passed to the builder.
            element.Held.Clear();
            Count(element, kept: true);
        }

        private void Count(Element element, bool kept)
        {
            // The role recorded is the one from the first element counted under a category name.
            // Later elements with the same name only add to the counts.
            var previous = _counts.GetValueOrDefault(element.Category, new CategoryCount(element.Role, 0, 0));
            _counts[element.Category] = kept
                ? previous with { Kept = previous.Kept + 1 }
                : previous with { Dropped = previous.Dropped + 1 };
        }

        private void ThrowIfFinished()
        {
            if (_finished)
                throw new InvalidOperationException("The scope is finished.");
        }

        private enum Fate { Send, HoldBack, Drop }

        private sealed class Element(string category, ElementRole role, Fate fate)
        {
            public string Category { get; } = category;
            public ElementRole Role { get; } = role;
            public Fate Fate { get; } = fate;

            /// <summary>Whether any geometry actually arrived, since a model category can be empty.</summary>
            public bool HasGeometry { get; set; }

            public PlanRect Plan { get; private set; } = PlanRect.Empty;
            public List<HeldTriangle> Held { get; } = new();

            /// <summary>
            /// The plan rectangle is in model coordinates where Z is up, so the vertical span is
            /// not needed here - everything is side by side in plan.
            /// </summary>
            public void Grow(GlbVertex a, GlbVertex b, GlbVertex c)
            {
                // A vertex that is not finite would turn the rectangle's bounds into infinities or
                // NaN. The whole triangle is left out of the plan, although it is still sent or
                // held.
                if (!IsFinite(a.Position) || !IsFinite(b.Position) || !IsFinite(c.Position))
                    return;

                Plan = Plan.Grow(a.Position).Grow(b.Position).Grow(c.Position);
            }

            private static bool IsFinite(Double3 p) => double.IsFinite(p.X)
                && double.IsFinite(p.Y)
                && double.IsFinite(p.Z);
        }

        private readonly record struct HeldTriangle(int Material, GlbVertex A, GlbVertex B, GlbVertex C);

        /// <summary>A plan rectangle in model coordinates, where Z is up.</summary>
        private readonly record struct PlanRect(double MinX, double MinY, double MaxX, double MaxY)
        {
            public static readonly PlanRect Empty = new(
                double.PositiveInfinity,
                double.PositiveInfinity,
                double.NegativeInfinity,
                double.NegativeInfinity);

            /// <summary>
            /// Empty starts with inverted infinities, so the first Grow or Union replaces each
            /// bound outright and no special case is needed.
            /// </summary>
            public bool IsEmpty => MinX > MaxX || MinY > MaxY;

            public PlanRect Grow(Double3 p) => new(
                Math.Min(MinX, p.X),
                Math.Min(MinY, p.Y),
                Math.Max(MaxX, p.X),
                Math.Max(MaxY, p.Y));

            public PlanRect Union(PlanRect other) => new(
                Math.Min(MinX, other.MinX),
                Math.Min(MinY, other.MinY),
                Math.Max(MaxX, other.MaxX),
                Math.Max(MaxY, other.MaxY));

            /// <summary>
            /// The share of this rectangle's area inside <paramref name="other"/>, in the plan.
            /// </summary>
            /// <remarks>
            /// The overlap is measured against area, not against the triangle count. Area is
            /// unaffected by how finely the mesher split the element into triangles.
            /// </remarks>
            public double FractionInside(PlanRect other)
            {
                if (IsEmpty || other.IsEmpty)
                    return 0.0;

                var totalArea = (MaxX - MinX) * (MaxY - MinY);
                // A rectangle that is a line or a point has zero area and would divide by zero.
                // For example, a vertical wall face spanning x 0 to 10 at y 5 has area 0, so the
                // test uses its centre (5, 5) instead.
                if (totalArea <= 0.0)
                {
                    // Degenerate - no area in plan. Fall back to testing the centre.
                    var cx = (MinX + MaxX) * 0.5;
                    var cy = (MinY + MaxY) * 0.5;
                    return cx >= other.MinX && cx <= other.MaxX && cy >= other.MinY && cy <= other.MaxY
                        ? 1.0 : 0.0;
                }

                // A negative span means the rectangles do not meet on that axis. It is clamped to
                // 0 so that two negative spans cannot multiply into a positive overlap. For
                // example, this rectangle (0,0)-(10,4) against (5,0)-(20,20) gives 5 by 4, which
                // is 20 of 40, or 0.5.
                var overlapX = Math.Max(0.0, Math.Min(MaxX, other.MaxX) - Math.Max(MinX, other.MinX));
                var overlapY = Math.Max(0.0, Math.Min(MaxY, other.MaxY) - Math.Max(MinY, other.MinY));
                return (overlapX * overlapY) / totalArea;
            }
        }
    }
}
