// Stand-in of Revit 2020's API (curtain grids, panels and mullions): see README.md.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class PanelType : FamilySymbol
    {
        protected override void Define()
        {
            base.Define();
            if (Family == null || Family.Definition == null) Add(BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId, ParameterType.Material);
        }
    }

    public class MullionType : FamilySymbol { }

    public class Mullion : FamilyInstance
    {
        public override GeometryElement get_Geometry(Options options)
        {
            var wall = (Wall)Host; var seg = Get<Line>("Segment");
            XYZ a = seg.GetEndPoint(0), b = seg.GetEndPoint(1), dir = (b - a).Normalize();
            XYZ across = Math.Abs(dir.Z) > .5 ? (wall.End(1) - wall.End(0)).Normalize() : XYZ.BasisZ;
            XYZ depth = dir.CrossProduct(across).Normalize() * (.5 / 3.0 / 2);
            across = across * (.16 / 2);
            var pts = new[] { a - across - depth, a + across - depth, a + across + depth, a - across + depth };
            var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(pts[i], pts[(i + 1) % 4])).ToList());
            return new GeometryElement(new GeometryObject[] { Solid.Extrude(new List<CurveLoop> { loop }, dir, seg.Length, ElementId.InvalidElementId) });
        }
        internal override void Apply(Transform t) { }
    }

    /// <summary>A curtain panel: one cell of its wall's grid, showing its type's family or a plain glazed plate.</summary>
    public class Panel : FamilyInstance
    {
        internal Wall Wall { get { return (Wall)Host; } }
        public override Transform GetTransform()
        {
            var c = Get<double[]>("Cell"); var w = Wall;
            XYZ a = w.End(0), dir = (w.End(1) - a).Normalize();
            var t = Transform.Identity;
            t.BasisX = dir; t.BasisY = XYZ.BasisZ.CrossProduct(dir); t.BasisZ = XYZ.BasisZ;
            t.Origin = new XYZ(a.X, a.Y, w.Bottom) + dir * ((c[0] + c[1]) / 2) + XYZ.BasisZ * ((c[2] + c[3]) / 2);
            return t;
        }
        public override GeometryElement get_Geometry(Options options)
        {
            var symbol = Symbol;
            if (symbol.Family != null && symbol.Family.Definition != null) return base.get_Geometry(options);
            var c = Get<double[]>("Cell"); double hw = (c[1] - c[0]) / 2, hh = (c[3] - c[2]) / 2, d = 1 / 24.0;
            var pts = new[] { new XYZ(-hw, -d, -hh), new XYZ(hw, -d, -hh), new XYZ(hw, d, -hh), new XYZ(-hw, d, -hh) };
            var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(pts[i], pts[(i + 1) % 4])).ToList());
            var material = symbol.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
            var plate = Solid.Extrude(new List<CurveLoop> { loop }, XYZ.BasisZ, 2 * hh, material == null ? ElementId.InvalidElementId : material.AsElementId());
            return new GeometryElement(new GeometryObject[] { plate.Transformed(GetTransform()) });
        }
        internal override void Apply(Transform t) { }
    }

    public class CurtainGridLine : Element
    {
        internal Wall Wall { get { return (Wall)Doc.GetElement(Get<ElementId>("Host")); } }
        public bool IsUGridLine { get { return Get<bool>("U"); } }
        /// <summary>U lines run horizontally at a height above the wall's base; V lines stand at a distance along it.</summary>
        public Curve FullCurve
        {
            get
            {
                var w = Wall; double at = Get<double>("At");
                XYZ a = w.End(0), b = w.End(1), dir = (b - a).Normalize(), low = new XYZ(a.X, a.Y, w.Bottom);
                if (IsUGridLine) return Line.CreateBound(low + XYZ.BasisZ * at, new XYZ(b.X, b.Y, w.Bottom) + XYZ.BasisZ * at);
                return Line.CreateBound(low + dir * at, low + dir * at + XYZ.BasisZ * (w.Top - w.Bottom));
            }
        }
        public CurveArray ExistingSegmentCurves { get { var a = new CurveArray(); a.Append(FullCurve); return a; } }
        public void AddMullions(Curve segment, MullionType type, bool oneSegmentOnly)
        {
            if (!type.IsActive) type.Activate();
            var m = Doc.Add(new Mullion { Cat = BuiltInCategory.OST_CurtainWallMullions });
            m.Set("Type", type.Id); m.Set("Host", Wall.Id); m.Set("Segment", FullCurve); m.Set("Line", Id);
        }
        internal override IEnumerable<ElementId> Dependents() { return Doc.All().OfType<Mullion>().Where(m => m.Get<ElementId>("Line") == Id).Select(m => m.Id); }
    }

    public class CurtainGrid
    {
        private readonly Wall wall;
        internal CurtainGrid(Wall w) { wall = w; }
        private IEnumerable<CurtainGridLine> Lines { get { return wall.Doc.All().OfType<CurtainGridLine>().Where(l => l.Get<ElementId>("Host") == wall.Id); } }
        public ICollection<ElementId> GetUGridLineIds() { return Lines.Where(l => l.IsUGridLine).Select(l => l.Id).ToList(); }
        public ICollection<ElementId> GetVGridLineIds() { return Lines.Where(l => !l.IsUGridLine).Select(l => l.Id).ToList(); }
        public ICollection<ElementId> GetPanelIds() { Cells(); return Panels().Select(p => p.Id).ToList(); }
        public ICollection<ElementId> GetMullionIds() { return wall.Doc.All().OfType<Mullion>().Where(m => m.Get<ElementId>("Host") == wall.Id).Select(m => m.Id).ToList(); }
        private IEnumerable<Panel> Panels() { return wall.Doc.All().OfType<Panel>().Where(p => p.Get<ElementId>("Host") == wall.Id); }

        public CurtainGridLine AddGridLine(bool isUGridLine, XYZ position, bool oneSegmentOnly)
        {
            XYZ a = wall.End(0), dir = (wall.End(1) - a).Normalize();
            double at = isUGridLine ? position.Z - wall.Bottom : (position - a).DotProduct(dir);
            double limit = isUGridLine ? wall.Top - wall.Bottom : wall.End(0).DistanceTo(wall.End(1));
            if (at <= 1e-6 || at >= limit - 1e-6) throw new ArgumentException("The point is not inside the curtain grid.");
            var line = wall.Doc.Add(new CurtainGridLine()); line.Set("Host", wall.Id); line.Set("U", isUGridLine); line.Set("At", at);
            Cells();
            return line;
        }

        /// <summary>Keeps one panel per cell: cells split by the grid lines get new panels.</summary>
        private void Cells()
        {
            double length = wall.End(0).DistanceTo(wall.End(1)), height = wall.Top - wall.Bottom;
            var us = new[] { 0.0, height }.Concat(Lines.Where(l => l.IsUGridLine).Select(l => l.Get<double>("At"))).Distinct().OrderBy(x => x).ToList();
            var vs = new[] { 0.0, length }.Concat(Lines.Where(l => !l.IsUGridLine).Select(l => l.Get<double>("At"))).Distinct().OrderBy(x => x).ToList();
            var wanted = new List<double[]>();
            for (int i = 0; i + 1 < vs.Count; i++) for (int j = 0; j + 1 < us.Count; j++) wanted.Add(new[] { vs[i], vs[i + 1], us[j], us[j + 1] });
            var existing = Panels().ToList();
            bool same = existing.Count == wanted.Count && wanted.All(c => existing.Any(p => p.Get<double[]>("Cell").SequenceEqual(c)));
            if (same || !wall.Doc.IsModifiable) return;
            foreach (var p in existing.Where(p => !wanted.Any(c => p.Get<double[]>("Cell").SequenceEqual(c)))) wall.Doc.Delete(p.Id);
            var panelType = wall.WallType.get_Parameter(BuiltInParameter.AUTO_PANEL_WALL).AsElementId();
            foreach (var c in wanted.Where(c => !existing.Any(p => p.Get<double[]>("Cell").SequenceEqual(c))))
            {
                var p = wall.Doc.Add(new Panel { Cat = BuiltInCategory.OST_CurtainWallPanels });
                p.Set("Type", panelType); p.Set("Host", wall.Id); p.Set("Cell", c); p.Set("LevelId", wall.LevelId);
            }
        }

        public Element ChangePanelType(Element panel, ElementType newSymbol)
        {
            panel.ChangeTypeId(newSymbol.Id); return panel;
        }
    }
}
