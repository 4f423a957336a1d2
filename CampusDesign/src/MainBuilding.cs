/*
 * Generates one building into the Revit document held by a Campus: seven floor slabs, core and
 * perimeter walls, two gridded curtain-wall portals with entrance doors, a low-slope footprint
 * roof with a skylight opening, and many direct-shape ornaments. Build is the only public entry
 * point and runs everything in a fixed order. Hosted elements come from duplicated system types
 * that LayerType reduces to one material layer. Ornament geometry is collected in Parts buckets,
 * each sharing one material and category, and nothing reaches the model until that bucket's Save
 * is called. Every created element is labelled through Campus.Mark, with Prefix in front of its
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace CampusDesign
{
    // Main administration building of the park: a block around a core,
    // with broad entrance glazing, roof gardens and layered public façades.
    internal static partial class MainBuilding
    {
        /// <summary>
        /// Prepended to every element and direct-shape name, so all of this building's output
        /// shares one searchable prefix.
        /// </summary>
        private const string Prefix = "行政主楼 · ";
        /// <summary>
        /// Footprint vertices in plan units, listed anticlockwise from the south-west corner. Edge
        /// 0 is the south front along y = 5 and edge 3 is the short north end at y = 32. Floors,
        /// walls, DressWing and the roof outline all index into this array.
        /// </summary>
        private static readonly double[][] Plan =
        {
            new[] { -19.0, 5.0 }, new[] { 19.0, 5.0 }, new[] { 20.0, 8.0 }, new[] { 3.0, 32.0 }, new[] { -3.0, 32.0 }, new[] { -20.0, 8.0 }
        };

        // Each group of parts is baked into one direct shape.
        private sealed class Parts
        {
            private readonly Campus campus;
            private readonly Material finish;
            private readonly string title;
            private readonly BuiltInCategory category;
            /// <summary>
            /// Geometry accumulated by the shape methods and written out in one go by Save.
            /// </summary>
            private readonly List<GeometryObject> solids = new List<GeometryObject>();
            public Parts(Campus c, string name, Material material, BuiltInCategory kind = BuiltInCategory.OST_GenericModel)
            {
                campus = c;
                title = name;
                finish = material;
                category = kind;
            }
            /// <summary>
            /// Builds fresh options on each access, so every solid in the bucket carries this
            /// bucket's material and no graphics style.
            /// </summary>
            private SolidOptions Options { get { return new SolidOptions(finish.Id, ElementId.InvalidElementId); } }
            /// <summary>
            /// Closes the polygon by joining the last point back to the first. The points must be
            /// distinct and in order, because Line.CreateBound rejects zero-length segments.
            /// </summary>
            private static CurveLoop Ring(IList<XYZ> pts)
            {
                var loop = new CurveLoop();
                for (int i = 0; i < pts.Count; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                return loop;
            }
            /// <summary>
            /// Appends one prism: the closed outline is pushed along direction for h, which is
            /// passed through Campus.F first.
            /// </summary>
            public void Extrude(IList<XYZ> pts, XYZ direction, double h)
            {
                solids.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new[] { Ring(pts) }, direction, Campus.F(h), Options));
            }
            /// <summary>
            /// Axis-aligned block from corner (x0,y0) to (x1,y1), whose base sits at z and which
            /// rises h upward.
            /// </summary>
            public void Box(double x0, double y0, double x1, double y1, double z, double h)
            { Extrude(new[] { Campus.P(x0, y0, z), Campus.P(x1, y0, z), Campus.P(x1, y1, z), Campus.P(x0, y1, z) }, XYZ.BasisZ, h); }
            /// <summary>
            /// Builds a strip that follows segment a→b. s0..s1 is the distance along the segment,
            /// off..off+depth the distance to its right, and z and h the base and height. Because
            /// Plan runs anticlockwise, a positive offset points outside the building.
            /// </summary>
            public void Edge(double[] a, double[] b, double s0, double s1, double off, double depth, double z, double h)
            {
                // Normalises the segment direction, so s and t are true distances. Coincident a
                // and b would divide by zero.
                double dx = b[0] - a[0], dy = b[1] - a[1], len = Math.Sqrt(dx * dx + dy * dy); dx /= len; dy /= len;
                // (dy, -dx) is the right-hand normal. For a=(0,0), b=(10,0) it gives p(s,t) = (s,
                // -t), so on the south front a positive offset moves toward smaller y.
                Func<double,double,XYZ> p = (s,t) => Campus.P(a[0] + s * dx + t * dy, a[1] + s * dy - t * dx, z);
                Extrude(new[] { p(s0, off), p(s0, off + depth), p(s1, off + depth), p(s1, off) }, XYZ.BasisZ, h);
            }
            /// <summary>
            /// Rectangular member of width × height centred on the start→end line and extruded
            /// along it for the full distance.
            /// </summary>
            public void Beam(XYZ start, XYZ end, double width, double height)
            {
                // across is the horizontal perpendicular to the member and up is perpendicular to
                // both; each is scaled to half the section size, so the four corners sit
                // symmetrically around the axis.
                XYZ along = (end - start).Normalize(), across = along.CrossProduct(XYZ.BasisZ).Normalize() * Campus.F(width * .5), up = across.Normalize().CrossProduct(along).Normalize() * Campus.F(height * .5);
                XYZ[] section = { start - across - up, start + across - up, start + across + up, start - across + up };
                solids.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new[] { Ring(section) }, along, start.DistanceTo(end), Options));
            }
            /// <summary>
            /// Lofted bush: three irregular seven-sided rings, stacked and rotated by angle, joined
            /// into one solid.
            /// </summary>
            public void Bush(double x, double y, double z, double r, double h, double angle)
            {
                var sections = new List<CurveLoop>();
                // Each pair is {height fraction of h, radius fraction of r}: narrow at .07h, full
                // width at .51h and narrow again at .97h, which gives a rounded crown.
                double[][] layers = { new[] { .07, .48 }, new[] { .51, 1.0 }, new[] { .97, .43 } };
                foreach (var lay in layers)
                {
                    var pts = new List<XYZ>();
                    for (int i = 0; i < 7; i++)
                    {
                        // q wobbles the radius by up to ±9% per vertex. The y offset is later
                        // scaled by .84, so the plan shape is a slightly flattened oval.
                        double a = angle + Math.PI * 2 * i / 7, q = r * lay[1] * (1 + .09 * Math.Sin(i * 2.3 + angle));
                        pts.Add(Campus.P(x + Math.Cos(a) * q, y + Math.Sin(a) * q * .84, z + h * lay[0]));
                    }
                    sections.Add(Ring(pts));
                }
                solids.Add(GeometryCreationUtilities.CreateLoftGeometry(sections, Options));
            }
            /// <summary>
            /// Turns all collected solids into one DirectShape. Any shape method called after Save
            /// is not written out by that call.
            /// </summary>
            public void Save()
            {
                // Empty buckets create no element; this happens, for example, when a Parts gets no
                // geometry.
                if (solids.Count == 0) return;
                var catId = new ElementId(category);
                // Falls back to Generic Models when the requested category, such as Planting,
                // cannot host direct shapes in this document.
                if (!DirectShape.IsValidCategoryId(catId, campus.Doc)) catId = new ElementId(BuiltInCategory.OST_GenericModel);
                var shape = DirectShape.CreateElement(campus.Doc, catId);
                shape.ApplicationId = "CampusDesign.MainBuilding";
                shape.ApplicationDataId = title;
                shape.Name = Prefix + title;
                shape.SetShape(solids);
                campus.Mark(shape, Prefix + title);
            }
        }

        /// <summary>
        /// Order matters here. Types are made before the hosts that use them, floors come before
        /// walls, and the metal bucket is filled by WalkwayCanopies before its Save. Planters come
        /// last, once the roof exists.
        /// </summary>
        public static void Build(Campus c)
        {
            var stone = c.Mat("主楼 · 暖白石灰石", 224, 225, 211);
            var sunshade = c.Mat("主楼 · 矿物白遮阳板", 239, 237, 221);
            var blueGlass = c.Mat("主楼 · 海蓝隔热玻璃", 45, 77, 90, 24);
            var skyGlass = c.Mat("主楼 · 天窗玻璃", 83, 131, 143, 40);
            var aluminium = c.Mat("主楼 · 银灰阳极氧化铝", 159, 173, 172);
            var charcoal = c.Mat("主楼 · 炭灰金属", 52, 62, 64);
            var graphite = c.Mat("主楼 · 石墨色折板屋面", 91, 94, 91);
            var precast = c.Mat("主楼 · 米灰混凝土", 170, 171, 157);
            var soil = c.Mat("主楼 · 种植土", 82, 75, 54);
            var greyGreen = c.Mat("主楼 · 灰绿芳香灌木", 113, 132, 89);
            var myrtle = c.Mat("主楼 · 桃金娘绿", 65, 93, 66);
            // Seed for every wall type here: the simplest basic wall whose structure PlainSeed
            // accepts.
            var plainWall = PlainSeed<WallType>(Types<WallType>(c).Where(t => t.Kind == WallKind.Basic));
            var solid = LayerType(plainWall, "主楼 · 240 石灰石围护", stone, .24);
            var glazing = LayerType(plainWall, "主楼 · 90 海蓝双层玻璃带", blueGlass, .09);
            // Foundation slab types are excluded before PlainSeed picks the floor seed.
            var floorType = LayerType(PlainSeed(Types<FloorType>(c).Where(t => !t.IsFoundationSlab)), "主楼 · 270 钢筋混凝土楼板", precast, .27);
            Floors(c, floorType);
            // Rectangle of the stair and lift core; edge 0 is its south face at y = 19.5.
            double[][] core = { new[] { -2.6, 19.5 }, new[] { 2.6, 19.5 }, new[] { 2.6, 26.0 }, new[] { -2.6, 26.0 } };
            for (int i = 0; i < core.Length; i++)
                if (i == 0)
                {
                    // The south core face is split into two piers, leaving a 1.9-wide doorway
                    // between x = -.95 and .95.
                    WallRun(c, solid, core[0], new[] { -.95, 19.5 }, 0, 29.4, "核心筒西门垛");
                    WallRun(c, solid, new[] { .95, 19.5 }, core[1], 0, 29.4, "核心筒东门垛");
                }
                else WallRun(c, solid, core[i], core[(i + 1) % core.Length], 0, 29.4, "交通核心筒");
            // Starts at 1 because front edge 0 is interrupted by the portals and built piece by
            // piece below. Only edge 3, the north end, is solid; the other edges are glazing
            // bands.
            for (int i = 1; i < Plan.Length; i++)
                WallRun(c, i == 3 ? solid : glazing, Plan[i], Plan[(i + 1) % Plan.Length], 0, 29.4, i == 3 ? "北端实体围护" : "侧翼隔热玻璃带");
            // The two front wall runs stop at x = ±6.35, which leaves the 12.7-wide opening that
            // the entrance portal fills.
            WallRun(c, glazing, Plan[0], new[] { -6.35, 5 }, 0, 29.4, "西翼玻璃围护");
            WallRun(c, glazing, new[] { 6.35, 5 }, Plan[1], 0, 29.4, "东翼玻璃围护");
            // These bands fill the front between x = 2.35 and 6.35 on each side, from 12.6 up to
            // 29.4. They flank the narrower upper portal that spans x = ±2.35.
            WallRun(c, glazing, new[] { -6.35, 5 }, new[] { -2.35, 5 }, 12.6, 16.8, "西门垛上部窗带");
            WallRun(c, glazing, new[] { 2.35, 5 }, new[] { 6.35, 5 }, 12.6, 16.8, "东门垛上部窗带");
            // Short return walls at x = ±6.35 join the façade line y = 5 to the portal, which
            // stands forward at y = 3.9.
            for (int s = -1; s <= 1; s += 2) WallRun(c, glazing, new[] { s * 6.35, 3.9 }, new[] { s * 6.35, 5.0 }, 0, 12.6, "玻璃门厅侧返");
            var curtain = CurtainType(c, blueGlass);
            // Prefer a rectangular mullion type and skip corner mullions.
            var mullion = Types<MullionType>(c).Where(t => (t.FamilyName + " " + t.Name).IndexOf("角", StringComparison.Ordinal) < 0 && (t.FamilyName + " " + t.Name).IndexOf("corner", StringComparison.OrdinalIgnoreCase) < 0)
                .OrderByDescending(t => (t.FamilyName + t.Name).Contains("矩形") || (t.FamilyName + t.Name).ToLowerInvariant().Contains("rectangular")).FirstOrDefault();
            // Entrance portal: six bays wide, three storeys tall, with horizontal grid lines at
            // the four listed heights. Doors are added only for this portal.
            GlassPortal(c, curtain, mullion, -6.35, 6.35, 3.9, 0, 12.6, 6, new[] { 2.8, 5.15, 7.6, 10.05 }, true);
            // Upper portal: sits on the entrance portal at 12.6, runs to 29.4, has four bays and
            // gets no doors.
            GlassPortal(c, curtain, mullion, -2.35, 2.35, 5.0, 12.6, 16.8, 4, new[] { 16.8, 21.0, 25.2, 28.65 }, false);
            var shadeAssets = new Parts(c, "分层石材遮阳与窗间翼墙", stone);
            var capAssets = new Parts(c, "叠层挑檐与滴水线", sunshade);
            var metalAssets = new Parts(c, "立面铝合金窗框", aluminium);
            var darkGasket = new Parts(c, "深灰窗槛及水平接缝", charcoal);
            // 400 thick wall type for the front posts and cornices, built in the sunshade
            // material.
            var panelWall = LayerType(plainWall, "主楼 · 400 白色预制石材挂板", sunshade, .4);
            // Stone bands, caps and fins break each long public façade into layers.
            DressWing(Plan[0], new[] { -6.35, 5 }, false, false, shadeAssets, capAssets, metalAssets, darkGasket);
            DressWing(new[] { 6.35, 5 }, Plan[1], false, false, shadeAssets, capAssets, metalAssets, darkGasket);
            // Edges 2 and 4 are the two long diagonal flanks and get the extra low fins. Only edge
            // 4 passes reverse, so on both flanks the fins start 12.3 away from the front-side
            // corner.
            for (int i = 1; i < Plan.Length; i++) DressWing(Plan[i], Plan[(i + 1) % Plan.Length], i == 2 || i == 4, i == 4, shadeAssets, capAssets, metalAssets, darkGasket);
            // Stone posts beside the portal and white cornices along the front façade.
            for (int s = -1; s <= 1; s += 2)
            {
                // Three narrow posts on each side, each 1.02 wide, centred at x = ±2.82, ±4.43 and
                // ±5.8.
                foreach (double gap in new[] { 2.82, 4.43, 5.8 })
                    WallRun(c, panelWall, new[] { s * gap - .51, 4.37 }, new[] { s * gap + .51, 4.37 }, 12.66, 16.6, "中轴竖向石材门垛");
                // Min and Max keep west < east on both sides. For s = -1 the cornice runs from
                // -19.15 to -6.35.
                double west = Math.Min(s * 6.35, s * 19.15), east = Math.Max(s * 6.35, s * 19.15);
                WallRun(c, panelWall, new[] { west, 4.24 }, new[] { east, 4.24 }, 23.63, 1.15, "正立面下层白色挑檐");
                WallRun(c, panelWall, new[] { west, 4.22 }, new[] { east, 4.22 }, 27.64, 1.62, "正立面上层白色挑檐");
                // A thin cap plate runs along the top of each cornice band.
                capAssets.Box(west, 3.93, east, 5.18, 24.68, .19); capAssets.Box(west, 3.89, east, 5.18, 29.13, .19);
                shadeAssets.Box(s*6.27-.14,3.73,s*6.27+.14,4.35,.15,12.47);
                darkGasket.Box(s*2.26-.16,3.47,s*2.26+.16,3.92,.05,6.8);
                metalAssets.Box(s*6.32-.07,3.78,s*6.32+.07,4.94,12.6,.2);
            }
            darkGasket.Box(-2.42,3.47,2.42,3.92,6.71,.38);
            capAssets.Box(-6.52,3.3,6.52,5.4,12.55,.32);
            capAssets.Box(-3.47,1.15,3.47,3.94,3.03,.19);
            // Low canopy over the entry path.
            darkGasket.Box(-3.44,1.17,3.44,3.91,2.93,.1);
            metalAssets.Box(-3.36,1.27,-3.24,1.39,.06,2.88); metalAssets.Box(3.24,1.27,3.36,1.39,.06,2.88);
            // Must run before metalAssets.Save, because the canopy posts and braces go into that
            // bucket.
            WalkwayCanopies(c, metalAssets);
            shadeAssets.Save(); capAssets.Save(); metalAssets.Save(); darkGasket.Save();
            Roof(c, graphite, skyGlass, charcoal, aluminium);
            var gardenAssets = new Parts(c, "屋顶及门厅上盖种植槽", stone);
            var soilAssets = new Parts(c, "花池表土", soil);
            var greyShrubs = new Parts(c, "屋顶旱生花园 · 灰绿灌木", greyGreen, BuiltInCategory.OST_Planting);
            var myrtleShrubs = new Parts(c, "屋顶旱生花园 · 桃金娘", myrtle, BuiltInCategory.OST_Planting);
            Planter(-6.0, 3.49, 6.0, 4.78, 12.87, gardenAssets, soilAssets, greyShrubs, myrtleShrubs, 3);
            Planter(-14.7, 5.08, -7.6, 6.25, 29.86, gardenAssets, soilAssets, greyShrubs, myrtleShrubs, 9);
            Planter(7.6, 5.08, 14.7, 6.25, 29.86, gardenAssets, soilAssets, greyShrubs, myrtleShrubs, 17);
            gardenAssets.Save(); soilAssets.Save(); greyShrubs.Save(); myrtleShrubs.Save();
        }

        /// <summary>
        /// Duplicates the seed type under name with one structural layer of the material, thickness
        /// metres thick.
        /// </summary>
        internal static T LayerType<T>(T seed, string name, Material material, double thickness) where T : HostObjAttributes
        {
            // The copy keeps the seed's other settings. Only its layer list is replaced, with a
            // single structural layer.
            var type = (T)seed.Duplicate(name);
            var cs = type.GetCompoundStructure();
            cs.SetLayers(new List<CompoundStructureLayer> { new CompoundStructureLayer(Campus.F(thickness), MaterialFunctionAssignment.Structure, material.Id) });
            type.SetCompoundStructure(cs);
            return type;
        }
        /// <summary>
        /// Every element type of class T in the document, materialised into a list.
        /// </summary>
        private static List<T> Types<T>(Campus c) where T : ElementType
        { return new FilteredElementCollector(c.Doc).OfClass(typeof(T)).WhereElementIsElementType().Cast<T>().ToList(); }
        /// <summary>
        /// Keeps types with a real, vertically homogeneous structure that has no structural deck
        /// and positive width, then takes the one with the fewest layers. First throws if no type
        /// qualifies.
        /// </summary>
        private static T PlainSeed<T>(IEnumerable<T> types) where T : HostObjAttributes
        { return types.Select(t => new { Type = t, Structure = t.GetCompoundStructure() }).Where(p => p.Structure != null && p.Structure.IsVerticallyHomogeneous() && p.Structure.GetLayers().All(l => l.Function != MaterialFunctionAssignment.StructuralDeck) && p.Structure.GetWidth() > 0).OrderBy(p => p.Structure.LayerCount).Select(p => p.Type).First(); }

        /// <summary>
        /// Closed loop of lines at height z through the given plan points, in their listed order.
        /// </summary>
        private static CurveArray Outline(double[][] xy, double z)
        {
            var c = new CurveArray();
            for (int i = 0; i < xy.Length; i++)
            {
                var a = xy[i]; var b = xy[(i + 1) % xy.Length];
                c.Append(Line.CreateBound(Campus.P(a[0], a[1], z), Campus.P(b[0], b[1], z)));
            }
            return c;
        }
        /// <summary>
        /// Seven slabs, one per level, each laid at elevation 4.2 × n.
        /// </summary>
        private static void Floors(Campus c, FloorType type)
        {
            for (int n = 0; n < 7; n++)
            {
                // The ground floor reaches out to the glazed entrance; the next two floors leave a void above the entrance.
                var pts = new List<double[]> { Plan[0] };
                // On floors 2 and 3 the outline dips north to y = 10 between x = ±6.2. This cuts
                // out the double-height void above the entrance.
                if (n == 1 || n == 2) pts.AddRange(new[] { new[] { -6.2, 5.0 }, new[] { -6.2, 10.0 }, new[] { 6.2, 10.0 }, new[] { 6.2, 5.0 } });
                // The ground slab pushes south to y = 3.9 so that it runs under the entrance
                // portal line.
                if (n == 0) pts.AddRange(new[] { new[] { -6.35, 5.0 }, new[] { -6.35, 3.9 }, new[] { 6.35, 3.9 }, new[] { 6.35, 5.0 } });
                pts.AddRange(Plan.Skip(1));
                // Uses the first seven levels. The slab outline starts at Plan[0], takes the
                // detour and then follows the rest of the Plan vertices in order.
                var floor = c.Doc.Create.NewFloor(Outline(pts.ToArray(), 4.2 * n), type, c.Levels[n], false);
                c.Mark(floor, Prefix + (n + 1) + "层楼板");
            }
        }
        /// <summary>
        /// Creates a straight wall from a to b with its bottom at absolute height z and its height
        /// h. The wall is hosted on whichever level it starts on.
        /// </summary>
        private static Wall WallRun(Campus c, WallType type, double[] a, double[] b, double z, double h, string label)
        {
            // The host level is the 4.2-spaced level at or below z, capped at 7. The 1e-4 stops
            // values like 12.6 / 4.2 landing just under 3. For example, z = 23.63 gives level 5
            // and a base offset of 2.63.
            int level = Math.Min(7, (int)Math.Floor((z + 1e-4) / 4.2));
            var wall = Wall.Create(c.Doc, Line.CreateBound(Campus.P(a[0], a[1], 0), Campus.P(b[0], b[1], 0)), type.Id, c.Levels[level].Id, Campus.F(h), Campus.F(z - level * 4.2), false, false);
            c.Mark(wall, Prefix + label);
            return wall;
        }
        /// <summary>
        /// Duplicates the curtain wall type with the lowest combined layout modes, clears its
        /// automatic grids and tries to fit a glass panel.
        /// </summary>
        private static WallType CurtainType(Campus c, Material glass)
        {
            var basic = Types<WallType>(c).Where(w => w.Kind == WallKind.Curtain).OrderBy(w => GridMode(w, BuiltInParameter.SPACING_LAYOUT_VERT) + GridMode(w, BuiltInParameter.SPACING_LAYOUT_HORIZ)).First();
            var type = (WallType)basic.Duplicate("主楼 · 中轴明框幕墙");
            // Clear the automatic grid layouts; grid lines are placed explicitly.
            foreach (var layout in new[] { BuiltInParameter.SPACING_LAYOUT_VERT, BuiltInParameter.SPACING_LAYOUT_HORIZ })
            {
                // A layout of 0 means no automatic grid. The code writes it only when it can and
                // when the value differs.
                var p = type.get_Parameter(layout); if (p != null && !p.IsReadOnly && p.AsInteger() != 0) p.Set(0);
            }
            // The first panel type that exposes a material parameter is used as the glass seed. If
            // there is none, the curtain type keeps its default panel.
            var panelType = Types<PanelType>(c).FirstOrDefault(PanelHasMaterial);
            var panelGlass = type.get_Parameter(BuiltInParameter.AUTO_PANEL_WALL);
            if (panelType != null && panelGlass != null && !panelGlass.IsReadOnly)
            {
                var glassed = panelType.Duplicate("主楼 · 蓝灰透明玻璃嵌板") as ElementType;
                var body = glassed.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM); if (body != null && !body.IsReadOnly) body.Set(glass.Id);
                panelGlass.Set(glassed.Id);
            }
            return type;
        }
        private static bool PanelHasMaterial(PanelType p) { return p.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM) != null; }
        private static int GridMode(WallType t, BuiltInParameter key) { var p = t.get_Parameter(key); return p == null ? 0 : p.AsInteger(); }
        private static void GlassPortal(Campus c, WallType type, MullionType mullion, double left, double right, double y, double z, double h, int bays, double[] levels, bool entrance)
        {
            // Model the portal as one curtain wall host; grid lines divide it into bays and levels.
            var wall = WallRun(c, type, new[] { left, y }, new[] { right, y }, z, h, entrance ? "南门厅三层通高玻璃幕墙" : "中轴上部玻璃幕墙");
            // Regenerates so that the new wall's curtain grid is available before grid lines are
            // added.
            c.Doc.Regenerate();
            var grid = wall.CurtainGrid;
            // The direction of the first grid line tells which flag yields vertical lines.
            var center = grid.AddGridLine(true, Campus.P((left + right) / 2, y, levels[0]), false);
            var centerCurve = center.FullCurve; bool vertical = Math.Abs((centerCurve.GetEndPoint(1) - centerCurve.GetEndPoint(0)).Normalize().Z) > .5;
            // When the centre line is vertical, it already forms the middle bay division, so i =
            // bays/2 is skipped. With 6 bays only i = 3 is left out. The 0.43 height just places
            // the point inside the wall.
            for (int i = 1; i < bays; i++) if (!vertical || i * 2 != bays) grid.AddGridLine(vertical, Campus.P(left + (right - left) * i / bays, y, z + h * .43), false);
            // When the centre line came out horizontal, it already sits at levels[0], so j = 0 is
            // skipped.
            for (int j = 0; j < levels.Length; j++) if (vertical || j != 0) grid.AddGridLine(!vertical, Campus.P(left + (right - left) * .286, y, levels[j]), false);
            // Regenerates again so that the grid line segments exist before mullions are placed on
            // them.
            c.Doc.Regenerate();
            // Add mullions on every grid line only when a mullion type is present.
            if (mullion != null) foreach (var id in grid.GetUGridLineIds().Concat(grid.GetVGridLineIds()))
            {
                var line = (CurtainGridLine)c.Doc.GetElement(id);
                // Only the first existing segment of each grid line gets a mullion.
                var curve = line.ExistingSegmentCurves.Cast<Curve>().FirstOrDefault();
                if (curve != null) line.AddMullions(curve, mullion, false);
            }
            // Doors are placed after the mullions, on the panels these grid lines produced.
            if (entrance) EntranceDoors(c, grid, y);
        }
        // Autodesk's standard glazed double door panel family provides the pair leaves.
        private static void EntranceDoors(Campus c, CurtainGrid grid, double y)
        {
            // Family file path under the machine-wide application data folder. It is used only if
            // the file exists; otherwise an already loaded family with the same name is searched
            // for.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk\\RVT 2020\\Libraries\\China\\建筑\\幕墙\\门窗嵌板\\门嵌板_双扇地弹无框玻璃门.rfa");
            Family family = null; if (File.Exists(path)) c.Doc.LoadFamily(path, out family);
            if (family == null) family = new FilteredElementCollector(c.Doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == "门嵌板_双扇地弹无框玻璃门");
            // Takes the first type of the family. With no family, type stays null and only the
            // hardware below is built.
            var type = family == null ? null : family.GetFamilySymbolIds().Select(id => (FamilySymbol)c.Doc.GetElement(id)).FirstOrDefault();
            // Replace only panels near the entrance midline.
            if (type != null)
            {
                // A symbol must be active before instances can switch to it, and the regeneration
                // applies that.
                if (!type.IsActive) type.Activate();
                c.Doc.Regenerate();
                foreach (var id in grid.GetPanelIds().ToList())
                {
                    var panel = c.Doc.GetElement(id);
                    var box = panel.get_BoundingBox(null); if (box == null) continue;
                    // Bounding-box centre in model coordinates, compared below against limits
                    // passed through Campus.F.
                    var p = (box.Min + box.Max) / 2;
                    // Only the lowest central panels become doors; the rest stays glazed.
                    if (p.Z > Campus.F(2.6) || Math.Abs(p.X) > Campus.F(1.9)) continue;
                    // A pinned panel would block the type change, so it is unpinned first.
                    if (panel is FamilyInstance fi && fi.Pinned) fi.Pinned = false;
                    if (!panel.IsValidType(type.Id)) continue;
                    var changed = panel.ChangeTypeId(type.Id);
                    // ChangeTypeId returns InvalidElementId when the same element keeps its
                    // identity; otherwise the replacement element is the one labelled.
                    c.Mark(changed == ElementId.InvalidElementId ? panel : c.Doc.GetElement(changed), "行政主楼 · 门厅地弹玻璃双门");
                }
            }
            // One threshold and a plain handle per leaf, bundled as one mass.
            var parts = new Parts(c, "门厅门槛与不锈钢拉手", c.Mat("主楼 · 银灰阳极氧化铝", 159, 173, 172));
            // Four handle bars, a pair on either side of the centre line, each .83 tall from .82
            // up and set just in front of the glass line y.
            foreach (var x in new[] { -1.18, -.94, .94, 1.18 })
            {
                parts.Box(x - .025, y - .15, x + .025, y - .11, .82, .83);
            }
            // Threshold 4.24 wide and .025 thick, straddling the façade line.
            parts.Box(-2.12, y - .29, 2.12, y + .13, .002, .025);
            parts.Save();
        }

        // Layered façade along one edge: broad bands, caps, joints and vertical relief.
        private static void DressWing(double[] a, double[] b, bool longSide, bool reverse, Parts stone, Parts caps, Parts grid, Parts dark)
        {
            // Length of the edge; all strip positions below are measured along it.
            double len = Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2));
            // The front segments (both ends at y = 5) are treated as monumental.
            bool monumental = Math.Abs(a[1] - 5) < .001 && Math.Abs(b[1] - 5) < .001;
            // The number of divisions is about one per 1.5, with at least two. For
            // Plan[2]→Plan[3], len = √865 ≈ 29.4 gives 20; for the short Plan[1]→Plan[2], len ≈
            // 3.16 gives 2.
            int pilasters = monumental ? 6 : Math.Max(2, (int)Math.Round(len / 1.5));
            // E fixes the edge to a→b, so each call below only gives the bucket, span, offset,
            // depth, base height and height.
            Action<Parts,double,double,double,double,double,double> E = (p,s0,s1,off,d,z,h) => p.Edge(a,b,s0,s1,off,d,z,h);
            // These calls stack full-length bands: plinth, sill cap, mid cap, then joint, cornice
            // and parapet layers toward the 29.4 eaves.
            E(stone, 0, len, -.02, .22, 0, .65);
            E(caps, 0, len, .03, .33, 3.99, .21);
            E(caps, 0, len, .01, .31, 16.77, .26);
            E(dark, 0, len, .065, .09, 23.58, .19);
            E(caps, 0, len, -.11, .74, 23.77, .53);
            E(stone, 0, len, -.08, .49, 24.3, .47);
            E(caps, 0, len, -.08, .56, 27.5, .72);
            E(dark, 0, len, .08, .25, 28.22, .19);
            E(caps, 0, len, -.1, .66, 28.83, .58);
            // Continuous aluminium horizontals and frames on every bank.
            foreach (double z in new[] { 2.83, 7.85, 12.1, 16.05, 19.9, 23.0, 26.28 }) E(grid, 0, len, .06, .065, z, .075);
            // Loops over pilasters + 1 positions, including both ends.
            for (int i = 0; i <= pilasters; i++)
            {
                // Each vertical strip is .076 wide, clipped to [0, len] so that the end strips
                // stay on the edge.
                double s = len * i / pilasters, s0 = Math.Max(0, s - .038), s1 = Math.Min(len, s + .038);
                E(grid, s0, s1, .04, .1, .65, 23.02); E(grid, s0, s1, .04, .1, 24.75, 2.75);
                // Stone fins go at every division on monumental edges; elsewhere they go at even
                // divisions and the last one.
                if (monumental || i % 2 == 0 || i == pilasters)
                {
                    double s2 = monumental ? .53 : .3;
                    double p0 = Math.Max(0, s - s2), p1 = Math.Min(len, s + s2);
                    E(stone, p0, p1, .035, monumental ? .74 : .43, 17.02, 6.73);
                }
                // Wide parapet piers go at both ends and, on edges longer than 8, at every sixth
                // division.
                if (i == 0 || i == pilasters || (len > 8 && i % 6 == 0)) { double q0=Math.Max(0,s-.25),q1=Math.Min(len,s+.25); E(stone,q0,q1,0,.32,24.3,3.25); }
                if (longSide) { double side = reverse ? len - s : s; if (side > 12.3 && i % 2 == 0) E(stone, Math.Max(0,s-.16), Math.Min(len,s+.16), .02, .24, 4.2, 12.56); }
            }
            // On the flanks, two stone bands at 8.08 and 12.28 cover the same range as the low
            // fins: from 12.3 to the end, or mirrored when reverse is set.
            if (longSide)
            {
                double p0 = reverse ? 0: 12.3, p1 = reverse ? len - 12.3 : len;
                foreach (double z in new[] { 8.08, 12.28 }) E(stone, p0, p1, .03, .23, z, .39);
            }
        }

        /// <summary>
        /// Two mirrored curved canopies either side of the entry. Their posts and braces go into
        /// the caller's steel bucket, which this method does not save.
        /// </summary>
        private static void WalkwayCanopies(Campus c, Parts steel)
        {
            var champagne = c.Mat("主楼 · 阳极氧化香槟色铝板", 201, 158, 111);
            var ribbons = new Parts(c, "前场双翼 · 香槟砂色曲线雨篷", champagne);
            foreach (var side in new[] { -1, 1 })
            {
                var top = new List<XYZ>(); var bottom = new List<XYZ>();
                // t runs from 0 to 1 along the canopy: x moves out from 4.8 to 18.4, y curves from
                // 2.42 to -2.01, width swells to 2.46 at t = .5, and the top falls from 3.55 to
                // 3.16. lateral is the fraction of the width, applied in y.
                Func<double,double,double,XYZ> point = (t,lateral,lift) => { double r=4.8+13.6*t; double y=2.42-7.26*t+2.83*t*t; double thick=1.46+1.0*Math.Sin(t*Math.PI); return Campus.P(side*r,y+lateral*thick,3.55-.39*t+lift); };
                // Fifteen points along each long edge. The second edge is reversed and appended,
                // so the points form one closed outline of 30 points.
                for (int i=0;i<=14;i++){double t=i/14.0; top.Add(point(t,-.5,0));bottom.Add(point(t,.5,0));} bottom.Reverse(); top.AddRange(bottom);
                ribbons.Extrude(top,XYZ.BasisZ,.18);
                foreach (double t in new[] {.09,.46,.86})
                {
                    XYZ q=point(t,.15,0); XYZ foot=new XYZ(q.X,q.Y,Campus.F(.09));
                    // The post height is the gap from the foot to the canopy point, rescaled by
                    // .3048 before Extrude applies Campus.F, less .35, so the post stops below the
                    // canopy.
                    steel.Extrude(new[]{foot+Campus.P(-.078,-.078,0),foot+Campus.P(.078,-.078,0),foot+Campus.P(.078,.078,0),foot+Campus.P(-.078,.078,0)},XYZ.BasisZ,((q.Z-foot.Z)*.3048)-.35);
                    // Two braces per post rise from .42 below the canopy point to points on the
                    // ribbon on either side.
                    steel.Beam(q-XYZ.BasisZ*Campus.F(.42),point(t,-.34,0),.085,.105);steel.Beam(q-XYZ.BasisZ*Campus.F(.42),point(t,.37,0),.085,.105);
                }
            }
            ribbons.Save();
        }

        /// <summary>
        /// The roof is one footprint roof with a skylight opening, plus curb, glass and rib direct
        /// shapes over that opening.
        /// </summary>
        private static void Roof(Campus c, Material graphite, Material glass, Material charcoal, Material frame)
        {
            var seed = PlainSeed(Types<RoofType>(c));
            var type = LayerType(seed, "主楼 · 260 折板金属屋盖", graphite, .26);
            // Plan outline pushed outward by roughly half a unit to form the eaves overhang.
            var bay = new[] { new[] { -19.42, 4.52 }, new[] { 19.42, 4.52 }, new[] { 20.52, 8.11 }, new[] { 3.22, 32.52 }, new[] { -3.22, 32.52 }, new[] { -20.52, 8.11 } };
            var skylight = new[] { new[] { -3.6, 11.4 }, new[] { 1.85, 11.4 }, new[] { 4.04, 13.12 }, new[] { 2.0, 16.4 }, new[] { -2.0, 16.4 }, new[] { -4.06, 13.3 } };
            // One shared external footprint with an internal opening reads as a continuous hexagonal roof.
            var footprint = new ModelCurveArray();
            var roofLevel = c.Levels[7];
            // Level 7 is the roof level at 29.4. The method throws instead of creating a roof
            // without a valid level or type.
            if (roofLevel == null || !roofLevel.IsValidObject || type == null || !type.IsValidObject) throw new InvalidOperationException("主楼屋顶的屋面标高或类型无效。");
            var loops = Outline(bay, 29.4);
            // The skylight loop is reversed and added to the same curve array, so the roof gets it
            // as an inner opening.
            foreach (Curve curve in Outline(skylight.Reverse().ToArray(), 29.4)) loops.Append(curve);
            var roof = c.Doc.Create.NewFootPrintRoof(loops, roofLevel, type, out footprint);
            // Only the outer edges define a low slope.
            foreach (ModelCurve line in footprint)
            {
                var start = line.GeometryCurve.GetEndPoint(0);
                // An edge counts as outer when its start point matches a bay vertex. Those edges
                // get a 4 degree slope; the opening edges stay flat.
                if (bay.Any(v => Math.Abs(Campus.F(v[0]) - start.X) < 1e-5 && Math.Abs(Campus.F(v[1]) - start.Y) < 1e-5)) { roof.set_DefinesSlope(line, true); roof.set_SlopeAngle(line, 4 * Math.PI / 180); }
            }
            c.Mark(roof, "行政主楼 · 六向低坡折板屋盖含中庭天窗洞口，檐口标高 29.40 m");
            // Skylight curb, glazing and ribs are placed without a duplicate glass host.
            var curbParts = new Parts(c, "天窗基座与包边", charcoal);
            var skyParts = new Parts(c, "六面折角采光顶", glass);
            var ribParts = new Parts(c, "天窗铝合金龙骨", frame);
            // Shared apex above the middle of the skylight; every glass facet and corner rib meets
            // here.
            var apex = Campus.P(0, 13.55, 31.18);
            for (int i = 0; i < skylight.Length; i++)
            {
                var a = skylight[i]; var b = skylight[(i + 1) % skylight.Length];
                double len = Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2));
                curbParts.Edge(a, b, 0, len, -.08, .17, 29.61, .98); ribParts.Edge(a, b, 0, len, -.09, .19, 30.56, .11);
                var pa = Campus.P(a[0], a[1], 30.65); var pb = Campus.P(b[0], b[1], 30.65);
                // Each facet is a triangle from one curb edge to the apex, thickened .045
                // vertically.
                skyParts.Extrude(new[] { pa, pb, apex }, XYZ.BasisZ, .045);
                ribParts.Beam(pa, apex, .083, .089);
                // A lighter rib runs from each edge midpoint to the apex, in addition to the
                // corner rib.
                var mid = (pa + pb) / 2; ribParts.Beam(mid, apex, .045, .067);
            }
            curbParts.Save(); skyParts.Save(); ribParts.Save();
        }

        // Shared raised troughs and varied evergreens, provided as visual 3D entourage.
        private static void Planter(double x0, double y0, double x1, double y1, double z, Parts bed, Parts earth, Parts herbs, Parts shrubs, int seed)
        {
            // A fixed seed per planter makes the layout repeat on every run. The order of the
            // NextDouble calls below is part of that layout.
            var rng = new Random(seed);
            bed.Box(x0, y0, x1, y1, z, .34);
            earth.Box(x0 + .09, y0 + .08, x1 - .09, y1 - .08, z + .34, .045);
            // About one plant per .78 of length, truncated. The front planter, 12 long, gets 15.
            int count = (int)((x1 - x0) / .78);
            for (int i = 0; i < count; i++)
            {
                // Plants sit at evenly spaced bay centres. y varies by up to ±.13 from the planter
                // centreline.
                double x = x0 + (i + .5) * (x1 - x0) / count, y = (y0 + y1) * .5 + (rng.NextDouble() - .5) * .26;
                double diameter = .31 + rng.NextDouble() * .17, height = .43 + rng.NextDouble() * .42;
                // Every third plant goes in the grey-green bucket and the rest in the myrtle
                // bucket.
                var plant = i % 3 == 0 ? herbs : shrubs;
                plant.Bush(x, y, z + .38, diameter, height, rng.NextDouble());
                // Even-numbered plants get a smaller grey-green companion offset .18 in x and y.
                if (i % 2 == 0) herbs.Bush(x + .18, y + .18, z + .38, diameter * .62, height * .73, rng.NextDouble());
            }
        }
    }
}
