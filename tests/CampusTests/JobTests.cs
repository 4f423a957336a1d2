/*
 * Tests the bridge and the campus job end to end. BridgeTests starts a standalone Bridge to check
 * its marker file and pipe. JobTests shares one CampusRun through the campus collection. The
 * earlier facts read replies recorded while the job ran and inspect the published document. The
 * later ones send inspection and repair commands that change that same document, and most of those
 * that break something ask the bridge to repair it before they end. Helpers find elements by their
 * instance comment, collect elements by class, and wrap edits in a transaction that must commit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Revit2020Campus;
using Xunit;

namespace CampusTests
{
    public class BridgeTests
    {
        [Fact]
        public void Job01_StartWritesTheMarkerAndShutdownRemovesIt()
        {
            var folder = Path.Combine(Path.GetTempPath(), "campus-bridge-" + Guid.NewGuid().ToString("N"));
            var bridge = new Bridge();
            Assert.Equal(Result.Succeeded, bridge.Start(folder));
            string marker = Directory.GetFiles(folder).Single();
            // The marker's extension is the id of the current process.
            Assert.EndsWith("." + System.Diagnostics.Process.GetCurrentProcess().Id, marker);
            // Connecting within 2000 ms proves a pipe named after the marker is listening; the
            // client closes at once.
            using (var pipe = new NamedPipeClientStream(".", "Revit2020Campus-" + Path.GetFileNameWithoutExtension(marker))) pipe.Connect(2000);
            bridge.OnShutdown(null);
            // Shutdown must remove the marker file.
            Assert.False(File.Exists(marker));
        }
    }

    [Collection("campus")]
    public class JobTests
    {
        private readonly CampusRun campus;
        public JobTests(CampusRun c) { campus = c; }
        private Document Doc { get { return campus.Published; } }
        /// <summary>
        /// A null comment reads as empty, so StartsWith and EndsWith checks work on unlabelled
        /// elements.
        /// </summary>
        private static string Label(Element e) { return e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString() ?? ""; }
        /// <summary>
        /// Always collects from the published document, not the background working one.
        /// </summary>
        private List<T> All<T>() where T : Element { return new FilteredElementCollector(Doc).OfClass(typeof(T)).Cast<T>().ToList(); }
        private Dictionary<string, object> Send(string name) { return Host.Ok(campus.Host.Send(name)); }
        private static object Get(object o, string key) { return ((Dictionary<string, object>)o)[key]; }
        private void Change(Action change)
        {
            // Asserting Committed makes a rejected edit fail the test instead of passing silently.
            using (var t = new Transaction(Doc, "test")) { t.Start(); change(); Assert.Equal(TransactionStatus.Committed, t.Commit()); }
        }

        [Fact]
        public void Job02_ErrorsAnswerAndExtraInputClosesTheConnection()
        {
            var h = campus.Host;
            // The pipe belongs to the real session, but the request names another one and must be
            // refused.
            Assert.Equal("Wrong Revit session.", h.Send("datum", session: "nobody")["error"]);
            // An expiry of 1 ms after the Unix epoch is long past, so the command is refused
            // before running.
            Assert.Equal("Request expired before execution.", h.Send("datum", expires: 1)["error"]);
            // Malformed JSON still gets a one-line answer that mentions an error.
            Assert.Contains("error", h.Ask("{not json\n"));
            // Two requests in one write make the bridge close without answering, which reads as an
            // empty string. SendLine is used so the empty reply is not retried.
            Assert.Equal("", h.SendLine("{\"name\":\"datum\"}\n{\"name\":\"datum\"}\n"));
            // 70000 spaces with no newline are likewise dropped with no reply.
            Assert.Equal("", h.SendLine(new string(' ', 70000)));
        }

        [Fact]
        public void Job03_BeginStartsAJobFolderNamedAfterTheJob()
        {
            Assert.Equal(true, campus.Replies["begin"]["begun"]);
            var folder = Path.GetDirectoryName((string)campus.Replies["publish"]["rvt"]);
            // The folder ends with -test-c, which is the job name test-campus-run cut after six
            // characters.
            Assert.EndsWith("-test-c", folder);
            Assert.True(Directory.Exists(Path.Combine(folder, "族库")));
        }

        [Fact]
        public void Job04_DatumMakesLevelsGridsAndTheProjectNumber_AndStagesKeepTheirOrder()
        {
            Assert.Equal(true, campus.Replies["datum"]["committed"]);
            var levels = All<Level>().Select(l => l.Name).ToList();
            foreach (var name in new[] { "园区 01F", "园区 07F", "园区 RF 屋面" }) Assert.Contains(name, levels);
            // Seven numbered and five lettered grids, sorted before comparing so creation order
            // does not matter.
            Assert.Equal(new[] { "M1", "M2", "M3", "M4", "M5", "M6", "M7", "MA", "MB", "MC", "MD", "ME" }, All<Grid>().Select(g => g.Name).OrderBy(n => n).ToArray());
            Assert.Equal("DZ-ADM-01", Doc.ProjectInformation.Number);
            // A separate Project on a fresh application checks stage order without touching the
            // shared campus.
            var project = new CampusDesign.Project(); var ui = new UIApplication(new Application());
            project.Begin(ui, "order-check");
            Assert.Equal("Expected stage datum", Assert.Throws<InvalidOperationException>(() => project.Stage(ui, "main")).Message);
            project.Stage(ui, "datum");
            // Repeating datum after it has run returns a committed result instead of throwing.
            Assert.Equal("{ stage = datum, committed = True }", project.Stage(ui, "datum").ToString());
        }

        [Fact]
        public void Job05_MainBuildsTheLabelledBuildingAndTwoPortalLocks()
        {
            var walls = All<Wall>();
            Assert.Equal(3, walls.Count(w => Label(w) == "行政主楼 · 交通核心筒"));
            Assert.Equal(4, walls.Count(w => Label(w) == "行政主楼 · 侧翼隔热玻璃带"));
            // Seven floors whose labels start with the building prefix and end with the floor
            // suffix.
            Assert.Equal(7, All<Floor>().Count(f => Label(f).StartsWith("行政主楼 · ") && Label(f).EndsWith("层楼板")));
            var portals = walls.Where(w => w.WallType.Kind == WallKind.Curtain && Label(w).StartsWith("行政主楼 · ")).ToList();
            Assert.Equal(2, portals.Count);
            Assert.All(portals, w => Assert.NotEmpty(w.CurtainGrid.GetMullionIds()));
            Assert.Single(All<RoofBase>(), r => Label(r).StartsWith("行政主楼"));
            // These two locked dimensions are the portal locks that Job13 later inspects and
            // reinstalls.
            Assert.Equal(2, All<Dimension>().Count(d => d.IsLocked));
        }

        [Fact]
        public void Job06_ScreensHoldTheirPanelsInThreePatterns()
        {
            var screens = All<Wall>().Where(w => Label(w).StartsWith("主楼 · 外层穿孔幕墙 · ")).ToList();
            Assert.Equal(6, screens.Count);
            // Screens whose label carries this ending hold 6 panels; the rest hold 15.
            foreach (var w in screens) Assert.Equal(Label(w).EndsWith("切角") ? 6 : 15, w.CurtainGrid.GetPanelIds().Count);
            var panels = screens.SelectMany(w => w.CurtainGrid.GetPanelIds()).Select(id => (FamilyInstance)Doc.GetElement(id)).ToList();
            Assert.All(panels, p => Assert.StartsWith("马格里布穿孔幕墙嵌板", p.Symbol.FamilyName));
            // Three distinct panel type names make the three patterns.
            Assert.Equal(3, panels.Select(p => p.Symbol.Name).Distinct().Count());
            // No wall's start point may lie past X = Campus.F(300).
            Assert.DoesNotContain(All<Wall>(), w => ((LocationCurve)w.Location).Curve.GetEndPoint(0).X > CampusDesign.Campus.F(300));
            var assets = (string)campus.Replies["publish"]["assets"];
            // Eight matching family files are saved to the asset folder that publish reports.
            Assert.Equal(8, Directory.GetFiles(assets, "马格里布*.rfa").Length);
        }

        [Fact]
        public void Job07_AnnexesHaveWallsOpeningsAndRoofs()
        {
            foreach (var name in new[] { "后勤用房", "园区配套小屋", "管理小楼" })
            {
                Assert.Contains(All<Wall>(), w => Label(w) == name + " · 外墙");
                Assert.Contains(All<RoofBase>(), r => Label(r).StartsWith(name));
                // Each annex window must be hosted.
                Assert.Contains(All<FamilyInstance>(), f => Label(f) == name + " · 外窗" && f.Host != null);
            }
            Assert.Equal(3, All<FamilyInstance>().Count(f => Label(f).EndsWith(" · 主入口")));
        }

        [Fact]
        public void Job08_GroundsLaySiteAndFence()
        {
            Assert.Single(new FilteredElementCollector(Doc).OfCategory(BuiltInCategory.OST_Topography).WhereElementIsNotElementType());
            // 85 fence instances of this family.
            Assert.Equal(85, All<FamilyInstance>().Count(f => f.Symbol.FamilyName == "DZ - Cloture ajouree"));
            var stripes = All<FamilyInstance>().Where(f => f.Symbol.FamilyName == "DZ - Marquage routier").ToList();
            // The 1e-9 tolerance compares against the same Campus.F conversion, allowing only
            // rounding differences.
            Assert.Contains(stripes, f => Math.Abs(f.LookupParameter("Longueur du marquage").AsDouble() - CampusDesign.Campus.F(2.36)) < 1e-9 && Math.Abs(f.LookupParameter("Largeur du marquage").AsDouble() - CampusDesign.Campus.F(.13)) < 1e-9);
            Assert.Contains(All<Floor>(), f => Label(f) == "中央花园 · 人行主轴");
        }

        [Fact]
        public void Job09_LandscapePlacesTreesLampsAndColouredCars()
        {
            var cars = All<FamilyInstance>().Where(f => f.Symbol.FamilyName == "DZ - Berline").ToList();
            // Every car type name other than Standard must be one of these four.
            Assert.Superset(new HashSet<string> { "Bleu", "Argent", "Graphite", "Grenat" }, new HashSet<string>(cars.Select(c => c.Symbol.Name).Where(n => n != "Standard")));
            // At least four distinct names: even if Standard is one of them, three of the listed
            // types are still required.
            Assert.True(cars.Select(c => c.Symbol.Name).Distinct().Count() >= 4);
            Assert.Contains(All<FamilyInstance>(), f => f.Symbol.FamilyName == "DZ - Phoenix dactylifera");
            Assert.Contains(All<FamilyInstance>(), f => f.Symbol.FamilyName == "DZ - Luminaire de parvis");
        }

        [Fact]
        public void Job10_ViewReplacesEveryDirectShapeAndMakesTheBirdView()
        {
            var log = File.ReadAllLines(Path.Combine((string)campus.Replies["publish"]["assets"], "可编辑构件", "转换核验.txt"));
            // The last log line, cut at the full-width comma, must report as many replacements as
            // there were DirectShapes after landscape, the stage before view.
            Assert.Equal("已核验并替换 " + campus.Counts["landscape"]["DirectShape"] + " 个 DirectShape", log.Last().Split('，')[0]);
            Assert.Empty(All<DirectShape>());
            var bird = All<View3D>().Single(v => v.Name == "园区鸟瞰方案");
            Assert.True(bird.IsSectionBoxActive);
        }

        [Fact]
        public void Job11_PublishReportsTheSavedCampus()
        {
            var r = campus.Replies["publish"];
            foreach (var key in new[] { "rvt", "png", "wall_plan_png" }) Assert.True(File.Exists((string)r[key]));
            // The serializer returns whole numbers as int, so they are compared as int.
            Assert.Equal(12, r["grids"]); Assert.Equal(1, r["topography"]);
            Assert.Contains(((ArrayList)r["roof_ranges"]).Cast<Dictionary<string, object>>(), x => (string)x["name"] == "主楼 · 260 折板金属屋盖");
            var types = ((ArrayList)r["panel_types"]).Cast<Dictionary<string, object>>().ToList();
            foreach (var t in new[] { new[] { "A", "6", "105" }, new[] { "B", "5", "90" }, new[] { "C", "6", "120" } })
                Assert.All(types.Where(x => ((string)x["type"]).StartsWith(t[0])), x => { Assert.Equal(int.Parse(t[1]), x["holes"]); Assert.Equal(decimal.Parse(t[2]), Convert.ToDecimal(x["thickness_mm"])); });
            Assert.Equal(2, Get(r["portal_alignment"], "existing"));
            Assert.True(File.Exists((string)Get(r["parameters"], "file")));
            Assert.Equal(true, Get(r["canvas"], "fits_window"));
            // Publishing again reports the same rvt path.
            Assert.Equal(r["rvt"], Send("publish")["rvt"]);
            // The background working document has been closed, so its handle is no longer valid.
            Assert.False(campus.Background.IsValidObject);
        }

        [Fact]
        public void Job12_WallJoinsAreReportedAndRepaired()
        {
            var audit = Send("inspect_wall_joins");
            Assert.Equal(audit["matched"], audit["joined"]);
            // Takes the first pair the audit did not skip.
            var pair = ((ArrayList)audit["pairs"]).Cast<Dictionary<string, object>>().First(p => p["skipped"] == null);
            var wall = (Wall)Doc.GetElement(new ElementId((int)pair["first"]));
            // Blocking the join at the recorded end gives the repair something to apply.
            Change(() => WallUtils.DisallowWallJoinAtEnd(wall, (int)pair["first_end"]));
            Assert.True((int)Send("repair_wall_joins")["applied"] >= 1);
            Assert.True(WallUtils.IsWallJoinAllowedAtEnd(wall, (int)pair["first_end"]));
            // Pinning the wall should make the audit skip its pair. The wall is unpinned again
            // before asserting, so a failed check does not leave the shared document pinned.
            Change(() => wall.Pinned = true);
            var pinned = Send("inspect_wall_joins");
            Change(() => wall.Pinned = false);
            Assert.Contains(((ArrayList)pinned["pairs"]).Cast<Dictionary<string, object>>(), p => (int)p["first"] == wall.Id.IntegerValue && p["skipped"] != null);
        }

        [Fact]
        public void Job13_PortalLocksAreReportedAndReinstalled()
        {
            Assert.Equal(2, Send("inspect_portal_alignment")["existing"]);
            // Deleting one of the two locks leaves exactly one for the repair to add.
            Change(() => Doc.Delete(All<Dimension>().First(d => d.IsLocked).Id));
            var repair = Send("repair_portal_alignment");
            Assert.Equal(1, repair["added"]);
            Assert.Equal(true, Get(repair["moved_test"], "passed"));
        }

        [Fact]
        public void Job14_WallJoinPlanIsExported()
        {
            var png = (string)Send("export_wall_join_plan")["png"];
            Assert.True(File.Exists(png));
            Assert.Contains("WallChecks", png);
            // Overwriting the image with text checks that Export rewrites an existing file at the
            // same path.
            File.WriteAllText(png, "stale");
            Assert.Equal(png, CampusDesign.WallPlanPreview.Export(Doc, Path.GetDirectoryName(png)));
            Assert.NotEqual("stale", File.ReadAllText(png));
        }

        [Fact]
        public void Job15_BackgroundFollowsTheApplication()
        {
            var bird = All<View3D>().Single(v => v.Name == "园区鸟瞰方案");
            // A gradient background set on the view must be reported as no longer following the
            // application.
            Change(() => bird.SetBackground(ViewDisplayBackground.CreateGradient(new Color(1, 2, 3), new Color(4, 5, 6), new Color(7, 8, 9))));
            Assert.Equal(false, Send("inspect_editability")["follows_application"]);
            var after = Send("follow_background");
            Assert.Equal(true, after["follows_application"]);
            // Following the background must not bring back any DirectShape.
            Assert.Equal(0, after["direct_shapes"]);
        }

        [Fact]
        public void Job16_BirdViewFitsAndOnlyThePublishedBirdViewIsAccepted()
        {
            var bird = (View3D)campus.Host.UI.ActiveUIDocument.ActiveView;
            // Saving here clears the modified state, so the next check shows what fit_view itself
            // leaves behind.
            Change(() => bird.CropBoxActive = true); Doc.Save();
            Assert.Equal(true, Send("fit_view")["fits_window"]);
            // After fit_view the crop box is off and the document reports no unsaved change.
            Assert.False(Doc.IsModified || bird.CropBoxActive);
            Change(() => bird.CropBoxActive = true);
            // This time the document is left modified after fit_view.
            Send("fit_view");
            Assert.True(Doc.IsModified);
            Assert.Equal(true, Send("finish_view")["fits_window"]);
            var ui = campus.Host.UI.ActiveUIDocument;
            // With a plan active, inspect_view must answer with an error; finally restores the
            // bird view for the tests that follow.
            ui.ActiveView = All<ViewPlan>().First();
            try { Assert.Contains("error", campus.Host.Send("inspect_view").Keys); }
            finally { ui.ActiveView = bird; }
        }

        [Fact]
        public void InspectionsRefuseWhenTheCampusIsNotActive()
        {
            var project = new CampusDesign.Project(); var ui = new UIApplication(new Application());
            // A Project that never began a job must throw for every inspection and repair command.
            foreach (var stage in new[] { "inspect_wall_joins", "repair_portal_alignment", "export_wall_join_plan", "inspect_editability", "finish_view", "inspect_view" })
                Assert.ThrowsAny<Exception>(() => project.Stage(ui, stage));
        }
    }
}
