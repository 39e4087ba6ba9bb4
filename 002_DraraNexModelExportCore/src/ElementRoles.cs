/*
 * Maps a category name to the ElementRole that decides how its elements are treated. A fixed table
 * sorts building parts, site surfaces and entourage into roles and marks some annotation and
 * reference categories NeverSent. Any category the table lacks falls back to Other. A category
 * flagged as not a model category is NeverSent whatever the table says.
 */
using System.Collections.Generic;

namespace DraraNex.ModelExport.Core
{
    /// <summary>
    /// Stateless: the only data is the lookup table, which is built once when the class is first
    /// used and is not changed afterwards by any of the code here.
    /// </summary>
    public static class ElementRoles
    {
        /// <summary>
        /// isModelCategory defaults to true, so callers that pass only a name get a pure table
        /// lookup; passing false short-circuits before the table is consulted.
        /// </summary>
        public static ElementRole Of(string category, bool isModelCategory = true)
        {
            // This check runs first, so it overrides the table: Of("OST_Walls", false) gives
            // NeverSent even though the table lists walls as Anchor.
            if(!isModelCategory) return ElementRole.NeverSent;
            // The dictionary uses the default ordinal, case-sensitive comparer, so "ost_walls"
            // misses and yields Other. A null category throws here, because Dictionary lookups
            // reject null keys. Example: Of("OST_Doors") gives Anchor, and Of("OST_Furniture")
            // gives Other.
            return ByCategory.TryGetValue(category, out var r) ? r : ElementRole.Other;
        }
        /// <summary>
        /// Exposed as a read-only view so callers can enumerate or query roles without going
        /// through Of. Only Anchor, SiteGeometry, Entourage and NeverSent appear as values; Other
        /// is never stored and comes only from the fallback in Of.
        /// </summary>
        public static IReadOnlyDictionary<string, ElementRole> ByCategory { get; } = new Dictionary<string, ElementRole>
        {
            ["OST_Walls"]=ElementRole.Anchor,
            ["OST_StackedWalls"]=ElementRole.Anchor,
            ["OST_Cornices"]=ElementRole.Anchor,
            ["OST_CurtaSystem"]=ElementRole.Anchor,
            ["OST_Curtain_Systems"]=ElementRole.Anchor,
            ["OST_CurtainWallPanels"]=ElementRole.Anchor,
            ["OST_CurtainWallMullions"]=ElementRole.Anchor,
            ["OST_Doors"]=ElementRole.Anchor,
            ["OST_Windows"]=ElementRole.Anchor,
            ["OST_Columns"]=ElementRole.Anchor,
            ["OST_StructuralColumns"]=ElementRole.Anchor,
            ["OST_StructuralFraming"]=ElementRole.Anchor,
            ["OST_StructuralTruss"]=ElementRole.Anchor,
            ["OST_Roofs"]=ElementRole.Anchor,
            ["OST_RoofSoffit"]=ElementRole.Anchor,
            ["OST_Fascia"]=ElementRole.Anchor,
            ["OST_Gutter"]=ElementRole.Anchor,
            ["OST_Stairs"]=ElementRole.Anchor,
            ["OST_StairsRuns"]=ElementRole.Anchor,
            ["OST_StairsLandings"]=ElementRole.Anchor,
            ["OST_StairsSupports"]=ElementRole.Anchor,
            ["OST_StairsStringerCarriage"]=ElementRole.Anchor,
            ["OST_StairsTrisers"]=ElementRole.Anchor,
            ["OST_StairsRailing"]=ElementRole.Anchor,
            ["OST_Railings"]=ElementRole.Anchor,
            ["OST_StairsRailingBaluster"]=ElementRole.Anchor,
            ["OST_StairsRailingRail"]=ElementRole.Anchor,
            ["OST_RailingTopRail"]=ElementRole.Anchor,
            ["OST_RailingHandRail"]=ElementRole.Anchor,
            ["OST_RailingSupport"]=ElementRole.Anchor,
            ["OST_RailingTermination"]=ElementRole.Anchor,
            ["OST_RailingBalusterRail"]=ElementRole.Anchor,
            ["OST_RailingSystem"]=ElementRole.Anchor,
            ["OST_RailingSystemSegment"]=ElementRole.Anchor,
            ["OST_RailingSystemRail"]=ElementRole.Anchor,
            ["OST_RailingSystemTopRail"]=ElementRole.Anchor,
            ["OST_RailingSystemHandRail"]=ElementRole.Anchor,
            ["OST_RailingSystemHandRailBracket"]=ElementRole.Anchor,
            ["OST_RailingSystemBaluster"]=ElementRole.Anchor,
            ["OST_RailingSystemPanel"]=ElementRole.Anchor,
            ["OST_RailingSystemPost"]=ElementRole.Anchor,
            ["OST_RailingSystemTermination"]=ElementRole.Anchor,
            ["OST_RailingSystemTransition"]=ElementRole.Anchor,
            ["OST_RailingSystemHardware"]=ElementRole.Anchor,
            ["OST_Toposolid"]=ElementRole.SiteGeometry,
            ["OST_ToposolidLink"]=ElementRole.SiteGeometry,
            ["OST_Topography"]=ElementRole.SiteGeometry,
            ["OST_TopographyLink"]=ElementRole.SiteGeometry,
            ["OST_TopographySurface"]=ElementRole.SiteGeometry,
            ["OST_SiteSurface"]=ElementRole.SiteGeometry,
            ["OST_SiteRegion"]=ElementRole.SiteGeometry,
            ["OST_BuildingPad"]=ElementRole.SiteGeometry,
            ["OST_Site"]=ElementRole.SiteGeometry,
            ["OST_Parking"]=ElementRole.SiteGeometry,
            ["OST_Roads"]=ElementRole.SiteGeometry,
            ["OST_Hardscape"]=ElementRole.SiteGeometry,
            ["OST_Planting"]=ElementRole.Entourage,
            ["OST_Entourage"]=ElementRole.Entourage,
            ["OST_Rooms"]=ElementRole.NeverSent,
            ["OST_Areas"]=ElementRole.NeverSent,
            ["OST_MEPSpaces"]=ElementRole.NeverSent,
            ["OST_RoomSeparationLines"]=ElementRole.NeverSent,
            ["OST_AreaSchemeLines"]=ElementRole.NeverSent,
            ["OST_MEPSpaceSeparationLines"]=ElementRole.NeverSent,
            ["OST_Lines"]=ElementRole.NeverSent,
            ["OST_Cameras"]=ElementRole.NeverSent,
            ["OST_ProjectBasePoint"]=ElementRole.NeverSent,
            ["OST_SharedBasePoint"]=ElementRole.NeverSent,
        };
    }
}
