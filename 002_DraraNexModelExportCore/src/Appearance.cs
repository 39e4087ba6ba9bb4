//
// ModelExport — Appearance
//
// Reduces what the material editor says a face looks like to what glTF has for a
// surface: a colour, an opacity, and a texture. Anything the editor does that glTF cannot
// state is left out, and can be reported.
//

namespace DraraNex.ModelExport.Core;

public static class Appearance
{
    /// <summary>
    /// The value of "plasticvinyl_type" that marks a transparent plastic, which is exported at half
    /// opacity.
    /// </summary>
    private const int PlasticTransparent = 1;
    private const double DefaultImageSize = 1;

    private static readonly Rgb DefaultGrey = new(0.8, 0.8, 0.8);
    private static readonly Rgb White = new(1, 1, 1);

    /// <summary>
    /// The material's appearance as a glTF material: its colour, its opacity, and — where the
    /// appearance has one — its texture. The texture is some other system's, returned by
    /// <paramref name="images"/>; without it the image is left out.
    /// </summary>
    public static GlbMaterial ToGlbMaterial(
        string name, AppearanceAsset? appearance, MaterialShading? shading,
        Func<BaseColourImage, TextureImage>? images = null)
    {
        var look = appearance is null ? null : Read(appearance);
        if (look is not { } a)
            return shading is { } s
                ? Material(name, s.Colour, 1 - s.Transparency)
                : Material(name, DefaultGrey, 1);

        // A tint that is switched on but has no stored colour falls back to 0.315 grey, so it
        // darkens rather than being dropped.
        Rgb tint = Tint(appearance!) ?? White;

        // Only a look with a bitmap or a cut-out has a recipe; without an image source the look's
        // flat colour is used instead.
        if (images is not null && Recipe(a, shading) is (var source, var placement))
        {
            var image = images(source);
            // The tint times the image's average colour stands in for the texture wherever it has
            // no index, and also rides along on the texture.
            var average = Multiply(tint, image.Average);

            // With an image the base colour factor is the tint scaled by the image's factor, since
            // the texture itself carries the colour.
            return image.Image is { } index
                ? new GlbMaterial(name, tint.Red * image.Factor, tint.Green * image.Factor, tint.Blue * image.Factor,
                    a.Alpha, new GlbTexture(index, placement, image.Cutout, average))
                : Material(name, average, a.Alpha);
        }

        // A look without a readable colour, for instance because its slot is textured, takes the
        // shading colour but keeps the look's own opacity.
        return a.Colour is { } colour
            ? Material(name, Multiply(tint, colour), a.Alpha)
            : Material(name, shading?.Colour ?? DefaultGrey, a.Alpha);
    }

    /// <summary>A line for a log.</summary>
    public static string Describe(AppearanceAsset appearance)
    {
        string Format(Rgb x) => FormattableString.Invariant($"{x.Red:0.###} {x.Green:0.###} {x.Blue:0.###}");

        var notes = new List<string>();

        // Prism schemas get no tint note, whether or not their tint is on.
        if (!appearance.Schema.StartsWith("Prism", StringComparison.Ordinal))
            notes.Add(Tint(appearance) is { } tint ? "tint on " + Format(tint) : "tint off");

        if (Read(appearance) is { } a)
        {
            if (a.Image is { } image)
            {
                if (appearance.Schema == "GenericSchema")
                    notes.Add(FormattableString.Invariant($"fade {a.Fade:0.###}"));
                if (a.Stain is { } stain) notes.Add("stain on " + Format(stain));
                notes.Add(FormattableString.Invariant($"brightness {Brightness(image):0.###}"));
            }

            if (a.Cutout is { } cutout)
                notes.Add("cut-out '" + cutout.ImagePath + "'" +
                    (a.Image is { } lit && Placement(lit) != Placement(cutout) ? " placed unlike the image, not sent" : ""));
        }

        return string.Join(", ", notes);
    }

    // MARK: - Reading

    /// <summary>
    /// The colour multiplier every schema carries, where it is switched on.
    /// </summary>
    private static Rgb? Tint(AppearanceAsset a) =>
        a.Number("common_Tint_toggle", 0) == 1
            ? a.StoredColour("common_Tint_color") ?? new Rgb(0.315, 0.315, 0.315)
            : null;

    /// <summary>
    /// What the editor shows for each schema it has, or nothing for a schema it does not.
    /// </summary>
    private static Look? Read(AppearanceAsset a)
    {
        // Any schema not listed gives null, and the caller falls back to the shading colour or the
        // default grey.
        switch (a.Schema)
        {
            case "GenericSchema":
            {
                // A missing fade counts as 1; NaN also becomes 1, and anything else is clamped to
                // 0..1.
                var fade = a.Number("generic_diffuse_image_fade", 1);
                return new Look(a.Colour("generic_diffuse"), 1 - a.Number("generic_transparency", 0),
                    a.Bitmap("generic_diffuse"), a.StoredColour("generic_diffuse"),
                    double.IsNaN(fade) ? 1 : Math.Clamp(fade, 0, 1),
                    Cutout: a.Bitmap("generic_cutout_opacity"));
            }
            case "GlazingSchema":
                // For glazing the reflectance is used as the alpha; 0.15 when unset makes the
                // glass mostly see-through.
                return new Look(Choose(a, "glazing_transmittance_color", GlassTints, "glazing_transmittance_map"),
                    a.Number("glazing_reflectance", 0.15));
            case "SolidGlassSchema":
                return new Look(Choose(a, "solidglass_transmittance", GlassTints, "solidglass_transmittance_custom_color"),
                    a.Number("solidglass_reflectance", 0.15));
            case "WaterSchema":
                return Water(a);
            case "CeramicSchema":
                return Opaque(a, "ceramic_color");
            case "ConcreteSchema":
                return Opaque(a, "concrete_color");
            case "HardwoodSchema":
                return Opaque(a, "hardwood_color") with
                {
                    Stain = a.Number("hardwood_tint_enabled", 0) == 1
                        ? a.StoredColour("hardwood_tint_color") ?? White
                        : null
                };
            case "MasonryCMUSchema":
                return Opaque(a, "masonrycmu_color");
            case "MetallicPaintSchema":
                return Opaque(a, "metallicpaint_base_color");
            case "MetalSchema":
                // A metal type outside the preset table leaves the colour null, so the shading
                // colour is used.
                return Opaque(Choose(a, "metal_type", MetalColours, "metal_color"));
            case "MirrorSchema":
                return Opaque(a, "mirror_tintcolor");
            case "PlasticVinylSchema":
                return new Look(a.Colour("plasticvinyl_color"),
                    a.Number("plasticvinyl_type", 0) == PlasticTransparent ? 0.5 : 1,
                    a.Bitmap("plasticvinyl_color"));
            case "StoneSchema":
                return Opaque(a, "stone_color");
            case "WallPaintSchema":
                return Opaque(a, "wallpaint_color");
            case "PrismOpaqueSchema":
                return Opaque(a, "opaque_albedo") with { Cutout = a.Bitmap("surface_cutout") };
            case "PrismMetalSchema":
                return Opaque(Multiply(a.Colour("metal_f0"), a.Colour("surface_albedo")), a.Bitmap("metal_f0"))
                    with { Cutout = a.Bitmap("surface_cutout") };
            case "PrismLayeredSchema":
                return Opaque(Blend(a.Colour("layered_diffuse"), a.Colour("layered_bottom_f0"), a.Number("layered_fraction", 0.5)),
                        a.Bitmap("layered_diffuse"))
                    with { Cutout = a.Bitmap("surface_cutout") };
            case "PrismWoodSchema":
                return Opaque(a.Colour("wood_early_color")) with { Cutout = a.Bitmap("surface_cutout") };
            case "PrismTransparentSchema":
                // With the default index of 1.5 the reflectance is ((0.5)/(2.5))² = 0.04, and with
                // roughness 0.2 the opacity is 0.04 + 0.96 × 0.2 = 0.232.
                return new Look(a.Colour("transparent_color"),
                    Frosted(Fresnel(a.Number("transparent_ior", 1.5)), a.Number("surface_roughness", 0.2)));
            case "PrismGlazingSchema":
                return new Look(a.Colour("glazing_transmission_color"),
                    Frosted(Mean(a.Colour("glazing_f0")) ?? 0.08, a.Number("glazing_transmission_roughness", 0.2)));
            default:
                return null;
        }
    }

    /// <summary>
    /// Water: a swimming pool has its own colour, the other types their tint; each type lies
    /// at its own opacity.
    /// </summary>
    private static Look Water(AppearanceAsset a)
    {
        var type = a.Number("water_type", 0);
        // Type 0 always uses the swimming pool colour, whatever the tint setting says.
        Rgb? colour = type == 0 ? SwimmingPool : Choose(a, "water_tint_enable", WaterTints, "water_tint_color");
        // A fractional type is truncated by the cast, so 1.5 takes the opacity of type 1; a
        // negative or NaN type stays opaque.
        var alpha = type >= 0 && type < WaterAlphas.Length ? WaterAlphas[(int)type] : 1;
        return new Look(colour, alpha);
    }

    /// <summary>
    /// The base colour image of a look and how it is laid across the face: the bitmap, its
    /// brightness, the colour beneath it, and a cut-out where one lies the same way.
    /// </summary>
    private static (BaseColourImage, TexturePlacement)? Recipe(Look look, MaterialShading? shading)
    {
        var image = look.Image;
        var cutout = look.Cutout;

        // glTF has one UV transform for both, so a cut-out drawn any other way is left out.
        if (image is not null && cutout is not null && Placement(image) != Placement(cutout)) cutout = null;
        // A cut-out alone still makes a recipe, and it is placed by the cut-out's own settings.
        if (image is null && cutout is null) return null;

        // Beneath an image the stored colour is used, or white; a cut-out alone is coloured like
        // the flat look.
        var colour = image is null ? look.Colour ?? shading?.Colour ?? DefaultGrey : look.Under ?? White;
        return (new BaseColourImage(
            image?.ImagePath, image is null ? 1 : Brightness(image), colour,
            look.Fade, look.Stain, cutout?.ImagePath), Placement(image ?? cutout!));
    }

    // The editor multiplies its image by the number, and a negative one would turn light into
    // darkness, which glTF has no way to say.
    private static double Brightness(AppearanceAsset bitmap)
    {
        var n = bitmap.Number("unifiedbitmap_RGBAmount", 1);
        return double.IsFinite(n) ? Math.Max(n, 0) : 1;
    }

    /// <summary>How a bitmap is laid across the face — its size in metres and where its centre goes —
    /// in the editor's terms.</summary>
    private static TexturePlacement Placement(AppearanceAsset bitmap)
    {
        double Size(string property)
        {
            var n = bitmap.Number(property, DefaultImageSize);
            // A zero, negative or non-finite size would break the scale, so it falls back to one
            // metre.
            return double.IsFinite(n) && n > 0 ? n : DefaultImageSize;
        }

        double Finite(string property)
        {
            var n = bitmap.Number(property, 0);
            return double.IsFinite(n) ? n : 0;
        }

        return new TexturePlacement(
            Size("texture_RealWorldScaleX"), Size("texture_RealWorldScaleY"),
            Finite("texture_RealWorldOffsetX"), Finite("texture_RealWorldOffsetY"),
            Finite("texture_WAngle"));
    }

    private static GlbMaterial Material(string name, Rgb colour, double alpha)
        => new(name, colour.Red, colour.Green, colour.Blue, alpha);

    /// <summary>What a look reads from a schema: its colour, its opacity, and — where the
    /// editor has a bitmap for it — its texture.</summary>
    private readonly record struct Look(
        Rgb? Colour, double Alpha,
        AppearanceAsset? Image = null, Rgb? Under = null,
        double Fade = 1, Rgb? Stain = null, AppearanceAsset? Cutout = null);

    /// <summary>
    /// Fully opaque: one colour, and an image where there is one. When the bitmap is switched
    /// on the editor keeps a stored colour beside it, so that is what gets read beneath it.
    /// </summary>
    private static Look Opaque(Rgb? colour, AppearanceAsset? image = null) => new(colour, 1, image);

    private static Look Opaque(AppearanceAsset a, string colour) =>
        Opaque(a.Colour(colour), a.Bitmap(colour)) with { Under = a.StoredColour(colour) };

    /// <summary>
    /// What a rough material reflects out of the colour a surface lets through — the same
    /// mixture for both Prism schemas that let light through.
    /// </summary>
    private static double Frosted(double f0, double roughness) => f0 + (1 - f0) * roughness;

    /// <summary>
    /// The reflectance of glass, from its refractive index alone.
    /// </summary>
    private static double Fresnel(double ior) => Math.Pow((ior - 1) / (ior + 1), 2);

    private static double? Mean(Rgb? colour) => colour is { } c ? (c.Red + c.Green + c.Blue) / 3 : null;

    private static Rgb Multiply(Rgb a, Rgb b) => new(a.Red * b.Red, a.Green * b.Green, a.Blue * b.Blue);

    private static Rgb? Multiply(Rgb? a, Rgb? b) =>
        a is { } p && b is { } q ? new Rgb(p.Red * q.Red, p.Green * q.Green, p.Blue * q.Blue) : null;

    private static Rgb? Blend(Rgb? from, Rgb? to, double weight)
    {
        // A weight of 0 gives the first colour and 1 the second; it is not clamped, so values
        // outside 0..1 extrapolate.
        double Mix(double p, double q) => (1 - weight) * p + weight * q;
        return from is { } a && to is { } b
            ? new Rgb(Mix(a.Red, b.Red), Mix(a.Green, b.Green), Mix(a.Blue, b.Blue))
            : null;
    }

    private static readonly Rgb SwimmingPool = new(0, 0.016, 0.043);

    /// <summary>
    /// The glazings' presets, by the value each one is stored under. The last preset is
    /// "Custom", whose colour is wherever the user put it.
    /// </summary>
    private static readonly Rgb?[] GlassTints =
        [new(0.858, 0.893, 0.879), new(0.676, 0.797, 0.737), new(0.451, 0.449, 0.472),
         new(0.367, 0.514, 0.651), new(0.654, 0.788, 0.772), new(0.583, 0.516, 0.467), null];

    /// <summary>
    /// The water's tint presets, by the value each one is stored under. The last one is the
    /// user's own colour.
    /// </summary>
    private static readonly Rgb?[] WaterTints =
        [new(0.2, 0.92, 0.77), new(0.412, 0.49, 0.27), new(0.486, 0.298, 0.078),
         new(0.059, 0.071, 0.007), new(0.773, 0.773, 0.675), new(0.098, 0.137, 0.019),
         new(0.141, 0.357, 0.314), null];

    /// <summary>
    /// The opacity of each water type; any other type lies at full opacity.
    /// </summary>
    private static readonly double[] WaterAlphas = [0.92, 1, 0.887, 0.979, 1];

    /// <summary>The colour of each metal type, by the value it is stored under; the second
    /// takes the user's own colour.</summary>
    private static readonly Rgb?[] MetalColours =
        [new(0.957, 0.957, 0.957), null, new(0.957, 0.957, 0.957), new(0.737, 0.314, 0.184),
         new(0.796, 0.604, 0.231), new(0.412, 0.302, 0.231), new(0.745, 0.737, 0.729),
         new(0.647, 0.678, 0.694)];

    /// <summary>
    /// The colour the choice stands for among <paramref name="presets"/>, or the colour in
    /// <paramref name="custom"/> where the chosen preset is the user's own; nothing where the
    /// choice lies outside the presets.
    /// </summary>
    private static Rgb? Choose(AppearanceAsset a, string choice, Rgb?[] presets, string custom)
    {
        var which = a.Number(choice, 0);
        // Written as !(which >= 0) so that NaN is also rejected, not only negative values.
        if (!(which >= 0) || which >= presets.Length) return null;
        // A null preset is the user's own colour slot, which is itself null while a texture drives
        // it.
        return presets[(int)which] ?? a.Colour(custom);
    }
}
