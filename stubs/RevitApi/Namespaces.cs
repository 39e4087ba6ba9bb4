// Stand-in types of Autodesk.Revit.DB.Architecture and .Structure (Revit is a host program and is not
// rebuilt here); the namespaces are named by snippets' usings.
namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element
    {
        public List<ElementId> Runs { get; } = new();
        public List<ElementId> Landings { get; } = new();
        public List<ElementId> Supports { get; } = new();
        public List<ElementId> Railings { get; } = new();
        public ICollection<ElementId> GetStairsRuns() => Runs;
        public ICollection<ElementId> GetStairsLandings() => Landings;
        public ICollection<ElementId> GetStairsSupports() => Supports;
        public ICollection<ElementId> GetAssociatedRailings() => Railings;
    }
    public class StairsRun : Element { public Stairs Stairs { get; set; } public Stairs GetStairs() => Stairs; }
    public class StairsLanding : Element { public Stairs Stairs { get; set; } public Stairs GetStairs() => Stairs; }
    public class Railing : Element { public ElementId HostId { get; set; } = ElementId.InvalidElementId; }
    public class Room : Element { }
    public class RoomTag : SpatialElementTag { public ElementId TaggedLocalRoomId { get; set; } = ElementId.InvalidElementId; }
}
namespace Autodesk.Revit.DB.Structure { public class Rebar : Element { public ElementId HostId { get; set; } = ElementId.InvalidElementId; public ElementId GetHostId() => HostId; } }
