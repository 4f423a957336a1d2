/*
 * Exports a PNG plan image of the walls whose instance comments contain a marker text, and returns
 * the image's path. It first duplicates the non-template floor plan whose level is closest to
 * elevation zero. The copy is cropped around those walls and shows only them. All model changes
 * happen inside a transaction group that is always rolled back after the export, so only the image
 * file remains. The file is then renamed to a fixed name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace CampusDesign
{
    internal static class WallPlanPreview
    {
        public static string Export(Document d, string directory)
        {
            // The project number must match exactly, or nothing is exported.
            if (d.ProjectInformation.Number != "DZ-ADM-01") { throw new InvalidOperationException("请先打开阿尔及利亚行政园区。"); }
            Directory.CreateDirectory(directory);
            string final = Path.Combine(directory, "核心筒墙角平面.png");
            // An earlier image is replaced, so the plan always shows the current walls.
            if (File.Exists(final)) { File.Delete(final); }
            // AsString can return null for an empty comment, so it is replaced with an empty
            // string before the text check.
            var walls = new FilteredElementCollector(d).OfClass(typeof(Wall)).Cast<Wall>().Where(w => (w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString() ?? "").Contains("核心筒")).ToList();
            if (walls.Count == 0) { throw new InvalidOperationException("没有找到核心筒墙。"); }
            // First throws if no floor plan has an associated level; plans at -3 and 4 pick the
            // one at -3.
            var plan = new FilteredElementCollector(d).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan && v.GenLevel != null).OrderBy(v => Math.Abs(v.GenLevel.Elevation)).First();
            // The random prefix lets the exported file be found again by pattern, even though the
            // export adds its own text to the name.
            string name = "CoreJoinExport" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var group = new TransactionGroup(d, "临时出图 · 核心筒墙角"))
            {
                group.Start();
                try
                {
                    ViewPlan view;
                    using (var transaction = new Transaction(d, "首层墙角核查平面"))
                    {
                        transaction.Start();
                        view = (ViewPlan)d.GetElement(plan.Duplicate(ViewDuplicateOption.Duplicate));
                        // Clearing the template keeps it from overriding the detail level and
                        // display style set below.
                        view.ViewTemplateId = ElementId.InvalidElementId;
                        view.DetailLevel = ViewDetailLevel.Fine;
                        view.DisplayStyle = DisplayStyle.HLR;
                        view.CropBoxActive = true;
                        view.CropBoxVisible = false;
                        // Wall bounding boxes are in model coordinates, so their corners are
                        // mapped through the inverse crop transform to compare with the crop's Min
                        // and Max.
                        var crop = view.CropBox; var inverse = crop.Transform.Inverse;
                        Func<Wall, IEnumerable<XYZ>> wallPoints = w =>
                        {
                            var box = w.get_BoundingBox(null);
                            return new[] { inverse.OfPoint(box.Min), inverse.OfPoint(box.Max) };
                        };
                        var points = walls.SelectMany(wallPoints).ToList(); double margin = Campus.F(0.9);
                        // Only X and Y are widened to the walls' extent plus the margin; the
                        // crop's depth is kept.
                        crop.Min = new XYZ(points.Min(p => p.X) - margin, points.Min(p => p.Y) - margin, crop.Min.Z);
                        crop.Max = new XYZ(points.Max(p => p.X) + margin, points.Max(p => p.Y) + margin, crop.Max.Z);
                        view.CropBox = crop;
                        view.IsolateElementsTemporary(walls.Select(w => w.Id).ToList());
                        // Temporary isolation is made permanent so the export shows only these
                        // walls.
                        view.ConvertTemporaryHideIsolateToPermanent();
                        if (transaction.Commit() != TransactionStatus.Committed) { throw new InvalidOperationException("无法导出首层墙角的临时平面。"); }
                    }
                    using (var options = new ImageExportOptions())
                    {
                        options.ExportRange = ExportRange.SetOfViews;
                        options.SetViewsAndSheets(new List<ElementId> { view.Id });
                        options.FilePath = Path.Combine(directory, name);
                        options.ZoomType = ZoomFitType.FitToPage;
                        options.FitDirection = FitDirectionType.Horizontal;
                        options.PixelSize = 1100;
                        options.HLRandWFViewsFileType = ImageFileType.PNG;
                        options.ShadowViewsFileType = ImageFileType.PNG;
                        d.ExportImage(options);
                    }
                }
                finally { group.RollBack(); }
            }
            // Single throws unless exactly one matching PNG exists.
            File.Move(Directory.GetFiles(directory, name + "*.png").Single(), final);
            return final;
        }
    }
}
