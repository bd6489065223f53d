using System;
using System.IO;
using Newtonsoft.Json.Linq;
using RalvoNix.Components;

namespace RalvoNix.Presets
{
    /// <summary>The configured RalvoNix project: its root folder and its name, from the RalvoNix settings.</summary>
    internal static class PresetProjectPaths
    {
        /// <summary>The configured RalvoNix root (see <see cref="ProjectRoot"/>); empty when none.</summary>
        internal static string ProjectBaseDir() => ProjectRoot.Resolve(out _, out _, out _);

        /// <summary>ProjectName from the root's .ralvonix\settings.json, else from the roaming settings.json; empty when none.</summary>
        internal static string ProjectNameFromSettings()
        {
            string root = ProjectBaseDir();
            foreach (string path in new[] { root == "" ? "" : Path.Combine(root, ".ralvonix", "settings.json"), ProjectRoot.RoamingSettingsPathForReport() })
            {
                try
                {
                    if (path == "" || !File.Exists(path)) continue;
                    string name = ((string)JObject.Parse(File.ReadAllText(path))["ProjectName"] ?? "").Trim();
                    if (name != "") return name;
                }
                catch (Exception) { }
            }
            return "";
        }
    }
}
