/*
 * The fingerprints a plan step compares before and after a run (see ExecuteStepV2): for each
 * element, its category, name, type, level, bounding box and the elements it is hosted by or
 * belongs to, encoded by FingerprintBuilder. An owner the plan may have made in this run is
 * recorded without its id, because a second run gives it another one.
 */
using System.Globalization;
using Autodesk.Revit.DB;

namespace DraraNex.Bridge.V2;

partial class RevitWriteHost
{
    /// <summary>One hash per id that resolves; an id that does not, or cannot be read, has none,
    /// which the classification treats as not measured.</summary>
    private static Dictionary<string, string> Fingerprints(Document doc, IEnumerable<string> ids, Func<string, ElementId, bool> phantom)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string id in ids)
        {
            if (!long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)) continue;
            try
            {
                Element? e = doc.GetElement(new ElementId(value));
                if (e == null) continue;
                var b = new FingerprintBuilder()
                    .Add("category", CategoryName(e) ?? "")
                    .Add("name", e.Name)
                    .Add("type", e.GetTypeId().Value)
                    .Add("level", e.LevelId.Value);
                if (e.get_BoundingBox(null) is { } box)
                    b.Add("min", box.Min.X, box.Min.Y, box.Min.Z).Add("max", box.Max.X, box.Max.Y, box.Max.Z);
                int n = 0;
                foreach (ElementId owner in OwnParents(e))
                    b.Add("owner." + n++, phantom(id, owner) ? "phantom" : S(owner.Value));
                result[id] = b.Hash();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
        return result;
    }

    /// <summary>An owner that no longer resolves, or one of a category the plan may create and not
    /// named by id in its scope.</summary>
    private static bool IsPhantom(Document doc, ElementId owner, V2Scope scope)
    {
        Element? e = doc.GetElement(owner);
        return e == null
            || (CategoryName(e) is { } category && scope.Categories.Contains(category) && !scope.Ids.Contains(S(owner.Value)));
    }
}
