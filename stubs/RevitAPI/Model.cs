// Stand-in of Revit 2020's API (levels, grids, materials, host elements, joins, dimensions): see README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; } public byte Green { get; } public byte Blue { get; }
        public override bool Equals(object o) { return o is Color c && c.Red == Red && c.Green == Green && c.Blue == Blue; }
        public override int GetHashCode() { return Red << 16 | Green << 8 | Blue; }
    }

    public class Material : Element
    {
        public static ElementId Create(Document document, string name)
        {
            if (new FilteredElementCollector(document).OfClass(typeof(Material)).Any(m => m.Name == name)) throw new ArgumentException("The material name is in use.");
            var m = document.Add(new Material { Cat = BuiltInCategory.OST_Materials }); m.Name = name; return m.Id;
        }
        public Color Color { get { return Get<Color>("Color") ?? new Color(127, 127, 127); } set { Set("Color", value); } }
        public int Transparency { get { return Get<int>("Transparency"); } set { Set("Transparency", value); } }
        public int Shininess { get { return Get<int>("Shininess"); } set { Set("Shininess", value); } }
    }

    public class Level : Element
    {
        public static Level Create(Document document, double elevation)
        {
            var l = document.Add(new Level { Cat = BuiltInCategory.OST_Levels }); l.Set("Elevation", elevation); l.Name = "Level " + l.IdValue; return l;
        }
        public double Elevation { get { return Get<double>("Elevation"); } }
    }

    public class Grid : Element
    {
        public static Grid Create(Document document, Line line)
        {
            var g = document.Add(new Grid { Cat = BuiltInCategory.OST_Grids }); g.Set("Curve", line); return g;
        }
        public Curve Curve { get { return Get<Curve>("Curve"); } }
    }

    public class SketchPlane : Element
    {
        public static SketchPlane Create(Document document, Plane plane) { var s = document.Add(new SketchPlane()); s.Set("Plane", plane); return s; }
        public Plane GetPlane() { return Get<Plane>("Plane"); }
    }

    public class ReferenceArray : IEnumerable
    {
        internal readonly List<Reference> Items = new List<Reference>();
        public void Append(Reference r) { Items.Add(r); }
        public int Size { get { return Items.Count; } }
        public Reference this[int i] { get { return Items[i]; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class ReferenceArrayArray : IEnumerable
    {
        internal readonly List<ReferenceArray> Items = new List<ReferenceArray>();
        public void Append(ReferenceArray r) { Items.Add(r); }
        public int Size { get { return Items.Count; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class ElementArray : IEnumerable
    {
        internal readonly List<Element> Items;
        internal ElementArray(IEnumerable<Element> items) { Items = items.ToList(); }
        public int Size { get { return Items.Count; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class CurveElement : Element
    {
        public Curve GeometryCurve
        {
            get { var c = Get<Curve>("Curve"); if (c == null) return null; c = c.CreateTransformed(Transform.Identity); c.Reference = Ref("curve", this); return c; }
            set { Set("Curve", value); }
        }
        public void ChangeToReferenceLine() { Set("RefLine", true); }
        internal override void Apply(Transform t) { Set("Curve", Get<Curve>("Curve").CreateTransformed(t)); }
    }

    public class ModelCurve : CurveElement { }

    public class ModelCurveArray : IEnumerable
    {
        internal readonly List<ModelCurve> Items = new List<ModelCurve>();
        public void Append(ModelCurve c) { Items.Add(c); }
        public int Size { get { return Items.Count; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId) { Width = width; Function = function; MaterialId = materialId; }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public class CompoundStructure
    {
        private List<CompoundStructureLayer> layers;
        internal CompoundStructure(IEnumerable<CompoundStructureLayer> l) { layers = l.Select(x => new CompoundStructureLayer(x.Width, x.Function, x.MaterialId)).ToList(); }
        public IList<CompoundStructureLayer> GetLayers() { return new CompoundStructure(layers).layers; }
        public void SetLayers(IList<CompoundStructureLayer> l) { layers = new CompoundStructure(l).layers; }
        public int LayerCount { get { return layers.Count; } }
        public double GetWidth() { return layers.Sum(l => l.Width); }
        /// <summary>
        /// Always true in this stub; Revit returns false when the structure varies vertically, as
        /// with regions or sweeps.
        /// </summary>
        public bool IsVerticallyHomogeneous() { return true; }
        internal CompoundStructure Copy() { return new CompoundStructure(layers); }
    }

    public class HostObjAttributes : ElementType
    {
        public CompoundStructure GetCompoundStructure() { var c = Get<CompoundStructure>("Structure"); return c == null ? null : c.Copy(); }
        public void SetCompoundStructure(CompoundStructure structure) { Set("Structure", structure.Copy()); }
        internal double Thickness { get { var c = Get<CompoundStructure>("Structure"); return c == null ? 0 : c.GetWidth(); } }
    }

    public class WallType : HostObjAttributes
    {
        public WallKind Kind { get { return Get<WallKind>("Kind"); } }
        public double Width { get { return Thickness; } }
        protected override void Define()
        {
            base.Define();
            if (Kind != WallKind.Curtain) return;
            Add(BuiltInParameter.SPACING_LAYOUT_VERT, StorageType.Integer, ParameterType.Integer);
            Add(BuiltInParameter.SPACING_LAYOUT_HORIZ, StorageType.Integer, ParameterType.Integer);
            Add(BuiltInParameter.AUTO_PANEL_WALL, StorageType.ElementId);
            foreach (var p in new[] { BuiltInParameter.AUTO_MULLION_INTERIOR_GRID1, BuiltInParameter.AUTO_MULLION_INTERIOR_GRID2, BuiltInParameter.AUTO_MULLION_BORDER1_GRID1,
                BuiltInParameter.AUTO_MULLION_BORDER1_GRID2, BuiltInParameter.AUTO_MULLION_BORDER2_GRID1, BuiltInParameter.AUTO_MULLION_BORDER2_GRID2 })
                Add(p, StorageType.ElementId);
        }
    }

    /// <summary>
    /// Fixed at false here, while Revit reports true for foundation slab types.
    /// </summary>
    public class FloorType : HostObjAttributes { public bool IsFoundationSlab { get { return false; } } }
    public class RoofType : HostObjAttributes { }

    /// <summary>An element with a type, placed on a level.</summary>
    public class HostObject : Element
    {
        public override ElementId GetTypeId() { return Get<ElementId>("Type") ?? ElementId.InvalidElementId; }
        internal HostObjAttributes HostType { get { return (HostObjAttributes)Doc.GetElement(GetTypeId()); } }
        internal Level Level { get { return Doc.GetElement(LevelId) as Level; } }
        internal static Solid Slab(IList<CurveLoop> loops, double top, double thickness, ElementId material)
        {
            var t = Transform.CreateTranslation(new XYZ(0, 0, top - thickness - loops[0].First().GetEndPoint(0).Z));
            return Solid.Extrude(loops.Select(l => CurveLoop.Create(l.Select(c => c.CreateTransformed(t)).ToList())).ToList(), XYZ.BasisZ, thickness, material);
        }
        internal ElementId LayerMaterial()
        {
            var s = HostType.GetCompoundStructure();
            return s == null || s.LayerCount == 0 ? ElementId.InvalidElementId : s.GetLayers()[0].MaterialId;
        }
        internal GeometryElement Referenced(Solid s)
        {
            int i = 0; foreach (Face f in s.Faces) f.Reference = Ref("face:" + i++, f);
            return new GeometryElement(new GeometryObject[] { s });
        }
    }

    public class LocationCurve : Location
    {
        private readonly Wall wall;
        internal LocationCurve(Wall w) { wall = w; }
        public Curve Curve { get { return wall.Get<Curve>("Curve"); } set { wall.Set("Curve", value); } }
        /// <summary>Walls joined at an end: their location ends meet there, both ends allow joins and their heights touch.</summary>
        public ElementArray get_ElementsAtJoin(int end)
        {
            return new ElementArray(wall.Joined(end));
        }
    }

    public class Wall : HostObject
    {
        internal const double Touch = 1e-4;
        /// <summary>
        /// The flip and structural arguments are ignored in this stub; in Revit they flip the
        /// wall's orientation and mark the wall as structural.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (!(document.GetElement(wallTypeId) is WallType type) || !(document.GetElement(levelId) is Level)) throw new ArgumentException("Invalid wall type or level.");
            var w = document.Add(new Wall { Cat = BuiltInCategory.OST_Walls });
            w.Set("Curve", curve); w.Set("Type", wallTypeId); w.Set("LevelId", levelId); w.Set("Height", height); w.Set("Offset", offset);
            w.Set("Allow0", true); w.Set("Allow1", true);
            return w;
        }
        public WallType WallType { get { return (WallType)HostType; } }
        public double Width { get { return WallType.Width; } }
        public override Location Location { get { return new LocationCurve(this); } }
        public CurtainGrid CurtainGrid { get { return WallType.Kind == WallKind.Curtain ? new CurtainGrid(this) : null; } }
        internal double Bottom { get { return Level.Elevation + Get<double>("Offset"); } }
        internal double Top { get { return Bottom + Get<double>("Height"); } }
        internal Curve Path { get { return Get<Curve>("Curve"); } }
        internal XYZ End(int i) { return Path.GetEndPoint(i); }
        internal IEnumerable<Wall> Joined(int end)
        {
            if (!Get<bool>("Allow" + end)) return Enumerable.Empty<Wall>();
            XYZ p = End(end);
            return Doc.All().OfType<Wall>().Where(w => w != this && Math.Min(w.Top, Top) - Math.Max(w.Bottom, Bottom) > -Touch &&
                Enumerable.Range(0, 2).Any(j => w.Get<bool>("Allow" + j) && Flat(w.End(j)).DistanceTo(Flat(p)) < Touch)).ToList();
        }
        private static XYZ Flat(XYZ p) { return new XYZ(p.X, p.Y, 0); }
        /// <summary>The wall's body: its location line widened by the type's width, from base to top.</summary>
        internal Solid Body()
        {
            XYZ a = Flat(End(0)), b = Flat(End(1));
            double w = Math.Max(Width, .01) / 2;
            XYZ side = (b - a).Normalize().CrossProduct(XYZ.BasisZ) * w, lift = new XYZ(0, 0, Bottom);
            var pts = new[] { a - side + lift, b - side + lift, b + side + lift, a + side + lift };
            var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(pts[i], pts[(i + 1) % 4])).ToList());
            return Solid.Extrude(new List<CurveLoop> { loop }, XYZ.BasisZ, Get<double>("Height"), LayerMaterial());
        }
        /// <summary>
        /// The solid here is one box around the straight line between the two ends. It ignores
        /// arcs, joins, openings and all layers but the first, whose material it takes. Revit's
        /// wall geometry follows the curve, is cleaned up at joins and is cut by openings.
        /// </summary>
        public override GeometryElement get_Geometry(Options options)
        {
            if (WallType.Kind == WallKind.Curtain) return new GeometryElement(new GeometryObject[0]);
            var body = Body(); XYZ dir = (End(1) - End(0)).Normalize(); int i = 0;
            // End faces are referenced by the wall end they close, so an alignment can follow that end.
            foreach (Face f in body.Faces)
            {
                double along = f is PlanarFace p ? p.FaceNormal.DotProduct(dir) : 0;
                f.Reference = Ref(along > .999 ? "end:1" : along < -.999 ? "end:0" : "face:" + i, f); i++;
            }
            return new GeometryElement(new GeometryObject[] { body });
        }
        internal override BoundingBoxXYZ Box() { return Bounds(Body().Vertices().ToList()); }
        internal override void Apply(Transform t) { Set("Curve", Path.CreateTransformed(t)); }
        internal override IEnumerable<ElementId> Dependents()
        {
            return Doc.All().Where(e => (e is FamilyInstance f && f.Get<ElementId>("Host") == Id)).Select(e => e.Id);
        }
    }

    public static class WallUtils
    {
        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) { return wall.Get<bool>("Allow" + end); }
        public static void AllowWallJoinAtEnd(Wall wall, int end) { wall.Set("Allow" + end, true); }
        public static void DisallowWallJoinAtEnd(Wall wall, int end) { wall.Set("Allow" + end, false); }
    }

    public class Floor : HostObject
    {
        public FloorType FloorType { get { return (FloorType)HostType; } }
        protected override void Define()
        {
            base.Define();
            Add(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, ParameterType.Length);
        }
        internal IList<CurveLoop> Loops { get { return Get<IList<CurveLoop>>("Loops"); } }
        public override GeometryElement get_Geometry(Options options)
        {
            double top = Level.Elevation + get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble();
            return Referenced(Slab(Loops, top, HostType.Thickness, LayerMaterial()));
        }
    }

    public class Opening : Element { }

    public class RoofBase : HostObject
    {
        internal IList<CurveLoop> Loops { get { return Get<IList<CurveLoop>>("Loops"); } }
        public RoofType RoofType { get { return (RoofType)HostType; } }
        /// <summary>
        /// Always a flat slab of the type's thickness resting on the level. Slopes stored through
        /// set_DefinesSlope and set_SlopeAngle never change this shape, whereas Revit slopes the
        /// roof faces from the edges that define slope.
        /// </summary>
        public override GeometryElement get_Geometry(Options options)
        {
            return Referenced(Slab(Loops, Level.Elevation + HostType.Thickness, HostType.Thickness, LayerMaterial()));
        }
    }

    public class FootPrintRoof : RoofBase
    {
        public void set_DefinesSlope(ModelCurve curve, bool value) { Set("Slope:" + curve.IdValue, value); }
        public void set_SlopeAngle(ModelCurve curve, double value) { Set("Angle:" + curve.IdValue, value); }
    }

    namespace Architecture
    {
        public class TopographySurface : Element
        {
            public static TopographySurface Create(Document document, IList<XYZ> points)
            {
                if (points.Count < 3) throw new ArgumentException("At least three points are needed.");
                var t = document.Add(new TopographySurface { Cat = BuiltInCategory.OST_Topography }); t.Set("Points", points.ToList()); return t;
            }
            public ElementId MaterialId { get { return Get<ElementId>("Material") ?? ElementId.InvalidElementId; } set { Set("Material", value); } }
            public IList<XYZ> GetPoints() { return Get<List<XYZ>>("Points").ToList(); }
            internal override BoundingBoxXYZ Box() { return Bounds(GetPoints()); }
        }
    }

    public class DirectShape : Element
    {
        public static bool IsValidCategoryId(ElementId categoryId, Document document)
        {
            var c = (BuiltInCategory)categoryId.IntegerValue;
            return c != BuiltInCategory.OST_Entourage && c != BuiltInCategory.OST_CurtainWallPanels && Enum.IsDefined(typeof(BuiltInCategory), c);
        }
        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (!IsValidCategoryId(categoryId, document)) throw new ArgumentException("The category is not valid for a DirectShape.");
            return document.Add(new DirectShape { Cat = (BuiltInCategory)categoryId.IntegerValue });
        }
        public string ApplicationId { get { return Get<string>("AppId"); } set { Set("AppId", value); } }
        public string ApplicationDataId { get { return Get<string>("AppDataId"); } set { Set("AppDataId", value); } }
        /// <summary>
        /// Only solids are kept, and curves, meshes and other geometry objects are silently
        /// dropped; Revit's DirectShape also accepts those.
        /// </summary>
        public void SetShape(IList<GeometryObject> shape) { Set("Shape", shape.OfType<Solid>().Select(s => SolidUtils.Clone(s)).ToList()); }
        public override GeometryElement get_Geometry(Options options)
        {
            var solids = (Get<List<Solid>>("Shape") ?? new List<Solid>()).Select(SolidUtils.Clone).ToList();
            for (int i = 0; i < solids.Count; i++) { int k = 0; foreach (Face f in solids[i].Faces) f.Reference = Ref("face:" + i + ":" + k++, f); }
            return new GeometryElement(solids.Cast<GeometryObject>());
        }
        internal override void Apply(Transform t) { Set("Shape", Get<List<Solid>>("Shape").Select(s => SolidUtils.CreateTransformed(s, t)).ToList()); }
    }

    public class Dimension : Element
    {
        public ReferenceArray References { get { var a = new ReferenceArray(); foreach (var r in Get<List<Reference>>("Refs")) a.Append(r); return a; } }
        public bool IsLocked { get { return Get<bool>("Locked"); } set { Set("Locked", value); } }
        public FamilyParameter FamilyLabel { get { return Get<FamilyParameter>("Label"); } set { Set("Label", value); } }
        internal static Dimension Make(Document d, IEnumerable<Reference> refs, bool locked)
        {
            var dim = d.Add(new Dimension { Cat = BuiltInCategory.OST_Dimensions });
            dim.Set("Refs", refs.ToList()); dim.Set("Locked", locked); return dim;
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            var e = document.GetElement(elementId);
            e.Apply(Transform.CreateTranslation(translation));
            // A locked alignment keeps the aligned wall end on the moved element: that end follows along its own line.
            foreach (var dim in document.All().OfType<Dimension>().Where(x => x.IsLocked && x.Get<List<Reference>>("Refs").Count == 2 && x.Get<List<Reference>>("Refs")[0].ElementId == elementId))
            {
                var target = dim.Get<List<Reference>>("Refs")[1];
                if (!(document.GetElement(target.ElementId) is Wall side) || !target.Tag.StartsWith("end:")) continue;
                int end = int.Parse(target.Tag.Substring(4));
                // Only the part of the move along the wall's own line counts. For example, moving
                // by (3, 4, 0) shifts the end of a wall running along X by 3 and keeps the wall on
                // its line.
                XYZ a = side.End(0), b = side.End(1), dir = (b - a).Normalize(), shift = dir * translation.DotProduct(dir);
                side.Set("Curve", end == 0 ? Line.CreateBound(a + shift, b) : Line.CreateBound(a, b + shift));
            }
        }
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            document.GetElement(elementId).Apply(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.GetEndPoint(0)));
        }
    }
}
