namespace DraraNex.ModelExport.Core
{
    /// <summary>
    /// A base colour carried as an image reference. Revit produces these for realistic
    /// appearance assets: a slate, a tile or a timber board is a painted image repeated across
    /// the face, not a colour and not glazing. <see cref="Colour"/> is the flat fallback when the
    /// image cannot be resolved.
    /// </summary>
    public sealed record BaseColourImage(
        string? Image,
        double Brightness,
        Rgb Colour,
        double Fade,
        Rgb? Stain = null,
        string? Cutout = null);
}
