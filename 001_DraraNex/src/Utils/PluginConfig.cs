/*
 * Holds the add-in's settings in static properties backed by a key=value text file in the user's
 * Documents folder. The static constructor runs once, on first access: it creates the folder, then
 * parses the file if it exists or writes a default one. LoadConfig splits each line and passes key
 * and value to ParseSetting. ParseSetting stores typed settings directly, but keeps the upload
 * server, detail level and model scope lines as raw text, which LoadConfig resolves after its
 * loop. Save updates the properties and rewrites the whole file, writing the held raw text back so
 * those lines survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using DraraNex.ModelExport.Core;

namespace DraraNex.Utils
{
    /// <summary>
    /// File errors are swallowed in loading and saving, so a missing or unreadable file leaves the
    /// properties at their current values.
    /// </summary>
    public static class PluginConfig
    {
        /// <summary>
        /// IsLogEnabled compares these numerically, so a larger value shows fewer messages, and
        /// None must stay the largest.
        /// </summary>
        public enum LogLevel
        {
            Debug = 0,
            Info = 1,
            Warning = 2,
            Error = 3,
            None = 4
        }

        /// <summary>
        /// Values are written to the file by member name, so ParseDisplayStyle must accept any
        /// renamed or added member. Otherwise loading turns it into Textures.
        /// </summary>
        public enum ExportDisplayStyle
        {
            Textures,
            RealisticWithEdges,
            ShadedWithEdges,
            FlatColors,
            Rendering,
            Realistic,
            Shaded,
            HiddenLine,
            Wireframe
        }

        /// <summary>
        /// Read back by name, ignoring case, so a renamed member makes older files keep the
        /// previous mode.
        /// </summary>
        public enum MaskColorMode
        {
            PerElement,
            PerType
        }

        // Uploads go to the production server; an ApiBaseUrl line in the config file is used only
        // when it points at this machine (loopback), and is otherwise kept but not used.
        public static string ApiBaseUrl => LoopbackApiBaseUrl(_configuredApiBaseUrl) ?? "https://functions.cloud.example";

        private static string LoopbackApiBaseUrl(string configured) =>
            Uri.TryCreate(configured?.Trim(), UriKind.Absolute, out var uri) && uri.IsLoopback
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri.ToString().TrimEnd('/') : null;
        /// <summary>
        /// Raw text of the ApiBaseUrl line, or null when the file has none. It is used only to
        /// write the line back and to decide on the warning.
        /// </summary>
        private static string _configuredApiBaseUrl;
        /// <summary>
        /// Stays true for the whole process, so repeated Reload calls warn about an ApiBaseUrl line
        /// just once.
        /// </summary>
        private static bool _ignoredApiBaseUrlLogged;

        public const int DefaultModelLevelOfDetail = 8;

        /// <summary>
        /// Both paths are set once, in the static constructor, before any load or save uses them.
        /// </summary>
        public static string ConfigFolder { get; private set; }
        public static string ConfigFilePath { get; private set; }

        /// <summary>
        /// With None, IsLogEnabled returns false for every level until the file sets another level.
        /// </summary>
        public static LogLevel CurrentLogLevel { get; private set; } = LogLevel.None;
        public static ExportDisplayStyle CurrentDisplayStyle { get; private set; } = ExportDisplayStyle.Textures;

        public static bool HideEnvironmentObjects { get; private set; } = true;

        public static bool UseCurrentViewSettings { get; private set; } = false;

        // Kept between 0.01 and 1.0 (default 0.1).
        public static double MinMaskSizePercent { get; private set; } = 0.1;

        public static MaskColorMode CurrentMaskColorMode { get; private set; } = MaskColorMode.PerElement;

        public static int ModelLevelOfDetail { get; private set; } = DefaultModelLevelOfDetail;
        /// <summary>
        /// Raw ModelLevelOfDetail text from the file, or null. SaveToFile writes it back unchanged.
        /// </summary>
        private static string _configuredModelLevelOfDetail;

        // Read from the BuildingOnly, IncludeSiteGeometry and ExcludeEntourage keys;
        // keys that are unset keep the defaults of ScopeOptions.
        public static ScopeOptions ModelScope { get; private set; } = new ScopeOptions();

        /// <summary>
        /// nameof keeps these strings equal to the ScopeOptions property names, which are also the
        /// dictionary keys ParseSetting stores. The array order is the order SaveToFile writes the
        /// keys.
        /// </summary>
        private static readonly string[] ModelScopeKeys =
        {
            nameof(ScopeOptions.BuildingOnly),
            nameof(ScopeOptions.IncludeSiteGeometry),
            nameof(ScopeOptions.ExcludeEntourage)
        };

        /// <summary>
        /// Holds only the scope keys present in the last loaded file. An absent entry means the
        /// ScopeOptions default applies.
        /// </summary>
        private static readonly Dictionary<string, string> _configuredModelScope = new();

        static PluginConfig()
        {
            ConfigFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "DraraNex_Logs");
            ConfigFilePath = Path.Combine(ConfigFolder, "config");
            
            // Does nothing if the folder exists. CreateDefaultConfig needs the folder before it
            // can write the file.
            Directory.CreateDirectory(ConfigFolder);
            
            if (File.Exists(ConfigFilePath))
            {
                LoadConfig();
            }
            else
            {
                // This only writes the file. The property initializers already hold the same
                // values that the default text contains.
                CreateDefaultConfig();
            }
        }

        /// <summary>
        /// If the file has been deleted, every setting keeps its current value and no new file is
        /// created.
        /// </summary>
        public static void Reload()
        {
            if (File.Exists(ConfigFilePath))
            {
                LoadConfig();
            }
        }

        /// <summary>
        /// Omitting the last two arguments resets the mask size to 0.1 and the colour mode to
        /// PerElement, not to their current values.
        /// </summary>
        public static void Save(ExportDisplayStyle displayStyle, bool hideEnvironment, bool useCurrentView,
                               LogLevel logLevel, double minMaskSizePercent = 0.1,
                               MaskColorMode maskColorMode = MaskColorMode.PerElement)
        {
            CurrentDisplayStyle = displayStyle;
            HideEnvironmentObjects = hideEnvironment;
            UseCurrentViewSettings = useCurrentView;
            CurrentLogLevel = logLevel;
            // Clamped to 0.01–1.0: 1.5 becomes 1.0, 0.001 becomes 0.01, and 0.25 stays as it is.
            MinMaskSizePercent = Math.Max(0.01, Math.Min(1.0, minMaskSizePercent));
            CurrentMaskColorMode = maskColorMode;
            
            // The properties are set first, so a failed write still leaves the new values in
            // effect for this session.
            SaveToFile();
        }

        /// <summary>
        /// Rebuilds the file from scratch, so lines a user added by hand are lost. Booleans are
        /// written as True or False, which bool.TryParse reads back regardless of case.
        /// </summary>
        private static void SaveToFile()
        {
            try
            {
                Directory.CreateDirectory(ConfigFolder);
                var content = new System.Text.StringBuilder();
                content.AppendLine("# DraraNex Configuration");
                content.AppendLine("# Settings saved from UI - changes take effect immediately");
                content.AppendLine();
                content.AppendLine($"LogLevel={CurrentLogLevel}");
                content.AppendLine($"UseCurrentViewSettings={UseCurrentViewSettings}");
                content.AppendLine($"DisplayStyle={CurrentDisplayStyle}");
                content.AppendLine($"HideEnvironmentObjects={HideEnvironmentObjects}");
                // Invariant culture always writes '.', so 0.1 becomes "0.10" in every locale and
                // ParseSetting reads it back.
                content.AppendLine($"MinMaskSizePercent={MinMaskSizePercent.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}");
                content.AppendLine($"MaskColorMode={CurrentMaskColorMode}");
                content.AppendLine();
                // The constant already ends in a line break, so Append is used rather than
                // AppendLine.
                content.Append(ApiBaseUrlDocumentation);
                if (_configuredApiBaseUrl is not null)
                {
                    content.AppendLine($"ApiBaseUrl={_configuredApiBaseUrl}");
                }

                if (_configuredModelLevelOfDetail is not null)
                {
                    content.AppendLine($"ModelLevelOfDetail={_configuredModelLevelOfDetail}");
                }

                content.AppendLine();
                content.Append(ModelScopeDocumentation);
                // Only keys present at the last load are written, so a key left unset stays unset
                // and keeps following the ScopeOptions default.
                foreach (var key in ModelScopeKeys)
                {
                    if (_configuredModelScope.TryGetValue(key, out var configured))
                    {
                        content.AppendLine($"{key}={configured}");
                    }
                }

                // The whole file is replaced in one call, so no earlier text is kept.
                File.WriteAllText(ConfigFilePath, content.ToString());
            }
            catch
            {
                // Config save failed, will use defaults
            }
        }

        // Shared by SaveToFile and CreateDefaultConfig, both of which write the
        // same account of ApiBaseUrl and nowhere else.
        private const string ApiBaseUrlDocumentation =
            "# ApiBaseUrl is used only when it points at this machine (loopback); otherwise uploads go to https://functions.cloud.example.\r\n";

        private const string ModelScopeDocumentation =
            "# What Extract 3D Model sends. Leave these unset for the defaults: the building\r\n" +
            "# only, without site geometry and entourage. To change one, remove the leading\r\n" +
            "# '# ' below, set true or false, and restart Revit.\r\n" +
            "# BuildingOnly=true\r\n" +
            "#   Walls, curtain walls, doors, windows, columns, structural framing, roofs,\r\n" +
            "#   stairs and railings are always sent. Any other element (floors, ceilings,\r\n" +
            "#   furniture, generic models...) only when at least half of its plan area lies\r\n" +
            "#   inside the building footprint, the plan rectangle around those. false sends\r\n" +
            "#   every element the 3D view shows, but for site geometry and entourage, which\r\n" +
            "#   follow the keys below.\r\n" +
            "# IncludeSiteGeometry=false\r\n" +
            "#   true also sends toposolids, topography, building pads, site components,\r\n" +
            "#   parking, roads and hardscape, as far as BuildingOnly lets them through: set\r\n" +
            "#   BuildingOnly=false as well for the whole site.\r\n" +
            "# ExcludeEntourage=true\r\n" +
            "#   false also sends planting and entourage, as far as BuildingOnly lets them\r\n" +
            "#   through.\r\n";

        /// <summary>
        /// Only the raw-text fields are cleared here. The typed properties keep their earlier
        /// values if their line is now missing or unreadable.
        /// </summary>
        private static void LoadConfig()
        {
            // Cleared first, so a line removed from the file counts as unset again.
            _configuredApiBaseUrl = null;
            _configuredModelLevelOfDetail = null;
            _configuredModelScope.Clear();

            try
            {
                var lines = File.ReadAllLines(ConfigFilePath);
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    // Only lines whose first non-blank character is '#' are comments. A '#' later
                    // in a line stays part of the value.
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#"))
                        continue;

                    // The line splits at its first '=', so "ApiBaseUrl=a=b" gives the value "a=b".
                    // Lines with no '=', or starting with '=', are skipped.
                    var separator = trimmed.IndexOf('=');
                    if (separator <= 0)
                        continue;

                    var key = trimmed.Substring(0, separator).Trim();
                    var value = trimmed.Substring(separator + 1).Trim();

                    // When a key appears twice, the later line wins, because ParseSetting simply
                    // overwrites.
                    ParseSetting(key, value);
                }
            }
            catch
            {
                // Config load failed, will use defaults
            }

            // By this point the whole file has been read, so a warning is issued even if the
            // ApiBaseUrl line came before LogLevel.
            if (!string.IsNullOrWhiteSpace(_configuredApiBaseUrl) && LoopbackApiBaseUrl(_configuredApiBaseUrl) == null && !_ignoredApiBaseUrlLogged)
            {
                // Logger.Log is gated by CurrentLogLevel, which the line just parsed
                // may still have changed, so a Log here could be silently dropped.
                _ignoredApiBaseUrlLogged = true;
                Logger.WarningAtEveryLevel(
                    "ApiBaseUrl in the config file is ignored: this production build " +
                    $"uploads to {ApiBaseUrl}.");
            }
            ModelLevelOfDetail = ResolveModelLevelOfDetail(_configuredModelLevelOfDetail);
            // Unset or unreadable keys fall back to the defaults of ScopeOptions.
            var scopeDefaults = new ScopeOptions();
            // A new object is assigned, not the old one changed, so code holding the previous
            // ModelScope still sees the earlier values.
            ModelScope = new ScopeOptions
            {
                BuildingOnly = ResolveModelScopeKey(nameof(ScopeOptions.BuildingOnly), scopeDefaults.BuildingOnly),
                IncludeSiteGeometry = ResolveModelScopeKey(nameof(ScopeOptions.IncludeSiteGeometry), scopeDefaults.IncludeSiteGeometry),
                ExcludeEntourage = ResolveModelScopeKey(nameof(ScopeOptions.ExcludeEntourage), scopeDefaults.ExcludeEntourage)
            };
        }

        /// <summary>
        /// Returns the parsed boolean when the key is present. "TRUE" gives true, while "yes" logs
        /// a warning and returns the default.
        /// </summary>
        private static bool ResolveModelScopeKey(string key, bool defaultValue)
        {
            if (!_configuredModelScope.TryGetValue(key, out var configured))
            {
                return defaultValue;
            }

            if (bool.TryParse(configured, out var parsed))
            {
                return parsed;
            }

            // Logger.Warning runs after the loop, so it already uses the LogLevel from the file
            // just read.
            Logger.Warning($"{key}={configured} is neither true nor false; using {defaultValue.ToString().ToLowerInvariant()}.");
            return defaultValue;
        }

        private static int ResolveModelLevelOfDetail(string configured)
        {
            return DefaultModelLevelOfDetail;
        }

        /// <summary>
        /// Keys are matched ignoring case, and unknown keys are ignored. A value that fails to
        /// parse leaves the property unchanged, except for DisplayStyle, which falls back to
        /// Textures.
        /// </summary>
        private static void ParseSetting(string key, string value)
        {
            switch (key.ToLowerInvariant())
            {
                case "loglevel":
                    if (Enum.TryParse<LogLevel>(value, true, out var level))
                        CurrentLogLevel = level;
                    break;

                case "displaystyle":
                    CurrentDisplayStyle = ParseDisplayStyle(value);
                    break;

                case "hideenvironmentobjects":
                    if (bool.TryParse(value, out var hide))
                        HideEnvironmentObjects = hide;
                    break;

                case "usecurrentviewsettings":
                    if (bool.TryParse(value, out var useCurrent))
                        UseCurrentViewSettings = useCurrent;
                    break;

                case "minmasksizepercent":
                    // The comma is replaced so "0,25" reads as 0.25. The result is then clamped,
                    // so "5" becomes 1.0.
                    if (double.TryParse(value.Replace(',', '.'),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var minMask))
                        MinMaskSizePercent = Math.Max(0.01, Math.Min(1.0, minMask));
                    break;

                case "maskcolormode":
                    if (Enum.TryParse<MaskColorMode>(value, true, out var colorMode))
                        CurrentMaskColorMode = colorMode;
                    break;

                // These values are stored without any check. They are interpreted in LoadConfig
                // after the loop, or only written back on save.
                case "apibaseurl":
                    _configuredApiBaseUrl = value;
                    break;
                case "modellevelofdetail":
                    _configuredModelLevelOfDetail = value;
                    break;
                case "buildingonly":
                    _configuredModelScope[nameof(ScopeOptions.BuildingOnly)] = value;
                    break;
                case "includesitegeometry":
                    _configuredModelScope[nameof(ScopeOptions.IncludeSiteGeometry)] = value;
                    break;
                case "excludeentourage":
                    _configuredModelScope[nameof(ScopeOptions.ExcludeEntourage)] = value;
                    break;
            }
        }

        /// <summary>
        /// Ignores case, spaces and underscores, so "Hidden_Line" becomes "hiddenline" and gives
        /// HiddenLine. Revit-style spellings such as "HLR" or "Consistent Colors" are accepted too.
        /// Anything else, including an empty value, gives Textures.
        /// </summary>
        private static ExportDisplayStyle ParseDisplayStyle(string value)
        {
            var normalized = value.ToLowerInvariant().Replace(" ", "").Replace("_", "");
            
            return normalized switch
            {
                "textures" => ExportDisplayStyle.Textures,
                "realisticwithedges" => ExportDisplayStyle.RealisticWithEdges,
                "shadedwithedges" or "shadingwithedges" => ExportDisplayStyle.ShadedWithEdges,
                "consistentcolors" or "flatcolors" => ExportDisplayStyle.FlatColors,
                "rendering" => ExportDisplayStyle.Rendering,
                "realistic" => ExportDisplayStyle.Realistic,
                "shaded" or "shading" => ExportDisplayStyle.Shaded,
                "hiddenline" or "hlr" => ExportDisplayStyle.HiddenLine,
                "wireframe" => ExportDisplayStyle.Wireframe,
                _ => ExportDisplayStyle.Textures
            };
        }

        /// <summary>
        /// Every scope key in the written text starts with '#', so a fresh file leaves ModelScope
        /// at the ScopeOptions defaults.
        /// </summary>
        private static void CreateDefaultConfig()
        {
            try
            {
                // One blank line between the settings and the ApiBaseUrl block, the
                // same as everywhere else in this file, not two and not none.
                string defaultConfig = "# DraraNex Configuration\r\n" +
                                       "# Settings can be changed via Settings menu in Revit (no restart required)\r\n\r\n" +
                                       "LogLevel=None\r\n" +
                                       "UseCurrentViewSettings=false\r\n" +
                                       "DisplayStyle=Textures\r\n" +
                                       "HideEnvironmentObjects=true\r\n" +
                                       "MinMaskSizePercent=0.1\r\n" +
                                       "MaskColorMode=PerElement\r\n" +
                                       "\r\n" +
                                       ApiBaseUrlDocumentation +
                                       Environment.NewLine +
                                       ModelScopeDocumentation;

                File.WriteAllText(ConfigFilePath, defaultConfig);
            }
            catch
            {
                // Failed to create config, will use defaults
            }
        }

        /// <summary>
        /// The enum names mostly match Revit's DisplayStyle. The exceptions are ShadedWithEdges →
        /// ShadingWithEdges, Shaded → Shading and HiddenLine → HLR.
        /// </summary>
        public static DisplayStyle ToRevitDisplayStyle(ExportDisplayStyle style)
        {
            return style switch
            {
                ExportDisplayStyle.Textures => DisplayStyle.Textures,
                ExportDisplayStyle.RealisticWithEdges => DisplayStyle.RealisticWithEdges,
                ExportDisplayStyle.ShadedWithEdges => DisplayStyle.ShadingWithEdges,
                ExportDisplayStyle.FlatColors => DisplayStyle.FlatColors,
                ExportDisplayStyle.Rendering => DisplayStyle.Rendering,
                ExportDisplayStyle.Realistic => DisplayStyle.Realistic,
                ExportDisplayStyle.Shaded => DisplayStyle.Shading,
                ExportDisplayStyle.HiddenLine => DisplayStyle.HLR,
                ExportDisplayStyle.Wireframe => DisplayStyle.Wireframe,
                _ => DisplayStyle.Textures
            };
        }

        public static DisplayStyle GetRevitDisplayStyle()
        {
            // Uses whatever style was last loaded or saved, with Textures until the file says
            // otherwise.
            return ToRevitDisplayStyle(CurrentDisplayStyle);
        }

        /// <summary>
        /// Always builds the address from the fixed ApiBaseUrl, never from the ApiBaseUrl line in
        /// the file.
        /// </summary>
        public static string ApiEndpoint(string function) => ApiServer.Endpoint(ApiBaseUrl, function);

        /// <summary>
        /// Returns true if the given log level should be displayed/logged
        /// </summary>
        public static bool IsLogEnabled(LogLevel level)
        {
            // With CurrentLogLevel set to Warning (2), Info (1) gives false and Error (3) gives
            // true. With None, every level gives false.
            return level >= CurrentLogLevel && CurrentLogLevel != LogLevel.None;
        }

        /// <summary>
        /// Gets display name for display style
        /// </summary>
        public static string GetDisplayStyleName(ExportDisplayStyle style)
        {
            // Labels for display only. The file stores ToString names, so changing a label here
            // does not affect loading.
            return style switch
            {
                ExportDisplayStyle.Textures => "Textures",
                ExportDisplayStyle.RealisticWithEdges => "Realistic with Edges",
                ExportDisplayStyle.ShadedWithEdges => "Shaded with Edges",
                ExportDisplayStyle.FlatColors => "Flat Colors",
                ExportDisplayStyle.Rendering => "Rendering",
                ExportDisplayStyle.Realistic => "Realistic",
                ExportDisplayStyle.Shaded => "Shaded",
                ExportDisplayStyle.HiddenLine => "Hidden Line",
                ExportDisplayStyle.Wireframe => "Wireframe",
                _ => style.ToString()
            };
        }

        /// <summary>
        /// Gets all available display styles
        /// </summary>
        public static ExportDisplayStyle[] GetAllDisplayStyles()
        {
            // This fixes the order offered for choosing a style. An enum member added later must
            // be added here and in the three switches above.
            return new[]
            {
                ExportDisplayStyle.Textures,
                ExportDisplayStyle.RealisticWithEdges,
                ExportDisplayStyle.ShadedWithEdges,
                ExportDisplayStyle.FlatColors,
                ExportDisplayStyle.Rendering,
                ExportDisplayStyle.Realistic,
                ExportDisplayStyle.Shaded,
                ExportDisplayStyle.HiddenLine,
                ExportDisplayStyle.Wireframe
            };
        }
    }
}
