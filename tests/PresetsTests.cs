/*
 * Tests for the presets component, its PresetStore and PresetCapture helpers, and the Ys document,
 * layer, folder, pick and template components. They share RhinoDoc.ActiveDoc, Rhino events and
 * Idle, so they run in one non-parallel collection. Each test starts from a new headless document.
 * Grasshopper objects are placed in a solved document with Host.Solve. Wired toggles are then
 * flipped and the document re-solved with NewSolution. Work that a component defers is applied by
 * calling RhinoApp.RaiseIdle. Files go into a new temporary folder for each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Rhinoceros.Model;
using RalvoNix.Common.Layers;
using RalvoNix.Presets;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static RalvoNix.Tests.Host;

namespace RalvoNix.Tests
{
    /// <summary>These tests use RhinoDoc.ActiveDoc, Rhino's events and Idle: they run alone, after the others.</summary>
    [CollectionDefinition("Rhino document", DisableParallelization = true)]
    public class RhinoDocumentCollection { }

    /// <summary>
    /// Being in the "Rhino document" collection keeps these tests from running alongside each other
    /// or the other test classes.
    /// </summary>
    [Collection("Rhino document")]
    public class PresetsTests
    {
        /// <summary>
        /// The document is kept so tests can set its Path and read its objects, layers, strings and
        /// units.
        /// </summary>
        private readonly RhinoDoc _doc;

        public PresetsTests() { _doc = RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null); }

        private static string TempDir()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets its own
            // folder. The folders are never deleted.
            string dir = Path.Combine(Path.GetTempPath(), "ralvonix-presets-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string Text(GH_Component c, string nick) => (string)Out(c, nick).Single();
        /// <summary>
        /// Builds a polyline along the x-axis through the given x values, so Crv(0, 5) ends at x =
        /// 5.
        /// </summary>
        private static PolylineCurve Crv(params double[] xs) => new PolylineCurve(xs.Select(x => new Point3d(x, 0, 0)));

        /// <summary>
        /// Adds a toggle as the source of the input and returns it. The test then flips its Value
        /// and re-solves to act like a button press.
        /// </summary>
        private static GH_BooleanToggle Wire(GH_Component c, string nick)
        {
            var toggle = new GH_BooleanToggle();
            In(c, nick).AddSource(toggle);
            return toggle;
        }

        /// <summary>
        /// Each item's expression is its name in double quotes, for example Cat gives "\"Cat\"".
        /// Item 0 starts selected.
        /// </summary>
        private static GH_ValueList List(string nick, params string[] names)
        {
            var list = new GH_ValueList { NickName = nick };
            foreach (var n in names) list.ListItems.Add(new GH_ValueListItem(n, "\"" + n + "\""));
            list.SelectItem(0);
            return list;
        }

        [Fact]
        public void Presets_SavesLoadsAndErasesAVersionInTheSidecar()
        {
            // The sidecar path lies in an empty folder; the file is only created by the first
            // save.
            string json = Path.Combine(TempDir(), "boat_presets.json");
            var loa = new GH_NumberSlider { NickName = "LOA" };
            loa.Slider.Maximum = 30; loa.SetSliderValue(12.5m);
            var multi = new GH_BooleanToggle { NickName = "Multi", Value = true };
            var name = new GH_Panel { NickName = "Name" };
            name.SetUserText("Ralvo 40");
            var kind = List("Kind", "Cat", "Mono");
            var c = new PresetsComponent();
            Set(c, "Name", "Harbour"); Set(c, "LoadPath", json); Set(c, "VerSel", "0");
            GH_BooleanToggle save = Wire(c, "Save"), load = Wire(c, "Load"), erase = Wire(c, "Erase");
            // Every object is put into one Grasshopper document and solved. The document is
            // returned so the later presses can call NewSolution on it.
            var doc = Solve(loa, multi, name, kind, save, load, erase, c);
            Assert.Equal("Ready  |  boat  |  0 version(s)", Text(c, "Status"));

            // NewSolution(false) re-runs the solution without expiring every object, so only the
            // changed toggle drives the component.
            save.Value = true; doc.NewSolution(false);
            Assert.Equal("SAVED -> 0: Harbour", Text(c, "Status"));
            var saved = PresetJson.Deserialize(File.ReadAllText(json)).Versions.Single();
            // The slider, the Multi toggle, the panel and the value list are captured in order,
            // while the Save, Load and Erase toggles are left out.
            Assert.Equal(new[] { "Slider", "Toggle", "Panel", "ValueList" }, saved.GHParams.Select(p => p.Type)); // the wired toggles stay out

            // Every captured value is changed, so the load can be seen to put each one back.
            loa.SetSliderValue(20); multi.Value = false; name.SetUserText("Changed"); kind.SelectItem(1);
            load.Value = true; doc.NewSolution(false);
            Assert.Equal("LOADED <- 0: Harbour", Text(c, "Status"));
            // The load is applied on Idle, so the values only revert after RaiseIdle.
            RhinoApp.RaiseIdle();
            Assert.Equal((12.5m, true, "Ralvo 40", "Cat"), (loa.CurrentValue, multi.Value, name.UserText, kind.FirstSelectedItem.Name));

            erase.Value = true; doc.NewSolution(false);
            Assert.Equal("ERASED 'Harbour' -- 0 version(s) remain", Text(c, "Status"));
            // The erase is written through to the sidecar, which is left holding an empty version
            // list.
            Assert.Empty(PresetJson.Deserialize(File.ReadAllText(json)).Versions);
            Assert.Empty(Out(c, "PList"));
        }

        [Fact]
        public void Presets_ReportsMissingVersionsAndAnUnsavedDocument()
        {
            var c = new PresetsComponent();
            // Version 7 is selected while the sidecar has no versions.
            Set(c, "LoadPath", Path.Combine(TempDir(), "x_presets.json")); Set(c, "VerSel", "7");
            GH_BooleanToggle save = Wire(c, "Save"), load = Wire(c, "Load"), erase = Wire(c, "Erase");
            var doc = Solve(save, load, erase, c);
            load.Value = true; doc.NewSolution(false);
            Assert.Equal("LOAD: no saved versions", Text(c, "Status"));
            // The save creates version 0, so the selection of 7 still matches nothing.
            save.Value = true; doc.NewSolution(false);
            // Load is released and pressed again, because it has to go from false to true to act a
            // second time.
            load.Value = false; doc.NewSolution(false); load.Value = true; doc.NewSolution(false);
            Assert.Equal("LOAD ERROR: '7' not found", Text(c, "Status"));
            erase.Value = true; doc.NewSolution(false);
            Assert.Equal("ERASE ERROR: '7' not found", Text(c, "Status"));

            var unsaved = new PresetsComponent(); // SaveCls with no .3dm path and no RalvoNix root configured
            // A close-time save is asked for while the document has no path and no project root.
            Set(unsaved, "SaveCls", true);
            Solve(unsaved);
            Assert.StartsWith("Save the Rhino document or configure RalvoNix project root", Text(unsaved, "Status"));
        }

        [Fact]
        public void Presets_CloseOffersASaveOnceUntilADocumentOpens()
        {
            string json = Path.Combine(TempDir(), "c_presets.json");
            var loa = new GH_NumberSlider { NickName = "LOA" };
            loa.Slider.Maximum = 30; loa.SetSliderValue(3);
            var c = new PresetsComponent();
            Set(c, "Name", "AtClose"); Set(c, "LoadPath", json);
            // Solving once links the component to the document, so the later context changes reach
            // it.
            var doc = Solve(loa, c);
            // Reads the value of the only parameter in the only version stored in the sidecar.
            double Saved() => PresetJson.Deserialize(File.ReadAllText(json)).Versions.Single().GHParams.Single().Value.Value;

            doc.Context = GH_DocumentContext.Close; // differs from no saved preset: asked, the stand-in answers Save
            // The first close saved the slider's value of 3 under the name AtClose.
            Assert.Equal(3, Saved());
            loa.SetSliderValue(7);
            doc.Context = GH_DocumentContext.Close; // offered once per close
            Assert.Equal(3, Saved());
            // Opening a document re-arms the offer, so the next close saves again.
            doc.Context = GH_DocumentContext.Open;
            doc.Context = GH_DocumentContext.Close;
            Assert.Equal(7, Saved());                          // the named version is overwritten
        }

        [Fact]
        public void PresetStore_NamesTheSidecarByOverrideDocumentProjectOrAsksForASave()
        {
            string root = TempDir();
            Directory.CreateDirectory(Path.Combine(root, ".ralvonix"));
            // The .ralvonix/settings.json file marks root as the project root and gives the
            // project name "Ralvo 40".
            File.WriteAllText(Path.Combine(root, ".ralvonix", "settings.json"), "{ \"ProjectName\": \"Ralvo 40\" }");
            var gh = new GH_Document();
            var unsaved = RhinoDoc.CreateHeadless(null);
            var saved = RhinoDoc.CreateHeadless(null);
            saved.Path = Path.Combine(root, "hulls", "cat.3dm");

            // The arguments are the Grasshopper document, the Rhino document, the preset name, the
            // load path and a flag. The active document has no path yet, so no root is found.
            Assert.True(PresetStore.ResolvePaths(gh, unsaved, "", "", true).RequiresRhinoSave); // no path, no root
            _doc.Path = Path.Combine(root, "boat.3dm");                                       // the root is found above it
            // The project root is found above the active document's path, so the unsaved
            // document's sidecar is named after the project, with screenshots in the root.
            var byProject = PresetStore.ResolvePaths(gh, unsaved, "", "", true);
            Assert.Equal((Path.Combine(root, "Ralvo 40_presets.json"), Path.Combine(root, "screenshots")), (byProject.JsonPath, byProject.ScreenshotsFolder));
            // A saved document gets its sidecar next to the .3dm file, named after the file
            // without its extension.
            Assert.Equal(Path.Combine(root, "hulls", "cat_presets.json"), PresetStore.ResolvePaths(gh, saved, "", "", true).JsonPath);
            // The name " My <boat>? " loses its outer spaces and the <, > and ? characters but
            // keeps the inner space, giving "My boat".
            Assert.Equal(Path.Combine(root, "hulls", "My boat_presets.json"), PresetStore.ResolvePaths(gh, saved, " My <boat>? ", "", true).JsonPath);
            // A load path wins over the name "x". The case-insensitive "_PRESETS.json" suffix is
            // removed to give the base "Hull", and its folder becomes the presets folder.
            var loaded = PresetStore.ResolvePaths(gh, saved, "x", "/data/Hull_PRESETS.json", true);
            Assert.Equal(("Hull", "/data"), (loaded.FileBase, loaded.PresetsFolder));
            // A blank name falls back to the project name for the unsaved document and to the file
            // base for the saved one.
            Assert.Equal("Ralvo 40", PresetStore.ResolvePresetName(unsaved, " "));
            Assert.Equal("cat", PresetStore.ResolvePresetName(saved, ""));
        }

        [Fact]
        public void PresetStore_VersionsOverwriteByNameAndAreSelectedByIndexOrName()
        {
            var data = new PresetDocument();
            var one = new List<PresetParamEntry> { new PresetParamEntry { Type = "Toggle", Guid = "a", BoolValue = true } };
            // SaveVersion returns the index, the name and whether an existing version was
            // overwritten.
            Assert.Equal((0, "Harbour", false), PresetStore.SaveVersion(data, "Harbour", "", one, "b", false, false, "", null, ""));
            Assert.Equal((1, "Sea", false), PresetStore.SaveVersion(data, "Sea", "", one, "b", false, false, "", null, ""));
            // "harbour" matches "Harbour" without regard to case, so version 0 is overwritten
            // instead of a third version being added.
            Assert.Equal((0, "harbour", true), PresetStore.SaveVersion(data, "harbour", "again", one, "b", false, false, "", null, ""));
            // A selection resolves by "index: name", by bare index or by name in any case. An
            // index past the end, like "2", or an unknown name gives -1.
            Assert.Equal(new[] { 1, 0, 1, -1, -1 }, new[] { "1: Sea", "0", "SEA", "2", "Lake" }.Select(s => PresetStore.ResolveVersionSelect(data.Versions, s)));
            Assert.False(PresetStore.DiffersFromLastNamed(one, data, "Harbour"));
            // An empty parameter list differs from the list saved under that name, so only an
            // identical capture counts as unchanged.
            Assert.True(PresetStore.DiffersFromLastNamed(new List<PresetParamEntry>(), data, "Harbour"));

            // A successful erase returns an empty string. The remaining version Sea moves up to
            // index 0.
            Assert.Equal("", PresetStore.EraseVersion(data, 0, ""));
            Assert.Equal(new[] { "0: Sea" }, PresetStore.BuildPresetList(data));
            Assert.Equal("Version index out of range", PresetStore.EraseVersion(data, 3, ""));
        }

        [Fact]
        public void PresetStore_MergesTheDocumentsLastStateIntoTheSidecar()
        {
            string json = Path.Combine(TempDir(), "m_presets.json");
            var state = new PresetLastState { GHParams = new List<PresetParamEntry> { new PresetParamEntry { Type = "Panel", PanelValue = "doc" } } };
            // The preset data is stored inside the Rhino document itself, separate from any
            // sidecar file.
            PresetStore.WriteRhinoString(_doc, new PresetDocument
            {
                FileInfo = new PresetFileInfo { RhinoPath = "/doc.3dm", LastState = state },
                Versions = new List<PresetVersion> { new PresetVersion { Name = "InDoc" } },
            });
            // With no sidecar on disk, the merge returns the versions stored in the document.
            Assert.Equal("InDoc", PresetStore.MergeRhinoAndSidecar(_doc, json).Versions.Single().Name); // no sidecar yet

            PresetStore.WritePresetFile(json, new PresetDocument
            {
                FileInfo = new PresetFileInfo { RhinoPath = "/old.3dm", GHFileName = "m" },
                Versions = new List<PresetVersion> { new PresetVersion { Name = "InFile" } },
            });
            // With a sidecar present, its versions and GHFileName are kept, while RhinoPath and
            // LastState are taken from the document.
            var merged = PresetStore.MergeRhinoAndSidecar(_doc, json);
            Assert.Equal(("InFile", "/doc.3dm", "m"), (merged.Versions.Single().Name, merged.FileInfo.RhinoPath, merged.FileInfo.GHFileName));
            Assert.Equal("doc", merged.FileInfo.LastState.GHParams.Single().PanelValue);
        }

        [Fact]
        public void PresetCapture_RestoresListsByExpressionLegacyEntriesByIndexAndClampsSliders()
        {
            var kind = List("Kind", "Mono", "Tri", "Cat");   // reordered since the capture
            var old = List("Old", "A", "B", "C");
            var loa = new GH_NumberSlider { NickName = "LOA" };
            var doc = Solve(kind, old, loa);
            // Kind was captured at index 0 but has the expression "Cat", so restoring by
            // expression selects Cat. Old has only an index, so index 2 gives C. LOA's 50 is above
            // the saved Max of 40. Gone matches no object.
            var entries = PresetJson.Deserialize(@"{ ""Versions"": [ { ""GHParams"": [
                { ""Type"": ""ValueList"", ""NickName"": ""Kind"", ""Guid"": ""x"", ""SelectedIndices"": [0], ""SelectedExprs"": [""\""Cat\""""], ""SelectedNames"": [""Cat""] },
                { ""Type"": ""ValueList"", ""NickName"": ""Old"", ""Guid"": ""y"", ""SelectedIndices"": [2] },
                { ""Type"": ""Slider"", ""NickName"": ""LOA"", ""Guid"": ""z"", ""Value"": 50, ""Min"": 0, ""Max"": 40 },
                { ""Type"": ""Toggle"", ""NickName"": ""Gone"", ""Guid"": ""w"", ""BoolValue"": true } ] } ] }").Versions[0].GHParams;
            Assert.Null(entries[1].SelectedExprs);   // absent from an older file

            PresetCapture.RestoreResult result = null;
            // The callback receives the result only once the deferred restore runs on Idle.
            PresetCapture.RestoreGhParamsDeferred(doc, entries, new HashSet<string>(), r => result = r);
            RhinoApp.RaiseIdle();
            // Three entries are applied and the Gone toggle is the one unmatched entry. The slider
            // comes back clamped to 40.
            Assert.Equal(("Cat", "C", 40m, 3, 1), (kind.FirstSelectedItem.Name, old.FirstSelectedItem.Name, loa.CurrentValue, result.Applied, result.Unmatched));
        }

        [Fact]
        public void DocUnits_SetsUnitsAndTolerancesOrRejectsAnUnknownCode()
        {
            // A point 2500 units along x, in the document's starting millimetres, shows how
            // geometry is treated when the units change.
            _doc.Objects.Add(new Rhino.Geometry.Point(new Point3d(2500, 0, 0)), null);
            var c = new YsDocUnitsComponent();
            // Unit code 4 is Rhino's Meters, set with an absolute tolerance of 0.001 and an angle
            // tolerance of 0.5 degrees.
            Set(c, "Units", 4); Set(c, "Tol", 0.001); Set(c, "AngTol", 0.5);
            Solve(c);
            Assert.Equal("Set model units Meters, page units Meters, tolerance 0.001, angle tolerance 0.5.", Text(c, "Msg"));
            // The angle tolerance is rounded to nine places, because it is compared after
            // conversion through degrees.
            Assert.Equal((UnitSystem.Meters, 0.001, 0.5), (_doc.ModelUnitSystem, _doc.ModelAbsoluteTolerance, Math.Round(_doc.ModelAngleToleranceDegrees, 9)));
            Assert.Equal(2.5, ((Rhino.Geometry.Point)_doc.Objects.Single().Geometry).Location.X, 9); // scaled to keep its size
            // Solving again with the same inputs changes nothing and only reports the current
            // units.
            Solve(c);
            Assert.Equal("Document already in Meters.", Text(c, "Msg"));

            var bad = new YsDocUnitsComponent();
            // Code 11 is not a Rhino unit system, so it must be rejected with a message.
            Set(bad, "Units", 11);
            Solve(bad);
            Assert.Equal("Units 11 is not a Rhino unit system.", Text(bad, "Msg"));
        }

        [Fact]
        public void ResetLayers_MakesTheLayerSet_AndTheLoadHookDoesTheSameForANewDocument()
        {
            // The expected layer names come from the same schema the component uses, so the test
            // follows any change to it.
            var names = YsLayerService.LoadSchema().Layers.Select(d => d.Name).ToList();
            var c = new YsResetLayersComponent();
            Set(c, "R", true);
            Solve(c);
            // Every schema layer must exist by its full path after one reset.
            Assert.True(names.All(n => _doc.Layers.FindByFullPath(n, -1) >= 0));
            Solve(c);
            // A second reset creates and adopts nothing, and counts every layer as already
            // present.
            Assert.Equal($"RalvoNix layers: 0 created, 0 adopted, {names.Count} already present", Text(c, "Sum"));

            // PriorityLoad installs the hook that lays out the layers in each newly created
            // document.
            new AssemblyPriority().PriorityLoad();
            var fresh = RhinoDoc.CreateHeadless(null);
            Assert.True(names.All(n => fresh.Layers.FindByFullPath(n, -1) >= 0));
            // The new document also records the schema version under the RalvoNix section.
            Assert.Equal(YsLayerService.LoadSchema().SchemaVersion.ToString(), fresh.Strings.GetValue("RalvoNix", "LayerSchemaVersion"));
        }

        [Fact]
        public void UiMode_ReadsTheLightTheme()
        {
            var c = new YsUiModeComponent();
            Solve(c);
            // The headless host runs the light theme, so Dark is false.
            Assert.Equal(false, Out(c, "Dark").Single());
        }

        [Fact]
        public void SubDir_ListsFoldersAndFiles_ResolvesSel_AndMakesItsValueList()
        {
            string root = TempDir();
            // Folder b is created before a, so a sorted listing can be told apart from creation
            // order.
            Directory.CreateDirectory(Path.Combine(root, "Sections", "Mast", "b"));
            Directory.CreateDirectory(Path.Combine(root, "Sections", "Mast", "a"));
            foreach (var f in new[] { "x.json", "y.3dm", "y.json", ".hidden.json" }) File.WriteAllText(Path.Combine(root, "Sections", "Mast", f), "{}");
            var c = new YsSubDirComponent();
            // The root has a trailing slash, Dir uses backslashes with stray spaces, and the
            // filter mixes an extension with and without a dot. All of these must resolve to
            // Sections/Mast.
            Set(c, "Root", root + "/"); Set(c, "Dir", "\\Sections \\Mast"); Set(c, "Filt", "json, .3dm"); Set(c, "Sel", "b");
            Solve(c);
            Assert.Equal(new object[] { "a", "b" }, Out(c, "SubD"));
            // x has one matching file, so its extension is dropped. y exists as both .3dm and
            // .json, so both names keep their extensions. The hidden .hidden.json is left out.
            Assert.Equal(new object[] { "x", "y.3dm", "y.json" }, Out(c, "Names")); // a name at two extensions keeps them
            Assert.Equal((Path.Combine(root, "Sections", "Mast", "b"), 1), (Text(c, "SelPth"), (int)Out(c, "SubIdx").Single()));
            // The component creates a value list for Sel holding the folders, then the files, and
            // selects the entry that Sel already named.
            var made = (GH_ValueList)In(c, "Sel").Sources.Single();
            Assert.Equal(new[] { "a", "b", "x", "y.3dm", "y.json" }, made.ListItems.Select(i => i.Name));
            Assert.Equal("b", made.FirstSelectedItem.Name);

            Set(c, "Dir", "Nowhere");
            Solve(c);
            Assert.StartsWith("Path does not exist", Text(c, "Msg"));
            // After a failed listing the dropdown keeps its five items.
            Assert.Equal(5, made.ListItems.Count); // a failed listing leaves the dropdown alone
        }

        [Fact]
        public void LayerObjects_ListsObjectsOnNamedLayers_AndSolvesAgainWhenOneIsAdded()
        {
            int lines = _doc.Layers.Add(new Layer { Name = "Lines" });
            _doc.Objects.Add(Crv(0, 1), new ObjectAttributes { Name = "a", LayerIndex = lines });
            // Object b is on the default layer, so it must not be listed under Lines.
            _doc.Objects.Add(Crv(0, 2), new ObjectAttributes { Name = "b" });
            var c = new YsLayerObjectsComponent();
            // L takes layer names separated by newlines. A missing layer is reported before the
            // counts of the layers that were found.
            Set(c, "L", "Lines\nMissing");
            Solve(c);
            Assert.Equal("[!!] Layer 'Missing' not found.\n[OK] Lines: 1", Text(c, "Msg"));

            // Adding an object to a listed layer expires the component, and the new solution runs
            // on Idle.
            _doc.Objects.Add(Crv(0, 3), new ObjectAttributes { Name = "c", LayerIndex = lines });
            RhinoApp.RaiseIdle();
            Assert.Equal(new[] { "a", "c" }, c.Params.Output[0].VolatileData.AllData(true).Cast<ModelObject>().Select(m => m.Name));
        }

        [Fact]
        public void PickDir_OpensAtTheProjectRootAndKeepsThePick()
        {
            string root = TempDir();
            Directory.CreateDirectory(Path.Combine(root, ".ralvonix"));
            // An empty settings file is enough to mark root as the project root.
            File.WriteAllText(Path.Combine(root, ".ralvonix", "settings.json"), "{}");
            _doc.Path = Path.Combine(root, "boat.3dm");
            var c = new YsPickDirComponent();
            var open = Wire(c, "Open");
            open.Value = true;
            var doc = Solve(open, c);                 // the first solution does not open
            Assert.Equal("Not set - press Open to choose a folder", Text(c, "Msg"));
            open.Value = false; doc.NewSolution(false);
            // Open is released and pressed again, and the folder is chosen on the next Idle.
            open.Value = true; doc.NewSolution(false);
            RhinoApp.RaiseIdle();
            // The path picked is the project root above the document, which is where the chooser
            // opens.
            Assert.Equal((root, "Picked " + root), (Text(c, "Path"), Text(c, "Msg")));
        }

        [Fact]
        public void PickGeo_LinksTheSelectedObject_FollowsAReplace_AndRelinksByTag()
        {
            var id = _doc.Objects.Add(Crv(0, 5), new ObjectAttributes { Name = "bow" });
            // Pick links whichever object is selected when it is pressed.
            _doc.Objects.Select(id);
            var c = new YsPickGeoComponent();
            Set(c, "Key", "BowCrv");
            var pick = Wire(c, "Pick");
            var doc = Solve(pick, c);
            Assert.Equal("Not linked - press Pick", Text(c, "Msg"));
            pick.Value = true; doc.NewSolution(false);
            RhinoApp.RaiseIdle();
            Assert.Equal(("Picked - Linked BowCrv: bow on Default", id), (Text(c, "Msg"), (Guid)Out(c, "Id").Single()));
            // The link is stored in the document strings under section YS_PickGeo with Key as the
            // entry, holding the id in hyphenated D form.
            Assert.Equal(id.ToString("D"), _doc.Strings.GetValue("YS_PickGeo", "BowCrv"));

            _doc.Objects.Replace(id, Crv(0, 8), true);
            RhinoApp.RaiseIdle();
            // After the replace and Idle, the output follows the new geometry, whose end is at x =
            // 8.
            Assert.Equal(8, ((Curve)Out(c, "Crv").Single()).PointAtEnd.X, 9);

            var tagged = _doc.Objects.FindId(id).Attributes.Duplicate();  // a reimport: a new object carrying the key tag
            // The original id is deleted, so the link can only be restored through the tag in the
            // copied attributes.
            _doc.Objects.Delete(id, true);
            var copy = _doc.Objects.Add(Crv(0, 9), tagged);
            doc.NewSolution(false);
            Assert.Equal(("Relinked BowCrv by tag: bow on Default", copy), (Text(c, "Msg"), (Guid)Out(c, "Id").Single()));

            _doc.Objects.Select(_doc.Objects.Add(new Point(new Point3d(1, 2, 3)), new ObjectAttributes { Name = "mast" }));
            var p = new YsPickGeoComponent();
            // Type Point asks for the linked object as a point.
            Set(p, "Key", "Mast"); Set(p, "Type", "Point");
            var pickPoint = Wire(p, "Pick");
            var pointDoc = Solve(pickPoint, p);
            pickPoint.Value = true; pointDoc.NewSolution(false);
            RhinoApp.RaiseIdle();
            Assert.Equal(new Point3d(1, 2, 3), (Point3d)Out(p, "Geo").Single()); // a picked point is output as a point
        }

        [Fact]
        public void HullTemplates_OffersShippedAndOwnTemplates_AndMakesBothValueLists()
        {
            string assets = TempDir(), project = TempDir();
            void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }
            // The manifest lists the vehicle types in order. Each shipped type folder has a
            // _default template and can hold more.
            Write(Path.Combine(assets, "hull_types_manifest.json"), "[\"Planing\", \"Displacement\"]");
            Write(Path.Combine(assets, "hull_types", "Planing", "_default.json"), "{\"LOA\": 9}");
            Write(Path.Combine(assets, "hull_types", "Planing", "Laid_up.json"), "{\"LOA\": 7}");
            Write(Path.Combine(assets, "hull_types", "Displacement", "_default.json"), "{\"LOA\": 12}");
            // Own templates live under the project's Hull_Points/hull_types/<type> folder.
            Write(Path.Combine(project, "Hull_Points", "hull_types", "Planing", "fast_cat.json"), "{\"LOA\": 11}");
            var c = new YsHullTemplatesComponent();
            // ProjP is wrapped in quotes and VType is lowercase, so the quotes must be stripped
            // and the type matched without regard to case.
            Set(c, "AssetP", assets); Set(c, "ProjP", "\"" + project + "\""); Set(c, "VType", "planing"); Set(c, "Sel", "My: fast cat");
            Solve(c);
            // The selected own template's JSON is output unchanged. Planing is the first manifest
            // entry, so TypeIdx is 0, and the source is My.
            Assert.Equal(("My: fast cat", "{\"LOA\": 11}", "Planing", 0, "My"),
                (Text(c, "Tmpl"), Text(c, "JsnPts"), Text(c, "VType"), (int)Out(c, "TypeIdx").Single(), Text(c, "Src")));
            Assert.Equal(new[] { "Planing", "Displacement" }, ((GH_ValueList)In(c, "VType").Sources.Single()).ListItems.Select(i => i.Name));
            var sel = (GH_ValueList)In(c, "Sel").Sources.Single();
            // Shipped templates are prefixed YS and own templates My. Laid_up shows as "Laid up"
            // and fast_cat as "fast cat", while _default keeps its underscore.
            Assert.Equal(new[] { "YS: _default", "YS: Laid up", "My: fast cat" }, sel.ListItems.Select(i => i.Name));
            Assert.Equal("My: fast cat", sel.FirstSelectedItem.Name);

            var unwired = new YsHullTemplatesComponent();
            Solve(unwired);
            Assert.StartsWith("ERROR: AssetP and ProjP are empty", Text(unwired, "Msg"));
            // With no folders, the path is empty and TypeIdx is -1, so an unset result can be told
            // apart from index 0.
            Assert.Equal(("", -1), (Text(unwired, "Path"), (int)Out(unwired, "TypeIdx").Single()));
        }
    }
}
