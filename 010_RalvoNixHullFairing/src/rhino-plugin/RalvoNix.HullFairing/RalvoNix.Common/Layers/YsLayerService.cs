using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace RalvoNix.Common.Layers
{
    /// <summary>
    /// Manifest-driven Rhino layer resolution for RalvoNix plugins.
    ///
    /// Layers are declared in <c>ys_layers.json</c>. Plugins resolve their layers through here
    /// instead of hard-coding names + colours.
    ///
    /// ## How a layer is found (in order)
    /// 1. By its stable <c>YS.LayerKey</c> key stamped in the layer's user-string dictionary —
    ///    survives renames, the reason we do not key on name alone.
    /// 2. By exact name.
    /// 3. By any alias the manifest lists for that key, so existing drawings are adopted in place
    ///    rather than duplicated.
    /// 4. Only then is a new layer created, from the manifest.
    ///
    /// Unknown-key policy: asking for a key the manifest does not declare is a programmer error and
    /// throws, rather than minting a stray layer. Asking for a *name* (see <see cref="ResolveByName"/>)
    /// is the tolerant path and may return -1.
    ///
    /// ## Colour and theme
    /// A layer is created with its colour for the document's theme (or the manifest's default theme),
    /// and that colour is stamped as the layer's <c>YS.GenColor</c>.
    /// </summary>
    public static class YsLayerService
    {
        /// <summary>Layer user-string key holding the manifest key, e.g. <c>c.hull.belw</c>.</summary>
        public const string KeyLayerKey = "YS.LayerKey";

        /// <summary>
        /// Layer user-string key holding the colour RalvoNix applied when creating the layer, as 8-hex
        /// <c>#AARRGGBB</c>.
        /// </summary>
        public const string KeyGenColor = "YS.GenColor";

        /// <summary>The manifest filename.</summary>
        public const string SchemaFileName = "ys_layers.json";

        private const string DocStringSection = "RalvoNix";
        private const string DocKeySchemaVersion = "LayerSchemaVersion";
        private const string DocKeyTheme = "LayerTheme";

        /// <summary>
        /// Process-wide manifest cache. Null = not loaded yet; loaded once on first use, re-read only
        /// after <see cref="InvalidateSchemaCache"/>.
        /// </summary>
        private static YsLayerSchema _cached;

        /// <summary>Guards <see cref="_cached"/>.</summary>
        private static readonly object CacheLock = new object();

        // ---------------------------------------------------------------------
        // Schema loading
        // ---------------------------------------------------------------------

        /// <summary>
        /// Returns the merged manifest. Thread-safe lazy singleton. If every known location is
        /// exhausted, or the file cannot be read, it falls back to <see cref="FallbackSchema"/> and
        /// logs once — the build still works, the colours are just approximate.
        /// </summary>
        public static YsLayerSchema LoadSchema()
        {
            lock (CacheLock)
            {
                if (_cached != null) return _cached;

                string path = ResolveSchemaPath();
                if (path == null)
                {
                    RhinoApp.WriteLine(
                        "RalvoNix: {0} not found; using built-in fallback layer set. Layer colours will be approximate.",
                        SchemaFileName);
                    _cached = FallbackSchema();
                    return _cached;
                }

                try
                {
                    _cached = Parse(File.ReadAllText(path));
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("RalvoNix: failed to read {0} ({1}); using built-in fallback layer set.", path, ex.Message);
                    _cached = FallbackSchema();
                }

                return _cached;
            }
        }

        /// <summary>
        /// Drops the cached manifest so the next <see cref="LoadSchema"/> call re-reads the file.
        /// </summary>
        public static void InvalidateSchemaCache()
        {
            lock (CacheLock) _cached = null;
        }

        /// <summary>
        /// Parses manifest JSON. Layers are returned in manifest order. Entries lacking a key or a
        /// name are skipped rather than failing the whole load.
        /// </summary>
        public static YsLayerSchema Parse(string json)
        {
            JObject root = JObject.Parse(json);

            var schema = new YsLayerSchema
            {
                SchemaVersion = (int?)root["schemaVersion"] ?? 1,
                DefaultTheme  = (string)root["defaultTheme"] ?? "light",
            };

            if (root["layers"] is JArray layers)
            {
                foreach (JToken item in layers)
                {
                    var def = new YsLayerDef
                    {
                        Key      = (string)item["key"],
                        Name     = (string)item["name"],
                        Role     = (string)item["role"],
                        Material = (string)item["material"],
                    };

                    if (item["aliases"] is JArray aliases)
                    {
                        foreach (JToken a in aliases)
                        {
                            string alias = (string)a;
                            if (!string.IsNullOrWhiteSpace(alias)) def.Aliases.Add(alias);
                        }
                    }

                    if (string.IsNullOrWhiteSpace(def.Key) || string.IsNullOrWhiteSpace(def.Name)) continue;
                    schema.Layers.Add(def);
                }
            }

            if (root["themes"] is JObject themes)
            {
                foreach (JProperty theme in themes.Properties())
                {
                    var table = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
                    if (theme.Value is JObject map)
                    {
                        foreach (JProperty kv in map.Properties())
                        {
                            if (TryParseArgb((string)kv.Value, out Color c)) table[kv.Name] = c;
                        }
                    }
                    schema.Themes[theme.Name] = table;
                }
            }

            return schema;
        }

        /// <summary>Parses 8-hex <c>#AARRGGBB</c> (alpha first, matching the manifest). Tolerates the leading <c>#</c> being absent.</summary>
        public static bool TryParseArgb(string s, out Color color)
        {
            color = Color.Empty;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim().TrimStart('#');
            if (s.Length != 8) return false;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint argb)) return false;
            color = Color.FromArgb(
                (int)((argb >> 24) & 0xFF),
                (int)((argb >> 16) & 0xFF),
                (int)((argb >> 8)  & 0xFF),
                (int)( argb        & 0xFF));
            return true;
        }

        /// <summary>8-hex <c>#AARRGGBB</c>, the form the manifest uses and <see cref="TryParseArgb"/> reads back.</summary>
        public static string FormatArgb(Color c)
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        }

        // ---------------------------------------------------------------------
        // Layer resolution
        // ---------------------------------------------------------------------

        /// <summary>
        /// Creates any missing manifest layer in <paramref name="doc"/> in the colours of
        /// <paramref name="theme"/>, adopts existing layers by name or alias, and stamps the doc's
        /// schema version + theme. Idempotent: a second call in the same document creates nothing.
        /// Does NOT change the current layer.
        /// </summary>
        public static YsLayerSyncResult EnsureAll(RhinoDoc doc, string theme = null)
        {
            var result = new YsLayerSyncResult();
            if (doc == null) return result;

            YsLayerSchema schema = LoadSchema();
            if (string.IsNullOrEmpty(theme)) theme = ResolveTheme(doc, schema);

            // Index by stamped key ONCE; every layer this service has created or adopted carries
            // its manifest key.
            var byKey = IndexByStamp(doc);

            foreach (YsLayerDef def in schema.Layers)
            {
                EnsureOne(doc, schema, def, theme, byKey, result);
            }

            MarkDocSynced(doc, schema.SchemaVersion, theme);
            return result;
        }

        /// <summary>
        /// Returns the index of the layer for <paramref name="key"/>, creating it (manifest name,
        /// colour for the doc's theme, stamped key) if it does not exist. Throws on an unknown key —
        /// that is a programmer error, not user data.
        /// </summary>
        public static int Resolve(RhinoDoc doc, string key)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            YsLayerSchema schema = LoadSchema();
            YsLayerDef def = schema.Find(key);
            if (def == null)
                throw new InvalidOperationException(
                    "Unknown RalvoNix layer key '" + key + "'. It must be declared in " + SchemaFileName + ".");

            var scratch = new YsLayerSyncResult();
            int index = EnsureOne(doc, schema, def, ResolveTheme(doc, schema), IndexByStamp(doc), scratch);
            if (index < 0)
                throw new InvalidOperationException("Could not resolve or create RalvoNix layer '" + def.Name + "' (key '" + key + "').");
            return index;
        }

        /// <summary>
        /// Resolves a layer by its manifest name, finding or creating it as <see cref="Resolve"/> does.
        /// Names not declared in the manifest return -1.
        /// </summary>
        public static int ResolveByName(RhinoDoc doc, string layerName)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            YsLayerSchema schema = LoadSchema();
            YsLayerDef def = schema.FindByName(layerName);
            if (def == null) return -1;

            var scratch = new YsLayerSyncResult();
            return EnsureOne(doc, schema, def, ResolveTheme(doc, schema), IndexByStamp(doc), scratch);
        }

        /// <summary>Manifest name for a key, or the key itself if it is not in the manifest.</summary>
        public static string NameFor(string key)
        {
            YsLayerDef def = LoadSchema().Find(key);
            return def == null ? key : def.Name;
        }

        private static int EnsureOne(RhinoDoc doc, YsLayerSchema schema, YsLayerDef def, string theme,
                                     Dictionary<string, Layer> byKey, YsLayerSyncResult result)
        {
            // 1. Stable key stamp.
            if (byKey.TryGetValue(def.Key, out Layer stamped) && !stamped.IsDeleted)
            {
                result.Found.Add(stamped.Name);
                return stamped.Index;
            }

            // 2 + 3. Exact name, then any known alias.
            Layer byName = FindByAnyName(doc, def);
            if (byName != null)
            {
                // Adopt the layer: stamp it so future lookups are robust to rename.
                byName.UserDictionary.Set(KeyLayerKey, def.Key);
                if (!doc.Layers.Modify(byName, byName.Index, quiet: true))
                {
                    result.Failures.Add(def.Name + " (could not stamp)");
                    return byName.Index;
                }
                byKey[def.Key] = byName;
                result.Adopted.Add(byName.Name);
                return byName.Index;
            }

            // 4. Create.
            Color color = schema.ColorFor(theme, def.Key);
            var layer = new Layer { Name = def.Name, Color = color, PlotColor = color };
            layer.UserDictionary.Set(KeyLayerKey, def.Key);
            layer.UserDictionary.Set(KeyGenColor, FormatArgb(color));

            int index = doc.Layers.Add(layer);
            if (index < 0)
            {
                result.Failures.Add(def.Name + " (Layers.Add returned -1)");
                return -1;
            }
            byKey[def.Key] = doc.Layers[index];
            result.Created.Add(def.Name);
            return index;
        }

        /// <summary>Maps every non-deleted layer carrying a <c>YS.LayerKey</c> stamp to its layer, first wins.</summary>
        private static Dictionary<string, Layer> IndexByStamp(RhinoDoc doc)
        {
            var map = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
            foreach (Layer l in doc.Layers)
            {
                if (l.IsDeleted) continue;
                if (!l.UserDictionary.ContainsKey(KeyLayerKey)) continue;
                string k = l.UserDictionary.GetString(KeyLayerKey);
                if (!string.IsNullOrEmpty(k) && !map.ContainsKey(k)) map[k] = l;
            }
            return map;
        }

        /// <summary>Exact manifest name first, then each alias in manifest order.</summary>
        private static Layer FindByAnyName(RhinoDoc doc, YsLayerDef def)
        {
            Layer l = FindByName(doc, def.Name);
            if (l != null) return l;
            for (int i = 0; i < def.Aliases.Count; i++)
            {
                l = FindByName(doc, def.Aliases[i]);
                if (l != null) return l;
            }
            return null;
        }

        private static Layer FindByName(RhinoDoc doc, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;

            // A top-level layer has a bare name; a child is "Parent::Child". A bare name is only
            // matched against top-level layers.
            int fullPath = doc.Layers.FindByFullPath(name, -1);
            if (fullPath >= 0) return doc.Layers[fullPath];

            foreach (Layer l in doc.Layers)
            {
                if (l.IsDeleted) continue;
                if (l.ParentLayerId != Guid.Empty) continue;
                if (string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)) return l;
            }
            return null;
        }

        // ---------------------------------------------------------------------
        // Document metadata
        // ---------------------------------------------------------------------

        public static void MarkDocSynced(RhinoDoc doc, int schemaVersion, string theme)
        {
            if (doc == null) return;
            doc.Strings.SetString(DocStringSection, DocKeySchemaVersion, schemaVersion.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(theme)) doc.Strings.SetString(DocStringSection, DocKeyTheme, theme);
        }

        public static string GetDocTheme(RhinoDoc doc)
        {
            if (doc == null) return null;
            return doc.Strings.GetValue(DocStringSection, DocKeyTheme);
        }

        private static string ResolveTheme(RhinoDoc doc, YsLayerSchema schema)
        {
            string t = GetDocTheme(doc);
            if (!string.IsNullOrEmpty(t) && schema.Themes.ContainsKey(t)) return t;
            return schema.DefaultTheme;
        }

        // ---------------------------------------------------------------------
        // Schema discovery
        // ---------------------------------------------------------------------

        /// <summary>
        /// Finds the manifest by trying several plausible asset directories in turn. Returns null
        /// if none of them holds it.
        /// </summary>
        public static string ResolveSchemaPath()
        {
            foreach (string dir in CandidateAssetDirs())
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                string candidate = Path.Combine(dir, SchemaFileName);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        private static IEnumerable<string> CandidateAssetDirs()
        {
            // 1. Explicit override.
            yield return Environment.GetEnvironmentVariable("RALVONIX_ASSETLIBRARY");

            // 2. Sibling AssetLibrary of a designer JSON pack.
            string asset = Environment.GetEnvironmentVariable("RALVONIX_LIBRARIES");
            if (!string.IsNullOrWhiteSpace(asset))
            {
                string packRoot = Path.GetDirectoryName(asset.TrimEnd(Path.DirectorySeparatorChar));
                if (!string.IsNullOrWhiteSpace(packRoot)) yield return Path.Combine(packRoot, "AssetLibrary");
            }

            // 3. Rhino 8 user packages: for each package name, the package root, then its version
            //    folders, newest first.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(appData))
                appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                       Path.Combine("Library", "Application Support"));

            string packages80 = Path.Combine(appData, Path.Combine("McNeel", Path.Combine("Rhinoceros", Path.Combine("packages", "8.0"))));
            foreach (string packageName in new[] { "RalvoNix", "ralvonix-designer" })
            {
                string pkgRoot = Path.Combine(packages80, packageName);
                yield return Path.Combine(pkgRoot, "AssetLibrary");
                if (Directory.Exists(pkgRoot))
                {
                    string[] versions;
                    try { versions = Directory.GetDirectories(pkgRoot); } catch (Exception) { versions = new string[0]; }
                    foreach (string version in System.Linq.Enumerable.OrderByDescending(versions, x => x))
                        yield return Path.Combine(version, "AssetLibrary");
                }
            }

            // 4. Repo layout: walk up from the assembly folder looking for Compile/Common/packaging or Compile/Common/AssetLibrary.
            string probe;
            try { probe = Path.GetDirectoryName(typeof(YsLayerService).Assembly.Location); }
            catch (Exception) { probe = null; }

            for (int up = 0; up < 8 && !string.IsNullOrEmpty(probe); up++)
            {
                yield return Path.Combine(probe, Path.Combine("Compile", Path.Combine("Common", "packaging")));
                yield return Path.Combine(probe, Path.Combine("Compile", Path.Combine("Common", "AssetLibrary")));
                probe = Path.GetDirectoryName(probe);
            }
        }

        /// <summary>
        /// Last-resort manifest so a plugin still runs if the JSON is unreachable.
        /// </summary>
        private static YsLayerSchema FallbackSchema()
        {
            var schema = new YsLayerSchema { SchemaVersion = 0, DefaultTheme = "light" };
            var table = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);

            void add(string key, string name, string role, int a, int r, int g, int b)
            {
                schema.Layers.Add(new YsLayerDef { Key = key, Name = name, Role = role });
                table[key] = Color.FromArgb(a, r, g, b);
            }

            add("ys.a.hull",      "A-hull",           "equipment",    0xCC, 0x3F, 0x29, 0x20);
            add("ys.a.sole",      "A-sole",           "equipment",    0xCC, 0x6A, 0x45, 0x35);
            add("ys.a.keel",      "A-keel",           "equipment",    0xCC, 0x4D, 0x32, 0x27);
            add("ys.a.rudr",      "A-rudr",           "equipment",    0xCC, 0x5B, 0x3B, 0x2E);
            add("ys.c.deck",      "C-deck",           "solid",        0x66, 0xE6, 0x45, 0x00);
            add("ys.c.hull",      "C-hull",           "surface-large",0x3F, 0x30, 0xD1, 0xCC);
            add("ys.c.hull.belw", "C-hull-belw",      "solid",        0x66, 0x00, 0xE6, 0x30);
            add("ys.c.hull.chine","C-hull-chine",     "solid",        0x66, 0x00, 0xA1, 0xE6);
            add("ys.c.hull.stem", "C-hull-stem",      "solid",        0x66, 0x5A, 0x00, 0xE6);
            add("ys.c.hull.tops", "C-hull-tops",      "solid",        0x66, 0x98, 0x00, 0xE6);
            add("ys.c.hull.tran", "C-hull-tran",      "solid",        0x66, 0xD7, 0x00, 0xE6);
            add("ys.g.hull.ctrl", "G-hull-ctrl",      "guide",        0x4D, 0x00, 0xA1, 0xE6);
            add("ys.m.anno",      "M-anno",           "annotation",   0xFF, 0x80, 0x80, 0x80);
            add("ys.m.anno.pts",  "M-anno-pts",       "annotation",   0xFF, 0x80, 0x80, 0x80);

            schema.Themes["light"] = table;
            return schema;
        }
    }
}
