namespace DraraNex.ModelExport.Core;

/// <summary>
/// Reference to the texture and how it should be mapped.
/// </summary>
/// <param name="Image">Index of the texture image in the array.</param>
/// <param name="Placement">Texture coordinates</param>
/// <param name="Cutout">True for mask-style textures where zero alpha makes the image invisible.</param>
/// <param name="Untextured">Colour to use when the image is missing.</param>
public sealed record GlbTexture(
    int Image,
    TexturePlacement Placement,
    bool Cutout = false,
    Rgb? Untextured = null);
