using System.Collections.Generic;
using Newtonsoft.Json;

namespace RalvoNix.Presets
{
    /// <summary>Where a preset sidecar lives: the JSON file, its folder, its base name and the screenshots folder.</summary>
    internal sealed class PresetPaths
    {
        public string JsonPath { get; set; }
        public string PresetsFolder { get; set; }
        public string FileBase { get; set; }
        public string ScreenshotsFolder { get; set; }

        /// <summary>True when nothing can be written until the .3dm is saved or a project root is configured.</summary>
        public bool RequiresRhinoSave { get; set; }
    }

    /// <summary>The sidecar <c>&lt;name&gt;_presets.json</c>: file facts and the saved versions.</summary>
    internal sealed class PresetDocument
    {
        public PresetFileInfo FileInfo { get; set; }
        public List<PresetVersion> Versions { get; set; }
    }

    internal sealed class PresetFileInfo
    {
        public string Created { get; set; }
        public string LastModified { get; set; }
        public string GHFileName { get; set; }
        public string RhinoPath { get; set; }
        public PresetLastState LastState { get; set; }
    }

    /// <summary>The canvas as it was when the .3dm was last saved.</summary>
    internal sealed class PresetLastState
    {
        public string Timestamp { get; set; }
        public List<PresetParamEntry> GHParams { get; set; }
    }

    internal sealed class PresetVersion
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Timestamp { get; set; }
        public string Notes { get; set; }
        public string ScreenshotPath { get; set; }
        public string GeometryFile { get; set; }
        public List<PresetParamEntry> GHParams { get; set; }
    }

    /// <summary>One canvas control's state; a field the control does not have stays null (and absent from the file).</summary>
    internal sealed class PresetParamEntry
    {
        public string Type { get; set; }
        public string Guid { get; set; }
        public string NickName { get; set; }
        public double? Value { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Z { get; set; }
        public bool? BoolValue { get; set; }
        public string PanelValue { get; set; }
        public List<int> SelectedIndices { get; set; }
        public List<string> SelectedExprs { get; set; }
        public List<string> SelectedNames { get; set; }
        public int? R { get; set; }
        public int? G { get; set; }
        public int? B { get; set; }
        public int? A { get; set; }
    }

    /// <summary>Reads and writes the sidecar JSON; absent fields read back as null.</summary>
    internal static class PresetJson
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
        };

        public static string Serialize(PresetDocument data) => JsonConvert.SerializeObject(data, Settings);

        public static PresetDocument Deserialize(string json)
        {
            var data = JsonConvert.DeserializeObject<PresetDocument>(json, Settings) ?? new PresetDocument();
            data.FileInfo = data.FileInfo ?? new PresetFileInfo();
            data.Versions = data.Versions ?? new List<PresetVersion>();
            return data;
        }
    }
}
