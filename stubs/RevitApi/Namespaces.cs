// Stand-in namespaces of Autodesk.Revit.DB (Revit is a host program and is not rebuilt here).
namespace Autodesk.Revit.DB.Architecture { }
namespace Autodesk.Revit.DB.Structure { }
