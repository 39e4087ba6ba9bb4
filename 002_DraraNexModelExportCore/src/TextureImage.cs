namespace DraraNex.ModelExport.Core
{
    /// <summary>
    /// A texture map slot, which produces a glTF texture rather than a material constant.
    /// <paramref name="Image"/> is the same zero-based Revit image index the base colour uses,
    /// so one image table serves both. <paramref name="Factor"/> scales the texture where a slot
    /// is blended, and <see cref="Cutout"/> states whether the image carries its own transparency
    /// (a laser cutout, an etched pattern) - on that image rendering requires the alpha channel,
    /// not the glass flag.
    /// </summary>
    public sealed record TextureImage(int? Image, double Factor, bool Cutout, Rgb Average);
}
