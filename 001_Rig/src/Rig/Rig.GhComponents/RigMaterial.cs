using System.Collections.Generic;
using RalvoNix.Engineering;

namespace RalvoNix.Rig
{
    /// <summary>A solid material - the row ReadRigMaterial.py writes and MatWt takes; only name and density_kg_m3 are read.</summary>
    public sealed class RigMaterial
    {
        public string Name { get; set; }
        public double DensityKgM3 { get; set; }

        /// <summary>Null when unwired, except MatWir, which is then stainless at 7930 kg/m3 as its pin says.</summary>
        public static RigMaterial Parse(string json, string pin, IList<string> messages)
        {
            if (string.IsNullOrWhiteSpace(json))
                return pin == "MatWir" ? new RigMaterial { Name = "stainless", DensityKgM3 = 7930.0 } : null;
            object root;
            string err;
            if (!MiniJson.TryParse(json, out root, out err))
            {
                if (messages != null) messages.Add(pin + " is not JSON: " + err);
                return null;
            }
            var list = root as List<object>;
            if (list != null && list.Count > 0) root = list[0];

            var o = MiniJson.AsObject(root);
            double density = MiniJson.Num(o, "density_kg_m3", 0.0);
            if (density <= 0.0)
            {
                if (messages != null) messages.Add(pin + " has no positive density_kg_m3.");
                return null;
            }
            return new RigMaterial { Name = MiniJson.Str(o, "name") ?? pin, DensityKgM3 = density };
        }
    }
}
