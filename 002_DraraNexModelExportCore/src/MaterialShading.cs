//
// ModelExport — MaterialShading
//
// Which appearance a face has, where one is set and what the system says to draw it with.
//

namespace DraraNex.ModelExport.Core;

/// <summary>
/// Transparency runs the opposite way to glTF alpha: the exported opacity is 1 - Transparency.
/// </summary>
public readonly record struct MaterialShading(Rgb Colour, double Transparency);

/// <summary>
/// A material's appearance asset: a schema, and the editor's values of it.
/// </summary>
public sealed class AppearanceAsset(string schema)
{
    private const string BitmapPath = "unifiedbitmap_Bitmap";

    public string Schema { get; } = schema;
    public Dictionary<string, Rgb> Colours { get; } = [];
    public Dictionary<string, double> Numbers { get; } = [];
    public Dictionary<string, string> Strings { get; } = [];
    public HashSet<string> Textured { get; } = [];
    public Dictionary<string, AppearanceAsset> Connected { get; } = [];

    /// <summary>
    /// A property driven by a texture gives no flat colour here, even where a stored colour exists.
    /// </summary>
    internal Rgb? Colour(string name) =>
        !Textured.Contains(name) && Colours.TryGetValue(name, out var c) ? c : null;

    /// <summary>
    /// Gives the stored colour even when a texture drives the property, as the colour beneath the
    /// image.
    /// </summary>
    internal Rgb? StoredColour(string name) =>
        Colours.TryGetValue(name, out var c) ? c : null;

    internal double Number(string name, double schemaDefault) =>
        Numbers.TryGetValue(name, out var n) ? n : schemaDefault;
    /// <summary>
    /// A texture counts only when the property is marked as textured, a connected asset exists, and
    /// that asset has a non-blank image path.
    /// </summary>
    internal AppearanceAsset? Bitmap(string name) =>
        Textured.Contains(name) && Connected.TryGetValue(name, out var a)
        && !string.IsNullOrWhiteSpace(a.ImagePath) ? a : null;

    internal string? ImagePath => Strings.GetValueOrDefault(BitmapPath);
}
