#nullable disable
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalvoNix.Components
{
    /// <summary>
    /// The project root: RootDirectory from the Roaming settings.json, else found by
    /// walking up from the open .3dm. A .ralvonix\settings.json inside that root may
    /// name another root, which is then used instead.
    /// </summary>
    internal static class ProjectRoot
    {
        private const string SplitDir = ".ralvonix";
        private const string SettingsFile = "settings.json";

        public static string Resolve(out string configured, out string source, out string error)
        {
            // Out values are empty strings, never null, on every path.
            error = source = configured = "";
            try
            {
                string roamingPath = RoamingSettingsPath();
                string configuredRoot = ReadRoot(roamingPath);
                if (configuredRoot != "") source = roamingPath;
                else configuredRoot = DiscoverFromActiveDocument(out source);

                if (configuredRoot != "" && Directory.Exists(configuredRoot))
                {
                    // A .ralvonix\settings.json inside the root that holds a
                    // RootDirectory of its own redirects to that root (the marker
                    // found from the open .3dm has been read already).
                    string fileSettings = Path.Combine(configuredRoot, SplitDir, SettingsFile);
                    string filesRoot = ReadRoot(fileSettings);
                    // Skips the redirect when the root came from this same marker, so a root is
                    // redirected at most once and never by its own file a second time.
                    if (filesRoot != "" && !source.StartsWith(fileSettings, StringComparison.Ordinal)) { configuredRoot = filesRoot; source = fileSettings; }
                }

                configured = configuredRoot;
                // Configured keeps the raw value even when the folder is missing; only an existing
                // folder is returned, as a full path.
                return configuredRoot != "" && Directory.Exists(configuredRoot)
                    ? Path.GetFullPath(configuredRoot) : "";
            }
            catch (Exception ex) { error = ex.Message; return ""; }
        }

        public static string RoamingSettingsPathForReport() => RoamingSettingsPath();

        private static string RoamingSettingsPath()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(Rhino.Runtime.HostUtils.RunningOnWindows
                    ? Path.Combine(home, "AppData", "Roaming", "RalvoNix")
                    : Path.Combine(home, "Library", "Application Support", "RalvoNix"),
                SettingsFile);
        }

        /// <summary>
        /// No RootDirectory configured: walk up from the active document's folder, at
        /// most 50 levels, to the first folder that holds .ralvonix\settings.json.
        /// </summary>
        private static string DiscoverFromActiveDocument(out string source)
        {
            source = "";
            string docPath = "";
            // An unsaved document has no path, so nothing is discovered.
            try { docPath = Rhino.RhinoDoc.ActiveDoc?.Path ?? ""; } catch { }
            if (string.IsNullOrWhiteSpace(docPath)) return "";

            string dir = Path.GetDirectoryName(Path.GetFullPath(docPath));
            // Stops after 50 levels or at the filesystem root, where GetDirectoryName yields null.
            for (int i = 0; i < 50 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(dir))
            {
                string marker = Path.Combine(dir, SplitDir, SettingsFile);
                if (!File.Exists(marker)) continue;

                source = marker + " (found from the open .3dm)";
                string configured = ReadRoot(marker);
                if (configured != "" && Directory.Exists(configured)) return configured;
                // A marker with no usable RootDirectory of its own: the walked-up
                // folder itself is the root.
                return Directory.Exists(dir) ? dir : "";
            }
            return "";
        }

        private static string ReadRoot(string path)
        {
            try
            {
                if (!File.Exists(path)) return "";
                Match m = RootKey.Match(File.ReadAllText(path));
                // Trimmed after unescaping, so escaped surrounding whitespace is removed as well.
                return m.Success ? JsonUnescape(m.Groups[1].Value).Trim() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Undoes the escapes inside a JSON string value.
        /// </summary>
        private static string JsonUnescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone backslash at the very end is kept as a literal character.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 < s.Length)
                        {
                            sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16));
                            i += 4;
                        }
                        break;
                    default: sb.Append(n); break; // \\  \/  \"
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Takes the first "RootDirectory" string value; a backslash and the following character
        /// count as one unit, so an escaped quote does not end the match.
        /// </summary>
        private static readonly Regex RootKey = new Regex(
            "\"RootDirectory\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);
    }
}
