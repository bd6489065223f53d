/*
 * Grasshopper component that, when Run is true, locates a Hull_Points folder and returns the names
 * listed in its hull_types_manifest.json. The folder comes from the AssetPath input when that
 * directory exists, otherwise from a search of the installed package under
 * AssetLibrary\Hull_Points. A missing folder, a missing manifest or a manifest that is not a list
 * is recorded as a problem in a DebugReport whose text goes to Msg, and all outputs are written on
 * every path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Grasshopper.Kernel;
using Rhino;
using RalvoNix.Gh;

namespace RalvoNix.Components;

/// <summary>
/// Reads hull_types_manifest.json from the installed hull-point library and
/// outputs the vessel type names. The manifest is a flat JSON list of strings.
/// </summary>
public class VesselTypesComponent : GH_Component
{
    private const string ManifestName = "hull_types_manifest.json";

    public override Guid ComponentGuid
    {
        get { return new Guid("7448eec9-5cb7-4330-941e-4869627946b6"); }
    }

    public override GH_Exposure Exposure
    {
        get { return GH_Exposure.secondary; }
    }

    public VesselTypesComponent()
        : base("Vessel Types", "Vtype",
               "Lists the vessel types in the installed hull-point library (hull_types_manifest.json)",
               "RalvoNix", "Admin")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("AssetPath", "AssetPth",
            "Optional Hull_Points folder; found in the installed package when empty",
            GH_ParamAccess.item);
        // Run defaults to False, so a freshly placed component reads nothing until switched on.
        pManager.AddBooleanParameter("Run", "Run",
            "True to read the list (when the user selects New)",
            GH_ParamAccess.item, false);

        // Both inputs are optional so an unconnected component still solves; GetData then leaves
        // the defaults "" and false in place.
        pManager[0].Optional = true;
        pManager[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("VesselTypes", "VslTypes", "Vessel type names, in manifest order",
            GH_ParamAccess.list);
        pManager.AddTextParameter("AssetPath", "AssetPth",
            "The Hull_Points folder that was used", GH_ParamAccess.item);
        pManager.AddTextParameter("Msg", "Msg", "Debug report section (collected by YSDebug)",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string inPath = "";
        bool run = false;
        DA.GetData(0, ref inPath);
        DA.GetData(1, ref run);

        DebugReport report = new DebugReport("Vessel types");
        List<string> types = new List<string>();
        string assetPath = "";

        // With Run off the outputs are an empty list, an empty path and a report with no problems.
        if (!run)
        {
            report.Info("Run is False: the vessel type list is not read");
        }
        else
        {
            string origin;
            // An input path that does not exist is not an error; it is noted in the report and the
            // installed library is searched instead.
            if (!string.IsNullOrWhiteSpace(inPath) && Directory.Exists(inPath))
            {
                assetPath = YsInstall.Norm(inPath);
                origin = "from the AssetPath input";
            }
            else
            {
                // Look for the library in the installed package.
                string rhpDir = YsInstall.RhpDir(out _);
                // origin receives the description of where the folder was found, which later
                // appears in the report's Library line.
                assetPath = YsInstall.FindInstallFolder(
                    rhpDir, Path.Combine("AssetLibrary", "Hull_Points"), out origin);
                if (!string.IsNullOrWhiteSpace(inPath))
                    report.Info("The AssetPath input does not exist, so the installed library is used: " + inPath);
            }

            // An empty string is the not-found result, checked before any file under the folder is
            // touched.
            if (assetPath == "")
            {
                report.Fail("Hull_Points library not found",
                    "Reinstall RalvoNix with the Package Manager, then restart Rhino.");
            }
            else
            {
                string manifest = Path.Combine(assetPath, ManifestName);
                if (!File.Exists(manifest))
                {
                    report.Fail(ManifestName + " is missing in " + assetPath,
                        "Reinstall RalvoNix with the Package Manager.");
                }
                else
                {
                    string error;
                    types = ReadStringList(File.ReadAllText(manifest), out error);
                    // On a parse error ReadStringList returns an empty list, so VesselTypes is
                    // empty alongside the reported failure.
                    if (error != null)
                    {
                        report.Fail(ManifestName + " is not a list of names (" + error + ")",
                            "Reinstall RalvoNix with the Package Manager.");
                    }
                    else
                    {
                        report.Ok($"{types.Count} vessel types");
                        report.Detail("Library: " + assetPath + " (" + origin + ")");
                    }
                }
            }
        }

        DA.SetDataList(0, types);
        DA.SetData(1, assetPath);
        DA.SetData(2, report.Text);
    }

    /// <summary>
    /// The manifest is a flat JSON list of names (a bare list, possibly with
    /// whitespace and newlines), so it is read as one without a JSON parser.
    /// Anything that is not a list of names sets error.
    /// </summary>
    internal static List<string> ReadStringList(string json, out string error)
    {
        // Scans the trimmed text between the outer brackets without a JSON library: whitespace and
        // commas are skipped, quoted strings are unescaped, and other tokens run up to the next
        // comma or whitespace.
        error = null;
        List<string> list = new List<string>();
        string s = json.Trim();
        if (!s.StartsWith("[") || !s.EndsWith("]"))
        {
            error = "not a JSON list";
            return list;
        }

        int i = 1;
        // The bound stops before the closing bracket, so it is never read into a value. For
        // example, ["A", true, 3] yields "A", "True", "3".
        while (i < s.Length - 1)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c) || c == ',')
            {
                i++;
                continue;
            }
            if (c == '"')
            {
                StringBuilder item = new StringBuilder();
                i++;
                while (i < s.Length && s[i] != '"')
                {
                    if (s[i] == '\\' && i + 1 < s.Length)
                    {
                        char esc = s[++i];
                        if (esc == 'u' && i + 4 < s.Length)
                        {
                            item.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16));
                            // Skips the four hex digits; the increment below then moves past the
                            // last of them.
                            i += 4;
                        }
                        else
                            item.Append(esc == 't' ? '\t' : esc == 'n' ? '\n' : esc);
                    }
                    else
                        item.Append(s[i]);
                    i++;
                }
                list.Add(item.ToString());
                // Steps over the closing quote.
                i++;
                continue;
            }
            // A bare token: true/false/null or a number.
            int start = i;
            while (i < s.Length - 1 && s[i] != ',' && !char.IsWhiteSpace(s[i]))
                i++;
            string token = s.Substring(start, i - start);
            // A token starting with { or [ means the list holds objects or nested lists, and the
            // whole result is discarded.
            if (token.StartsWith("{") || token.StartsWith("["))
            {
                error = "the list holds objects";
                return new List<string>();
            }
            // Literals become True, False and None; numbers pass through as their text.
            list.Add(token == "true" ? "True" : token == "false" ? "False" : token == "null" ? "None" : token);
        }
        return list;
    }

    protected override Bitmap Icon => RalvoNixGhIcon.For("Vtype");
}
