using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper;

namespace RalvoNix.Engineering
{
  /// <summary>
  /// The shared fluid library — the reference table of liquids and their densities,
  /// read from <c>tank_fluids.json</c>.
  ///
  /// When the library is found it replaces the built-in <see cref="TankBuilder.Fluids"/>
  /// table wholesale; when it is not, the table stays as it is built and the report
  /// notes that the built-in table is used.
  /// </summary>
  public static class FluidLib
  {
    /// <summary>The library file name.</summary>
    public const string FileName = "tank_fluids.json";

    /// <summary>Where the loaded library came from; null while the built-in table is used.</summary>
    public static string LoadedFrom;

    /// <summary>
    /// Fluid names, in library order once loaded; until then the keys of
    /// <see cref="TankBuilder.Fluids"/>.
    /// </summary>
    public static List<string> Names = new List<string>(TankBuilder.Fluids.Keys);

    /// <summary>
    /// Reads the library into <see cref="TankBuilder.Fluids"/> and rebuilds
    /// <see cref="TankBuilder.NoIntegral"/> from the rows whose <c>integral_allowed</c>
    /// is false. Leaves the built-in table in place, and <see cref="LoadedFrom"/> unchanged,
    /// when the file is missing or unreadable.
    /// </summary>
    public static void Load(TankReport report)
    {
      string path = Find(FileName);
      if (path == null)
      {
        report.Info("tank_fluids.json not found; using the built-in fluid table.");
        return;
      }

      try
      {
        object root = new MiniJson(File.ReadAllText(path)).Parse();

        var doc = root as Dictionary<string, object>;
        if (!(doc != null && doc.TryGetValue("fluids", out object list) && list is List<object> rows))
          throw new FormatException("no \"fluids\" list");

        var found = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var noIntegral = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        foreach (var row in rows.OfType<Dictionary<string, object>>())
        {
          if (!(row.TryGetValue("name", out object name) && name != null &&
                row.TryGetValue("density_kg_m3", out object rho) && rho is double density && !(density <= 0)))
            continue;

          string n = name.ToString().Trim();
          if (n.Length == 0 || found.ContainsKey(n))
            continue; // first occurrence wins

          found[n] = density;
          names.Add(n);
          if (row.TryGetValue("integral_allowed", out object ok) && ok is bool b && !b)
            noIntegral.Add(n);
        }

        if (names.Count == 0)
          throw new FormatException("no usable fluid rows");

        // Update the existing table in place rather than replacing the dictionary.
        TankBuilder.Fluids.Clear();
        foreach (var kv in found)
          TankBuilder.Fluids[kv.Key] = kv.Value;

        TankBuilder.NoIntegral.Clear();
        foreach (string n in noIntegral)
          TankBuilder.NoIntegral.Add(n);

        Names = names;
        LoadedFrom = path;
      }
      catch (Exception e)
      {
        report.Fail($"tank_fluids.json could not be read ({e.Message}); using the built-in fluid table.",
          $"Check {path} is valid JSON with a \"fluids\" list.");
      }
    }

    /// <summary>
    /// Looks for <paramref name="fileName"/> in each candidate folder, most specific first —
    /// null when none has it.
    /// <para>
    /// Environment variables first, then the folders above open Grasshopper documents,
    /// then the folders beside the loaded assembly, and last the installed Rhino packages.
    /// </para>
    /// </summary>
    public static string Find(string fileName)
    {
      return CandidateDirs()
        .Where(d => !string.IsNullOrWhiteSpace(d))
        .Select(d => { try { return Path.Combine(d, fileName); } catch { return null; } })
        .FirstOrDefault(File.Exists);
    }

    private static IEnumerable<string> CandidateDirs()
    {
      // Explicit locations from the environment lead.
      yield return Environment.GetEnvironmentVariable("RALVONIX_ASSETLIBRARY");

      string lib = Environment.GetEnvironmentVariable("RALVONIX_LIBRARIES");
      if (!string.IsNullOrWhiteSpace(lib))
        yield return Path.Combine(Path.GetDirectoryName(lib.TrimEnd(Path.DirectorySeparatorChar)) ?? "", "AssetLibrary");

      var docPaths = new List<string>();
      try
      {
        if (Instances.DocumentServer != null)
          foreach (var doc in Instances.DocumentServer)
            if (!string.IsNullOrEmpty(doc.FilePath))
              docPaths.Add(doc.FilePath);
      }
      catch { }

      foreach (string filePath in docPaths)
      {
        string dir = Path.GetDirectoryName(filePath);
        for (int up = 0; up < 4 && !string.IsNullOrEmpty(dir); up++, dir = Path.GetDirectoryName(dir))
        {
          yield return Path.Combine(dir, "AssetLibrary");
          yield return Path.Combine(dir, "Compile", "Common", "AssetLibrary");
        }
      }

      string asmDir = null;
      try { asmDir = Path.GetDirectoryName(typeof(FluidLib).Assembly.Location); }
      catch { }

      if (!string.IsNullOrEmpty(asmDir))
      {
        yield return Path.Combine(asmDir, "AssetLibrary");
        string up1 = Path.GetDirectoryName(asmDir);
        if (!string.IsNullOrEmpty(up1))
          yield return Path.Combine(up1, "AssetLibrary");
      }

      string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      string packages = Path.Combine(appData, "McNeel", "Rhinoceros", "packages", "8.0");
      foreach (string pkg in new[] { "RalvoNix", "ralvonix-designer" })
      {
        string dir = Path.Combine(packages, pkg);
        yield return Path.Combine(dir, "AssetLibrary");

        string[] versionDirs;
        try { versionDirs = Directory.Exists(dir) ? Directory.GetDirectories(dir) : new string[0]; }
        catch { versionDirs = new string[0]; }

        foreach (string v in versionDirs.OrderByDescending(x => x))
          yield return Path.Combine(v, "AssetLibrary");
      }
    }
  }
}
