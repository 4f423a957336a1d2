/*
 * Replaces each DirectShape in the open Revit project with instances of generated, editable
 * families, keeping a replacement only when its geometry matches the original. Read flattens each
 * DirectShape into Parts and classifies them as rectangular boxes, named round posts, lofted
 * crowns chosen by name, or general prisms and blends; NewPart gives each Part a Key so parts of
 * the same shape share one family. Convert first builds and loads one family per Key through
 * MakeFamily (Box, Post, Crown or Native). It then handles one source DirectShape per transaction:
 * Put places instances, box instances are nudged onto the original centroids, Check verifies every
 * solid, and the source is deleted. A failure inside that transaction rolls back only that source,
 * and the outcome is appended to a UTF-8 log that is rewritten after every group.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CampusDesign
{
    internal static class EditableForms
    {
        /// <summary>
        /// Fine detail is used both when reading the originals and when re-reading placed
        /// instances, so Check compares geometry produced at the same detail level.
        /// </summary>
        static readonly Options Fine = new Options { DetailLevel = ViewDetailLevel.Fine };
        /// <summary>
        /// Parameter names are shared by family creation (Box, Post, MakeFamily) and by Put, which
        /// looks them up by name on the instance, so both sides must keep the same strings.
        /// </summary>
        const string Length = "构件长度", Width = "构件宽度", Height = "构件高度", Finish = "构件材质";
        /// <summary>
        /// Half a millimetre in Revit internal feet (304.8 mm per foot); this is the default
        /// position tolerance used in Check.
        /// </summary>
        const double PositionTolerance = 0.5 / 304.8;

        /// <summary>
        /// One family candidate: one or more solids from a single DirectShape, its classification,
        /// its placement data, and after Put the instance that replaced it.
        /// </summary>
        sealed class Part
        {
            /// <summary>
            /// Key groups Parts that can share one family; Source is the DirectShape id, and Parts
            /// are grouped by it for replacement.
            /// </summary>
            public string Name, Key;
            public ElementId Source, Material;
            public BuiltInCategory Category;
            public List<Solid> Solids;
            public XYZ Origin;
            public bool Box, Loft;
            /// <summary>
            /// Filled by IsBox: A is the long edge, B the width, H the height (H is also set for
            /// round posts), and Angle is the plan rotation in radians.
            /// </summary>
            public double A, B, H, Angle;
            /// <summary>
            /// Worst centroid offset in mm and worst volume change in percent, accumulated by Check
            /// across the solids of the Part.
            /// </summary>
            public double MaxCentroidMm, MaxVolumePercent;
            /// <summary>
            /// Set by Put and read by Match to fetch the placed geometry.
            /// </summary>
            public FamilyInstance Instance;
        }

        /// <summary>
        /// Tessellated edge points of a solid; vertices shared by several edges appear more than
        /// once, which is harmless for bounds and nearest-point tests.
        /// </summary>
        static List<XYZ> Points(Solid s) { return s.Edges.Cast<Edge>().SelectMany(e => e.Tessellate()).ToList(); }
        /// <summary>
        /// Axis-aligned bounding box of a point set; an empty set makes the LINQ Min call throw.
        /// </summary>
        sealed class Limits
        {
            public XYZ Min, Max;
            public Limits(IEnumerable<XYZ> points)
            {
                List<XYZ> p = points.ToList();
                Min = new XYZ(p.Min(v => v.X), p.Min(v => v.Y), p.Min(v => v.Z));
                Max = new XYZ(p.Max(v => v.X), p.Max(v => v.Y), p.Max(v => v.Z));
            }
        }
        /// <summary>
        /// Recursively expands geometry instances into their instance geometry and keeps solids
        /// that have faces and more than 1e-10 cubic feet of volume. A mesh aborts the conversion,
        /// other objects are skipped, and null geometry gives an empty list.
        /// </summary>
        static List<Solid> Solids(GeometryElement geometry)
        {
            List<Solid> result = new List<Solid>();
            if (geometry == null) return result;
            foreach (GeometryObject gb in geometry)
            {
                GeometryInstance i = gb as GeometryInstance;
                Solid s = gb as Solid;
                if (i != null) result.AddRange(Solids(i.GetInstanceGeometry()));
                else if (s != null && s.Faces.Size > 0 && s.Volume > 1e-10) result.Add(s);
                else if (gb is Mesh) throw new InvalidOperationException("存在网格面，不能按封闭实体转换。");
            }
            return result;
        }
        /// <summary>
        /// Rounds to millionths of a foot so nearly equal values yield the same key text; for
        /// example 1.2345674 becomes "1234567" and -0.0000004 becomes "-0".
        /// </summary>
        static string Number(double value) { return Math.Round(value * 1e6).ToString("0", CultureInfo.InvariantCulture); }
        static string Location(XYZ pt) { return Number(pt.X) + "," + Number(pt.Y) + "," + Number(pt.Z); }

        /// <summary>
        /// Accepts a single solid with six planar faces and twelve edges, a downward-facing bottom
        /// with four mutually perpendicular lines, only horizontal or vertical faces, and a
        /// volume-derived depth equal to its Z extent. On success it fills A, B, H, Angle and
        /// Origin for Put.
        /// </summary>
        static bool IsBox(Part part)
        {
            if (part.Solids.Count != 1) return false;
            Solid s = part.Solids[0];
            if (s.Faces.Size != 6 || s.Edges.Size != 12 || s.Faces.Cast<Face>().Any(f => !(f is PlanarFace))) return false;
            // The bottom is the face whose normal points straight down; a box with no such face,
            // for example one tilted in section, is rejected.
            PlanarFace bottom = s.Faces.Cast<PlanarFace>().FirstOrDefault(f => f.FaceNormal.Z < -1 + 1e-9);
            if (bottom == null) return false;
            CurveLoop loop = bottom.GetEdgesAsCurveLoops().Single();
            List<Line> lines = loop.Cast<Curve>().OfType<Line>().ToList();
            // Four lines, each at right angles to the next; together with the vertical side check
            // this makes the bottom a rectangle, so area / long edge gives the width.
            if (lines.Count != 4 || Enumerable.Range(0, 3).Any(i => Math.Abs(lines[i].Direction.DotProduct(lines[i + 1].Direction)) > 1e-8)) return false;
            // Lengths are rounded before ordering so nearly equal sides tie, and the first edge in
            // loop order wins the tie.
            Line longEdge = lines.OrderByDescending(l => Math.Round(l.Length, 7)).First();
            // For an upright prism, volume divided by base area is its height; for example 24 / 8
            // gives a depth of 3.
            double depth = s.Volume / bottom.Area;
            List<XYZ> p = Points(s);
            Limits b = new Limits(p);
            if (Math.Abs(depth - (b.Max.Z - b.Min.Z)) > 1e-7) return false;
            if (s.Faces.Cast<PlanarFace>().Any(f => Math.Abs(f.FaceNormal.Z) > 1e-8 && Math.Abs(f.FaceNormal.Z) < 1 - 1e-9)) return false;
            part.A = longEdge.Length;
            // Because the base is a rectangle, its width is area over length; for example an 8 sq
            // ft base with a 4 ft long edge gives B = 2.
            part.B = bottom.Area / longEdge.Length;
            part.H = depth;
            XYZ axis = longEdge.Direction;
            // The axis is flipped to point toward +X, or toward +Y when it runs along Y, so Angle
            // stays in (-90°, 90°]; for example (-1,0,0) becomes (1,0,0) with Angle 0.
            if (axis.X < -1e-8 || (Math.Abs(axis.X) < 1e-8 && axis.Y < 0)) axis = -axis;
            XYZ lateral = XYZ.BasisZ.CrossProduct(axis);
            part.Angle = Math.Atan2(axis.Y, axis.X);
            // Steps back from the centroid by half of each extent along the axis, the lateral
            // direction and Z, reaching the corner that matches the family box's origin corner;
            // Put rotates about this point.
            part.Origin = s.ComputeCentroid() - axis * (part.A * .5) - lateral * (part.B * .5) - XYZ.BasisZ * (depth * .5);
            return true;
        }

        /// <summary>
        /// Builds and classifies a Part, and throws unless every face of every solid carries one
        /// and the same material id.
        /// </summary>
        static Part NewPart(DirectShape ds, List<Solid> solids)
        {
            List<int> materials = solids.SelectMany(s => s.Faces.Cast<Face>()).Select(f => f.MaterialElementId.IntegerValue).Distinct().ToList();
            if (materials.Count != 1) throw new InvalidOperationException(ds.Name + " 含多种逐面材质。");
            Part p = new Part { Name = ds.Name, Source = ds.Id, Category = (BuiltInCategory)ds.Category.Id.IntegerValue, Material = new ElementId(materials[0]), Solids = solids };
            p.Box = IsBox(p);
            string cat = ((int)p.Category).ToString(CultureInfo.InvariantCulture);
            if (p.Box)
            {
                // Size is set per instance, so each box of one category shares a single family.
                p.Key = "矩形·" + cat;
                return p;
            }
            // Round posts are keyed by category, name and radius; height is an instance value, so
            // posts that differ only in height share a family.
            if (solids.Count == 1 && RoundPost(p.Name))
            {
                Limits b = new Limits(Points(solids[0]));
                XYZ c = solids[0].ComputeCentroid();
                // A post's origin is its base centre: the plan centroid at the lowest Z.
                p.Origin = new XYZ(c.X, c.Y, b.Min.Z);
                p.H = b.Max.Z - b.Min.Z;
                p.Key = cat + "/" + p.Name + "/" + Number(Radius(solids[0]));
                return p;
            }
            // The loft type is chosen by name only; these parts use an adaptive template and
            // Crown.
            p.Loft = ds.Name.Contains("屋顶旱生花园");
            List<XYZ> points = solids.SelectMany(Points).ToList();
            // The origin is the minimum corner of all points, and the key uses points relative to
            // it, so translated copies share a Key while rotated or resized copies do not.
            p.Origin = new Limits(points).Min;
            // Each solid gives its volume plus its sorted, distinct relative vertices; the solid
            // strings are then sorted so the key does not depend on solid order.
            IOrderedEnumerable<string> shape = solids
                .Select(s => Number(s.Volume) + "/" + string.Join(";", Points(s).Select(pt => Location(pt - p.Origin)).Distinct().OrderBy(v => v)))
                .OrderBy(v => v);
            p.Key = cat + "/" + ds.Name + "/" + string.Join("|", shape);
            return p;
        }

        /// <summary>
        /// Gives one Part per solid that is a box, or when the DirectShape has a single solid, or
        /// when its name contains either of the two listed phrases. The remaining solids of a
        /// DirectShape are merged into one Part.
        /// </summary>
        static List<Part> Read(Document d)
        {
            List<Part> result = new List<Part>();
            DirectShape[] directShapes = new FilteredElementCollector(d).OfClass(typeof(DirectShape)).Cast<DirectShape>().ToArray();
            foreach (DirectShape ds in directShapes)
            {
                // The solids are copies made with SolidUtils.Clone, and these copies serve as the
                // reference geometry that Check compares against.
                List<Solid> all = Solids(ds.get_Geometry(Fine)).Select(SolidUtils.Clone).ToList();
                // Any exception raised here, including the multi-material check in NewPart, leaves
                // Read and ends Convert at the reading stage before any family is created.
                if (all.Count == 0) throw new InvalidOperationException(ds.Name + " 没有封闭实体。");
                List<Solid> complex = new List<Solid>();
                foreach (Solid s in all)
                {
                    Part single = NewPart(ds, new List<Solid> { s });
                    if (single.Box || all.Count == 1 || ds.Name.Contains("曲线雨篷") || ds.Name.Contains("折角采光顶")) result.Add(single);
                    else complex.Add(s);
                }
                if (complex.Count > 0) result.Add(NewPart(ds, complex));
            }
            return result;
        }

        /// <summary>
        /// Drops warnings and records error texts; when any error has been seen the transaction is
        /// rolled back, and Commit reports the recorded texts.
        /// </summary>
        sealed class QuietTransactions : IFailuresPreprocessor
        {
            public readonly List<string> Errors = new List<string>();
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (FailureMessageAccessor m in a.GetFailureMessages())
                {
                    if (m.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(m);
                    else Errors.Add(m.GetDescriptionText());
                }
                return Errors.Count == 0 ? FailureProcessingResult.Continue : FailureProcessingResult.ProceedWithRollBack;
            }
        }
        /// <summary>
        /// A new preprocessor is attached to each started transaction, so Commit reads only the
        /// errors of that transaction.
        /// </summary>
        static void Start(Transaction tx)
        {
            tx.Start();
            tx.SetFailureHandlingOptions(tx.GetFailureHandlingOptions()
                .SetClearAfterRollback(true)
                .SetFailuresPreprocessor(new QuietTransactions()));
        }
        /// <summary>
        /// Fetches the preprocessor before committing so a failed commit can be reported with the
        /// distinct error texts it collected.
        /// </summary>
        static void Commit(Transaction tx)
        {
            QuietTransactions q = tx.GetFailureHandlingOptions().GetFailuresPreprocessor() as QuietTransactions;
            if (tx.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException(tx.GetName() + " 未提交。" + (q == null ? "" : string.Join(" / ", q.Errors.Distinct())));
        }

        /// <summary>
        /// Adds an instance parameter (the final true), placed under materials or geometry by type,
        /// so each placed instance can carry its own value.
        /// </summary>
        static FamilyParameter Parameter(Document d, string name, ParameterType kind)
        {
            return d.FamilyManager.AddParameter(name,
                kind == ParameterType.Material ? BuiltInParameterGroup.PG_MATERIALS : BuiltInParameterGroup.PG_GEOMETRY,
                kind, true);
        }

        /// <summary>
        /// Links an element's built-in parameter to a family parameter, and throws when the element
        /// lacks the parameter or it cannot be associated.
        /// </summary>
        static void Bind(Document d, Element form, BuiltInParameter id, FamilyParameter familyParameter)
        {
            Parameter p = form.get_Parameter(id);
            if (p == null || !d.FamilyManager.CanElementParameterBeAssociated(p))
                throw new InvalidOperationException("不能关联 " + familyParameter.Definition.Name + " / " + form.GetType().Name);
            d.FamilyManager.AssociateElementParameterToFamilyParameter(p, familyParameter);
        }

        static CurveArray ArrayOf(IEnumerable<Curve> curves)
        {
            CurveArray a = new CurveArray();
            foreach (Curve c in curves) a.Append(c);
            return a;
        }

        /// <summary>
        /// Closes the loop by joining the last point back to the first, so four points give four
        /// lines.
        /// </summary>
        static CurveArray Polygon(IList<XYZ> pts)
        {
            return ArrayOf(Enumerable.Range(0, pts.Count).Select(i => Line.CreateBound(pts[i], pts[(i + 1) % pts.Count])));
        }

        static SketchPlane PlaneAt(Document d, XYZ normal, XYZ pt)
        {
            return SketchPlane.Create(d, Plane.CreateByNormalAndOrigin(normal, pt));
        }

        /// <summary>
        /// Takes the two faces whose normals are parallel to the axis and dimensions between them
        /// with the parameter as label, so the parameter drives that extent. This assumes at least
        /// two such faces exist.
        /// </summary>
        static void Dimension(Document d, View v, List<PlanarFace> faces, XYZ axis, FamilyParameter parameter)
        {
            List<PlanarFace> pair = faces.Where(f => Math.Abs(f.FaceNormal.DotProduct(axis)) > .999999).ToList();
            ReferenceArray references = new ReferenceArray();
            references.Append(pair[0].Reference); references.Append(pair[1].Reference);
            Dimension dimension = d.FamilyCreate.NewLinearDimension(v, Line.CreateBound(XYZ.Zero, axis * 10), references);
            dimension.FamilyLabel = parameter;
        }

        /// <summary>
        /// Builds a 4 × 2 × 3 ft extrusion with one corner at the origin. Depth is bound directly
        /// to the extrusion end, while length and width drive labelled dimensions in the first
        /// non-template floor plan. The default values are later replaced by Put.
        /// </summary>
        static void Box(Document d, FamilyParameter mat)
        {
            FamilyParameter length = Parameter(d, Length, ParameterType.Length);
            FamilyParameter width = Parameter(d, Width, ParameterType.Length);
            FamilyParameter depth = Parameter(d, Height, ParameterType.Length);
            d.FamilyManager.Set(length, 4.0); d.FamilyManager.Set(width, 2.0); d.FamilyManager.Set(depth, 3.0);
            CurveArrArray p = new CurveArrArray();
            p.Append(Polygon(new[] { XYZ.Zero, XYZ.BasisX * 4, new XYZ(4, 2, 0), XYZ.BasisY * 2 }));
            Extrusion e = d.FamilyCreate.NewExtrusion(true, p, PlaneAt(d, XYZ.BasisZ, XYZ.Zero), 3);
            Bind(d, e, BuiltInParameter.EXTRUSION_END_PARAM, depth);
            Bind(d, e, BuiltInParameter.MATERIAL_ID_PARAM, mat);
            // Regenerates so the new extrusion has geometry whose faces can be read for dimension
            // references.
            d.Regenerate();
            ViewPlan v = new FilteredElementCollector(d).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().First(o => !o.IsTemplate && o.ViewType == ViewType.FloorPlan);
            // Face references are only available when ComputeReferences is set, and Dimension
            // needs them.
            Options options = new Options { ComputeReferences = true };
            GeometryElement geometry = e.get_Geometry(options);
            List<PlanarFace> faces = geometry.OfType<Solid>().First(s => s.Faces.Size > 0).Faces.Cast<PlanarFace>().ToList();
            Dimension(d, v, faces, XYZ.BasisX, length);
            Dimension(d, v, faces, XYZ.BasisY, width);
        }

        /// <summary>
        /// Start points of every edge in every loop, holes included, so a face with an inner loop
        /// contributes those corners as well.
        /// </summary>
        static List<XYZ> Corners(PlanarFace f)
        {
            return f.GetEdgesAsCurveLoops().SelectMany(l => l.Select(k => k.GetEndPoint(0))).ToList();
        }
        /// <summary>
        /// Base is the profile face, Vector the translation carrying it onto the opposite face, and
        /// Square means the translation is along the face normal, making the shape a straight
        /// extrusion.
        /// </summary>
        sealed class Ends { public PlanarFace Base; public XYZ Vector; public bool Square; }

        /// <summary>
        /// Finds two faces that are translated copies of each other across the solid. A
        /// cylinder-like solid with two opposite planar caps is handled directly; otherwise every
        /// opposite, equal-area face pair is tested. Returns null when no pair fits.
        /// </summary>
        static Ends EndFaces(Solid s)
        {
            List<PlanarFace> planes = s.Faces.Cast<Face>().OfType<PlanarFace>().ToList();
            if (planes.Count == 2 && s.Faces.Cast<Face>().Any(f => f is CylindricalFace)
                && planes[0].FaceNormal.DotProduct(planes[1].FaceNormal) < -1 + 1e-9)
            {
                PlanarFace start = planes.OrderBy(f => f.Origin.Z).First();
                XYZ dir = -start.FaceNormal;
                // The cap with the lower origin is the base, and the vector runs inward for volume
                // / area; for example 3 cubic feet over a 1 sq ft cap gives a vector length of 3.
                return new Ends { Base = start, Vector = dir * (s.Volume / start.Area), Square = true };
            }
            List<Ends> matches = new List<Ends>();
            for (int i = 0; i < planes.Count; i++) for (int j = i + 1; j < planes.Count; j++)
            {
                PlanarFace a = planes[i], b = planes[j];
                // Pairs must have opposite normals and areas equal to a relative 1e-8, with a 1e-9
                // floor for tiny faces.
                if (a.FaceNormal.DotProduct(b.FaceNormal) > -1 + 1e-9 || Math.Abs(a.Area - b.Area) > Math.Max(1e-9, a.Area * 1e-8))
                    continue;
                List<XYZ> ca = Corners(a), cb = Corners(b);
                if (ca.Count != cb.Count || ca.Count == 0) continue;
                // The translation is the difference of the two corner averages; for example corner
                // means (0,0,0) and (1,0,3) give delta (1,0,3).
                XYZ delta = cb.Aggregate(XYZ.Zero, (v, p) => v + p) - ca.Aggregate(XYZ.Zero, (v, p) => v + p);
                delta /= ca.Count;
                double height = Math.Abs(a.FaceNormal.DotProduct(delta));
                // The height along the normal times the area must reproduce the volume, which
                // rules out tapered or hollow pairs.
                if (Math.Abs(height * a.Area - s.Volume) > Math.Max(1e-8, s.Volume * 1e-7)) continue;
                // Every corner of one face, shifted by delta, must land within 1e-6 ft of a corner
                // of the other.
                if (ca.Any(p => !cb.Any(q => (p + delta).DistanceTo(q) < 1e-6))) continue;
                // The vector is normalised to point up, or else toward +Y, or else toward +X, with
                // the base swapped to match; for example delta (0,0,-3) becomes base b with delta
                // (0,0,3).
                if (delta.Z < -1e-6 || (Math.Abs(delta.Z) < 1e-6 && (delta.Y < -1e-6 || (Math.Abs(delta.Y) < 1e-6 && delta.X < 0)))) { a = b; delta = -delta; }
                matches.Add(new Ends { Base = a, Vector = delta, Square = Math.Abs(a.FaceNormal.DotProduct(delta.Normalize())) > 1 - 1e-11 });
            }
            // Straight extrusions are preferred over sheared pairs, and then the largest base
            // wins.
            return matches.OrderByDescending(m => m.Square).ThenByDescending(m => m.Base.Area).FirstOrDefault();
        }

        /// <summary>
        /// Rebuilds a solid as an extrusion when Ends is square, otherwise as a blend whose top is
        /// the base moved by Vector. The depths map is shared by the solids of one family, so equal
        /// depths reuse one parameter. For example depths of 3, 3 and 1 ft yield "拉伸深度" for both 3s
        /// and "拉伸深度 2" for the 1.
        /// </summary>
        static Element Native(Document d, Solid s, Dictionary<string, FamilyParameter> depths)
        {
            Ends ends = EndFaces(s);
            if (ends == null) throw new InvalidOperationException("未找到相互平移的实体剖面。");
            List<CurveArray> loops = ends.Base.GetEdgesAsCurveLoops().Select(loop => ArrayOf(loop)).ToList();
            XYZ direction = ends.Base.FaceNormal;
            // The sketch normal must point toward the opposite face, otherwise the extrusion or
            // blend would grow away from the solid.
            if (direction.DotProduct(ends.Vector) < 0) direction = -direction;
            // The plane passes through a profile point so the loops lie in the sketch plane.
            SketchPlane plane = PlaneAt(d, direction, loops[0][0].GetEndPoint(0));
            Element result;
            if (ends.Square)
            {
                CurveArrArray outer = new CurveArrArray();
                foreach (CurveArray loop in loops) outer.Append(loop);
                result = d.FamilyCreate.NewExtrusion(true, outer, plane, ends.Vector.GetLength());
                string key = Number(ends.Vector.GetLength());
                FamilyParameter depth;
                if (!depths.TryGetValue(key, out depth))
                {
                    string suffix = depths.Count == 0 ? "" : " " + (depths.Count + 1);
                    depth = Parameter(d, "拉伸深度" + suffix, ParameterType.Length);
                    d.FamilyManager.Set(depth, ends.Vector.GetLength());
                    depths.Add(key, depth);
                }
                Bind(d, result, BuiltInParameter.EXTRUSION_END_PARAM, depth);
            }
            else
            {
                // The blend branch uses only the first loop, so profiles with holes are refused
                // here.
                if (loops.Count != 1) throw new InvalidOperationException("斜向融合截面含内环。");
                Transform move = Transform.CreateTranslation(ends.Vector);
                CurveArray top = ArrayOf(loops[0].Cast<Curve>().Select(c => c.CreateTransformed(move)));
                Blend blend = d.FamilyCreate.NewBlend(true, top, loops[0], plane);
                // The blend's top offset is the part of the translation along the normal; the
                // shear comes from the moved top curves.
                double offset = direction.DotProduct(ends.Vector);
                blend.TopOffset = offset;
                // The prefix keeps blend offsets apart from extrusion depths in the shared map;
                // the name number is the map size plus one, so after one extrusion depth this
                // gives "两轮廓间距 2".
                string key = "融合" + Number(offset);
                FamilyParameter depth;
                if (!depths.TryGetValue(key, out depth))
                {
                    depth = Parameter(d, "两轮廓间距 " + (depths.Count + 1), ParameterType.Length);
                    d.FamilyManager.Set(depth, offset);
                    depths.Add(key, depth);
                }
                Bind(d, blend, BuiltInParameter.BLEND_TOP_OFFSET_PARAM, depth);
                result = blend;
            }
            return result;
        }

        static bool Near(XYZ a, XYZ b) { return a.DistanceTo(b) < 1e-6; }

        /// <summary>
        /// Takes the first edge that touches basePoint and reaches the level, and bisects its
        /// normalised parameter to find where it crosses that height; 50 halvings narrow the
        /// interval to about 2^-50 of the edge. This assumes Z changes monotonically along the
        /// edge.
        /// </summary>
        static XYZ SectionPoint(Solid s, XYZ basePoint, double level)
        {
            foreach (Edge e in s.Edges)
            {
                Curve c = e.AsCurve();
                XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
                if (!Near(a, basePoint) && !Near(b, basePoint)) continue;
                if (Math.Max(a.Z, b.Z) < level - 1e-8) continue;
                double low = 0, high = 1;
                for (int i = 0; i < 50; i++)
                {
                    double mid = (low + high) / 2;
                    XYZ p = c.Evaluate(mid, true);
                    // The comparison works for either edge direction: when the end is higher,
                    // points below the level move the lower bound up, and when the end is lower it
                    // is the reverse.
                    if ((p.Z < level) == (b.Z > a.Z)) low = mid; else high = mid;
                }
                XYZ q = c.Evaluate((low + high) / 2, true);
                return new XYZ(q.X, q.Y, level);
            }
            throw new InvalidOperationException("找不到灌木中间放样轮廓。");
        }

        /// <summary>
        /// Recreates a crown as a three-profile loft through the bottom cap, a middle section cut
        /// from the side edges, and the top cap. The top corners are reordered to follow the middle
        /// so the loft joins corresponding vertices.
        /// </summary>
        static Form Crown(Document d, Solid s)
        {
            List<PlanarFace> horizontal = s.Faces.Cast<Face>().OfType<PlanarFace>()
                .Where(f => Math.Abs(f.FaceNormal.Z) > 1 - 1e-9).OrderBy(f => f.Origin.Z).ToList();
            if (horizontal.Count != 2) throw new InvalidOperationException("灌木须具有两个水平封口。");
            List<XYZ> bottom = Corners(horizontal[0]);
            List<XYZ> top = Corners(horizontal[1]);
            // The middle level sits 0.44/0.9 of the way up from the bottom corner height to the
            // top corner height; for a 0.9 ft tall crown that is 0.44 ft above the bottom.
            double midZ = bottom[0].Z + (top[0].Z - bottom[0].Z) * .44 / 0.8999999999999999;
            List<XYZ> middle = bottom.Select(p => SectionPoint(s, p, midZ)).ToList();
            // For each middle point, picks the top corner whose offset from the top centroid,
            // divided by 0.43, is closest to the middle point's offset from the middle centroid.
            List<XYZ> reordered = middle.Select(p => top.OrderBy(q => Math.Pow((q.X - top.Average(t => t.X)) / .43 - (p.X - middle.Average(t => t.X)), 2) + Math.Pow((q.Y - top.Average(t => t.Y)) / .43 - (p.Y - middle.Average(t => t.Y)), 2)).First()).ToList();
            ReferenceArrayArray sections = new ReferenceArrayArray();
            foreach (List<XYZ> level in new[] { bottom, middle, reordered })
            {
                SketchPlane plane = PlaneAt(d, XYZ.BasisZ, level[0]);
                ReferenceArray refs = new ReferenceArray();
                foreach (Curve c in Polygon(level))
                {
                    ModelCurve m = d.FamilyCreate.NewModelCurve(c, plane);
                    // Each profile edge becomes a reference line, and its reference is collected
                    // as part of a profile for NewLoftForm.
                    m.ChangeToReferenceLine();
                    refs.Append(m.GeometryCurve.Reference);
                }
                sections.Append(refs);
            }
            return d.FamilyCreate.NewLoftForm(true, sections);
        }

        /// <summary>
        /// Round posts are recognised only by these exact names; Read, NewPart, MakeFamily, Put and
        /// Check all rely on this test.
        /// </summary>
        static bool RoundPost(string name)
        {
            return name == "南门岗亭 · 竖梃" || name == "门区 · 防撞柱" || name == "阿尔及利亚国旗 · 旗杆";
        }

        /// <summary>
        /// Uses the radius of the first arc edge; without one it averages the horizontal distance
        /// of the edge points from the centroid.
        /// </summary>
        static double Radius(Solid cylinder)
        {
            Arc arc = cylinder.Edges.Cast<Edge>().Select(e => e.AsCurve()).OfType<Arc>().FirstOrDefault();
            if (arc != null) return arc.Radius;
            XYZ centre = cylinder.ComputeCentroid();
            return Points(cylinder).Average(p => Math.Sqrt(Math.Pow(p.X - centre.X, 2) + Math.Pow(p.Y - centre.Y, 2)));
        }

        /// <summary>
        /// Rebuilds a post as a circular extrusion standing on its base centre, with its height
        /// bound to the height parameter so Put can set it per instance.
        /// </summary>
        static Extrusion Post(Document d, Solid s)
        {
            Limits b = new Limits(Points(s));
            double h = b.Max.Z - b.Min.Z;
            double r = Radius(s);
            XYZ c = s.ComputeCentroid();
            XYZ center = new XYZ(c.X, c.Y, b.Min.Z);
            XYZ x = XYZ.BasisX * r, y = XYZ.BasisY * r;
            CurveArrArray profile = new CurveArrArray();
            // The circle is two half arcs, from +x to -x through +y and back through -y, because a
            // closed profile needs at least two curves.
            profile.Append(ArrayOf(new[] { Arc.Create(center + x, center - x, center + y), Arc.Create(center - x, center + x, center - y) }));
            Extrusion e = d.FamilyCreate.NewExtrusion(true, profile, PlaneAt(d, XYZ.BasisZ, center), h);
            FamilyParameter p = Parameter(d, Height, ParameterType.Length);
            d.FamilyManager.Set(p, h);
            Bind(d, e, BuiltInParameter.EXTRUSION_END_PARAM, p);
            return e;
        }

        /// <summary>
        /// Picks an adaptive or a plain generic model template, taking the first path in the list
        /// that exists; First throws when none exists.
        /// </summary>
        static string Template(bool adaptive)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Autodesk\RVT 2020\Family Templates");
            string[] paths = adaptive
                ? new[] { @"Chinese\自适应公制常规模型.rft", @"English_I\Generic Model Adaptive.rft" }
                : new[] { @"English\Metric Generic Model.rft", @"Chinese\公制常规模型.rft" };
            return paths.Select(p => Path.Combine(root, p)).First(File.Exists);
        }

        /// <summary>
        /// Creates, fills and saves one family for a Part's Key, naming the file with the running
        /// index. The family document is closed without saving in finally, even when creation
        /// fails.
        /// </summary>
        static string MakeFamily(Campus c, Part p, string dir, int index)
        {
            Document d = c.Doc.Application.NewFamilyDocument(Template(p.Loft));
            try
            {
                using (Transaction tx = new Transaction(d, "构件的可编辑轮廓与实例参数"))
                {
                    Start(tx);
                    // Adaptive families keep the template's category; others take the Part's
                    // category unless it is generic model.
                    if (!p.Loft && p.Category != BuiltInCategory.OST_GenericModel) d.OwnerFamily.FamilyCategory = d.Settings.Categories[p.Category];
                    FamilyManager m = d.FamilyManager;
                    // The family always ends up with one type named "标准", whether the template had
                    // a current type or not.
                    if (m.CurrentType == null) m.NewType("标准");
                    else m.RenameCurrentType("标准");
                    FamilyParameter finish = Parameter(d, Finish, ParameterType.Material);
                    Material projectMat = c.Doc.GetElement(p.Material) as Material;
                    // The material is matched by name in the family, created if absent, and given
                    // the project's colour and transparency. If the project material is not found,
                    // the parameter stays unset.
                    if (projectMat != null)
                    {
                        Material fm = new FilteredElementCollector(d).OfClass(typeof(Material)).Cast<Material>()
                            .FirstOrDefault(m2 => m2.Name == projectMat.Name);
                        if (fm == null) fm = (Material)d.GetElement(Material.Create(d, projectMat.Name));
                        fm.Color = projectMat.Color;
                        fm.Transparency = projectMat.Transparency;
                        m.Set(finish, fm.Id);
                    }
                    if (p.Box) Box(d, finish);
                    else
                    {
                        // The solids are shifted so the Part's Origin becomes the family origin;
                        // Put places the instance at Origin to undo the shift.
                        Transform move = Transform.CreateTranslation(-p.Origin);
                        Dictionary<string, FamilyParameter> depths = new Dictionary<string, FamilyParameter>();
                        foreach (Solid original in p.Solids)
                        {
                            Solid s = SolidUtils.CreateTransformed(original, move);
                            Element owner = p.Loft ? Crown(d, s) : (RoundPost(p.Name) ? Post(d, s) : Native(d, s, depths));
                            Bind(d, owner, BuiltInParameter.MATERIAL_ID_PARAM, finish);
                        }
                    }
                    Commit(tx);
                }
                string prefix = p.Box ? "矩形构件 · " + p.Category.ToString().Replace("OST_", "") : p.Name;
                // Characters not allowed in file names become '-', and the index is zero-padded,
                // so 7 becomes "007".
                foreach (char ic in Path.GetInvalidFileNameChars()) prefix = prefix.Replace(ic, '-');
                string path = Path.Combine(dir, "校园 · " + index.ToString("D3") + " · " + prefix + ".rfa");
                d.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true, Compact = true, MaximumBackups = 1 });
                return path;
            }
            finally { d.Close(false); }
        }

        /// <summary>
        /// Places one instance for a Part. Loft parts get an adaptive instance that is moved by
        /// Origin; others are inserted at Origin. Posts and boxes then receive their sizes, boxes
        /// are rotated about the vertical through Origin by Angle, and the material is set when it
        /// is valid.
        /// </summary>
        static void Put(Campus c, Part p, FamilySymbol symbol)
        {
            FamilyInstance f = p.Loft
                ? AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(c.Doc, symbol)
                : c.Doc.Create.NewFamilyInstance(p.Origin, symbol, StructuralType.NonStructural);
            if (p.Loft)
            {
                AdaptiveComponentInstanceUtils.MoveAdaptiveComponentInstance(f, Transform.CreateTranslation(p.Origin), true);
            }
            else if (RoundPost(p.Name)) f.LookupParameter(Height).Set(p.H);
            if (p.Box)
            {
                f.LookupParameter(Length).Set(p.A);
                f.LookupParameter(Width).Set(p.B);
                f.LookupParameter(Height).Set(p.H);
                if (Math.Abs(p.Angle) > 1e-9) ElementTransformUtils.RotateElement(c.Doc, f.Id,
                    Line.CreateBound(p.Origin, p.Origin + XYZ.BasisZ), p.Angle);
            }
            if (p.Material != ElementId.InvalidElementId)
                f.LookupParameter(Finish).Set(p.Material);
            c.Mark(f, p.Name);
            p.Instance = f;
        }
        /// <summary>
        /// Pairs each original solid, in order, with the nearest unused placed solid by centroid,
        /// so the result lines up with p.Solids by index; differing solid counts throw.
        /// </summary>
        static IList<Solid> Match(Part p)
        {
            List<Solid> after = Solids(p.Instance.get_Geometry(Fine));
            List<Solid> matched = new List<Solid>();
            if (after.Count != p.Solids.Count) throw new InvalidOperationException("实体数不同 " + p.Solids.Count + " / " + after.Count);
            foreach (Solid original in p.Solids)
            {
                Solid s = after.OrderBy(t => t.ComputeCentroid().DistanceTo(original.ComputeCentroid())).First();
                after.Remove(s);
                matched.Add(s);
            }
            return matched;
        }

        /// <summary>
        /// Compares each original solid with its matched placed solid. Volume tolerance is
        /// relative, 2e-6 for prisms, 0.015% for posts and 0.2% for lofts, with a 1e-8 floor; a 10
        /// cubic foot prism may differ by 2e-5. Position tolerance is 0.5 mm, or 1 mm for lofts.
        /// The deviation maxima are updated before any throw.
        /// </summary>
        static void Check(Part p)
        {
            IList<Solid> matched = Match(p);
            for (int i = 0; i < matched.Count; i++)
            {
                Solid before = p.Solids[i], after = matched[i];
                List<XYZ> bp = Points(before), ap = Points(after);
                Limits box = new Limits(bp), a = new Limits(ap);
                bool round = RoundPost(p.Name);
                if (round)
                {
                    XYZ center = after.ComputeCentroid();
                    double radius = Radius(after);
                    // Posts are checked for radius instead of plan bounds: every original point
                    // must lie within 0.5 mm of the placed radius.
                    if (bp.Any(q => Math.Abs(Math.Sqrt(Math.Pow(q.X - center.X, 2) + Math.Pow(q.Y - center.Y, 2)) - radius) > PositionTolerance))
                        throw new InvalidOperationException("圆杆半径与原件不同。");
                }
                double allowed = p.Loft ? (1 / 304.8) : PositionTolerance;
                p.MaxCentroidMm = Math.Max(p.MaxCentroidMm, before.ComputeCentroid().DistanceTo(after.ComputeCentroid()) * 304.8);
                p.MaxVolumePercent = Math.Max(p.MaxVolumePercent, 100 * Math.Abs(after.Volume - before.Volume) / before.Volume);
                if (p.Loft)
                {
                    List<Curve> edges = after.Edges.Cast<Edge>().Select(e => e.AsCurve()).ToList();
                    foreach (XYZ point in bp)
                    {
                        // A loft is curved between its profiles, so an original point passes when
                        // it is near a placed vertex or projects inside a placed edge within 1 mm.
                        bool onVertex = ap.Any(q => q.DistanceTo(point) <= allowed);
                        bool onEdge = edges.Any(edge =>
                        {
                            IntersectionResult r = edge.Project(point);
                            return r != null && edge.IsInside(r.Parameter) && r.Distance <= allowed;
                        });
                        if (!onVertex && !onEdge)
                            throw new InvalidOperationException("灌木放样边缘偏差超过 1 mm。");
                    }
                }
                if (Math.Abs(before.Volume - after.Volume) > Math.Max(1e-8, before.Volume *
                        (p.Loft ? .002 : round ? .00015 : 2e-6)) ||
                    before.ComputeCentroid().DistanceTo(after.ComputeCentroid()) > allowed ||
                    Math.Abs(box.Min.Z - a.Min.Z) > allowed || Math.Abs(box.Max.Z - a.Max.Z) > allowed ||
                    ((!round && (box.Min.DistanceTo(a.Min) > allowed || box.Max.DistanceTo(a.Max) > allowed))) ||
                    (!round && !p.Loft && bp.Any(v => !ap.Any(w => w.DistanceTo(v) < allowed))))
                    throw new InvalidOperationException("实体尺寸、边界或位置有差异。源体积 " + before.Volume + "，新体积 " + after.Volume + "，中心偏差 ft " + before.ComputeCentroid().DistanceTo(after.ComputeCentroid()) + "，边界偏差 ft " + box.Min.DistanceTo(a.Min) + " / " + box.Max.DistanceTo(a.Max));
                // Each placed face must carry the project material; this check is skipped when the
                // Part has no valid material.
                if (p.Material != ElementId.InvalidElementId && after.Faces.Cast<Face>().Any(f => f.MaterialElementId != p.Material))
                    throw new InvalidOperationException("实体面材质与原材质不同。");
            }
        }

        /// <summary>
        /// Works in two passes. First, one family is built and loaded per Key, and a failure only
        /// logs and leaves that Key without a symbol. Second, each source DirectShape is replaced
        /// in its own transaction. An exception in that transaction leaves it uncommitted, so
        /// disposing it rolls back and the original is kept.
        /// </summary>
        public static void Convert(Campus c)
        {
            string dir = Path.Combine(c.AssetDir, "可编辑构件");
            Directory.CreateDirectory(dir);
            string log = Path.Combine(dir, "转换核验.txt");
            List<string> lines = new List<string>();
            string stage = "读取原始构件";
            try
            {
                List<Part> parts = Read(c.Doc);
                // With no parts the method returns before any log line is written.
                if (parts.Count == 0)
                    return;
                lines.Add("核验标准：实体数、材质、体积、几何中心、边界及轮廓；构件位置 0.5 mm，圆杆另验半径与高度、体积容差 0.015%，灌木放样中心及边界 1 mm、体积 0.2%。");
                Dictionary<string, FamilySymbol> symbols = new Dictionary<string, FamilySymbol>();
                int generated = 0;
                foreach (var group in parts.GroupBy(p => p.Key))
                {
                    Part p = group.First();
                    stage = "创建族 " + p.Name;
                    try
                    {
                        // The pre-increment numbers files from 001 in order of first appearance,
                        // and a Key whose family fails still uses up its number.
                        string rfa = MakeFamily(c, p, dir, ++generated);
                        using (Transaction tx = new Transaction(c.Doc, "载入可编辑构件族"))
                        {
                            Start(tx);
                            Family family;
                            if (!c.Doc.LoadFamily(rfa, out family) || family == null) throw new InvalidOperationException("无法载入 " + rfa);
                            FamilySymbol symbol = (FamilySymbol)c.Doc.GetElement(family.GetFamilySymbolIds().First());
                            // A symbol must be active before instances of it can be placed.
                            if (!symbol.IsActive) symbol.Activate();
                            Commit(tx);
                            symbols.Add(group.Key, symbol);
                        }
                        lines.Add(Path.GetFileName(rfa) + " × " + group.Count());
                    }
                    catch (Exception ex)
                    {
                        lines.Add("保留原件 / " + p.Name + " / " + ex.Message);
                    }
                    // The log is rewritten after every group, so progress reaches disk even if a
                    // later step stops the run.
                    File.WriteAllLines(log, lines, Encoding.UTF8);
                }
                int converted = 0, instances = 0;
                foreach (var group in parts.GroupBy(p => p.Source.IntegerValue))
                {
                    Part source = group.First();
                    try
                    {
                        // A source is replaced only when every one of its Parts has a loaded
                        // symbol; otherwise the whole DirectShape is kept.
                        if (group.Any(p => !symbols.ContainsKey(p.Key))) throw new InvalidOperationException("某个轮廓未能载入。");
                        using (Transaction tx = new Transaction(c.Doc, "核验并替换 " + source.Name))
                        {
                            Start(tx);
                            foreach (Part p in group) Put(c, p, symbols[p.Key]);
                            c.Doc.Regenerate();
                            bool moved = false;
                            // Box instances are placed from a corner derived from the centroid,
                            // and any remaining offset over 1e-7 ft is removed by moving the
                            // instance so the centroids coincide; a second regeneration follows
                            // only if something moved.
                            foreach (Part box in group.Where(p => p.Box))
                            {
                                Solid b = Match(box).Single();
                                XYZ move = box.Solids[0].ComputeCentroid() - b.ComputeCentroid();
                                if (move.GetLength() > 1e-7)
                                {
                                    ElementTransformUtils.MoveElement(c.Doc, box.Instance.Id, move);
                                    moved = true;
                                }
                            }
                            if (moved) c.Doc.Regenerate();
                            foreach (Part p in group) Check(p);
                            // The source is deleted only after all its Parts pass Check, inside
                            // the same transaction, so a failing commit keeps it.
                            c.Doc.Delete(source.Source);
                            Commit(tx);
                            converted++;
                            instances += group.Count();
                            // Loft groups get an extra line with their worst volume and centroid
                            // deviations.
                            if (group.Any(p => p.Loft))
                                lines.Add("已核验 " + source.Name + "，自适应常规模型族内可编辑各株的三道轮廓。单株最大体积差 " + group.Max(p => p.MaxVolumePercent).ToString("F5") + "%，最大几何中心偏差 " + group.Max(p => p.MaxCentroidMm).ToString("F3") + " mm。");
                        }
                    }
                    catch (Exception ex)
                    {
                        lines.Add("保留原件 / " + source.Name + " #" + group.Key + " / " + ex.Message);
                    }
                    File.WriteAllLines(log, lines, Encoding.UTF8);
                }
                lines.Add("已核验并替换 " + converted + " 个 DirectShape，共 " + instances + " 个可独立放置的族实例。");
                File.WriteAllLines(log, lines, Encoding.UTF8);
            }
            catch (Exception fatal)
            {
                // Reached when reading fails, or on errors outside the per-group handlers; stage
                // names the last step started. The exception is rethrown after logging.
                lines.Add(stage + " 失败：" + fatal.Message);
                File.WriteAllLines(log, lines, Encoding.UTF8);
                throw new InvalidOperationException(stage + "：" + fatal.Message, fatal);
            }
        }
    }
}
