/*
 * Drives a staged Revit build of a campus model, plus later checks, repairs and publishing of it.
 * Begin fixes the output folder. Each call to Stage either runs a named check or repair against
 * the active document, or runs the next build stage from a fixed sequence in its own transaction,
 * creating the project document on the first build stage. The instance keeps the working document,
 * the stage counter, collected warnings and the published document between calls, so build stages
 * must arrive in order and Publish only after the last one. Publish saves, reopens and activates
 * the file, exports a bird's-eye image and gathers one report object, which it then caches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CampusDesign
{
    public sealed class Project
    {
        /// <summary>
        /// Failure preprocessor attached to each build-stage transaction. Warnings are recorded
        /// with their failing element ids and then deleted, so they never stop the commit. Any
        /// message that is not a warning is kept as an error and makes the whole transaction roll
        /// back.
        /// </summary>
        internal sealed class Failures : IFailuresPreprocessor
        {
            public List<string> Errors = new List<string>(), Warnings = new List<string>();
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach (FailureMessageAccessor f in fa.GetFailureMessages())
                {
                    string text = f.GetDescriptionText();
                    if (f.GetSeverity() == FailureSeverity.Warning)
                    {
                        Warnings.Add(text + " [" + string.Join(",", f.GetFailingElementIds().Select(id => id.IntegerValue)) + "]");
                        fa.DeleteWarning(f);
                    }
                    else
                        Errors.Add(text + " [" + string.Join(",", f.GetFailingElementIds().Select(id => id.IntegerValue)) + "]");
                }
                // One error is enough to roll back; after rollback Stage reads Errors to build its
                // exception message.
                return Errors.Count > 0 ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }
        /// <summary>
        /// Build stages in their required order; the field step is the index of the next stage in
        /// this array that may run.
        /// </summary>
        private readonly string[] sequence = new[] { "datum", "main", "screens", "annexes", "grounds", "landscape", "view" };
        /// <summary>
        /// notes gathers the warnings of every committed stage, each prefixed with its stage name,
        /// and Publish reports them as transaction_warnings.
        /// </summary>
        private Campus c; private string directory; private int step; private readonly List<string> notes = new List<string>();
        /// <summary>
        /// saved, image and published are each filled once by Publish, so a repeated Publish call
        /// skips the save, reopen or export steps that already succeeded.
        /// </summary>
        private string saved, image; private object result; private UIDocument published;
        /// <summary>
        /// The first inspect or repair call pins the active document and its path here; later calls
        /// of those stages must find the same document active.
        /// </summary>
        private Document repairDocument; private string repairPath;
        /// <summary>
        /// Loaded mass family type, created once by PrepareMass and reused if the main stage is
        /// retried after a failure.
        /// </summary>
        private FamilySymbol massType;
        /// <summary>
        /// Integer id of the bird's-eye view, taken before saving so the view can be looked up
        /// again in the reopened document.
        /// </summary>
        private int viewId;

        /// <summary>
        /// Must run before any build stage, because Stage and Publish write into directory. job
        /// needs at least six characters, or Substring throws.
        /// </summary>
        public void Begin(UIApplication app, string job)
        {
            if (app.Application.VersionNumber != "2020") throw new InvalidOperationException("Requires Revit 2020");
            // The folder is only named here; it is created as a side effect when StartDocument
            // creates its asset subfolder.
            directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Revit MCP", "Models",
                "行政园区-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + job.Substring(0, 6));
        }

        private void StartDocument(UIApplication app)
        {
            string assets = Path.Combine(directory, "族库");
            Directory.CreateDirectory(assets);
            string template = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Autodesk\RVT 2020\Templates\China\DefaultCHSCHS.rte");
            // Falls back to an imperial project when the template file is absent, so the rest of
            // the build cannot rely on that template's contents.
            Document doc = File.Exists(template) ? app.Application.NewProjectDocument(template) : app.Application.NewProjectDocument(UnitSystem.Imperial);
            c = new Campus { Doc = doc, AssetDir = assets };
        }

        /// <summary>
        /// Dispatches on the stage name. Check, repair, view and export names are handled first and
        /// never touch step. Any other name must be the next entry in sequence; an earlier name is
        /// reported as already committed without rebuilding.
        /// </summary>
        public object Stage(UIApplication app, string stage)
        {
            if (stage == "inspect_wall_joins" || stage == "repair_wall_joins" || stage == "inspect_portal_alignment" || stage == "repair_portal_alignment")
            {
                UIDocument wanted = app.ActiveUIDocument;
                // The project number compared here is the one Datum writes, so only a campus
                // project passes.
                if (wanted == null || wanted.Document.ProjectInformation.Number != "DZ-ADM-01") throw new InvalidOperationException("请激活行政园区项目。");
                if (repairDocument == null) { repairDocument = wanted.Document; repairPath = wanted.Document.PathName; }
                else if (!repairDocument.IsValidObject || !repairDocument.Equals(wanted.Document) || repairPath != wanted.Document.PathName)
                    throw new InvalidOperationException("活动项目已切换，请在目标项目重启墙接合检查。");
                // A name ending in portal_alignment goes to PortalAlignment; the repair_ prefix
                // picks repair over inspection. The other two names go to WallRepair.
                if (stage.EndsWith("portal_alignment")) return PortalAlignment.Run(app, stage == "repair_portal_alignment");
                return WallRepair.Run(app, stage == "repair_wall_joins");
            }
            if (stage == "export_wall_join_plan")
            {
                UIDocument wanted = app.ActiveUIDocument;
                if (wanted == null || wanted.Document.ProjectInformation.Number != "DZ-ADM-01") throw new InvalidOperationException("请先激活行政园区项目。");
                // Each export gets a fresh folder named by a GUID, so earlier exports are never
                // overwritten.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Revit MCP", "WallChecks", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
                return new { png = WallPlanPreview.Export(wanted.Document, folder) };
            }

            if (stage == "inspect_editability" || stage == "follow_background")
            {
                var ui = app.ActiveUIDocument;
                View3D view = BirdView(ui);
                if (stage == "follow_background") { EditAudit.FollowApplication(ui.Document, view); ui.RefreshActiveView(); }
                return EditAudit.Summary(ui.Document, view);
            }
            if (stage == "finish_view")
            {
                // Only the document opened by Publish is accepted, so this stage fails until
                // Publish has run and that document is active.
                if (published == null || app.ActiveUIDocument == null || !app.ActiveUIDocument.Document.Equals(published.Document))
                    throw new InvalidOperationException("请激活本次生成的园区项目，再重新执行发布。");
                FitWindow(published);
                return InspectView(published);
            }
            if (stage == "inspect_view") return InspectView(app.ActiveUIDocument);
            if (stage == "fit_view")
            {
                var ui = app.ActiveUIDocument; View3D view = BirdView(ui);
                // Saving afterwards is allowed only if the document had no unsaved changes before
                // this call and is neither read-only nor workshared. This keeps earlier user edits
                // from being saved along with the crop change.
                bool save = !ui.Document.IsModified && !ui.Document.IsReadOnly && !ui.Document.IsWorkshared;
                if (view.CropBoxActive)
                {
                    using (Transaction t = new Transaction(ui.Document, "完整显示园区鸟瞰"))
                    {
                        // The crop box is switched off so the crop frame cannot hide parts of the
                        // campus. SaveOrientation keeps the view's orientation with the view.
                        t.Start(); view.CropBoxActive = false; view.CropBoxVisible = false; view.SaveOrientation();
                        if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit 未能保存鸟瞰视图设置。");
                    }
                }
                FitWindow(ui);
                if (save && ui.Document.IsModified) ui.Document.Save();
                return InspectView(ui);
            }
            int index = Array.IndexOf(sequence, stage);
            // A name not found gives -1 and also throws. Once every stage has run, step equals the
            // array length and the message asks for publish. Example: after datum and main, step
            // is 2, so annexes (index 3) throws "Expected stage screens".
            if (index < 0 || index > step) throw new InvalidOperationException("Expected stage " + (step < sequence.Length ? sequence[step] : "publish"));
            if (index < step) return new { stage, committed = true };
            // The project document is created lazily on the first build stage, which is datum
            // because of the order check above.
            if (c == null) StartDocument(app);
            // These preparations run before the stage transaction opens, so a rollback of that
            // transaction does not undo anything they change.
            if (stage == "main" && massType == null) PrepareMass();
            if (stage == "screens") Screens.Prepare(c);
            if (stage == "grounds") Site.Prepare(c);
            if (stage == "view") EditableForms.Convert(c);
            Failures failures = new Failures();
            using (Transaction t = new Transaction(c.Doc, "园区 · " + stage))
            {
                // SetClearAfterRollback discards the failure messages after a rollback. The
                // Failures instance still holds its own copies for the error message below.
                t.Start(); t.SetFailureHandlingOptions(t.GetFailureHandlingOptions().SetClearAfterRollback(true).SetFailuresPreprocessor(failures));
                try
                {
                    switch (stage)
                    {
                        case "datum": Datum(); break;
                        case "main":
                            // A family type must be active before instances of it are placed; the
                            // regenerate lets the document update before placement.
                            massType.Activate(); c.Doc.Regenerate();
                            c.Mark(c.Doc.Create.NewFamilyInstance(XYZ.Zero, massType, c.Levels[0], Autodesk.Revit.DB.Structure.StructuralType.NonStructural), "行政主楼 · 三角形概念体量");
                            MainBuilding.Build(c);
                            // Regenerates again so PortalAlignment sees the geometry built by
                            // MainBuilding.
                            c.Doc.Regenerate(); PortalAlignment.Build(c.Doc);
                            break;
                        case "screens": Screens.Place(c); break;
                        case "annexes": Auxiliary.Build(c); break;
                        case "grounds": Site.Grounds(c); break;
                        case "landscape": Site.Landscape(c); break;
                        case "view": View(); break;
                    }
                    // A commit rolled back by the preprocessor returns a status other than
                    // Committed; the distinct error texts become the exception message.
                    if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(stage + " transaction failed: " + string.Join(" | ", failures.Errors.Distinct()));
                }
                catch (Exception error)
                {
                    // The rollback is only needed if the exception came before Commit; after a
                    // failed commit the transaction has already ended.
                    if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                    // The error file is overwritten on each failure. step is not advanced, so the
                    // same stage can be called again.
                    File.WriteAllText(Path.Combine(directory, "stage-error.txt"), stage + Environment.NewLine + error); throw;
                }
            }
            // Each distinct warning is stored once per stage.
            step++; notes.AddRange(failures.Warnings.Distinct().Select(w => stage + " · " + w));
            return new { stage, committed = true, warnings = failures.Warnings.Distinct().ToArray() };
        }

        /// <summary>
        /// Fixed reference points spanning the campus. The view checks and the image frame test
        /// whether they fit inside the window or crop.
        /// </summary>
        private static XYZ[] Landmarks()
        {
            return new[] { Campus.P(-47, -51, -0.50), Campus.P(47, -51, -0.50), Campus.P(-47, 40, -0.50), Campus.P(47, 40, -0.50),
                Campus.P(-3, 26, 34.00), Campus.P(3, 32, 30.50), Campus.P(-20, 8, 30.50), Campus.P(20, 8, 30.50),
                Campus.P(38, 31, 8.00), Campus.P(-36, 32, 8.00) };
        }
        /// <summary>
        /// Returns the active view only if it is the named bird's-eye 3D view of the campus
        /// project. A null UIDocument, another view or another project all throw.
        /// </summary>
        private static View3D BirdView(UIDocument ui)
        {
            View3D view = ui == null ? null : ui.ActiveView as View3D;
            if (view == null || view.Name != "园区鸟瞰方案" || ui.Document.ProjectInformation.Number != "DZ-ADM-01")
                throw new InvalidOperationException("请先激活园区项目中的「园区鸟瞰方案」。");
            return view;
        }
        /// <summary>
        /// Projects points onto the view's screen axes and returns [minRight, maxRight, minUp,
        /// maxUp]. Example: with right (1,0,0) and up (0,0,1), the points (2,0,5) and (-4,1,3) give
        /// [-4, 2, 3, 5].
        /// </summary>
        private static double[] Limits(IEnumerable<XYZ> points, View3D view)
        {
            XYZ right = view.RightDirection, up = view.UpDirection;
            return new[] { points.Min(p => p.DotProduct(right)), points.Max(p => p.DotProduct(right)),
                points.Min(p => p.DotProduct(up)), points.Max(p => p.DotProduct(up)) };
        }
        private static object InspectView(UIDocument ui)
        {
            View3D view = BirdView(ui);
            // Single throws unless exactly one open window shows the view, so the view must be
            // open.
            UIView current = ui.GetOpenUIViews().Single(a => a.ViewId == view.Id);
            double[] actual = Limits(current.GetZoomCorners(), view), landmarks = Limits(Landmarks(), view);
            BoundingBoxXYZ bounds = view.CropBox;
            // Only the two opposite corners of the crop box are projected after moving them into
            // model space, which is enough for the extremes along the box's own axes.
            double[] box = Limits(new[] { bounds.Transform.OfPoint(bounds.Min), bounds.Transform.OfPoint(bounds.Max) }, view);
            return new
            {
                view = view.Name,
                path = ui.Document.PathName,
                modified = ui.Document.IsModified,
                crop_enabled = view.CropBoxActive,
                section_enabled = view.IsSectionBoxActive,
                fits_window = actual[0] <= landmarks[0] && actual[1] >= landmarks[1] && actual[2] <= landmarks[2] && actual[3] >= landmarks[3],
                fits_crop = box[0] <= landmarks[0] && box[1] >= landmarks[1] && box[2] <= landmarks[2] && box[3] >= landmarks[3],
                scene = landmarks,
                window = actual,
                frame = box
            };
        }
        /// <summary>
        /// Zooms the bird's-eye window to the landmarks' screen extents plus a margin. Each
        /// half-size is 0.65 of the full extent, so the window spans 1.3 times the scene. Example:
        /// landmark extent from 0 to 100 along right gives centre 50 and half-width 65, so the
        /// window runs from -15 to 115, 15 past each side.
        /// </summary>
        private static void FitWindow(UIDocument ui)
        {
            View3D view = BirdView(ui);
            double[] points = Limits(Landmarks(), view);
            double cx = (points[0] + points[1]) / 2, cy = (points[2] + points[3]) / 2;
            double halfWidth = (points[1] - points[0]) * .65, halfHeight = (points[3] - points[2]) * .65;
            UIView window = ui.GetOpenUIViews().Single(a => a.ViewId == view.Id);
            // The rectangle corners are built only from the right and up directions around the
            // origin, which matches how Limits measured them.
            window.ZoomAndCenterRectangle(view.RightDirection * (cx - halfWidth) + view.UpDirection * (cy - halfHeight),
                view.RightDirection * (cx + halfWidth) + view.UpDirection * (cy + halfHeight));
            ui.RefreshActiveView();
        }

        private void Datum()
        {
            Document doc = c.Doc;
            // The project base point is only checked for presence; the next line resets the
            // project position to zero offset and zero angle.
            Element projectBase = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ProjectBasePoint).WhereElementIsNotElementType().FirstElement();
            if (projectBase == null) throw new InvalidOperationException("No project base point in template.");
            doc.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(0, 0, 0, 0));
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            ViewFamilyType floorView = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(x => x.ViewFamily == ViewFamily.FloorPlan);
            // Levels that already have a floor plan, so a second plan is not created for them.
            HashSet<int> existingPlans = new HashSet<int>(new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(x => !x.IsTemplate && x.GenLevel != null && x.ViewType == ViewType.FloorPlan).Select(x => x.GenLevel.Id.IntegerValue));
            for (int i = 0; i < c.Levels.Length; i++)
            {
                // A level within .001 of the wanted height is reused rather than duplicated. Index
                // 7 gets the roof name; every other index gets a two-digit floor number, e.g.
                // index 0 becomes 01F.
                double z = Campus.F(i * 4.2);
                Level level = levels.FirstOrDefault(x => Math.Abs(x.Elevation - z) < .001) ?? Level.Create(doc, z);
                level.Name = i == 7 ? "园区 RF 屋面" : "园区 " + (i + 1).ToString("00") + "F";
                c.Levels[i] = level;
                if (!existingPlans.Contains(level.Id.IntegerValue)) ViewPlan.Create(doc, floorView.Id, level.Id);
            }
            // Seven grids along y named M1 to M7, then five along x named MA to ME, since 65 is
            // the character code of A.
            int g = 0; foreach (double x in new double[] { -19, -12, -6, 0, 6, 12, 19 })
            { Grid grid = Grid.Create(doc, Line.CreateBound(Campus.P(x, -2, 0), Campus.P(x, 35, 0))); grid.Name = "M" + (++g); }
            g = 0; foreach (double y in new double[] { 5, 12, 19, 26, 32 })
            { Grid grid = Grid.Create(doc, Line.CreateBound(Campus.P(-23, y, 0), Campus.P(23, y, 0))); grid.Name = "M" + (char)(65 + g++); }
            // This project number is the value every later check stage compares against.
            doc.ProjectInformation.Name = "阿尔及利亚行政园区"; doc.ProjectInformation.Number = "DZ-ADM-01";
        }

        /// <summary>
        /// Builds the main building mass as a separate family: a closed six-point plan profile
        /// extruded upward, saved to the asset folder and loaded into the project. The family
        /// document is closed in every case, even if a step fails.
        /// </summary>
        private void PrepareMass()
        {
            string family = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Autodesk\RVT 2020\Family Templates");
            // Takes the first template that exists, Chinese first and then English; if neither
            // exists, First throws.
            string template = new[] { @"Chinese\概念体量\公制体量.rft", @"English\Conceptual Mass\Metric Mass.rft" }.Select(p => Path.Combine(family, p)).First(File.Exists);
            Document doc = c.Doc.Application.NewFamilyDocument(template);
            try
            {
                using (Transaction t = new Transaction(doc, "三角形办公楼方案体量"))
                {
                    t.Start();
                    FamilyManager manager = doc.FamilyManager; if (manager.CurrentType == null) manager.NewType("七层 · 三角平面");
                    XYZ[] profile = { Campus.P(-19, 5, 0), Campus.P(19, 5, 0), Campus.P(20, 8, 0), Campus.P(3, 32, 0), Campus.P(-3, 32, 0), Campus.P(-20, 8, 0) };
                    SketchPlane plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                    ReferenceArray refs = new ReferenceArray();
                    for (int i = 0; i < profile.Length; i++)
                    {
                        // The modulo joins the last point back to the first, which closes the
                        // profile the extrusion needs.
                        ModelCurve mc = doc.FamilyCreate.NewModelCurve(Line.CreateBound(profile[i], profile[(i + 1) % profile.Length]), plane);
                        refs.Append(mc.GeometryCurve.Reference);
                    }
                    // true makes the extrusion a solid form rather than a void.
                    doc.FamilyCreate.NewExtrusionForm(true, refs, XYZ.BasisZ * Campus.F(29.4));
                    if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Mass family did not regenerate.");
                }
                doc.SaveAs(Path.Combine(c.AssetDir, "行政主楼-概念体量.rfa"), new SaveAsOptions
                { OverwriteExistingFile = true, Compact = true, MaximumBackups = 1 });
                // Loading must happen while the family document is still open, before the finally
                // block closes it.
                Family loaded = doc.LoadFamily(c.Doc);
                massType = (FamilySymbol)c.Doc.GetElement(loaded.GetFamilySymbolIds().First());
            }
            finally { doc.Close(false); }
        }

        /// <summary>
        /// Creates and styles the bird's-eye 3D view that the view checks, fit and publish steps
        /// all look up by name.
        /// </summary>
        private void View()
        {
            Document doc = c.Doc;
            ViewFamilyType type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            View3D v = View3D.CreateIsometric(doc, type.Id); v.Name = "园区鸟瞰方案";
            // d is the viewing direction. The vector named right is d crossed with Z and then
            // crossed with d again, giving a vector perpendicular to d that tilts toward Z; it is
            // passed to ViewOrientation3D as the up direction. Example: d along (0,1,-1) gives
            // (0,1,1) before normalising.
            XYZ d = new XYZ(-.32, 1, -.65).Normalize(), right = d.CrossProduct(XYZ.BasisZ).CrossProduct(d).Normalize();
            v.SetOrientation(new ViewOrientation3D(Campus.P(39, -148, 107), right, d)); v.SaveOrientation();
            v.DetailLevel = ViewDetailLevel.Fine; v.DisplayStyle = DisplayStyle.Shading;
            v.SunlightIntensity = 68; v.ShadowIntensity = 34;
            SunAndShadowSettings sun = v.SunAndShadowSettings;
            sun.SunAndShadowType = SunAndShadowType.Lighting; sun.RelativeToView = false; sun.Azimuth = 3.9269908169872414; sun.Altitude = .767944870877505;
            // The section box limits the shown model to the campus area.
            v.SetSectionBox(new BoundingBoxXYZ { Min = Campus.P(-53, -57, -3), Max = Campus.P(53, 44, 37) }); v.IsSectionBoxActive = true;
            // Names are parsed at run time, so a name this API does not define is skipped rather
            // than breaking the stage; CanCategoryBeHidden guards categories the view cannot hide.
            foreach (string name in new[] { "OST_Mass", "OST_Grids", "OST_Levels", "OST_SectionBox", "OST_ProjectBasePoint", "OST_SharedBasePoint", "OST_InternalOrigin", "OST_ReferencePlanes", "OST_Cameras", "OST_TopographyContours", "OST_TopographySurfacePoints" })
                if (Enum.TryParse(name, out BuiltInCategory bic)) { ElementId id = new ElementId(bic); if (v.CanCategoryBeHidden(id)) v.SetCategoryHidden(id, true); }
            doc.Regenerate(); v.CropBoxActive = false; v.CropBoxVisible = false;
            // Making this the starting view means the saved file opens on it.
            StartingViewSettings.GetStartingViewSettings(doc).ViewId = v.Id;
            c.Bird = v;
        }

        /// <summary>
        /// Shrinks the crop box to the landmarks plus a margin on both screen axes. The landmarks
        /// are first moved into the crop box's own coordinates by the inverse transform, and the
        /// depth limits are kept as they were. Publish only calls this inside a transaction group
        /// that is rolled back.
        /// </summary>
        private static void PrintFrame(View3D view)
        {
            BoundingBoxXYZ box = view.CropBox; Transform inverse = box.Transform.Inverse;
            List<XYZ> landmarks = Landmarks().Select(inverse.OfPoint).ToList();
            double margin = Campus.F(3);
            box.Min = new XYZ(landmarks.Min(p => p.X) - margin, landmarks.Min(p => p.Y) - margin, box.Min.Z);
            box.Max = new XYZ(landmarks.Max(p => p.X) + margin, landmarks.Max(p => p.Y) + margin, box.Max.Z);
            view.CropBox = box; view.CropBoxActive = true; view.CropBoxVisible = false;
        }
        private int Count(Document d, BuiltInCategory b) { return new FilteredElementCollector(d).OfCategory(b).WhereElementIsNotElementType().GetElementCount(); }
        /// <summary>
        /// Needs every build stage committed. The first full run saves, closes the background
        /// document, reopens it as the active document, exports the image and builds the report;
        /// later calls return that same cached report.
        /// </summary>
        public object Publish(UIApplication app)
        {
            if (result != null) return result;
            if (step != sequence.Length) throw new InvalidOperationException("Pending model stages.");
            if (saved == null)
            {
                string file = Path.Combine(directory, "阿尔及利亚行政园区-可编辑版.rvt");
                viewId = c.Bird.Id.IntegerValue;
                // OverwriteExistingFile is false, so the save throws if the file already exists;
                // saved is set only after it succeeds.
                c.Doc.SaveAs(file, new SaveAsOptions { OverwriteExistingFile = false, MaximumBackups = 1, Compact = true, PreviewViewId = c.Bird.Id }); saved = file;
            }
            if (published == null)
            {
                // The background document must be closed before the same file can be opened from
                // disk.
                if (c.Doc.IsValidObject && !c.Doc.Close(false)) throw new InvalidOperationException("Could not close the background project.");
                published = app.OpenAndActivateDocument(saved);
                if (published == null) throw new InvalidOperationException("Could not reopen saved project.");
            }
            Document liveDocument = published.Document;
            // The reopened file is a different document, so the view is fetched again by the
            // integer id saved before.
            View3D liveView = (View3D)liveDocument.GetElement(new ElementId(viewId));
            if (published.ActiveView.Id != liveView.Id) published.ActiveView = liveView;
            if (image == null)
            {
                string stem = Path.Combine(directory, "AXON");
                try
                {
                    // The crop change made for export is undone by rolling back the group, so the
                    // saved model keeps its uncropped view. The outer finally re-fits the window
                    // even if export fails.
                    using (TransactionGroup group = new TransactionGroup(liveDocument, "仅用于鸟瞰出图的临时画框"))
                    {
                        group.Start();
                        try
                        {
                            using (Transaction t = new Transaction(liveDocument, "设置鸟瞰出图边界"))
                            { t.Start(); PrintFrame(liveView); if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("无法设置出图边界。"); }
                            using (ImageExportOptions options = new ImageExportOptions())
                            {
                                options.ExportRange = ExportRange.SetOfViews;
                                options.SetViewsAndSheets(new List<ElementId> { liveView.Id });
                                options.FilePath = stem; options.HLRandWFViewsFileType = ImageFileType.PNG; options.ShadowViewsFileType = ImageFileType.PNG;
                                options.ZoomType = ZoomFitType.FitToPage; options.PixelSize = 2600; options.FitDirection = FitDirectionType.Horizontal;
                                liveDocument.ExportImage(options);
                            }
                        }
                        finally { group.RollBack(); }
                    }
                }
                finally { FitWindow(published); }
                // Revit adds text to the stem when it names the exported file, so it is found by
                // pattern; Single requires exactly one such PNG in the folder.
                string exported = Directory.GetFiles(directory, "AXON*.png").Single();
                string finalPath = Path.Combine(directory, "园区鸟瞰方案.png"); File.Move(exported, finalPath); image = finalPath;
            }
            string wallPlan = WallPlanPreview.Export(liveDocument, directory);
            object connections = EditAudit.WallConnections(liveDocument);
            object portals = PortalAlignment.Inspect(liveDocument);
            var families = new FilteredElementCollector(liveDocument).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(x => x.Symbol != null)
                .GroupBy(x => x.Symbol.FamilyName).ToDictionary(g => g.Key, g => g.Count());
            var floors = new FilteredElementCollector(liveDocument).OfClass(typeof(Floor)).Cast<Floor>().Select(f => new
            {
                name = f.FloorType.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM).AsString(),
                top_m = Math.Round(f.get_BoundingBox(null).Max.Z * .3048, 2)
            }).ToArray();
            var roofs = new FilteredElementCollector(liveDocument).OfClass(typeof(RoofBase)).Cast<RoofBase>().Select(f => new
            {
                name = f.RoofType.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM).AsString(),
                eave_m = Math.Round(f.get_BoundingBox(null).Min.Z * .3048, 2),
                ridge_m = Math.Round(f.get_BoundingBox(null).Max.Z * .3048, 2)
            }).ToArray();
            // One entry per panel type in families whose name has the given prefix. Geometry is
            // read from the first instance of each type only.
            var metalScreen = new FilteredElementCollector(liveDocument).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_CurtainWallPanels).Cast<FamilyInstance>()
                .Where(p => p.Symbol.FamilyName.StartsWith("马格里布")).GroupBy(p => p.Symbol.Id.IntegerValue).Select(g =>
                {
                    FamilyInstance item = g.First();
                    IEnumerable<Solid> solids = Solids(item.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
                    // A face has one outer edge loop plus one loop for each opening, so the
                    // largest loop count minus one gives the openings of the most perforated face.
                    // Max throws if the panel yields no solid faces.
                    int pockets = solids.SelectMany(s => s.Faces.Cast<Face>()).Max(f => f.EdgeLoops.Size) - 1;
                    return new { family = item.Symbol.FamilyName, type = item.Symbol.Name, count = g.Count(), holes = pockets,
                        thickness_mm = Math.Round(item.Symbol.LookupParameter("面板厚度").AsDouble() * 304.8) };
                }).ToArray();
            var editAudit = EditAudit.Summary(liveDocument, liveView);
            var editableParameters = EditAudit.WriteParameters(liveDocument, directory);
            var editableFamilies = EditAudit.WriteFamilies(liveDocument, c.AssetDir, directory);
            var flexibility = EditAudit.Flex(liveDocument, liveView);
            // Counts floors whose type name lacks the DZ-SITE prefix.
            int outerFloors = new FilteredElementCollector(liveDocument).OfClass(typeof(Floor)).Cast<Floor>().Count(f => !f.FloorType.Name.StartsWith("DZ-SITE"));
            result = new { rvt = saved, png = image, wall_plan_png = wallPlan, wall_joins = connections, portal_alignment = portals, assets = c.AssetDir, view = liveView.Name, version = liveDocument.Application.VersionNumber,
                architecture_floors = outerFloors, editability = editAudit, parameters = editableParameters, family_parameters = editableFamilies, flex = flexibility,
                walls = Count(liveDocument, BuiltInCategory.OST_Walls), floors = Count(liveDocument, BuiltInCategory.OST_Floors),
                roofs = Count(liveDocument, BuiltInCategory.OST_Roofs), grids = Count(liveDocument, BuiltInCategory.OST_Grids),
                topography = Count(liveDocument, BuiltInCategory.OST_Topography), curtain_panels = Count(liveDocument, BuiltInCategory.OST_CurtainWallPanels),
                canvas = InspectView(published), campus_levels = c.Levels.Length,
                families, panel_types = metalScreen, floor_heights = floors, roof_ranges = roofs, transaction_warnings = notes,
                document_warnings = liveDocument.GetWarnings().Select(w => w.GetDescriptionText()).Distinct().ToArray() };
            return result;
        }

        /// <summary>
        /// Walks geometry recursively, descending into each nested instance. It yields only solids
        /// that have faces and positive volume, which drops the empty solids that family geometry
        /// can contain.
        /// </summary>
        private static IEnumerable<Solid> Solids(GeometryElement geo)
        {
            foreach (GeometryObject item in geo)
            {
                if (item is Solid s && s.Faces.Size > 0 && s.Volume > 0) yield return s;
                if (!(item is GeometryInstance instance)) continue;
                foreach (Solid inner in Solids(instance.GetInstanceGeometry())) yield return inner;
            }
        }
    }
}
