namespace DraraNex.ModelExport.Core;

/// <summary>
/// Describes material information needed for rendering a particular object.
/// </summary>
/// <param name="Name">Material name.</param>
/// <param name="Red">RGB red. For a textured material this is the fallback factor.</param>
/// <param name="Green">RGB green.</param>
/// <param name="Blue">RGB blue.</param>
/// <param name="Alpha">Opacity 0..1.</param>
/// <param name="Texture">Null for plain colour.</param>
public sealed record GlbMaterial(
    string Name,
    double Red,
    double Green,
    double Blue,
    double Alpha = 1.0,
    GlbTexture? Texture = null)
{
    /// <summary>
    /// Metallic factor for the glTF metallic-roughness model; the material is not metallic.
    /// </summary>
    public const double Metallic = 0.0;

    /// <summary>
    /// Changes how shiny or matte the material appears. 0 being a mirror shine and 1 being diffuse light scattering.
    /// </summary>
    public const double Roughness = 0.9;

    /// <summary>
    /// Ceiling used in place of 1.0 for opaque textured materials.
    /// </summary>
    public const double OpaqueAlpha = 0.999;

    /// <summary>
    /// Alpha threshold used for mask-style cutout textures.
    /// </summary>
    public const double CutoutAlpha = 0.5;
}
