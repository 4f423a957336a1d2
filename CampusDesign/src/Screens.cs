/*
 * Builds two curtain-panel families for a perforated outer screen and then places them on curtain
 * walls in the project. Prepare first loads a small probe into a throwaway panel family and places
 * it on temporary walls inside a rolled-back transaction group, to find where a cell's centre lies
 * in the panel family's own coordinates. It then builds each panel family from three nested
 * perforated-plate families whose visibility follows an integer pattern parameter, saves it as
 * .rfa and loads it into the project. Place looks up the loaded types by family and type name, so
 * Prepare must run before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace CampusDesign {
  // 主楼外层穿孔幕墙：三种花型的可编辑穿孔嵌板族，标准面与转角面两种宽度。
  internal static class Screens {
    /// <summary>
    /// Bay is the standard cell width and the reference width for scaling aperture radii. Storey is
    /// the cell height used for walls, grid spacing and the vertical aperture offsets.
    /// </summary>
    const double Bay = 2.46;
    const double Storey = 4.2;
    /// <summary>
    /// Joint is subtracted from the plate width and equals Storey minus the plate height of 4.186,
    /// so each plate stops short of its cell edges.
    /// </summary>
    const double Joint = 0.014;
    const string Standard = "马格里布穿孔幕墙嵌板-标准面";
    const string Corner = "马格里布穿孔幕墙嵌板-转角面";
    const string HostName = "主楼 · 穿孔屏外层幕墙";
    const string Thickness = "面板厚度";
    const string FinishName = "面板饰面";
    const string Coating = "主楼 · 象牙白矿物涂层铝板";
    /// <summary>
    /// The index order matches DefaultDepth and Apertures, and index + 1 is the value of the "花型编号"
    /// parameter that selects the pattern. These names are also the type names that Place looks up.
    /// </summary>
    readonly static string[] Patterns = {
      "A 菱地八芒星", "B 斜列双菱", "C 星簇留白"
    };
    /// <summary>
    /// Per-pattern default plate thickness, used both as the initial extrusion depth and as each
    /// type's thickness value.
    /// </summary>
    readonly static double[] DefaultDepth = {
      0.105, 0.09, 0.12
    };
    /// <summary>
    /// Width of the corner cell, used for the corner family's probe wall and its plate outline.
    /// </summary>
    readonly static double CornerBay = Math.Sqrt(14.4625) / 2.0;
    // 每个开孔：U、V、半径、芒点数（8 为八芒星，其余为菱形）。
    readonly static double[][][] Apertures = {
      new[] {
        new[] { 0.34, 0.28, 0.58, 8.0 }, new[] { 0.76, 0.63, 0.39, 4.0 },
        new[] { 0.27, 0.83, 0.205, 4.0 }, new[] { 0.68, 0.16, 0.14, 4.0 },
        new[] { 0.49, 0.58, 0.15, 4.0 }, new[] { 0.76, 0.83, 0.1, 4.0 }
      },
      new[] {
        new[] { 0.64, 0.72, 0.57, 4.0 }, new[] { 0.28, 0.42, 0.36, 4.0 },
        new[] { 0.72, 0.22, 0.245, 8.0 }, new[] { 0.25, 0.83, 0.15, 4.0 },
        new[] { 0.56, 0.46, 0.105, 4.0 }
      },
      new[] {
        new[] { 0.43, 0.52, 0.62, 4.0 }, new[] { 0.69, 0.84, 0.34, 8.0 },
        new[] { 0.22, 0.15, 0.23, 4.0 }, new[] { 0.76, 0.32, 0.17, 4.0 },
        new[] { 0.33, 0.77, 0.14, 4.0 }, new[] { 0.52, 0.23, 0.1, 4.0 }
      }
    };

    /// <summary>
    /// Each template is the first path, across three language folders, that exists on disk; First
    /// throws InvalidOperationException if none does. The origins must be measured first because
    /// MakeFamily draws each plate around the measured centre: index 0 for the standard family and
    /// index 1 for the corner family.
    /// </summary>
    public static void Prepare(Campus c) {
      string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Autodesk\\RVT 2020\\Family Templates");
      string template = new[] {
        Path.Combine(root, "English\\Metric Curtain Wall Panel.rft"),
        Path.Combine(root, "Chinese\\公制幕墙嵌板.rft"),
        Path.Combine(root, "English_I\\Curtain Wall Panel.rft")
      }.First(File.Exists);
      string componentTemplate = new[] {
        Path.Combine(root, "English\\Metric Generic Model.rft"),
        Path.Combine(root, "Chinese\\公制常规模型.rft"),
        Path.Combine(root, "English_I\\Generic Model.rft")
      }.First(File.Exists);
      // SaveAs in MakeFamily and MakePlate needs this folder to exist.
      Directory.CreateDirectory(c.AssetDir);
      var centres = MeasureCellOrigins(c, template, componentTemplate);
      MakeFamily(c, template, componentTemplate, Standard, Bay, centres[0]);
      MakeFamily(c, template, componentTemplate, Corner, CornerBay, centres[1]);
    }
    // 用试件嵌板放入临时幕墙，量出分格中心相对嵌板族原点的偏移，随后全部回滚。
    static XYZ[] MeasureCellOrigins(Campus c, string template, string componentTemplate) {
      // The entries follow widths: 0 for the standard cell, 1 for the corner cell.
      var origins = new XYZ[2];
      double[] widths = { Bay, CornerBay };
      var d = c.Doc.Application.NewFamilyDocument(template);
      try {
        Family probe;
        // The probe is a box 0.36 by 0.62, centred on its own origin, so the centre of its visible
        // extent marks where that origin lands once nested.
        var part = c.Doc.Application.NewFamilyDocument(componentTemplate);
        try {
          using (var tx = new Transaction(part, "原点定位试件")) {
            tx.Start();
            if (part.FamilyManager.CurrentType == null) part.FamilyManager.NewType("定位");
            var loops = new CurveArrArray();
            loops.Append(Rectangle(XYZ.Zero, 0.36, 0.62));
            part.FamilyCreate.NewExtrusion(true, loops, PlaneXZ(part), Campus.F(0.075));
            Finish(tx);
          }
          probe = part.LoadFamily(d);
        } finally { part.Close(false); }
        using (var tx = new Transaction(d, "嵌板坐标基准")) {
          tx.Start();
          if (d.FamilyManager.CurrentType == null) d.FamilyManager.NewType("定位");
          // Nesting the probe at the panel family's origin makes the probe's centre stand in for
          // that origin.
          Nest(d, probe);
          Finish(tx);
        }
        // Both the inner transaction and the group are rolled back, so the loaded probe family,
        // any duplicated wall type and the probe walls all leave the project. HostType is called
        // again in Place to create the type for real.
        using (var group = new TransactionGroup(c.Doc, "核对幕墙嵌板基准")) {
          group.Start();
          var loaded = d.LoadFamily(c.Doc);
          var symbol = (FamilySymbol)c.Doc.GetElement(loaded.GetFamilySymbolIds().First());
          using (var tx = new Transaction(c.Doc, "测量标准与转角分格")) {
            tx.Start();
            var type = HostType(c.Doc);
            for (int q = 0; q < widths.Length; q++) {
              // The two probe walls start 12 apart in X so they do not touch one another.
              XYZ a = Campus.P(310 + 12 * q, 310, Storey);
              XYZ b = a + Campus.P(widths[q], 0, 0);
              var wall = NewHost(c, type, a, b, Storey);
              // The wall must be regenerated before its grid has a panel. Single throws if the
              // host type still yields more than one cell.
              c.Doc.Regenerate();
              var panel = Swap(c.Doc, wall.CurtainGrid, wall.CurtainGrid.GetPanelIds().Single(), symbol);
              c.Doc.Regenerate();
              var pts = VisibleVertices(panel).ToList();
              if (pts.Count == 0) throw new InvalidOperationException("坐标试件无可见实体。");
              // Y is set to zero because only the in-plane offset along the wall and upward is
              // measured.
              var seen = new XYZ((pts.Min(p => p.X) + pts.Max(p => p.X)) / 2, 0,
                (pts.Min(p => p.Z) + pts.Max(p => p.Z)) / 2);
              var wanted = new XYZ((a.X + b.X) / 2, 0, a.Z + Campus.F(Storey) / 2);
              // The world offset from the probe's centre to the cell's centre is turned into the
              // panel's local frame. For example, a world offset of (-0.5, 0, 1) is rotated by the
              // inverse transform before it becomes the plate centre.
              origins[q] = panel.GetTransform().Inverse.OfVector(wanted - seen);
            }
            tx.RollBack();
          }
          group.RollBack();
        }
      } finally { d.Close(false); }
      return origins;
    }
    /// <summary>
    /// Single requires the nested family to have exactly one type. The instance is placed at the
    /// origin so the nested geometry keeps its own coordinates.
    /// </summary>
    static FamilyInstance Nest(Document d, Family family) {
      var symbol = (FamilySymbol)d.GetElement(family.GetFamilySymbolIds().Single());
      if (!symbol.IsActive) symbol.Activate();
      return d.FamilyCreate.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
    }
    /// <summary>
    /// An existing material with this name is reused. Its colour and shininess are reset on every
    /// call, so every document this is called on gets the same finish.
    /// </summary>
    static Material PanelMaterial(Document d) {
      var material = new FilteredElementCollector(d).OfClass(typeof(Material)).Cast<Material>()
        .FirstOrDefault(x => x.Name == Coating);
      if (material == null) material = (Material)d.GetElement(Material.Create(d, Coating));
      material.Color = new Color(236, 234, 221);
      material.Shininess = 32;
      return material;
    }
    /// <summary>
    /// First builds the three plate families, each loaded into d, then adds parameters, nests the
    /// plates and creates types in one transaction, saves the result and loads it into the project
    /// with overwrite.
    /// </summary>
    static void MakeFamily(Campus c, string template, string componentTemplate, string name,
      double width, XYZ centre) {
      var d = c.Doc.Application.NewFamilyDocument(template);
      try {
        var families = new Family[Patterns.Length];
        for (int i = 0; i < families.Length; i++) families[i] = MakePlate(c, d, componentTemplate, name, i, width, centre);
        using (var tx = new Transaction(d, "穿孔幕墙嵌板花型与类型参数")) {
          tx.Start();
          var fm = d.FamilyManager;
          var types = new FamilyType[Patterns.Length];
          // The template's existing type is reused as pattern A when there is one.
          if (fm.CurrentType == null) types[0] = fm.NewType(Patterns[0]);
          else { fm.RenameCurrentType(Patterns[0]); types[0] = fm.CurrentType; }
          // These parameters are type parameters (isInstance false), while the plate families add
          // theirs as instance parameters so they can be driven from here.
          var thickness = fm.AddParameter(Thickness, BuiltInParameterGroup.PG_GEOMETRY,
            ParameterType.Length, false);
          var finish = fm.AddParameter(FinishName, BuiltInParameterGroup.PG_MATERIALS,
            ParameterType.Material, false);
          var pattern = fm.AddParameter("花型编号", BuiltInParameterGroup.PG_GENERAL,
            ParameterType.Integer, false);
          var material = PanelMaterial(d);
          // These values are set on type A: pattern 1 with thickness 0.105.
          fm.Set(thickness, Campus.F(DefaultDepth[0]));
          fm.Set(finish, material.Id);
          fm.Set(pattern, 1);
          // With pattern 1 only the first formula is true, so only A shows; 2 shows B; 3 shows C.
          // Values below 1 also show A, and values above 3 also show C.
          string[] formulas = { "花型编号 < 2", "花型编号 = 2", "花型编号 > 2" };
          for (int i = 0; i < Patterns.Length; i++) {
            var nested = Nest(d, families[i]);
            var shown = fm.AddParameter("显示 " + Patterns[i],
              BuiltInParameterGroup.PG_GENERAL, ParameterType.YesNo, false);
            fm.SetFormula(shown, formulas[i]);
            // LookupParameter finds these by name, so the names must match what MakePlate adds.
            fm.AssociateElementParameterToFamilyParameter(nested.LookupParameter(Thickness), thickness);
            fm.AssociateElementParameterToFamilyParameter(nested.LookupParameter(FinishName), finish);
            fm.AssociateElementParameterToFamilyParameter(nested.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), shown);
          }
          for (int i = 1; i < types.Length; i++) {
            // NewType makes the new type current, so the following Set calls apply to it. For
            // example, i = 2 gives 花型编号 3 and thickness 0.12, which shows pattern C.
            types[i] = fm.NewType(Patterns[i]);
            fm.Set(pattern, i + 1);
            fm.Set(thickness, Campus.F(DefaultDepth[i]));
            fm.Set(finish, material.Id);
          }
          // Pattern A is made the current type again before commit.
          fm.CurrentType = types[0];
          Finish(tx);
        }
        string path = Path.Combine(c.AssetDir, name + ".rfa");
        d.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1, Compact = true });
        // A null result means nothing was loaded into the project, so the build stops.
        if (d.LoadFamily(c.Doc, new Reload()) == null) throw new InvalidOperationException("无法载入 " + name);
      } finally { d.Close(false); }
    }
    /// <summary>
    /// Builds one generic-model family holding a single extrusion. The outer rectangle is its first
    /// loop and each aperture is an inner loop, so the apertures become holes.
    /// </summary>
    static Family MakePlate(Campus c, Document host, string template, string name, int pattern,
      double width, XYZ centre) {
      var d = c.Doc.Application.NewFamilyDocument(template);
      try {
        using (var tx = new Transaction(d, "建立可编辑的穿孔轮廓及板厚")) {
          tx.Start();
          var fm = d.FamilyManager;
          // The plate family's type takes the pattern's name.
          if (fm.CurrentType == null) fm.NewType(Patterns[pattern]);
          else fm.RenameCurrentType(Patterns[pattern]);
          var thickness = fm.AddParameter(Thickness, BuiltInParameterGroup.PG_GEOMETRY,
            ParameterType.Length, true);
          var finish = fm.AddParameter(FinishName, BuiltInParameterGroup.PG_MATERIALS,
            ParameterType.Material, true);
          fm.Set(thickness, Campus.F(DefaultDepth[pattern]));
          fm.Set(finish, PanelMaterial(d).Id);
          var outer = Rectangle(centre, width - Joint, 4.186);
          var loops = new CurveArrArray(); loops.Append(outer);
          foreach (double[] t in Apertures[pattern]) {
            // The scale factor is 1 for the standard width; a narrower cell shrinks the radius,
            // and a wider one never enlarges it. For example, a width of Bay/2 turns 0.58 into
            // 0.29.
            double radius = t[2] * Math.Min(1.0, width / Bay);
            // U and V are fractions of the cell measured from its centre. For pattern A's first
            // aperture, (0.34 - 0.5) * 2.46 gives -0.3936 across and (0.28 - 0.5) * 4.2 gives
            // -0.924 upward.
            var at = centre + Campus.P((t[0] - 0.5) * width, 0, (t[1] - 0.5) * Storey);
            loops.Append(Opening(at, radius, (int)t[3]));
          }
          var extrusion = d.FamilyCreate.NewExtrusion(true, loops, PlaneXZ(d), Campus.F(DefaultDepth[pattern]));
          // Linking the extrusion end to the thickness parameter lets a type's thickness move the
          // back face.
          fm.AssociateElementParameterToFamilyParameter(
            extrusion.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM),
            thickness);
          fm.AssociateElementParameterToFamilyParameter(
            extrusion.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM),
            finish);
          Finish(tx);
        }
        string path = Path.Combine(c.AssetDir, name + " · 可编辑孔板 " + Patterns[pattern] + ".rfa");
        d.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1, Compact = true });
        // The plate is loaded into the panel family document, and the returned Family is what
        // MakeFamily nests.
        var panel = d.LoadFamily(host, new Reload());
        if (panel == null) throw new InvalidOperationException("无法嵌入穿孔轮廓 " + path);
        return panel;
      } finally { d.Close(false); }
    }
    /// <summary>
    /// The plane through the origin is spanned by X and Z, so Rectangle and Opening draw their
    /// loops with a zero Y offset.
    /// </summary>
    static SketchPlane PlaneXZ(Document d) {
      return SketchPlane.Create(d, Plane.CreateByOriginAndBasis(XYZ.Zero, XYZ.BasisX, XYZ.BasisZ));
    }
    static CurveArray Rectangle(XYZ c, double w, double h) {
      return Loop(new[] { c + Campus.P(-w / 2, 0, -h / 2), c + Campus.P(w / 2, 0, -h / 2),
                          c + Campus.P(w / 2, 0, h / 2), c + Campus.P(-w / 2, 0, h / 2) });
    }
    /// <summary>
    /// An 8-point aperture gets 16 vertices that alternate between the full radius and 0.62 of it,
    /// giving eight tips; any other count gives a 4-vertex diamond. The negative angle steps
    /// clockwise: for 4 sides the points are right, down, left, up, which is the opposite order to
    /// Rectangle.
    /// </summary>
    static CurveArray Opening(XYZ c, double radius, int points) {
      int sides = points == 8 ? 16 : 4;
      var pts = new XYZ[sides];
      for (int i = 0; i < sides; i++) {
        double r = sides == 16 && i % 2 == 1 ? radius * 0.62 : radius;
        double a = -2 * Math.PI * i / sides;
        pts[i] = c + Campus.P(r * Math.Cos(a), 0, r * Math.Sin(a));
      }
      return Loop(pts);
    }
    /// <summary>
    /// The modulo joins the last point back to the first, closing the loop.
    /// </summary>
    static CurveArray Loop(XYZ[] pts) {
      var arr = new CurveArray();
      for (int i = 0; i < pts.Length; i++)
        arr.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Length]));
      return arr;
    }
    static void Finish(Transaction tx) {
      // A commit that ends in any other status is treated as a failure.
      if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("嵌板族事务未提交。");
    }
    // 复制一种幕墙类型，清除自动网格布局和自动竖梃。
    static WallType HostType(Document doc) {
      var curtainTypes = new List<WallType>();
      foreach (WallType t in new FilteredElementCollector(doc).OfClass(typeof(WallType)))
        if (t.Kind == WallKind.Curtain) curtainTypes.Add(t);
      var glazing = curtainTypes.FirstOrDefault(t => t.Name == HostName);
      if (glazing != null) return glazing;
      var layouts = new[] { BuiltInParameter.SPACING_LAYOUT_VERT, BuiltInParameter.SPACING_LAYOUT_HORIZ };
      var source = curtainTypes.OrderBy(t => layouts.Sum(p => t.get_Parameter(p).AsInteger())).First();
      glazing = (WallType)source.Duplicate(HostName);
      foreach (var p in layouts) {
        var param = glazing.get_Parameter(p);
        if (!param.IsReadOnly && param.AsInteger() != 0) param.Set(0);
      }
      foreach (var p in new[] { BuiltInParameter.AUTO_MULLION_INTERIOR_GRID2,
        BuiltInParameter.AUTO_MULLION_INTERIOR_GRID1,
        BuiltInParameter.AUTO_MULLION_BORDER1_GRID2,
        BuiltInParameter.AUTO_MULLION_BORDER2_GRID2,
        BuiltInParameter.AUTO_MULLION_BORDER1_GRID1,
        BuiltInParameter.AUTO_MULLION_BORDER2_GRID1 }) {
        var param = glazing.get_Parameter(p);
        if (param != null && !param.IsReadOnly && param.AsElementId() != ElementId.InvalidElementId)
          param.Set(ElementId.InvalidElementId);
      }
      return glazing;
    }

    /// <summary>
    /// The wall is built on Levels[1] with zero base offset, not flipped and not structural.
    /// </summary>
    static Wall NewHost(Campus c, WallType type, XYZ a, XYZ b, double height) {
      return Wall.Create(c.Doc, Line.CreateBound(a, b), type.Id, c.Levels[1].Id,
        Campus.F(height), 0, false, false);
    }
    /// <summary>
    /// Returns the panel unchanged if it already has the target type. Otherwise it unpins the panel
    /// and changes its type directly when that type is valid for it, or through the curtain grid
    /// when it is not. ChangeTypeId returns InvalidElementId when the element keeps its identity,
    /// hence the fallback to existing. Throws if the result is not a FamilyInstance.
    /// </summary>
    static FamilyInstance Swap(Document doc, CurtainGrid grid, ElementId id,
                               FamilySymbol symbol) {
      var existing = doc.GetElement(id);
      if (existing.GetTypeId() == symbol.Id) return (FamilyInstance)existing;
      if (!symbol.IsActive) symbol.Activate();
      if (existing.Pinned) existing.Pinned = false;
      FamilyInstance replacement;
      if (existing.IsValidType(symbol.Id)) {
        var changed = existing.ChangeTypeId(symbol.Id);
        replacement = (changed == ElementId.InvalidElementId ? existing : doc.GetElement(changed))
          as FamilyInstance;
      } else {
        replacement = grid.ChangePanelType(existing, symbol) as FamilyInstance;
      }
      if (replacement == null)
        throw new InvalidOperationException("幕墙分格未能接收嵌板 "+symbol.Name);
      return replacement;
    }
    static IEnumerable<XYZ> VisibleVertices(Element e) {
      return Vertices(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
    }
    /// <summary>
    /// Nested instances are walked through GetInstanceGeometry, and solids without faces are
    /// skipped. Each edge yields both of its end points, so points repeat, which does not change
    /// the min and max taken in MeasureCellOrigins.
    /// </summary>
    static IEnumerable<XYZ> Vertices(GeometryElement geom) {
      foreach (GeometryObject item in geom) {
        var instance = item as GeometryInstance;
        if (instance != null)
          foreach (var p in Vertices(instance.GetInstanceGeometry())) yield return p;
        var solid = item as Solid;
        if (solid == null || solid.Faces.Size == 0) continue;
        foreach (Edge edge in solid.Edges) {
          var curve = edge.AsCurve();
          yield return curve.GetEndPoint(0);
          yield return curve.GetEndPoint(1);
        }
      }
    }
    public static void Place(Campus c) {
      var all = new FilteredElementCollector(c.Doc)
        .OfCategory(BuiltInCategory.OST_CurtainWallPanels).WhereElementIsElementType()
        .OfType<FamilySymbol>().ToList();
      var host = HostType(c.Doc);
      // Single throws if a pattern type is missing or duplicated, which happens when Prepare has
      // not loaded the families.
      var standard = Patterns.Select(n => all.Single(s => s.FamilyName == Standard && s.Name == n)).ToArray();
      var corners = Patterns.Select(n => all.Single(s => s.FamilyName == Corner && s.Name == n)).ToArray();
      for (int i = 0; i < 2; i++) {
        // i = 0 builds the positive-X side and i = 1 mirrors it across X = 0.
        int side = i == 0 ? 1 : -1;
        XYZ p0 = Campus.P(side * 6.5, 4.55, Storey), p1 = Campus.P(side * 18.8, 4.55, Storey);
        XYZ p2 = Campus.P(side * 20.4, 8, Storey);
        // The third wall runs 12.3 along the (-side * 17, 24) direction from p2.
        XYZ p3 = p2 + Campus.P(-side * 17, 24, 0).Normalize() * Campus.F(12.3);
        var pts = new[] { p0, p1, p2, p3 };
        var starts = new XYZ[3];
        var ends = new XYZ[3];
        var walls = new Wall[3];
        for (int s = 0; s < walls.Length; s++) {
          // On the mirrored side each wall runs from the later point to the earlier one, so
          // walls[0] goes from p1 to p0.
          starts[s] = pts[i == 0 ? s : s + 1];
          ends[s] = pts[i == 0 ? s + 1 : s];
          walls[s] = NewHost(c, host, starts[s], ends[s], 3 * Storey);
        }
        // In both cases the end chosen is the one at p0, so only the free end of the front wall
        // stays unjoined.
        WallUtils.DisallowWallJoinAtEnd(walls[0], i == 0 ? 0 : 1);
        c.Doc.AutoJoinElements();
        c.Doc.Regenerate();
        // The seeds are 0, 1, 2 on the first side and 2, 2, 3 on the mirrored side, which shifts
        // the pattern sequence between the walls.
        Strip(c, walls[0], starts[0], ends[0], 5, standard, i * 2, "南立面");
        Strip(c, walls[1], starts[1], ends[1], 2, corners, i + 1, "切角");
        Strip(c, walls[2], starts[2], ends[2], 5, standard, i + 2, "长侧翼");
      }
    }
    // 按列数与三层分格，再按列、层和种子轮换三种花型。
    static void Strip(Campus c, Wall wall, XYZ a, XYZ b, int columns, FamilySymbol[] symbols,
      int seed, string label) {
      c.Mark(wall, "主楼 · 外层穿孔幕墙 · " + label);
      var grid = wall.CurtainGrid;
      var run = b - a;
      var dir = run.Normalize();
      var rise = XYZ.BasisZ * Campus.F(Storey);
      // The first line is added only to learn which orientation the "true" flag gives on this
      // wall. If the line is vertical, column lines resume at j = 2; if it is horizontal, it
      // already lies at one storey and row lines resume at k = 2.
      var first = grid.AddGridLine(true, a + run / columns + rise, false);
      bool vertical = Math.Abs((first.FullCurve.GetEndPoint(1) - first.FullCurve.GetEndPoint(0)).Normalize().Z) > 0.5;
      for (int j = vertical ? 2 : 1; j < columns; j++)
        grid.AddGridLine(vertical, a + run * ((double)j / columns) + rise * 0.71, false);
      for (int k = vertical ? 1 : 2; k < 3; k++)
        grid.AddGridLine(!vertical, a + run * 0.31 + rise * k, false);
      c.Doc.Regenerate();
      var ids = grid.GetPanelIds().ToList();
      // Three rows times the column count must come out exact, for example 15 cells for 5 columns;
      // otherwise the wall is rejected.
      if (ids.Count != 3 * columns)
        throw new InvalidOperationException("穿孔幕墙分格数量异常 · " + label);
      foreach (var id in ids) {
        var box = c.Doc.GetElement(id).get_BoundingBox(null);
        var mid = (box.Min + box.Max) * 0.5;
        // The cell midpoint is projected onto the run, turned into a fraction and floored, then
        // clamped to a valid column. For example, 7.0 along a run of 12.3 with 5 columns gives
        // 2.85, so column 2.
        int column = Math.Max(0, Math.Min(columns - 1,
          (int)Math.Floor((mid - a).DotProduct(dir) / run.GetLength() * columns)));
        int row = Math.Max(0, Math.Min(2, (int)Math.Floor((mid.Z - a.Z) / rise.Z)));
        // For column 0, row 0 and seed 0, shift is 1 and the pattern is (0 + 0 + 1 + 0) % 3 = 1,
        // giving B. For column 1, row 0 and seed 0, shift is 0 and the pattern is 2 % 3 = 2,
        // giving C.
        int shift = (column + 2 * row + seed) % 4 != 0 ? 0 : 1;
        int pattern = (column * 2 + row + shift + seed) % 3;
        var panel = Swap(c.Doc, grid, id, symbols[pattern]);
        c.Mark(panel, "主楼 · " + label + " · " + Patterns[pattern] + " · " + (column + 1) + "/" + (row + 1));
      }
    }
    /// <summary>
    /// On every reload, the existing family and its parameter values are overwritten, and a shared
    /// nested family takes the copy from the family being loaded.
    /// </summary>
    sealed class Reload : IFamilyLoadOptions {
      public bool OnFamilyFound(bool used, out bool overwrite) {
        overwrite = true;
        return true;
      }
      public bool OnSharedFamilyFound(Family shared, bool used, out FamilySource source, out bool overwrite) {
        source = FamilySource.Family;
        overwrite = true;
        return true;
      }
    }
  }
}
