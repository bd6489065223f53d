using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace RalvoNix.Components
{
    /// <summary>
    /// RalvoNix GH Component — installation and edition detection (Pro / Designer).
    /// Resolves the installed RalvoNix.rhp and product edition, and locates the
    /// installed python library copy — never assuming where the package is on disk.
    ///
    /// Edition is decided by the package name Rhino itself installed (the package
    /// the plug-in came from), then the RALVONIX_PACKAGE_FOLDER override, then the
    /// packages set — never by whichever sibling folder merely exists.
    /// </summary>
    internal static class YsInstall
    {
        public static readonly Guid PluginGuid = new Guid("0ab58677-1bb7-43cf-b13d-9a8c5e0acfa2");
        public static readonly string[] PackageFolders = { "ralvonix-designer", "RalvoNix" };
        public static readonly string[] SkipPkgEntries = { "AssetLibrary", "Libraries", "manifest.txt" };

        public static string Home()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        /// <summary>Normalize a path for comparison and display (full path, no trailing
        /// separator). Empty when the path is blank or invalid.</summary>
        public static string Norm(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
            catch { return ""; }
        }

        /// <summary>Rhino 8 package installs root: %APPDATA%\McNeel\Rhinoceros\packages\8.0 (Windows)
        /// or ~/Library/Application Support/McNeel/Rhinoceros/packages/8.0 (macOS).</summary>
        public static string PackagesRoot()
        {
            if (HostUtils.RunningOnWindows)
            {
                string a = Environment.GetEnvironmentVariable("APPDATA") ?? "";
                if (a != "") return Path.Combine(a, "McNeel", "Rhinoceros", "packages", "8.0");
            }
            return Path.Combine(Home(), "Library", "Application Support", "McNeel", "Rhinoceros", "packages", "8.0");
        }

        /// <summary>The per-user RalvoNix data folder: %APPDATA%\YachtSoft on Windows,
        /// ~/Library/Application Support/RalvoNix on macOS.</summary>
        public static string UserDataDir()
        {
            if (!HostUtils.RunningOnWindows)
                return Path.Combine(Home(), "Library", "Application Support", "RalvoNix");
            string a = Environment.GetEnvironmentVariable("APPDATA") ?? Home();
            return Path.Combine(a, "RalvoNix");
        }

        /// <summary>The folder holding the installed RalvoNix.rhp: the path Rhino
        /// registered for this plug-in, else the loaded assembly's own folder, else
        /// discovered under the package folders. Empty when nothing is installed.</summary>
        public static string RhpDir(out string source)
        {
            try
            {
                string p = PlugIn.PathFromId(PluginGuid);
                if (!string.IsNullOrEmpty(p) && File.Exists(p))
                {
                    source = "registered path";
                    return Norm(Path.GetDirectoryName(p));
                }
            }
            catch { }
            try
            {
                string a = PlugIn.Find(PluginGuid)?.Assembly?.Location;
                if (!string.IsNullOrEmpty(a))
                {
                    source = "loaded assembly";
                    return Norm(Path.GetDirectoryName(a));
                }
            }
            catch { }
            source = "package walk";
            return RhpDirFromPackages();
        }

        /// <summary>Package folders to consider, most-authoritative first: the name the
        /// .rhp was actually loaded from, then a RALVONIX_PACKAGE_FOLDER override,
        /// then the full package set.</summary>
        public static IEnumerable<string> EditionFolders(string rhpDir)
        {
            var folders = new List<string>();
            string fromPath = EditionFromPath(rhpDir);
            if (fromPath != "") folders.Add(fromPath);
            string forced = (Environment.GetEnvironmentVariable("RALVONIX_PACKAGE_FOLDER") ?? "").Trim();
            if (forced != "" && !folders.Contains(forced)) folders.Add(forced);
            foreach (string p in PackageFolders)
                if (!folders.Contains(p)) folders.Add(p);
            return folders;
        }

        /// <summary>The package name in a Rhino plug-in path that lies inside a package:
        /// the segment after the "packages/8.0" folders. Empty when the path is not
        /// inside a Rhino package.</summary>
        public static string EditionFromPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string[] parts = path.Replace('\\', '/').Split('/');
            for (int i = 0; i + 1 < parts.Length; i++)
                if (parts[i] == "8.0" && i > 0 && parts[i - 1].Equals("packages", StringComparison.OrdinalIgnoreCase))
                    return parts[i + 1];
            return "";
        }

        /// <summary>Most recently updated version folder of the package that provides
        /// `entry` (isDir picks between a directory and a file entry) — upgraded
        /// editions leave stale duplicate versions; the newest one is the live one.</summary>
        public static string NewestVersionWith(string pkg, string entry, bool isDir)
        {
            string best = "";
            DateTime bestT = DateTime.MinValue;
            string[] vers;
            try { vers = Directory.GetDirectories(pkg); } catch { return ""; }
            foreach (string v in vers)
            {
                if (SkipPkgEntries.Contains(Path.GetFileName(v))) continue;
                string full = Path.Combine(v, entry);
                if (!(isDir ? Directory.Exists(full) : File.Exists(full))) continue;
                DateTime t;
                try { t = isDir ? Directory.GetLastWriteTimeUtc(full) : File.GetLastWriteTimeUtc(full); }
                catch { t = DateTime.MinValue; }
                if (t >= bestT) { bestT = t; best = v; }
            }
            return best;
        }

        private static string RhpDirFromPackages()
        {
            string root = PackagesRoot();
            foreach (string pkgName in EditionFolders(""))
            {
                string pkg = Path.Combine(root, pkgName);
                if (!Directory.Exists(pkg)) continue;
                if (File.Exists(Path.Combine(pkg, "RalvoNix.rhp"))) return Norm(pkg);
                string ver = NewestVersionWith(pkg, "RalvoNix.rhp", false);
                if (ver != "") return Norm(ver);
            }
            return "";
        }

        /// <summary>The Rhino package folder for DIAGNOSTICS — the one whose name Rhino
        /// installed for this plug-in, else the parent of the .rhp's own folder.</summary>
        public static string PackageRoot(string rhpDir)
        {
            string pkgName = EditionFromPath(rhpDir);
            if (pkgName != "")
            {
                string named = Path.Combine(PackagesRoot(), pkgName);
                if (Directory.Exists(named)) return Norm(named);
            }
            return Norm(Path.GetDirectoryName(rhpDir));
        }

        /// <summary>Locate an installed folder without assuming where the package lives
        /// on this machine. In order: next to RalvoNix.rhp; up to 8 parent folders of
        /// RalvoNix.rhp; then, for each package folder under <see cref="PackagesRoot"/>,
        /// the newest version subfolder holding it, else the package folder itself.</summary>
        public static string FindInstallFolder(string rhpDir, string relPath, out string note)
        {
            if (rhpDir != "")
            {
                string next = Path.Combine(rhpDir, relPath);
                if (Directory.Exists(next)) { note = "next to RalvoNix.rhp"; return Norm(next); }
                string d = Path.GetDirectoryName(rhpDir);
                for (int i = 0; i < 8 && !string.IsNullOrEmpty(d); i++, d = Path.GetDirectoryName(d))
                {
                    string up = Path.Combine(d, relPath);
                    if (Directory.Exists(up)) { note = "in a parent folder of RalvoNix.rhp"; return Norm(up); }
                }
            }
            string root = PackagesRoot();
            foreach (string pkgName in EditionFolders(rhpDir))
            {
                string pkg = Path.Combine(root, pkgName);
                if (!Directory.Exists(pkg)) continue;
                string directHere = Path.Combine(pkg, relPath);
                string ver = NewestVersionWith(pkg, relPath, true);
                if (ver != "") { note = "by searching the package folders"; return Norm(Path.Combine(ver, relPath)); }
                if (Directory.Exists(directHere)) { note = "by searching the package folders"; return Norm(directHere); }
            }
            note = "";
            return "";
        }

        /// <summary>Map an edition key to its marketing tier (Pro=1, Designer=0).</summary>
        public static int TierOf(string key)
        {
            switch ((key ?? "").Trim().ToLowerInvariant())
            {
                case "designer": return 0;
                case "pro":
                default: return 1;
            }
        }

        /// <summary>The installed edition (key / display name / product id -> tier),
        /// read from the edition.json in the ys_utils copy the plug-in ships.
        /// Source order: RALVONIX_LIBRARIES env dir, then next to the installed
        /// RalvoNix.rhp and its parent folder, then every edition folder under the
        /// Rhino package set and its version subfolders (by name, descending).
        /// If nothing is found, the defaults (Pro) apply.</summary>
        public static EditionInfo ReadEdition(string rhpDir)
        {
            var candidates = new List<string>();

            string envLibs = (Environment.GetEnvironmentVariable("RALVONIX_LIBRARIES") ?? "").Trim();
            if (envLibs != "") candidates.Add(Path.Combine(envLibs, "ys_utils", "edition.json"));

            if (rhpDir != "")
            {
                candidates.Add(Path.Combine(rhpDir, "Libraries", "ys_utils", "edition.json"));
                string parent = Path.GetDirectoryName(rhpDir);
                if (!string.IsNullOrEmpty(parent))
                    candidates.Add(Path.Combine(parent, "Libraries", "ys_utils", "edition.json"));
            }

            string root = PackagesRoot();
            foreach (string pkg in new[] { "RalvoNix", "ralvonix-designer" })
            {
                string pkgDir = Path.Combine(root, pkg);
                candidates.Add(Path.Combine(pkgDir, "Libraries", "ys_utils", "edition.json"));
                try
                {
                    foreach (string ver in Directory.GetDirectories(pkgDir).OrderByDescending(d => d, StringComparer.Ordinal))
                    {
                        if (SkipPkgEntries.Contains(Path.GetFileName(ver))) continue;
                        candidates.Add(Path.Combine(ver, "Libraries", "ys_utils", "edition.json"));
                    }
                }
                catch { }
            }

            foreach (string loc in candidates)
            {
                try
                {
                    if (!File.Exists(loc)) continue;
                    string j = File.ReadAllText(loc);
                    if (!j.TrimStart().StartsWith("{")) continue;

                    var info = new EditionInfo { Source = Norm(loc) };
                    string edition = JsonString(j, "edition");
                    if (edition != null) info.Key = edition;
                    string display = JsonString(j, "display_name");
                    if (display != null) info.DisplayName = display;
                    Match m = Regex.Match(j, "\"product_id\"\\s*:\\s*\"?(\\d+)");
                    info.ProductId = m.Success ? int.Parse(m.Groups[1].Value) : 0;
                    info.Tier = TierOf(info.Key);
                    return info;
                }
                catch { }
            }

            return new EditionInfo();
        }

        /// <summary>Value of a flat top-level JSON key, or null. Regex is enough — the
        /// file is generated, not user-controlled, and has exactly this shape.</summary>
        public static string JsonString(string json, string key)
        {
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        /// <summary>The Libraries folder holding ys_utils whose
        /// ys_utils/ys_project_settings.py was modified most recently — several
        /// packages/editions can each carry a copy, and the newest is the live one.
        /// Env overrides are considered first.</summary>
        public static string PythonLibraries(out string from, out int copies, out DateTime stamp)
        {
            var candidates = new List<KeyValuePair<string, string>>();
            string env = (Environment.GetEnvironmentVariable("RALVONIX_LIBRARIES") ?? "").Trim();
            if (env != "") candidates.Add(new KeyValuePair<string, string>(env, "RALVONIX_LIBRARIES"));
            string envModule = (Environment.GetEnvironmentVariable("RALVONIX_YS_UTILS") ?? "").Trim();
            if (envModule != "") candidates.Add(new KeyValuePair<string, string>(Path.GetDirectoryName(Norm(envModule)), "RALVONIX_YS_UTILS"));
            string root = PackagesRoot();
            foreach (string pkg in new[] { "RalvoNix", "ralvonix-designer" })
            {
                string pkgDir = Path.Combine(root, pkg);
                candidates.Add(new KeyValuePair<string, string>(Path.Combine(pkgDir, "Libraries"), "package " + pkg));
                try
                {
                    foreach (string v in Directory.GetDirectories(pkgDir))
                    {
                        if (SkipPkgEntries.Contains(Path.GetFileName(v))) continue;
                        candidates.Add(new KeyValuePair<string, string>(Path.Combine(v, "Libraries"), "package " + pkg));
                    }
                }
                catch { }
            }

            string best = "";
            from = "";
            copies = 0;
            stamp = DateTime.MinValue;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> c in candidates)
            {
                string full = Norm(c.Key);
                if (full == "" || !seen.Add(full)) continue;
                string py = Path.Combine(full, "ys_utils", "ys_project_settings.py");
                if (!File.Exists(py)) continue;
                copies++;
                DateTime t = File.GetLastWriteTimeUtc(py);
                if (t > stamp) { stamp = t; best = full; from = c.Value; }
            }
            return best;
        }

        private static string Line(string label, object value)
        {
            return string.Format("{0,-26}{1}", label + ":", value);
        }

        /// <summary>Environment triage lines for diagnostics: platform and versions,
        /// the relevant env vars, and which RalvoNix package folder(s) are installed
        /// with the entries each holds.</summary>
        public static List<string> EnvironmentLines()
        {
            var l = new List<string>();
            l.Add(Line("timestamp (local)", DateTime.Now.ToString("s")));
            l.Add(Line("platform", Environment.OSVersion));
            l.Add(Line("rhino version", RhinoApp.Version));
            l.Add(Line(".net runtime", Environment.Version));
            foreach (string v in new[] { "RALVONIX_LIBRARIES", "RALVONIX_PACKAGE_FOLDER", "APPDATA", "HOME" })
                l.Add(Line("env " + v, Environment.GetEnvironmentVariable(v) ?? "<unset>"));

            string root = PackagesRoot();
            l.Add(Line("packages 8.0 root", root));
            foreach (string pkg in PackageFolders)
            {
                string pkgDir = Path.Combine(root, pkg);
                if (!Directory.Exists(pkgDir)) { l.Add(Line("pkg " + pkg, "<not installed>")); continue; }
                try
                {
                    var names = Directory.GetFileSystemEntries(pkgDir).Select(Path.GetFileName).OrderBy(n => n);
                    l.Add(Line("pkg " + pkg, string.Join(", ", names)));
                }
                catch (Exception e) { l.Add(Line("pkg " + pkg, "<listdir failed: " + e.Message + ">")); }
            }
            return l;
        }

        /// <summary>Installed edition details read from edition.json; defaults to Pro.</summary>
        public sealed class EditionInfo
        {
            public string Key = "pro";                // pro / designer
            public string DisplayName = "RalvoNix Pro";
            public int ProductId = 32063;
            public int Tier = 1;
            public string Source = "";                // file the info came from; "" = default
        }
    }
}
