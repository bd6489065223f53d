using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Runtime;

namespace RalvoNix.Common.Layers
{
    /// <summary>Result of <see cref="YsLayerService.EnsureAll(RhinoDoc,string)"/>.</summary>
    public sealed class YsLayerSyncResult
    {
        public List<string> Created { get; private set; }
        public List<string> Adopted { get; private set; }
        public List<string> Found { get; private set; }
        public List<string> Failures { get; private set; }

        public YsLayerSyncResult()
        {
            Created = new List<string>();
            Adopted = new List<string>();
            Found = new List<string>();
            Failures = new List<string>();
        }

        public string Summary()
        {
            string s = string.Format(
                CultureInfo.InvariantCulture,
                "RalvoNix layers: {0} created, {1} adopted, {2} already present",
                Created.Count, Adopted.Count, Found.Count);

            if (Adopted.Count > 0)
                s += System.Environment.NewLine + "  adopted existing layers: " + string.Join(", ", Adopted.ToArray());
            if (Failures.Count > 0)
                s += System.Environment.NewLine + "  FAILED: " + string.Join(", ", Failures.ToArray());
            return s;
        }
    }

    /// <summary>
    /// Resolves layer role keys (e.g. <c>YsLayerService.Resolve(doc, "ys.c.hull")</c>) to layers in a
    /// document, creating or adopting them as needed. The index that comes back is what the component uses.
    /// </summary>
    public static class YsLayerService
    {
        /// <summary>User-string stamp: the layer's stable key.</summary>
        public const string KeyLayerKey = "YS.LayerKey";

        /// <summary>
        /// User-string stamp: the colour this service created the layer with, as <c>#AARRGGBB</c>.
        /// </summary>
        public const string KeyGenColor = "YS.GenColor";

        /// <summary>The schema file name.</summary>
        public const string SchemaFileName = "ys_layers.json";

        /// <summary>Document-string section.</summary>
        const string DocStringSection = "RalvoNix";

        /// <summary>Doc-string key: the schema version a document was last synced with.</summary>
        const string DocKeySchemaVersion = "LayerSchemaVersion";

        /// <summary>Doc-string key: the document's theme.</summary>
        const string DocKeyTheme = "LayerTheme";

        static readonly object CacheLock = new object();
        static YsLayerSchema _cached;

        /// <summary>
        /// The active layer schema: the first <c>ys_layers.json</c> found in the candidate directories,
        /// else <see cref="FallbackSchema"/>. A file that cannot be read also falls back. Cached after
        /// the first load.
        /// </summary>
        public static YsLayerSchema LoadSchema()
        {
            lock (CacheLock)
            {
                if (_cached != null)
                    return _cached;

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
                    string json = File.ReadAllText(path);
                    _cached = Parse(json);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("RalvoNix: failed to read {0} ({1}); using built-in fallback layer set.", path, ex.Message);
                    _cached = FallbackSchema();
                }

                return _cached;
            }
        }

        /// <summary>Drop the cached schema; the next <see cref="LoadSchema"/> re-reads the file.</summary>
        public static void InvalidateSchemaCache()
        {
            lock (CacheLock)
            {
                _cached = null;
            }
        }

        /// <summary>Parse a <c>ys_layers.json</c> document. Pure — no Rhino types.</summary>
        public static YsLayerSchema Parse(string json)
        {
            var o = JObject.Parse(json);
            var schema = new YsLayerSchema
            {
                SchemaVersion = (int?)o["schemaVersion"] ?? 1,
                DefaultTheme = (string)o["defaultTheme"] ?? "light",
            };

            var layers = o["layers"] as JArray;
            if (layers != null)
            {
                foreach (JToken t in layers)
                {
                    var def = new YsLayerDef
                    {
                        Key = (string)t["key"],
                        Name = (string)t["name"],
                        Role = (string)t["role"],
                        Material = (string)t["material"],
                    };

                    var aliases = t["aliases"] as JArray;
                    if (aliases != null)
                    {
                        foreach (JToken a in aliases)
                        {
                            string s = (string)a;
                            if (!string.IsNullOrWhiteSpace(s))
                                def.Aliases.Add(s);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(def.Key) && !string.IsNullOrWhiteSpace(def.Name))
                        schema.Layers.Add(def);
                }
            }

            var themes = o["themes"] as JObject;
            if (themes != null)
            {
                foreach (JProperty tp in themes.Properties())
                {
                    var table = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
                    var body = tp.Value as JObject;
                    if (body != null)
                    {
                        foreach (JProperty cp in body.Properties())
                        {
                            Color c;
                            if (TryParseArgb((string)cp.Value, out c))
                                table[cp.Name] = c;
                        }
                    }

                    schema.Themes[tp.Name] = table;
                }
            }

            return schema;
        }

        /// <summary>Parse <c>"#AARRGGBB"</c> or <c>"AARRGGBB"</c> (alpha first, unlike CSS).</summary>
        public static bool TryParseArgb(string s, out Color color)
        {
            color = Color.Empty;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            s = s.Trim().TrimStart('#');
            if (s.Length != 8)
                return false;
            uint v;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                return false;
            color = Color.FromArgb(
                (int)((v >> 24) & 0xFF),
                (int)((v >> 16) & 0xFF),
                (int)((v >> 8) & 0xFF),
                (int)(v & 0xFF));
            return true;
        }

        public static string FormatArgb(Color c)
        {
            return string.Format(
                CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}",
                c.A, c.R, c.G, c.B);
        }

        /// <summary>
        /// Ensure every layer in the active schema exists in <paramref name="doc"/>, idempotently.
        /// Re-running creates nothing already present. Returns per-layer results for logging. No-op
        /// with an empty result when <paramref name="doc"/> is null.
        /// </summary>
        public static YsLayerSyncResult EnsureAll(RhinoDoc doc, string theme = null)
        {
            var result = new YsLayerSyncResult();
            if (doc == null)
                return result;

            YsLayerSchema schema = LoadSchema();
            if (string.IsNullOrEmpty(theme))
                theme = ResolveTheme(doc, schema);

            var byKey = IndexByStamp(doc);
            foreach (YsLayerDef def in schema.Layers)
                EnsureOne(doc, schema, def, theme, byKey, result);

            MarkDocSynced(doc, schema.SchemaVersion, theme);
            return result;
        }

        /// <summary>
        /// Resolve a role key to a layer index in <paramref name="doc"/>, creating the layer if it is
        /// missing. Throws when the key is not declared in the schema, or when the layer cannot be
        /// resolved or created.
        /// </summary>
        public static int Resolve(RhinoDoc doc, string key)
        {
            if (doc == null)
                throw new ArgumentNullException("doc");

            YsLayerSchema schema = LoadSchema();
            var def = schema.Find(key);
            if (def == null)
                throw new InvalidOperationException(
                    "Unknown RalvoNix layer key '" + key + "'. It must be declared in " + SchemaFileName + ".");

            var result = new YsLayerSyncResult();
            int idx = EnsureOne(doc, schema, def, ResolveTheme(doc, schema), IndexByStamp(doc), result);
            if (idx < 0)
                throw new InvalidOperationException(
                    "Could not resolve or create RalvoNix layer '" + def.Name + "' (key '" + key + "').");
            return idx;
        }

        /// <summary>
        /// Like <see cref="Resolve"/> but by layer name: honours the schema <c>aliases</c> and
        /// <em>adopts</em> an existing same-named layer, stamping it with <see cref="KeyLayerKey"/>.
        /// Returns <c>-1</c> when <paramref name="layerName"/> is not declared in the schema.
        /// </summary>
        public static int ResolveByName(RhinoDoc doc, string layerName)
        {
            if (doc == null)
                throw new ArgumentNullException("doc");

            YsLayerSchema schema = LoadSchema();
            var def = schema.FindByName(layerName);
            if (def == null)
                return -1;

            var result = new YsLayerSyncResult();
            return EnsureOne(doc, schema, def, ResolveTheme(doc, schema), IndexByStamp(doc), result);
        }

        /// <summary>Declared name for a key, or the key itself when unknown.</summary>
        public static string NameFor(string key)
        {
            var def = LoadSchema().Find(key);
            return def == null ? key : def.Name;
        }

        // ------------------------------------------------------------------
        // core
        // ------------------------------------------------------------------

        static int EnsureOne(
            RhinoDoc doc,
            YsLayerSchema schema,
            YsLayerDef def,
            string theme,
            Dictionary<string, Layer> byKey,
            YsLayerSyncResult result)
        {
            // 1. Already in this document, stamped with our key.
            Layer existing;
            if (byKey.TryGetValue(def.Key, out existing) && !existing.IsDeleted)
            {
                result.Found.Add(existing.Name);
                return existing.Index;
            }

            // 2. A layer with the right name or an alias but no stamp — adopt and stamp.
            Layer adopted = FindByAnyName(doc, def);
            if (adopted != null)
            {
                adopted.UserDictionary.Set(KeyLayerKey, def.Key);
                if (!doc.Layers.Modify(adopted, adopted.Index, quiet: true))
                {
                    result.Failures.Add(def.Name + " (could not stamp)");
                    return adopted.Index;
                }
                byKey[def.Key] = adopted;
                result.Adopted.Add(adopted.Name);
                return adopted.Index;
            }

            // 3. New layer, coloured from the theme, stamped with key + creation colour.
            Color c = schema.ColorFor(theme, def.Key);
            var layer = new Layer
            {
                Name = def.Name,
                Color = c,
                PlotColor = c,
            };
            layer.UserDictionary.Set(KeyLayerKey, def.Key);
            layer.UserDictionary.Set(KeyGenColor, FormatArgb(c));

            int idx = doc.Layers.Add(layer);
            if (idx < 0)
            {
                result.Failures.Add(def.Name + " (Layers.Add returned -1)");
                return -1;
            }

            byKey[def.Key] = doc.Layers[idx];
            result.Created.Add(def.Name);
            return idx;
        }

        /// <summary>key → layer, for every layer in the document that carries our stamp.</summary>
        static Dictionary<string, Layer> IndexByStamp(RhinoDoc doc)
        {
            var map = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
            foreach (Layer l in doc.Layers)
            {
                if (l.IsDeleted || !l.UserDictionary.ContainsKey(KeyLayerKey))
                    continue;
                string k = l.UserDictionary.GetString(KeyLayerKey);
                if (!string.IsNullOrEmpty(k) && !map.ContainsKey(k))
                    map[k] = l;
            }

            return map;
        }

        /// <summary>Adopt by exact name first, then by the first alias that matches.</summary>
        static Layer FindByAnyName(RhinoDoc doc, YsLayerDef def)
        {
            Layer byName = FindByName(doc, def.Name);
            if (byName != null)
                return byName;

            for (int i = 0; i < def.Aliases.Count; i++)
            {
                byName = FindByName(doc, def.Aliases[i]);
                if (byName != null)
                    return byName;
            }

            return null;
        }

        static Layer FindByName(RhinoDoc doc, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            int idx = doc.Layers.FindByFullPath(name, -1);
            if (idx >= 0)
                return doc.Layers[idx];

            // FindByFullPath is full-path-exact; fall back to a case-insensitive scan of top-level layers.
            foreach (Layer l in doc.Layers)
            {
                if (l.IsDeleted || l.ParentLayerId != Guid.Empty)
                    continue;
                if (string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase))
                    return l;
            }

            return null;
        }

        // ------------------------------------------------------------------
        // doc sync markers
        // ------------------------------------------------------------------

        /// <summary>Stamp the document with the schema version and theme it was synced against.</summary>
        public static void MarkDocSynced(RhinoDoc doc, int schemaVersion, string theme)
        {
            if (doc == null)
                return;
            doc.Strings.SetString(DocStringSection, DocKeySchemaVersion, schemaVersion.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(theme))
                doc.Strings.SetString(DocStringSection, DocKeyTheme, theme);
        }

        public static string GetDocTheme(RhinoDoc doc)
        {
            return doc == null ? null : doc.Strings.GetValue(DocStringSection, DocKeyTheme);
        }

        /// <summary>
        /// Doc hint wins when it names a theme the schema actually has; otherwise the schema default.
        /// </summary>
        static string ResolveTheme(RhinoDoc doc, YsLayerSchema schema)
        {
            string fromDoc = GetDocTheme(doc);
            return !string.IsNullOrEmpty(fromDoc) && schema.Themes.ContainsKey(fromDoc)
                ? fromDoc
                : schema.DefaultTheme;
        }

        // ------------------------------------------------------------------
        // schema location
        // ------------------------------------------------------------------

        /// <summary>
        /// The first existing <c>ys_layers.json</c> among the candidate directories:
        /// <c>$RALVONIX_ASSETLIBRARY</c>, an <c>AssetLibrary</c> beside <c>$RALVONIX_LIBRARIES</c>,
        /// the Rhino 8 package folders, then <c>Compile/Common</c> folders above this assembly.
        /// Null when none is found.
        /// </summary>
        public static string ResolveSchemaPath()
        {
            foreach (string dir in CandidateAssetDirs())
            {
                if (string.IsNullOrWhiteSpace(dir))
                    continue;
                string p = Path.Combine(dir, SchemaFileName);
                if (File.Exists(p))
                    return p;
            }

            return null;
        }

        static IEnumerable<string> CandidateAssetDirs()
        {
            yield return System.Environment.GetEnvironmentVariable("RALVONIX_ASSETLIBRARY");

            string libRoot = System.Environment.GetEnvironmentVariable("RALVONIX_LIBRARIES");
            if (!string.IsNullOrWhiteSpace(libRoot))
            {
                var parent = Path.GetDirectoryName(libRoot.TrimEnd(Path.DirectorySeparatorChar));
                if (!string.IsNullOrWhiteSpace(parent))
                    yield return Path.Combine(parent, "AssetLibrary");
            }

            string rs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(rs))
                rs = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                    Path.Combine("Library", "Application Support"));
            string packages80 = Path.Combine(rs, Path.Combine("McNeel", Path.Combine("Rhinoceros", Path.Combine("packages", "8.0"))));

            // Rhino 8 package folders, newest version directory first.
            foreach (string pkgGuid in new[] { DocStringSection, "ralvonix-designer" })
            {
                string pkgRoot = Path.Combine(packages80, pkgGuid);
                yield return Path.Combine(pkgRoot, "AssetLibrary");
                if (Directory.Exists(pkgRoot))
                {
                    string[] dirs;
                    try
                    {
                        dirs = Directory.GetDirectories(pkgRoot);
                    }
                    catch (Exception)
                    {
                        dirs = new string[0];
                    }

                    foreach (string pkg in System.Linq.Enumerable.OrderByDescending(dirs, x => x))
                        yield return Path.Combine(pkg, "AssetLibrary");
                }
            }

            // Folders above this assembly, up to eight levels.
            string probe;
            try
            {
                probe = Path.GetDirectoryName(typeof(YsLayerService).Assembly.Location);
            }
            catch (Exception)
            {
                probe = null;
            }

            for (int i = 0; i < 8 && !string.IsNullOrEmpty(probe); i++)
            {
                yield return Path.Combine(probe,
                    Path.Combine("Compile", Path.Combine("Common", "packaging")));
                yield return Path.Combine(probe,
                    Path.Combine("Compile", Path.Combine("Common", "AssetLibrary")));
                probe = Path.GetDirectoryName(probe);
            }
        }

        // ------------------------------------------------------------------
        // fallback
        // ------------------------------------------------------------------

        /// <summary>
        /// Minimal in-memory schema used only when <c>ys_layers.json</c> cannot be located or read.
        /// Declares the built-in layer keys with light-theme colours.
        /// </summary>
        static YsLayerSchema FallbackSchema()
        {
            var schema = new YsLayerSchema { SchemaVersion = 0, DefaultTheme = "light" };
            var light = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);

            Action<string, string, string, int, int, int, int> @decl = delegate(
                string key, string name, string role, int a, int r, int g, int b)
            {
                schema.Layers.Add(new YsLayerDef { Key = key, Name = name, Role = role });
                light[key] = Color.FromArgb(a, r, g, b);
            };

            // built-in layer keys, light theme
            @decl("ys.a.hull",        "A-hull",        "equipment",     0xCC, 0x3F, 0x29, 0x20);
            @decl("ys.a.sole",        "A-sole",        "equipment",     0xCC, 0x6A, 0x45, 0x35);
            @decl("ys.a.keel",        "A-keel",        "equipment",     0xCC, 0x4D, 0x32, 0x27);
            @decl("ys.a.rudr",        "A-rudr",        "equipment",     0xCC, 0x5B, 0x3B, 0x2E);
            @decl("ys.c.deck",        "C-deck",        "solid",         0x66, 0xE6, 0x45, 0x00);
            @decl("ys.c.hull",        "C-hull",        "surface-large", 0x3F, 0x30, 0xD1, 0xCC);
            @decl("ys.c.hull.belw",   "C-hull-belw",   "solid",         0x66, 0x00, 0xE6, 0x30);
            @decl("ys.c.hull.chine",  "C-hull-chine",  "solid",         0x66, 0x00, 0xA1, 0xE6);
            @decl("ys.c.hull.stem",   "C-hull-stem",   "solid",         0x66, 0x5A, 0x00, 0xE6);
            @decl("ys.c.hull.tops",   "C-hull-tops",   "solid",         0x66, 0x98, 0x00, 0xE6);
            @decl("ys.c.hull.tran",   "C-hull-tran",   "solid",         0x66, 0xD7, 0x00, 0xE6);
            @decl("ys.g.hull.ctrl",   "G-hull-ctrl",   "guide",         0x4D, 0x00, 0xA1, 0xE6);
            @decl("ys.m.anno",        "M-anno",        "annotation",    0xFF, 0x80, 0x80, 0x80);
            @decl("ys.m.anno.pts",    "M-anno-pts",    "annotation",    0xFF, 0x80, 0x80, 0x80);

            schema.Themes["light"] = light;
            return schema;
        }
    }
}
