/*
 * Test helpers that stand in for the Grasshopper host. Solve places objects in a new GH_Document
 * and runs one solution, so every call starts from an empty document. Set and SetTree pin
 * persistent input data by reflection, choosing the SetPersistentData overload that matches the
 * argument type. Out flattens an output's volatile data into plain script values. Prism builds
 * closed triangle meshes for tests that call the solver directly.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using P3 = Script_Instance.Vec3;

// The tests share RhinoDoc.ActiveDoc and its tables, which are not thread-safe: test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalvoNix.Tests
{
    /// <summary>Puts components in a Grasshopper document the way the host does and reads their outputs.</summary>
    internal static class Host
    {
        public static GH_Document Solve(params GH_DocumentObject[] objects)
        {
            var doc = new GH_Document();
            // AddObject gets false for its second argument, and the objects keep the wires the
            // caller set up before Solve.
            foreach (var o in objects) doc.AddObject(o, false);
            doc.NewSolution(false);
            return doc;
        }

        /// <summary>A closed prism: the convex plan polygon (counter-clockwise) from z0 to z1, outward triangles.</summary>
        public static (P3[], int[]) Prism(double z0, double z1, params (double X, double Y)[] plan)
        {
            int n = plan.Length;
            // Vertices 0 to n-1 form the bottom ring at z0, and vertices n to 2n-1 form the top
            // ring at z1.
            var verts = plan.Select(p => new P3(p.X, p.Y, z0)).Concat(plan.Select(p => new P3(p.X, p.Y, z1))).ToArray();
            var tris = new List<int>();
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Each side quad from edge i to j is split into two triangles.
                tris.AddRange(new[] { i, j, n + j, i, n + j, n + i });
            }
            // The caps are fans from vertex 0 and vertex n, which needs a convex plan. The bottom
            // fan is wound in reverse so its normal points down. A 4-point plan gives 8 side
            // triangles plus 2 for each cap, 12 in all.
            for (int i = 1; i < n - 1; i++) tris.AddRange(new[] { 0, i + 1, i, n, n + i, n + i + 1 });
            return (verts, tris.ToArray());
        }

        /// <summary>
        /// The lookup is by nickname; First throws when no input has that nickname.
        /// </summary>
        public static IGH_Param In(GH_Component c, string nick) => c.Params.Input.First(p => p.NickName == nick);

        public static void Set(GH_Component c, string nick, params object[] values)
            => Persist(In(c, nick), typeof(object[]), values);

        public static void SetTree(GH_Component c, string nick, params double[][] branches)
        {
            var tree = new GH_Structure<IGH_Goo>();
            for (int i = 0; i < branches.Length; i++)
                tree.AppendRange(branches[i].Select(v => (IGH_Goo)new GH_Number(v)), new GH_Path(i));
            Persist(In(c, nick), typeof(IGH_Structure), tree);
        }

        /// <summary>
        /// GetMethod needs the exact parameter type, so object[] and IGH_Structure each pick their
        /// own overload on the parameter's concrete type.
        /// </summary>
        private static void Persist(IGH_Param p, System.Type argType, object arg)
            => p.GetType().GetMethod("SetPersistentData", new[] { argType }).Invoke(p, new[] { arg });

        public static List<object> Out(GH_Component c, string nick)
        {
            var data = c.Params.Output.First(p => p.NickName == nick).VolatileData;
            // Branches are read in path order and concatenated. A null goo becomes a null entry
            // rather than being dropped, so counts include empty items.
            return data.Paths.SelectMany(p => data.get_Branch(p).Cast<IGH_Goo>()).Select(g => g?.ScriptVariable()).ToList();
        }
    }
}
