/*
 * Copies a Revit render appearance into a plain AppearanceAsset, holding its schema, colours,
 * numbers, strings, and the names of properties that have a connected asset. Returns null when
 * there is no asset or it has no base schema string. Connected assets are copied one level deep,
 * because the recursive call passes readConnected as false. A connected copy takes its own schema,
 * or the asset's name when it has none.
 */
using DraraNex.ModelExport.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace DraraNex.ModelExport;

/// <summary>
/// Reads a Revit render appearance — an <see cref="Asset"/> — into the host-independent
/// <see cref="AppearanceAsset"/> the converter works with.
/// </summary>
internal static class RevitAppearance
{
    public static AppearanceAsset? Copy(Asset? asset)
    {
        var schema = (asset?.FindByName(SchemaCommon.BaseSchema) as AssetPropertyString)?.Value;
        return string.IsNullOrEmpty(schema) ? null : Copy(asset!, schema, readConnected: true);
    }

    private static AppearanceAsset Copy(Asset asset, string schema, bool readConnected)
    {
        var copy = new AppearanceAsset(schema);
        for (var i = 0; i < asset.Size; i++)
        {
            var property = asset.Get(i);
            var name = property.Name;

            // Any connected property is recorded as textured, but only its first connected asset
            // is read, and only at the top level.
            if (property.NumberOfConnectedProperties > 0)
            {
                copy.Textured.Add(name);
                if (readConnected && property.GetConnectedProperty(0) is Asset connected)
                {
                    copy.Connected[name] = Copy(connected, ConnectedSchema(connected), readConnected: false);
                }
            }

            switch (property)
            {
                // Keeps the first three components as RGB and drops the fourth.
                case AssetPropertyDoubleArray4d colour:
                    var doubles = colour.GetValueAsDoubles();
                    copy.Colours[name] = new Rgb(doubles[0], doubles[1], doubles[2]);
                    break;
                // Converted to Revit internal units. This case must stay ahead of
                // AssetPropertyDouble, which would otherwise match distances first.
                case AssetPropertyDistance distance:
                    copy.Numbers[name] = UnitUtils.ConvertToInternalUnits(distance.Value, distance.GetUnitTypeId());
                    break;
                case AssetPropertyDouble number:
                    copy.Numbers[name] = number.Value;
                    break;
                case AssetPropertyFloat number:
                    copy.Numbers[name] = number.Value;
                    break;
                case AssetPropertyInteger number:
                    copy.Numbers[name] = number.Value;
                    break;
                case AssetPropertyEnum number:
                    copy.Numbers[name] = number.Value;
                    break;
                // Stored as 1 or 0 alongside the other numbers.
                case AssetPropertyBoolean flag:
                    copy.Numbers[name] = flag.Value ? 1 : 0;
                    break;
                case AssetPropertyString text:
                    copy.Strings[name] = text.Value;
                    break;
            }
        }

        return copy;
    }

    private static string ConnectedSchema(Asset connected) =>
        (connected.FindByName(SchemaCommon.BaseSchema) as AssetPropertyString)?.Value is { Length: > 0 } schema
            ? schema
            : connected.Name;
}
