// Stand-in types of Autodesk.Revit.DB.Architecture and .Structure (Revit is a host program and is not
// rebuilt here); the namespaces are named by snippets' usings.
namespace Autodesk.Revit.DB.Architecture { public class Stairs : Element { } public class Railing : Element { } }
namespace Autodesk.Revit.DB.Structure { public class Rebar : Element { } }
