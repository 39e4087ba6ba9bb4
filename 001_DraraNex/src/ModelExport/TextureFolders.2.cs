using DraraNex.Utils;
using Microsoft.Win32;

namespace DraraNex.ModelExport;

/// <summary>
/// The folders Revit keeps its texture images in, found from the places they are recorded
/// rather than from a fixed path, because they move with every install and with every user.
///
/// Three sources:
/// 1. the LibraryPaths values of the texture libraries recorded under HKLM\SOFTWARE\Autodesk;
/// 2. Autodesk Shared\Materials\Textures in the common program files folders;
/// 3. AdditionalRenderAppearancePaths in %APPDATA%\Autodesk\Revit\Autodesk Revit
///    &lt;version&gt;\Revit.ini.
/// </summary>
internal static class TextureFolders
{
    /// <summary>
    /// Both the 64-bit and the WOW6432Node views are read, because the libraries can be recorded
    /// under either.
    /// </summary>
    private static readonly string[] LibraryKeys =
    {
        @"SOFTWARE\Autodesk\ADSKTextureLibraryNew",
        @"SOFTWARE\Autodesk\ADSKPrismTextureLibraryNew",
        @"SOFTWARE\WOW6432Node\Autodesk\ADSKTextureLibraryNew",
        @"SOFTWARE\WOW6432Node\Autodesk\ADSKPrismTextureLibraryNew",
    };

    /// <summary>Every folder worth searching, normalised and existing, without duplicates.</summary>
    public static IReadOnlyList<string> Find(string revitVersion)
    {
        // Source order carries into the result, because Distinct keeps the first of each
        // duplicate.
        IEnumerable<string> candidates = new[]
        {
            LibraryFolders(),
            InstalledLibraries(),
            AdditionalRenderAppearancePaths(revitVersion),
        }.SelectMany(static folders => folders);

        return candidates
            .Select(Normalise)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists)
            .ToList();
    }

    private static IEnumerable<string> LibraryFolders()
    {
        var folders = new List<string>();
        foreach (string key in LibraryKeys)
        {
            try
            {
                using RegistryKey? root = Registry.LocalMachine.OpenSubKey(key);
                // A key that is not there is skipped quietly, and only read errors are logged.
                if (root == null)
                {
                    continue;
                }

                foreach (string named in root.GetSubKeyNames())
                {
                    using RegistryKey? library = root.OpenSubKey(named);
                    // The null case is covered by the empty array, so the library! below is only
                    // reached when library is not null.
                    foreach (string version in library?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        using RegistryKey? texture = library!.OpenSubKey(version);
                        if (texture?.GetValue("LibraryPaths") is string joined)
                        {
                            // LibraryPaths holds several folders separated by semicolons; empty
                            // entries are dropped.
                            folders.AddRange(joined.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A registry read that fails only costs that one key, and the other sources are
                // still searched.
                Logger.Debug($"Model export: could not read HKLM\\{key}: {ex.Message}");
            }
        }

        return folders;
    }

    private static IEnumerable<string> InstalledLibraries() => new[]
    {
        Environment.SpecialFolder.CommonProgramFiles,
        Environment.SpecialFolder.CommonProgramFilesX86,
    }
        .Select(Environment.GetFolderPath)
        .Where(folder => folder.Length > 0)
        .Select(folder => Path.Combine(folder, "Autodesk Shared", "Materials", "Textures"));

    /// <summary>
    /// %APPDATA%\Autodesk\Revit\Autodesk Revit &lt;version&gt;\Revit.ini may name further
    /// texture folders in AdditionalRenderAppearancePaths, a pipe or semicolon separated list
    /// on that one line.
    /// </summary>
    private static IEnumerable<string> AdditionalRenderAppearancePaths(string revitVersion)
    {
        string iniPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "Revit", "Autodesk Revit " + revitVersion, "Revit.ini");

        try
        {
            if (!File.Exists(iniPath))
            {
                return Array.Empty<string>();
            }

            // Every matching line is used; the key name is matched ignoring case.
            return File.ReadLines(iniPath)
                .Where(line => line.StartsWith("AdditionalRenderAppearancePaths=", StringComparison.OrdinalIgnoreCase))
                .SelectMany(line => line["AdditionalRenderAppearancePaths=".Length..]
                    .Split(new[] { '|', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .ToList();
        }
        catch (Exception ex)
        {
            // An unreadable ini file gives no folders and does not fail the export.
            Logger.Debug($"Model export: could not read {iniPath}: {ex.Message}");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// A usable absolute folder, or null. Library paths can hold environment variables
    /// (%CommonProgramFiles%\...), which Directory.Exists will not resolve, so they are
    /// expanded before anything else looks at the entry.
    /// </summary>
    private static string? Normalise(string folder)
    {
        try
        {
            // Surrounding quotes are trimmed before expanding, so that "C:\x" becomes C:\x.
            string expanded = Environment.ExpandEnvironmentVariables(folder.Trim().Trim('"'));
            // Relative paths are rejected, because they would resolve against the process working
            // directory.
            return Path.IsPathFullyQualified(expanded) ? Path.GetFullPath(expanded) : null;
        }
        catch (Exception)
        {
            // A malformed path gives null, and OfType then drops it.
            return null;
        }
    }
}
