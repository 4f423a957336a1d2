// Stand-in of Revit 2020's API (what a new project or family document holds): see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    internal static class DefaultContent
    {
        private static CompoundStructure Layer(double width, ElementId material)
        {
            return new CompoundStructure(new[] { new CompoundStructureLayer(width, MaterialFunctionAssignment.Structure, material) });
        }
        private static T Type<T>(Document d, string name, BuiltInCategory cat) where T : ElementType, new()
        {
            var t = d.Add(new T { Cat = cat }); t.Name = name; return t;
        }
        private static Family Family(Document d, string name, BuiltInCategory cat, FamilyPlacementType placement, Document definition)
        {
            var f = d.Add(new Family()); f.Name = name; f.Set("FamilyCat", cat); f.Set("Placement", placement); f.Set("Definition", definition); return f;
        }
        private static T Symbol<T>(Document d, Family f, string name, Dictionary<string, object> values = null) where T : FamilySymbol, new()
        {
            var s = Type<T>(d, name, f.Get<BuiltInCategory>("FamilyCat")); s.Set("Family", f.Id);
            if (values != null) foreach (var kv in values) s.Set(kv.Key, kv.Value);
            return s;
        }

        /// <summary>The imperial default project: the datum, types and families that the code looks for.</summary>
        public static Document Project(Application app)
        {
            var d = new Document(app, false, "Project1");
            return d.Implicitly(() =>
            {
                d.Add(new ProjectInformation { Cat = BuiltInCategory.OST_ProjectInformation });
                d.Add(new ProjectLocation());
                d.Add(new Element { Cat = BuiltInCategory.OST_ProjectBasePoint });
                StartingViewSettings.GetStartingViewSettings(d);
                Type<ViewFamilyType>(d, "Floor Plan", BuiltInCategory.INVALID).Set("ViewFamily", ViewFamily.FloorPlan);
                Type<ViewFamilyType>(d, "3D View", BuiltInCategory.INVALID).Set("ViewFamily", ViewFamily.ThreeDimensional);
                foreach (var e in new[] { 0.0, 10.0 })
                {
                    var l = Level.Create(d, e); l.Name = e == 0 ? "Level 1" : "Level 2";
                    ViewPlan.Create(d, ElementId.InvalidElementId, l.Id);
                }
                var glass = (Material)d.GetElement(Material.Create(d, "Glass")); glass.Transparency = 80;
                var plain = Material.Create(d, "Default Wall");
                var wall = Type<WallType>(d, "Generic - 8\"", BuiltInCategory.OST_Walls); wall.Set("Kind", WallKind.Basic); wall.Set("Structure", Layer(8 / 12.0, plain));
                var floor = Type<FloorType>(d, "Generic 12\"", BuiltInCategory.OST_Floors); floor.Set("Structure", Layer(1, plain));
                var roof = Type<RoofType>(d, "Generic - 12\"", BuiltInCategory.OST_Roofs); roof.Set("Structure", Layer(1, plain));
                var panels = Family(d, "System Panel", BuiltInCategory.OST_CurtainWallPanels, FamilyPlacementType.Invalid, null);
                var panel = Symbol<PanelType>(d, panels, "Glazed"); panel.Set("p:" + BuiltInParameter.MATERIAL_ID_PARAM, glass.Id);
                var mullions = Family(d, "Rectangular Mullion", BuiltInCategory.OST_CurtainWallMullions, FamilyPlacementType.Invalid, null);
                var mullion = Symbol<MullionType>(d, mullions, "2.5\" x 5\" rectangular");
                var curtain = Type<WallType>(d, "Curtain Wall 1", BuiltInCategory.OST_Walls); curtain.Set("Kind", WallKind.Curtain);
                curtain.Set("p:" + BuiltInParameter.SPACING_LAYOUT_VERT, 0); curtain.Set("p:" + BuiltInParameter.SPACING_LAYOUT_HORIZ, 0);
                curtain.Set("p:" + BuiltInParameter.AUTO_PANEL_WALL, panel.Id);
                foreach (var p in new[] { BuiltInParameter.AUTO_MULLION_INTERIOR_GRID1, BuiltInParameter.AUTO_MULLION_INTERIOR_GRID2, BuiltInParameter.AUTO_MULLION_BORDER1_GRID1,
                    BuiltInParameter.AUTO_MULLION_BORDER1_GRID2, BuiltInParameter.AUTO_MULLION_BORDER2_GRID1, BuiltInParameter.AUTO_MULLION_BORDER2_GRID2 })
                    curtain.Set("p:" + p, ElementId.InvalidElementId);
                var empty = new Document(app, true, "Hosted");
                Symbol<FamilySymbol>(d, Family(d, "Single-Flush", BuiltInCategory.OST_Doors, FamilyPlacementType.OneLevelBasedHosted, empty), "36\" x 84\"");
                var window = Family(d, "Fixed", BuiltInCategory.OST_Windows, FamilyPlacementType.OneLevelBasedHosted, empty);
                Symbol<FamilySymbol>(d, window, "36\" x 48\"", new Dictionary<string, object> { { "Sized", true }, { "p:" + BuiltInParameter.WINDOW_WIDTH, 3.0 }, { "p:" + BuiltInParameter.WINDOW_HEIGHT, 4.0 }, { "p:Glass Pane Material", glass.Id } });
                empty.Implicitly(() => empty.Add(new FamilyData()));
                empty.Implicitly(() => { empty.OwnerFamily = empty.Add(new Family()); return empty.FamilyManager.AddParameter("Glass Pane Material", BuiltInParameterGroup.PG_MATERIALS, ParameterType.Material, false); });
                return d;
            });
        }

        /// <summary>A family document as its template's placeholder text names it ("category=OST_..." and "adaptive=true").</summary>
        public static Document Family(Application app, string template, string name)
        {
            var cat = BuiltInCategory.OST_GenericModel; bool adaptive = false;
            foreach (var line in template.Split('\n').Select(l => l.Trim()))
            {
                if (line.StartsWith("category=")) cat = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), line.Substring(9));
                if (line == "adaptive=true") adaptive = true;
            }
            var d = new Document(app, true, "Family" + (++count));
            return d.Implicitly(() =>
            {
                d.Add(new FamilyData());
                var owner = d.Add(new Family()); owner.Name = d.Title; owner.Set("FamilyCat", cat);
                owner.Set("Placement", adaptive ? FamilyPlacementType.Adaptive : cat == BuiltInCategory.OST_CurtainWallPanels ? FamilyPlacementType.CurveBased : FamilyPlacementType.OneLevelBased);
                d.OwnerFamily = owner;
                var level = Level.Create(d, 0); level.Name = "Ref. Level";
                ViewPlan.Create(d, ElementId.InvalidElementId, level.Id);
                foreach (var dir in new[] { XYZ.BasisX, -XYZ.BasisX, XYZ.BasisY, -XYZ.BasisY })
                {
                    var v = View.Make<ViewSection>(d, ViewType.Elevation, -dir, XYZ.BasisZ); v.Name = "Elevation " + dir;
                }
                return d;
            });
        }
        private static int count;
    }
}
