/*
 * Resolves the picture files named by a base-colour recipe, decodes them with WPF imaging, and
 * bakes colour, brightness, fade, stain and cut-out into one PNG handed to the GlbBuilder as an
 * image index. Embed is the entry point: it locates files through Locate and Find, then either
 * reuses a picture unchanged through AsItIsImage or builds a new one in Make, caching results per
 * file or per recipe. Every decode goes through Read, which records a failing file once, and every
 * encode goes through Add, which counts bytes against the shared budget. Report copies the
 * counters and lists as they stand, so it reflects only the Embed calls made before it.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DraraNex.ModelExport.Core;

// Turns the base-colour recipes of a model into PNG pictures embedded in the model, within a byte
// budget, and keeps track of the pictures that could not be found, read or embedded.
public sealed class TextureImages(GlbBuilder builder, IEnumerable<string> folders,
                                   long budgetBytes = TextureImages.DefaultBudgetBytes)
{
    /// <summary>
    /// 60 MiB of encoded PNG bytes, counted over every picture this instance embeds.
    /// </summary>
    public const long DefaultBudgetBytes = 60L * 1024 * 1024;
    public const int MaxEdge = 1024;

    private readonly GlbBuilder _builder = builder;
    /// <summary>
    /// Copied once so the search order stays fixed; a project folder passed to Embed is tried after
    /// these.
    /// </summary>
    private readonly IReadOnlyList<string> _folders = folders.ToList();
    private readonly long _budgetBytes = budgetBytes;
    /// <summary>
    /// Running total of PNG bytes given to the builder, compared against _budgetBytes before each
    /// new picture.
    /// </summary>
    private long _embeddedBytes;
    private int _embedded;
    private int _overBudget;

    // An image that can be used as it comes: read once, measured once, kept once.
    private sealed record AsItIs(int? Image, Rgb Average, bool HasAlpha);
    /// <summary>
    /// Keyed by resolved file path. A null value is cached too, so a file that failed to read is
    /// not decoded again here.
    /// </summary>
    private readonly Dictionary<string, AsItIs?> _asItIs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Recipes that compare equal and resolve to the same files share one baked picture; the
    /// resolved paths are part of the key because the same recipe can resolve differently under
    /// another project folder.
    /// </summary>
    private readonly Dictionary<(BaseColourImage Recipe, string? Image, string? Cutout), TextureImage> _made = [];
    /// <summary>
    /// Files whose decode threw once; Read returns null for them at once, so each shows up in
    /// _unreadable only once.
    /// </summary>
    private readonly HashSet<string> _failed = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _notFound = [];
    private readonly List<string> _unreadable = [];
    /// <summary>
    /// One line per picture that has any alpha below 255, saying how much is cut and in between and
    /// what was done with it.
    /// </summary>
    private readonly List<string> _alpha = [];

    public TextureImage Embed(BaseColourImage recipe, string projectFolder)
    {
        // Either name may be null after this, both when the recipe has none and when no file was
        // found.
        var image = recipe.Image is { } name ? Locate(name, projectFolder) : null;
        var cutout = recipe.Cutout is { } carries ? Locate(carries, projectFolder) : null;

        // A lone picture without a stain, shown in full and without alpha, is embedded as it is
        // and only scaled by the brightness.
        if (image != null && cutout == null && recipe.Fade >= 1 && recipe.Stain is null
            && AsItIsImage(image) is { HasAlpha: false } bitmap)
            return new TextureImage(bitmap.Image, recipe.Brightness, false,
                                    Scale(bitmap.Average, recipe.Brightness));

        // Only reached when the picture has alpha, a cut-out, a fade below 1, a stain, or could
        // not be read as it is.
        var key = (recipe, image, cutout);
        if (!_made.TryGetValue(key, out var texture))
        {
            texture = Make(recipe, image, cutout);
            _made.Add(key, texture);
        }
        return texture;
    }

    /// <summary>
    /// Returns copies, so later Embed calls do not change a report already taken.
    /// </summary>
    public TextureImageReport Report() => new(_embedded, _embeddedBytes, _overBudget,
        [.. _notFound], [.. _unreadable], [.. _alpha]);

    // A name may list several paths separated by '|'; among those that are found the biggest file wins.
    private string? Locate(string bitmap, string? projectFolder)
    {
        // For example "a.png | old/a.png" yields two paths to find; paths that are not found drop
        // out here.
        var candidates = bitmap.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                               .Select(path => Find(path, projectFolder))
                               .OfType<string>();
        // MaxBy on an empty sequence gives null, which is the not-found case below.
        var file = candidates.MaxBy(path => new FileInfo(path).Length);
        // The whole name as written is recorded, once, however many Embed calls ask for it.
        if (file == null && !_notFound.Contains(bitmap)) _notFound.Add(bitmap);
        return file;
    }

    // A path is looked for as written, and otherwise under each known folder, keeping as little
    // of the written path as it takes for one of the folders to hold it.
    private string? Find(string path, string? projectFolder)
    {
        try
        {
            // Lets names written with forward slashes match on the local file system.
            path = path.Replace('/', Path.DirectorySeparatorChar);
            if (Path.IsPathFullyQualified(path) && File.Exists(path)) return Path.GetFullPath(path);

            // The project folder goes last, so the known folders win when both hold the same
            // relative path.
            var folders = projectFolder != null ? _folders.Append(projectFolder) : _folders;
            var parts = path.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            // Root parts of an absolute path are never searched for: "C:\art\wood\oak.png" has one
            // root part, so the loop tries "art\wood\oak.png", then "wood\oak.png", then
            // "oak.png".
            var dropped = Path.IsPathFullyQualified(path)
                ? Path.GetPathRoot(path)!.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Length
                : 0;
            // Each turn drops one more leading folder, so the longest match that exists is found
            // first.
            for (var skip = dropped; skip < parts.Length; skip++)
            {
                var relative = Path.Combine(parts[skip..]);
                var found = folders.Select(folder => Path.Combine(folder, relative))
                                   .FirstOrDefault(File.Exists);
                if (found != null) return Path.GetFullPath(found);
            }
            return null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        { return null; }
    }

    // The picture as stored with its measured colour, or a mark that it has alpha and is not
    // embedded as it is.
    private AsItIs? AsItIsImage(string file) =>
        _asItIs.TryGetValue(file, out var cached) ? cached
            : _asItIs[file] = Read(file, frame =>
        {
            // A frame whose alpha is all 255 still counts as having none and is embedded as it is.
            if (CarriesAlpha(frame) && Share(frame, Alpha) is { Any: true })
                return new AsItIs(null, default, HasAlpha: true);

            // The average is taken from the scaled-down pixels that are embedded, not from the
            // full-size file.
            var pixels = Load(frame);
            var average = Average(pixels);
            // Add returns null once the budget is spent; the record then has no image but still
            // has its average colour.
            return new AsItIs(Add(pixels, keepAlpha: false, Path.GetFileName(file)), average, false);
        });

    private TextureImage Make(BaseColourImage recipe, string? imageFile, string? cutoutFile)
    {
        // The alpha share of the image is measured only when its format can carry alpha; otherwise
        // Share stays null.
        var image = imageFile == null ? null : Read(imageFile, frame =>
        { var pixels = Load(frame); return new Loaded(pixels, CarriesAlpha(frame) ? Share(frame, Alpha) : null); });
        var cutout = cutoutFile == null ? null : Read(cutoutFile, frame =>
            new Loaded(Load(frame), Share(frame, Opacity)));

        // Without a picture to read, the colour alone is the answer.
        var plain = recipe.Image == null ? recipe.Colour
            : Combine(White, 1, recipe with { Brightness = 1 });
        // Here both files are missing or unreadable; with an image named, plain is white laid over
        // the colour at the fade and stain, and the brightness is left at 1.
        if (image == null && cutout == null)
            return new TextureImage(null, 1, false, plain);

        // A cut-out decides the alpha whenever there is one, even if the image itself carries
        // alpha.
        var comesFrom = cutout != null ? cutoutFile! : imageFile!;
        var share = cutout?.Share ?? image!.Share;
        // Without any measured share, alpha is never kept and the PNG is written without it.
        var keepAlpha = share?.IsCutout ?? false;
        if (share is { Any: true } measured)
            _alpha.Add(FormattableString.Invariant($"'{comesFrom}': {100 * measured.Transparent:0.0} % cut, {100 * measured.InBetween:0.0} % in between -> ")
                     + (keepAlpha ? "cut-out"
                        : measured.InBetween > AlphaShare.MaxInBetween ? "in between, alpha dropped" : "opaque, alpha dropped"));

        // The output takes the size of the image when there is one; a cut-out of another size is
        // sampled onto it.
        var grid = (image ?? cutout!).Pixels;
        var bgra = new byte[grid.Width * grid.Height * 4];
        double sumR = 0, sumG = 0, sumB = 0, weights = 0;

        for (var y = 0; y < grid.Height; y++)
        {
            for (var x = 0; x < grid.Width; x++)
            {
                var at = (y * grid.Width + x) * 4;

                Rgb rgb;
                // An image without alpha reads as 255 here, so it lies over the base colour at the
                // full fade.
                double imageAlpha = 1;
                if (image != null)
                {
                    var p = image.Pixels.Bgra;
                    imageAlpha = p[at + 3] / 255.0;
                    rgb = Combine(new Rgb(Linear[p[at + 2]], Linear[p[at + 1]], Linear[p[at]]), imageAlpha, recipe);
                }
                else
                    rgb = plain;

                // When alpha is dropped, the image alpha still went into Combine above, so
                // see-through parts show the base colour instead of vanishing.
                var alpha = keepAlpha
                    ? (cutout != null ? OpacityAt(cutout.Pixels, x, y, grid) : (byte)Math.Round(imageAlpha * 255))
                    : (byte)255;

                bgra[at] = Encode(rgb.Blue);
                bgra[at + 1] = Encode(rgb.Green);
                bgra[at + 2] = Encode(rgb.Red);
                bgra[at + 3] = alpha;

                // Only pixels that are at least half opaque count towards the average, so cut-away
                // areas do not pull it towards their hidden colour.
                var weight = alpha >= 128 ? 1 : 0;
                sumR += weight * Clamp(rgb.Red);
                sumG += weight * Clamp(rgb.Green);
                sumB += weight * Clamp(rgb.Blue);
                weights += weight;
            }
        }

        // A picture cut away entirely falls back to the recipe colour.
        var averageColour = weights > 0
            ? new Rgb(sumR / weights, sumG / weights, sumB / weights)
            : recipe.Colour;
        var name = Path.GetFileName(imageFile ?? cutoutFile!);
        return new TextureImage(Add(new Pixels(grid.Width, grid.Height, bgra), keepAlpha, name), 1,
                                keepAlpha, averageColour);
    }

    // The picture is laid over the base colour at the fade times its own alpha, after the
    // brightness; a stained picture comes in at the stain.
    private static Rgb Combine(Rgb image, double imageAlpha, BaseColourImage recipe)
    {
        // For example a fade of 0.5 on a pixel with alpha 0.5 lets the picture in at 0.25.
        var weight = recipe.Fade * imageAlpha;

        double Channel(double value, double under, double? stain)
        {
            value *= recipe.Brightness;
            // The stained value is clamped to 0..1 first so the overlay stays in range; with a of
            // 0.25 and a stain of 0.5 the overlay gives 0.25, times 0.5 is 0.125.
            if (stain is { } s) value = Overlay(Clamp(value), s) * s;
            // For example an under of 0.2, a value of 0.8 and a weight of 0.5 give 0.2 + 0.6 × 0.5
            // = 0.5.
            return under + (value - under) * weight;
        }

        return new Rgb(Channel(image.Red, recipe.Colour.Red, recipe.Stain?.Red),
                       Channel(image.Green, recipe.Colour.Green, recipe.Stain?.Green),
                       Channel(image.Blue, recipe.Colour.Blue, recipe.Stain?.Blue));
    }

    // An overlay stain takes its tone from the picture and its hue from the stain.
    private static double Overlay(double a, double b) => a < 0.5 ? 2 * a * b : 1 - 2 * (1 - a) * (1 - b);

    private static byte OpacityAt(Pixels cutout, int x, int y, Pixels grid)
    {
        // Nearest sampling at the pixel centre: a 1024-wide grid over a 512-wide cut-out maps x =
        // 3 to (3.5 × 512 / 1024) = 1.75, so column 1; Math.Min keeps the last column in range.
        var cx = Math.Min(cutout.Width - 1, (int)((x + 0.5) * cutout.Width / grid.Width));
        var cy = Math.Min(cutout.Height - 1, (int)((y + 0.5) * cutout.Height / grid.Height));
        var at = (cy * cutout.Width + cx) * 4;
        return Opacity(cutout.Bgra[at], cutout.Bgra[at + 1], cutout.Bgra[at + 2], cutout.Bgra[at + 3]);
    }

    // A picture is read by its alpha channel, a cut-out picture by its brightness times its alpha.
    private static byte Alpha(byte b, byte g, byte r, byte a) => a;

    /// <summary>
    /// 765 is 3 × 255, so opaque white gives 255 and opaque mid grey of 128 gives 384 × 255 / 765 =
    /// 128; the product fits an int.
    /// </summary>
    private static byte Opacity(byte b, byte g, byte r, byte a) => (byte)((b + g + r) * a / 765);

    // The shares of transparent and in-between pixels, read band by band.
    private static AlphaShare Share(BitmapSource frame, Func<byte, byte, byte, byte, byte> value)
    {
        // The full-resolution frame is measured, not the copy scaled down by Load.
        var pixels = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        var width = pixels.PixelWidth;
        var height = pixels.PixelHeight;
        var stride = width * 4;
        // For a frame 8192 wide the stride is 32768 bytes, so 128 rows per band; a row wider than
        // 4 MiB is still read one row at a time.
        var rowsAt = Math.Max(1, (4 << 20) / stride);          // ~4 MiB per read
        var band = new byte[stride * Math.Min(rowsAt, height)];

        long transparent = 0, inBetween = 0;
        var any = false;

        for (var from = 0; from < height; from += rowsAt)
        {
            var rows = Math.Min(rowsAt, height - from);
            // The last band may be shorter, and only its first rows × stride bytes are scanned
            // below.
            pixels.CopyPixels(new Int32Rect(0, from, width, rows), band, stride, 0);

            for (var at = 0; at < rows * stride; at += 4)
            {
                var a = value(band[at], band[at + 1], band[at + 2], band[at + 3]);
                // Any records whether at least one value fell below 255, even when both shares
                // round to nothing.
                any |= a < 255;
                if (a <= AlphaShare.TransparentUpTo) transparent++;
                else if (a < AlphaShare.OpaqueFrom) inBetween++;
            }
        }

        var pixelCount = (double)width * height;
        return new AlphaShare(transparent / pixelCount, inBetween / pixelCount, any);
    }

    // A frame without alpha is not measured at all.
    private static bool CarriesAlpha(BitmapSource frame) => frame.Format.BitsPerPixel switch
    {
        32 or 64 or 128 => true,
        _ => frame.Palette?.Colors.Any(c => c.A < 255) == true,
    };

    /// <summary>
    /// 67,108,864 pixels; larger frames are refused before any pixel is decoded.
    /// </summary>
    private const long MaxSourcePixels = 8192L * 8192;

    private T? Read<T>(string file, Func<BitmapSource, T?> use) where T : class
    {
        // Also keeps AsItIsImage and Make from logging the same file twice when one falls back to
        // the other.
        if (_failed.Contains(file)) return null;
        try
        {
            // The use callback runs inside this using block, while the stream is still open for
            // the decoder to read from.
            using var stream = File.OpenRead(file);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile,
                                               BitmapCacheOption.None);
            var frame = decoder.Frames[0];
            // The product is taken as long so very large dimensions do not overflow before the
            // comparison.
            if ((long)frame.PixelWidth * frame.PixelHeight > MaxSourcePixels)
                throw new NotSupportedException($"{frame.PixelWidth} x {frame.PixelHeight} px is more than this reads");
            return use(frame);
        }
        catch (Exception ex)
        {
            // Every exception, including the size limit above and any thrown by the callback,
            // marks the file as failed and logs its type and message.
            _failed.Add(file);
            _unreadable.Add($"{file}: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    // Pictures longer than MaxEdge are scaled down to it.
    private static Pixels Load(BitmapSource frame)
    {
        // Converting to Bgra32 first gives every source the four-bytes-per-pixel layout the loops
        // rely on.
        BitmapSource source = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        var longest = Math.Max(source.PixelWidth, source.PixelHeight);
        // Both edges use one ratio so the aspect is kept: 4096 × 2048 becomes 1024 × 512.
        if (longest > MaxEdge)
        {
            var ratio = (double)MaxEdge / longest;
            source = new TransformedBitmap(source, new ScaleTransform(ratio, ratio));
        }

        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var bgra = new byte[width * height * 4];
        source.CopyPixels(bgra, width * 4, 0);
        return new Pixels(width, height, bgra);
    }

    private int? Add(Pixels pixels, bool keepAlpha, string name)
    {
        // The check is made before encoding, so the last picture let in can carry the total past
        // the budget, and every later one is refused.
        if (_embeddedBytes >= _budgetBytes)
        {
            _overBudget++;                           // pictures beyond the budget are not embedded
            return null;
        }

        BitmapSource source = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96,
                                                   PixelFormats.Bgra32, null,
                                                   pixels.Bgra, pixels.Width * 4);
        // Pictures without kept alpha are written as 24-bit colour, which drops the alpha channel
        // from the PNG.
        if (!keepAlpha) source = new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0);

        var encoder = new PngBitmapEncoder { Interlace = PngInterlaceOption.Off };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);

        var png = stream.ToArray();
        _embedded++;
        _embeddedBytes += png.Length;
        // The index returned by the builder is what TextureImage carries; the byte count is
        // already added by then.
        return _builder.AddImage(png, name);
    }

    // ───────────────────────────── colour ─────────────────────────────

    // The mean linear colour of all pixels, white for an empty picture.
    private static Rgb Average(Pixels pixels)
    {
        double red = 0, green = 0, blue = 0;
        var bgra = pixels.Bgra;
        for (var at = 0; at < bgra.Length; at += 4)
        {
            blue += Linear[bgra[at]];
            green += Linear[bgra[at + 1]];
            red += Linear[bgra[at + 2]];
        }
        // The count is the pixel count; an empty buffer gives zero and so white.
        double count = bgra.Length / 4;
        return count > 0 ? new Rgb(red / count, green / count, blue / count) : White;
    }

    private static Rgb Scale(Rgb colour, double factor) =>
        new(colour.Red * factor, colour.Green * factor, colour.Blue * factor);

    private static readonly Rgb White = new(1, 1, 1);

    private static double Clamp(double value) => double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);

    // The sRGB transfer to linear, one entry per octet.
    private static readonly double[] Linear = Enumerable.Range(0, 256)
                                                        .Select(v => v / 255.0)
                                                        .Select(c => c <= 0.04045
                                                            ? c / 12.92
                                                            : Math.Pow((c + 0.055) / 1.055, 2.4))
                                                        .ToArray();

    /// <summary>
    /// The inverse of Linear: linear 0.5 encodes to about 0.735, which rounds to 188.
    /// </summary>
    private static byte Encode(double linear)
    {
        var c = Clamp(linear);
        // Values are clamped first, so colours pushed past 1 by brightness or overlay saturate at
        // 255, and NaN becomes 0.
        var srgb = c <= 0.0031308 ? c * 12.92 : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055;
        return (byte)Math.Round(srgb * 255);
    }

    private sealed record Pixels(int Width, int Height, byte[] Bgra);
    private sealed record Loaded(Pixels Pixels, AlphaShare? Share);

    // The share of a picture that is transparent and the share that is in between.
    private readonly record struct AlphaShare(double Transparent, double InBetween, bool Any)
    {
        /// <summary>
        /// Values from 0 to 16 count as transparent, 17 to 239 as in between, and 240 up as opaque.
        /// </summary>
        public const byte TransparentUpTo = 16;
        public const byte OpaqueFrom = 240;

        public const double MinTransparent = 0.001;
        public const double MaxInBetween = 0.10;
        /// <summary>
        /// For example 30 % cut and 5 % in between is a cut-out; 30 % cut with 20 % in between, or
        /// only 0.05 % cut, drops the alpha.
        /// </summary>
        public bool IsCutout => Transparent > MinTransparent && InBetween <= MaxInBetween;
    }
}
