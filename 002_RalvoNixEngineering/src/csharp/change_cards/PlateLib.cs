using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalvoNix.Engineering
{
    // Named plate materials with densities, read from a small JSON file so a new or
    // different grade needs no assembly rebuild. The file is found the same way
    // FluidLib finds its own; the built-in table is used when it is missing or unreadable.
    public static class PlateLib
    {
        public const string FileName = "tank_materials.json";

        public static List<string> Names => Items.Select(m => m.Name).ToList();

        static List<Material> Defaults() => new List<Material>
        {
            new Material { Name = "Alloy", DensityKgM3 = 2660, DefaultThkMm = 5 },
            new Material { Name = "Steel", DensityKgM3 = 7850, DefaultThkMm = 4 },
            new Material { Name = "FRP",   DensityKgM3 = 1550, DefaultThkMm = 6 },
        };

        public static Material Get(string name) => Items.FirstOrDefault(
            m => string.Equals(m.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

        public static void Load(TankReport report)
        {
            var path = FluidLib.Find(FileName);
            if (path == null)
            {
                report.Info($"{FileName} not found; using the built-in plate material table.");
                Items = Defaults();
                return;
            }
            try
            {
                var root = new MiniJson(File.ReadAllText(path)).Parse() as Dictionary<string, object>;
                if (!(root?.TryGetValue("materials", out var m) == true) || !(m is List<object> rows))
                    throw new FormatException("no \"materials\" list");
                var list = new List<Material>();
                foreach (var o in rows.OfType<Dictionary<string, object>>())
                {
                    if (!(o.TryGetValue("name", out var n) && n != null)) continue;
                    if (!(o.TryGetValue("density_kg_m3", out var d) && d is double dv) || dv <= 0) continue;
                    o.TryGetValue("default_thickness_mm", out var t);
                    list.Add(new Material { Name = n.ToString().Trim(), DensityKgM3 = dv,
                                             DefaultThkMm = t is double tv ? tv : 5 });
                }
                if (list.Count == 0) throw new FormatException("no usable material rows");
                Items = list;
            }
            catch (Exception e)
            {
                Items = Defaults();
                report.Fail($"{FileName} could not be read ({e.Message}); using the built-in table.",
                            $"Check {path} is valid JSON with a \"materials\" list.");
            }
        }

        // The table the node reads, swapped wholesale by Load in one reference assign.
        public static List<Material> Items = Defaults();

        public sealed class Material
        {
            public string Name;
            public double DensityKgM3;
            public double DefaultThkMm;
        }
    }
}
