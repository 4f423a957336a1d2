/*
 * Checks EditableForms.Convert against shapes drawn as DirectShapes in a fresh imperial project
 * document. Each test draws its shapes inside one committed transaction and then runs Convert
 * outside any transaction. It then reads the results from two places: the verification log Convert
 * writes under the campus asset folder, and the DirectShape elements still left in the document.
 * One case expects three differently shaped solids to be checked and replaced. The other expects a
 * shape carrying two face materials to throw and leave its DirectShape in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using CampusDesign;
using Xunit;

namespace CampusTests
{
    public class ConversionTests
    {
        private static CampusDesign.Campus NewCampus()
        {
            // Each campus gets its own unique temp asset folder, so the log read after conversion
            // can only come from this run; nothing here creates the folder.
            var dir = Path.Combine(Path.GetTempPath(), "campus-convert-" + Guid.NewGuid().ToString("N"));
            return new CampusDesign.Campus { Doc = new Application().NewProjectDocument(UnitSystem.Imperial), AssetDir = dir };
        }
        private static void Build(CampusDesign.Campus c, Action draw)
        {
            // Elements can only be created inside an open transaction, and committing it before
            // Convert runs means Convert sees the finished shapes.
            using (var t = new Transaction(c.Doc, "shapes")) { t.Start(); draw(); t.Commit(); }
        }
        /// <summary>
        /// Builds a vertical cylinder of radius r and height h standing on point a. Two half-circle
        /// arcs run between the +X and -X points, one bulging to +Y and one to -Y, and together
        /// close a single loop. That loop is extruded along +Z with the given material on every
        /// face.
        /// </summary>
        private static Solid Post(XYZ a, double r, double h, ElementId material)
        {
            var loop = new CurveLoop();
            loop.Append(Arc.Create(a + XYZ.BasisX * r, a - XYZ.BasisX * r, a + XYZ.BasisY * r));
            loop.Append(Arc.Create(a - XYZ.BasisX * r, a + XYZ.BasisX * r, a - XYZ.BasisY * r));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, h, new SolidOptions(material, ElementId.InvalidElementId));
        }

        [Fact]
        public void RotatedBoxesPostsAndObliquePrismsPassTheChecksAndReplaceTheirShapes()
        {
            // m is assigned inside the transaction lambda, so it stays null until Build has run.
            var c = NewCampus(); Material m = null;
            Build(c, () =>
            {
                m = c.Mat("stone", 200, 200, 200);
                // The corners (0,0), (3,1), (2.6,2.2) and (-0.4,1.2) form a footprint whose edges
                // are not parallel to the axes.
                c.Prism("rotated box", new[] { new[] { 0.0, 0.0 }, new[] { 3.0, 1.0 }, new[] { 2.6, 2.2 }, new[] { -.4, 1.2 } }, .5, 2, m);
                c.Solid("门区 · 防撞柱", Post(CampusDesign.Campus.P(5, 5, 0), .4, 3, m.Id), m, BuiltInCategory.OST_Site);
                var slanted = new CurveLoop();
                var pts = new[] { CampusDesign.Campus.P(10, 0, 1), CampusDesign.Campus.P(12, 0, 1.5), CampusDesign.Campus.P(11, 2, 2) };
                // (i + 1) % 3 joins the last point back to the first. The three points sit at
                // heights 1, 1.5 and 2, so the loop is tilted and its extrusion along +Z is
                // oblique rather than a right prism.
                for (int i = 0; i < 3; i++) slanted.Append(Line.CreateBound(pts[i], pts[(i + 1) % 3]));
                c.Solid("oblique", GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { slanted }, XYZ.BasisZ, 1, new SolidOptions(m.Id, ElementId.InvalidElementId)), m, BuiltInCategory.OST_GenericModel);
            });
            EditableForms.Convert(c);
            var log = File.ReadAllLines(Path.Combine(c.AssetDir, "可编辑构件", "转换核验.txt"));
            // Three shapes were drawn, so the last log line must report exactly three
            // replacements.
            Assert.StartsWith("已核验并替换 3 个 DirectShape", log.Last());
            // An empty collector shows every shape was replaced and not merely verified.
            Assert.Empty(new FilteredElementCollector(c.Doc).OfClass(typeof(DirectShape)));
        }

        [Fact]
        public void AShapeWithMixedFaceMaterialsStopsTheConversion()
        {
            var c = NewCampus();
            Build(c, () =>
            {
                var a = c.Mat("a", 1, 1, 1); var b = c.Mat("b", 2, 2, 2);
                var ds = c.Prism("two materials", new[] { new[] { 0.0, 0.0 }, new[] { 1.0, 0.0 }, new[] { 1.0, 1.0 } }, 0, 1, a);
                // The shape is replaced by two separate triangular prisms: one at the origin with
                // material a, and one shifted to x = 5 with material b. A single DirectShape
                // therefore carries two face materials.
                ds.SetShape(new GeometryObject[] { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(new List<Curve> {
                    Line.CreateBound(XYZ.Zero, XYZ.BasisX), Line.CreateBound(XYZ.BasisX, XYZ.BasisY), Line.CreateBound(XYZ.BasisY, XYZ.Zero) }) }, XYZ.BasisZ, 1, new SolidOptions(a.Id, ElementId.InvalidElementId)),
                    GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(new List<Curve> {
                    Line.CreateBound(new XYZ(5, 0, 0), new XYZ(6, 0, 0)), Line.CreateBound(new XYZ(6, 0, 0), new XYZ(5, 1, 0)), Line.CreateBound(new XYZ(5, 1, 0), new XYZ(5, 0, 0)) }) }, XYZ.BasisZ, 1, new SolidOptions(b.Id, ElementId.InvalidElementId)) });
            });
            var error = Assert.Throws<InvalidOperationException>(() => EditableForms.Convert(c));
            Assert.Contains("多种逐面材质", error.Message);
            // The failed conversion must leave the one DirectShape in the document.
            Assert.Single(new FilteredElementCollector(c.Doc).OfClass(typeof(DirectShape)));
        }
    }
}
