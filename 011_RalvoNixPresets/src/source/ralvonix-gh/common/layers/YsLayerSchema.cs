using System;
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json.Linq;

namespace RalvoNix.Common.Layers
{
    /// <summary>One layer declaration from <c>ys_layers.json</c>.</summary>
    public sealed class YsLayerDef
    {
        /// <summary>Stable identity, e.g. <c>ys.c.hull</c>. This is what components store.</summary>
        public string Key { get; set; }

        /// <summary>Layer name as it appears in the document, e.g. <c>C-hull</c>.</summary>
        public string Name { get; set; }

        public string Role { get; set; }

        /// <summary>Extra layer names this layer answers to. Used to adopt layers a document already contains by a different name.</summary>
        public List<string> Aliases { get; set; }

        /// <summary>Advisory material hint.</summary>
        public string Material { get; set; }

        public YsLayerDef()
        {
            Aliases = new List<string>();
        }
    }

    /// <summary>
    /// The parsed <c>ys_layers.json</c>.
    /// </summary>
    public sealed class YsLayerSchema
    {
        public int SchemaVersion { get; set; }

        public string DefaultTheme { get; set; }

        public List<YsLayerDef> Layers { get; set; }

        /// <summary>theme → key → colour.</summary>
        public Dictionary<string, Dictionary<string, Color>> Themes { get; set; }

        public YsLayerSchema()
        {
            DefaultTheme = "light";
            Layers = new List<YsLayerDef>();
            Themes = new Dictionary<string, Dictionary<string, Color>>(StringComparer.OrdinalIgnoreCase);
        }

        public YsLayerDef Find(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            for (int i = 0; i < Layers.Count; i++)
            {
                if (string.Equals(Layers[i].Key, key, StringComparison.OrdinalIgnoreCase))
                    return Layers[i];
            }

            return null;
        }

        /// <summary>
        /// Find a declaration by its layer <em>name</em> rather than its key. Honours aliases.
        /// Returns null for a name that no declaration uses.
        /// </summary>
        public YsLayerDef FindByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            for (int i = 0; i < Layers.Count; i++)
            {
                if (string.Equals(Layers[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return Layers[i];
            }

            for (int i = 0; i < Layers.Count; i++)
            {
                for (int a = 0; a < Layers[i].Aliases.Count; a++)
                {
                    if (string.Equals(Layers[i].Aliases[a], name, StringComparison.OrdinalIgnoreCase))
                        return Layers[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Colour for <paramref name="key"/> in a theme, falling back to the default theme and then
        /// to mid-grey so a colour is always produced.
        /// </summary>
        public Color ColorFor(string themeName, string key)
        {
            Dictionary<string, Color> t;
            Color c;
            if (!string.IsNullOrEmpty(themeName))
            {
                if (Themes.TryGetValue(themeName, out t) && t.TryGetValue(key, out c))
                    return c;
            }

            if (!string.IsNullOrEmpty(DefaultTheme))
            {
                if (Themes.TryGetValue(DefaultTheme, out t) && t.TryGetValue(key, out c))
                    return c;
            }

            return Color.FromArgb(255, 128, 128, 128);
        }
    }
}
