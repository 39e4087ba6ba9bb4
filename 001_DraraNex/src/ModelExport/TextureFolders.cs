/*
 * Gathers the folders where texture images may live, from three sources: registered library paths
 * in the registry, the shared texture folder under Common Files, and extra paths from Revit.ini.
 * Each source swallows its own read errors into a debug log and gives up only its own part. Every
 * candidate is then trimmed, expanded and made absolute. Non-absolute values are dropped,
 * duplicates are merged without regard to case, and a folder is kept only if it exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using DraraNex.Utils;

namespace DraraNex.ModelExport;

/// <summary>
/// Where the texture libraries are installed on this machine: the folders registered in the registry, the shared
/// Autodesk texture folder and the extra appearance paths in Revit.ini.
/// </summary>
internal static class TextureFolders
{
    /// <summary>
    /// Both the native and the 32-bit registry views are read, since a library may be registered
    /// under either.
    /// </summary>
    private static readonly string[] LibraryKeys =
    [
        @"SOFTWARE\Autodesk\ADSKTextureLibraryNew",
        @"SOFTWARE\Autodesk\ADSKPrismTextureLibraryNew",
        @"SOFTWARE\WOW6432Node\Autodesk\ADSKTextureLibraryNew",
        @"SOFTWARE\WOW6432Node\Autodesk\ADSKPrismTextureLibraryNew",
    ];

    public static IReadOnlyList<string> Find(string revitVersion)
    {
        // Distinct keeps the first copy, so registry folders come before the Common Files and
        // Revit.ini ones; Normalise's nulls are dropped by OfType.
        return
        [
            .. LibraryFolders()
                .Concat(InstalledLibraries())
                .Concat(AdditionalRenderAppearancePaths(revitVersion))
                .Select(folder => Normalise(folder, Environment.ExpandEnvironmentVariables))
                .OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(Directory.Exists),
        ];
    }

    /// <summary>
    /// The library paths registered under each of the Autodesk texture library keys in HKLM, for every version subkey
    /// found there.
    /// </summary>
    private static IEnumerable<string> LibraryFolders()
    {
        // Collected into a list so every registry key is opened and closed within this call.
        List<string> folders = [];
        foreach (string key in LibraryKeys)
        {
            // The try covers one key, so a read that throws skips the rest of that key only.
            try
            {
                using RegistryKey? libraryKey = Registry.LocalMachine.OpenSubKey(key);
                if (libraryKey is null)
                    continue;

                // Paths sit two levels down, at key, library subkey, version subkey, in a
                // LibraryPaths value.
                foreach (string subkey in libraryKey.GetSubKeyNames())
                {
                    using RegistryKey? versions = libraryKey.OpenSubKey(subkey);
                    foreach (string version in versions?.GetSubKeyNames() ?? [])
                    {
                        using RegistryKey? library = versions!.OpenSubKey(version);
                        // The value is split on semicolons with blanks removed, so "C:\A; C:\B;"
                        // gives "C:\A" and "C:\B".
                        if (library?.GetValue(@"LibraryPaths") is string paths)
                            folders.AddRange(paths.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Debug($@"Model export: could not read HKLM\{key}: {exc.Message}");
            }
        }
        return folders;
    }

    /// <summary>
    /// The shared Autodesk texture folder under each Common Files folder. A folder that does not exist is dropped later.
    /// </summary>
    private static IEnumerable<string> InstalledLibraries()
    {
        // GetFolderPath gives an empty string for a folder the system lacks, and that entry is
        // skipped.
        return
        [
            ..(from folder in new[] { Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86 }
                select Environment.GetFolderPath(folder))
            .Where(folder => folder.Length > 0)
            .Select(folder => Path.Combine(folder, "Autodesk Shared", "Materials", "Textures")),
        ];
    }

    /// <summary>
    /// The folders that this Revit version's Revit.ini lists as additional render appearance paths.
    /// </summary>
    private static IEnumerable<string> AdditionalRenderAppearancePaths(string revitVersion)
    {
        // The version string from Revit is appended to "Autodesk Revit " to name the per-version
        // settings folder under the roaming application data folder.
        string iniPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk",
            "Revit",
            "Autodesk Revit " + revitVersion,
            "Revit.ini");

        const string prefix = "AdditionalRenderAppearancePaths=";

        try
        {
            if (!File.Exists(iniPath))
                return [];

            // Any line starting with the key counts, in any case and in any section; its value
            // splits on "|" or ";", so "C:\A|D:\B" gives two folders.
            return
            [
                .. from line in File.ReadLines(iniPath)
                where line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                from entry in line[prefix.Length..].Split(['|', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                select entry,
            ];
        }
        catch (Exception exc)
        {
            Logger.Debug($"Model export: could not read {iniPath}: {exc.Message}");
            return [];
        }
    }

    /// <returns>The normalised absolute path, or <c>null</c> where the value is not one — a URL, a device path, or
    /// something else <see cref="Path.IsPathFullyQualified"/> would otherwise stat against the working directory.</returns>
    private static string? Normalise(
        string folder, Func<string, string?> expandVariables)
    {
        try
        {
            // Quotes are stripped after the spaces, then variables are expanded; a null from the
            // expander becomes "", which is not fully qualified.
            string expanded = expandVariables(folder.Trim().Trim('"')) ?? "";
            // GetFullPath resolves "." and ".." segments, so two spellings of one folder meet in
            // the case-insensitive Distinct.
            return Path.IsPathFullyQualified(expanded) ? Path.GetFullPath(expanded) : null;
        }
        catch (Exception)
        {
            // Any failure to expand or resolve a value drops that one folder only.
            return null;
        }
    }
}
