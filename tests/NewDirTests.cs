/*
 * Covers the project-setup and utility components: folder creation, hull template and vessel type
 * listing, word splitting, value-list refilling, root and edition lookup, and the debug report.
 * Every test builds its own folder tree under the system temp folder through Temp and Write, so
 * tests share no files. Tests that point the active document at a path, or set the libraries
 * environment variable, restore them in finally blocks; otherwise a later test would resolve a
 * root or edition from stale state.
 */
using System;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using RalvoNix.Components;
using Rhino;
using Xunit;
using static RalvoNix.Tests.Host;

namespace RalvoNix.Tests
{
    public class NewDirTests
    {
        /// <summary>
        /// The "N" format gives a hyphen-free GUID, so each call creates a fresh folder; any extra
        /// parts are appended under it. Nothing deletes these folders.
        /// </summary>
        private static string Temp(params string[] sub)
        {
            string dir = Path.Combine(new[] { Path.GetTempPath(), "ralvonix15-" + Guid.NewGuid().ToString("N") }.Concat(sub).ToArray());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Creates missing parent folders and returns the path, so callers can keep it for later
        /// comparison or deletion.
        /// </summary>
        private static string Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        private static string Text(GH_Component c, string nick) => (string)Out(c, nick).Single();

        /// <summary>
        /// Creates a headless document only when none is active, and keeps it as the active one.
        /// </summary>
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc ?? (RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null));

        [Fact]
        public void NewDir_CreatesTheFolder_AndFindsItTheSecondTime()
        {
            string dir = Temp();
            // The first pass creates the folder and the second finds it, yet both must report
            // success with the same full path.
            for (int run = 0; run < 2; run++)
            {
                var c = new CreateProjectDir();
                Set(c, "P", dir); Set(c, "N", "Project 1");
                Solve(c);
                Assert.Equal(Path.Combine(dir, "Project 1"), Text(c, "FP"));
                Assert.Equal(true, Out(c, "S").Single());
            }
            Assert.True(Directory.Exists(Path.Combine(dir, "Project 1")));
        }

        private static GH_Component Templates(string type, string asset)
        {
            var c = new HullTemplatesComponent();
            Set(c, "VslType", type); Set(c, "AssetPth", asset);
            Solve(c);
            return c;
        }

        [Fact]
        public void Template_ListsTheTypesTemplatesWithTheirJson()
        {
            string asset = Temp();
            // Template names drop the .json extension, and JsnCont carries each file's text in the
            // same order as the names.
            Write(Path.Combine(asset, "hull_types", "Planing", "a.json"), "{\"LOA\": 9}");
            Write(Path.Combine(asset, "hull_types", "Planing", "b.json"), "{\"LOA\": 12}");
            var c = Templates("Planing", asset);
            Assert.Equal(new object[] { "a", "b" }, Out(c, "Tmpls"));
            Assert.Equal(new object[] { "{\"LOA\": 9}", "{\"LOA\": 12}" }, Out(c, "JsnCont"));
            Assert.StartsWith("== Hull templates", Text(c, "Msg"));
            Assert.Contains("[OK] 2 templates for Planing (2 shipped, 0 saved)", Text(c, "Msg"));
        }

        [Fact]
        public void Template_DefaultFirst_SavedOnesMarked_ShippedNamesWin_AndMissingFoldersReported()
        {
            string asset = Temp();
            string type = Path.Combine(asset, "hull_types", "Round Bilge");
            // Each file holds its own relative name as text, which is enough to list it.
            foreach (var f in new[] { "Z_long.json", "_default.json", "notes.txt", Path.Combine("Saved", "Z_long.json"), Path.Combine("Saved", "my_hull.json") })
                Write(Path.Combine(type, f), f);
            var c = Templates("Round Bilge", asset);
            // The _default template comes first and underscores become spaces. Saved templates get
            // a trailing " *". The saved Z_long.json is hidden by the shipped one of the same
            // name, and notes.txt is not listed.
            Assert.Equal(new object[] { "_default", "Z long", "my hull *" }, Out(c, "Tmpls"));
            // Paths lines up with Tmpls, so the third path belongs to the saved template.
            Assert.Equal(Path.Combine(type, "Saved", "my_hull.json"), Out(c, "Paths")[2]);

            Assert.Contains("[!!] No template folder for 'Catamaran'", Text(Templates("Catamaran", asset), "Msg"));
            Assert.Contains("[!!] AssetPath is empty", Text(Templates("Planing", ""), "Msg"));
        }

        [Fact]
        public void Split_DropsEmptyPieces_AndASpaceAlsoSplitsTabs()
        {
            var c = new SplitWordsComponent();
            // The double space would leave an empty piece, which is dropped; the tab also
            // separates words when the separator is a space.
            Set(c, "T", "LOA 12.5\tBOA  4.2"); Set(c, "C", " ");
            Solve(c);
            Assert.Equal(new object[] { "LOA", "12.5", "BOA", "4.2" }, Out(c, "R"));
        }

        /// <summary>
        /// The list starts with one selected "None" item so a test can tell whether it was
        /// refilled; the list is wired into VL only when asked.
        /// </summary>
        private static (GH_ValueList, GH_Component) DynamicList(bool wired, bool run, params string[] values)
        {
            var list = new GH_ValueList { NickName = "Hull" };
            list.ListItems.Add(new GH_ValueListItem("None", "\"None\""));
            list.SelectItem(0);
            var c = new DynamicValueListComponent();
            if (wired) In(c, "VL").AddSource(list);
            Set(c, "Values", values); Set(c, "Run", run);
            Solve(list, c);
            return (list, c);
        }

        [Fact]
        public void DynamicVL_RefillsTheWiredList_NameEqualsExprGivesTheValue()
        {
            // "Cat=2" becomes the name Cat with the expression 2, while a bare name becomes both
            // the name and a quoted string expression.
            var (list, c) = DynamicList(true, true, "Mono", "Cat=2", "Tri");
            Assert.Equal(new[] { "Mono", "Cat", "Tri" }, list.ListItems.Select(i => i.Name));
            Assert.Equal(new[] { "\"Mono\"", "2", "\"Tri\"" }, list.ListItems.Select(i => i.Expression));
            Assert.Equal("Mono", list.FirstSelectedItem.Name);
            Assert.Equal("Mono", Text(c, "VL_Out"));
            Assert.Equal("Up to date (3 item(s), no change)", Text(c, "Status"));
        }

        [Fact]
        public void DynamicVL_LeavesTheListAlone_WhenNotRunOrNotWired()
        {
            // With Run false the list keeps its single "None" item; an unwired VL input is
            // reported instead of failing.
            var (list, c) = DynamicList(true, false, "Mono", "Cat");
            Assert.Equal(new[] { "None" }, list.ListItems.Select(i => i.Name));
            Assert.Equal("Run = false - set Run to true to inject", Text(c, "Status"));
            Assert.Equal("VL input: nothing connected", Text(DynamicList(false, true, "Mono").Item2, "Status"));
        }

        private static GH_Component VesselTypes(string asset)
        {
            var c = new VesselTypesComponent();
            Set(c, "AssetPth", asset); Set(c, "Run", true);
            Solve(c);
            return c;
        }

        [Fact]
        public void Vtype_ReadsTheManifest_AndReportsAMissingOne()
        {
            string asset = Temp();
            // The manifest is a JSON array of type names, returned in file order; the echoed asset
            // path is normalised through YsInstall.Norm.
            Write(Path.Combine(asset, "hull_types_manifest.json"), "[\n  \"Planing\",\n  \"Round Bilge\"\n]");
            var c = VesselTypes(asset);
            Assert.Equal(new object[] { "Planing", "Round Bilge" }, Out(c, "VslTypes"));
            Assert.Equal(YsInstall.Norm(asset), Text(c, "AssetPth"));
            Assert.Contains("[!!] hull_types_manifest.json is missing in", Text(VesselTypes(Temp()), "Msg"));
        }

        [Fact]
        public void Manifest_IsAFlatListOfNames()
        {
            // Escapes in strings are decoded, and numbers, booleans and null become the texts
            // "12", "True" and "None". The error stays null when the list is read.
            Assert.Equal(new[] { "Cat \"A\"", "é", "12", "True", "None" },
                VesselTypesComponent.ReadStringList(" [\"Cat \\\"A\\\"\", \"\\u00e9\", 12, true, null] ", out string error));
            Assert.Null(error);
            // A top-level object is rejected with an error, and a list of objects yields an empty
            // result with its own error.
            VesselTypesComponent.ReadStringList("{\"types\": []}", out error);
            Assert.Equal("not a JSON list", error);
            Assert.Empty(VesselTypesComponent.ReadStringList("[{\"a\":1}]", out error));
            Assert.Equal("the list holds objects", error);
        }

        [Fact]
        public void YSPaths_RootFromTheOpenDocument_EditionDefaultsToPro_AndNoRootIsReported()
        {
            string root = Temp("boat");
            // The folder holding .ralvonix/settings.json is the root, even though the document
            // sits two levels further down in hull.
            Write(Path.Combine(root, ".ralvonix", "settings.json"), "{}");
            try
            {
                Doc.Path = Path.Combine(root, "hull", "boat.3dm");
                var c = new RalvoNixPaths();
                Solve(c);
                Assert.Equal(root, Text(c, "RootDir"));
                Assert.Equal(1, Out(c, "Tier").Single());
                // An empty settings file still gives edition "pro" at tier 1.
                Assert.Equal("pro", Text(c, "Edition"));
                Assert.Equal("RalvoNix Pro", Text(c, "DispNm"));

                Doc.Path = null;
                var none = new RalvoNixPaths();
                Solve(none);
                Assert.Empty(Out(none, "RootDir"));
                Assert.Contains("[!!] Root folder: not set", Text(none, "Msg"));
            }
            finally { Doc.Path = null; }
        }

        [Fact]
        public void ProjectRoot_WalksUpFromTheDocument_AndFollowsRedirects()
        {
            string top = Temp(), a = Temp(), b = Temp();
            // Backslashes are doubled so Windows paths stay valid inside the JSON string.
            string marker = Write(Path.Combine(top, ".ralvonix", "settings.json"), "{\"RootDirectory\": \"" + a.Replace("\\", "\\\\") + "\"}");
            string redirect = Write(Path.Combine(a, ".ralvonix", "settings.json"), "{ \"RootDirectory\" : \"" + b.Replace("\\", "\\\\") + "\" }");
            try
            {
                Doc.Path = Path.Combine(top, "x", "y", "boat.3dm");
                // The top marker redirects to a, and a's settings redirect to b, so Resolve
                // follows both; it reports b, a's settings file as the source, and an empty error.
                Assert.Equal(b, ProjectRoot.Resolve(out string configured, out string source, out string error));
                Assert.Equal((b, redirect, ""), (configured, source, error));

                // With a's settings removed, the chain stops at a, and the source becomes the top
                // marker found by walking up from the document.
                File.Delete(redirect);
                Assert.Equal(a, ProjectRoot.Resolve(out _, out source, out _));
                Assert.Equal(marker + " (found from the open .3dm)", source);
            }
            finally { Doc.Path = null; }
        }

        [Fact]
        public void YsInstall_EditionFromThePackagePath_AndFromEditionJson()
        {
            // The edition is the folder right after packages/<version>; a path without a packages
            // folder yields an empty string.
            Assert.Equal("ralvonix-designer", YsInstall.EditionFromPath("/Users/u/Library/Application Support/McNeel/Rhinoceros/packages/8.0/ralvonix-designer/1.2.0"));
            Assert.Equal("RalvoNix", YsInstall.EditionFromPath(@"C:\Users\u\AppData\Roaming\McNeel\Rhinoceros\packages\8.0\RalvoNix"));
            Assert.Equal("", YsInstall.EditionFromPath("/opt/8.0/RalvoNix"));
            Assert.Equal(new[] { "ralvonix-designer", "RalvoNix" }, YsInstall.EditionFolders("/x/packages/8.0/ralvonix-designer/1.0").Take(2));

            string libs = Temp();
            // ReadEdition("") reads ys_utils/edition.json under the folder in RALVONIX_LIBRARIES;
            // this designer file gives tier 0.
            Write(Path.Combine(libs, "ys_utils", "edition.json"), "{\"edition\": \"designer\", \"display_name\": \"RalvoNix Designer\", \"product_id\": 32064}");
            Environment.SetEnvironmentVariable("RALVONIX_LIBRARIES", libs);
            try
            {
                var e = YsInstall.ReadEdition("");
                Assert.Equal(("designer", "RalvoNix Designer", 32064, 0), (e.Key, e.DisplayName, e.ProductId, e.Tier));
            }
            finally { Environment.SetEnvironmentVariable("RALVONIX_LIBRARIES", null); }
        }

        [Fact]
        public void YSDebug_GathersMsgsAndCanvasWarnings_AndWritesTheFile()
        {
            // An empty name makes NewDir fail with a canvas warning, and VesselTypes with Run left
            // unset adds a "[--]" line. The debug component collects both into its report and the
            // file it writes.
            var noName = new CreateProjectDir();
            Set(noName, "P", Temp()); Set(noName, "N", "");
            var types = new VesselTypesComponent();
            var debug = new RalvoNixDebug();
            Solve(noName, types, debug);
            Assert.Equal(false, Out(noName, "S").Single());
            string report = Text(debug, "Report");
            Assert.Contains("Warning in NewDir (Create Project Directory): Name input is empty or null", report);
            Assert.Contains("[--] Run is False: the vessel type list is not read", report);
            Assert.Contains("Warning in NewDir (Create Project Directory)", File.ReadAllText(Text(debug, "Pth")));
        }
    }
}
