/*
 * Builds three small ancillary pavilions in the Revit document held by the Campus object, each
 * made of floor slabs, exterior walls with doors and windows, a footprint roof with parapet walls,
 * and freestanding prisms for canopies, shading and trim. Build first creates the materials, the
 * layered wall, floor and roof types, and the door and window symbols, and then hands them to a
 * local pavilion routine. That routine runs once per building and keys its special cases on the
 * building name. Rect supplies every footprint, and Loop turns footprints into slab and roof
 * outlines.
 */
using System;
using System.Linq;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using static CampusDesign.Campus;
namespace CampusDesign
{
 internal static partial class Auxiliary
 {
  /// <summary>
  /// Corners run counterclockwise from the south-west corner, so edge 0 is the south side and edge
  /// 1 the east side when the list is read as a closed loop.
  /// </summary>
  static double[][] Rect(double x,double y,double w,double h)
  {
   return new[]{new[]{x-w/2,y-h/2},new[]{x+w/2,y-h/2},new[]{x+w/2,y+h/2},new[]{x-w/2,y+h/2}};
  }
  static CurveArray Loop(double[][] xy,double z)
  {
   var a=new CurveArray();
   for(int i=0;i<4;i++)a.Append(Line.CreateBound(P(xy[i][0],xy[i][1],z),P(xy[(i+1)%4][0],xy[(i+1)%4][1],z)));
   return a;
  }
  /// <summary>
  /// Two families of 45° slats, rising to the right and to the left, are each clipped to a band of
  /// width w and height 3.1 starting 0.42 up. For example, with w=8.45 and s=-1, the rising slat is
  /// cut to run from offset 0 at height 1.42 to offset 2.1 at height 3.52. Offcuts shorter than
  /// 0.08 are skipped. All slats go into one DirectShape.
  /// </summary>
  static void FrontLattice(Campus c,double x,double y,double w,Material mat)
  {
   var g=new System.Collections.Generic.List<GeometryObject>();
   foreach(int dir in new[]{-1,1})for(double s=-3.1;s<w+3.1;s+=.65)
   {
    double a=Math.Max(0,dir>0?-s:s-w),b=Math.Min(3.1,dir>0?w-s:s);if(b-a<.08)continue;
    var p=P(x-w/2+s+dir*a,y,.42+a);var q=P(x-w/2+s+dir*b,y,.42+b);var n=((q-p).Normalize().CrossProduct(XYZ.BasisY))*F(.024);
    var loop=CurveLoop.Create(new Curve[]{Line.CreateBound(p+n,q+n),Line.CreateBound(q+n,q-n),Line.CreateBound(q-n,p-n),Line.CreateBound(p-n,p+n)});
    g.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new[]{loop},-XYZ.BasisY,F(.045),new SolidOptions(mat.Id,ElementId.InvalidElementId)));
   }
   var ds=DirectShape.CreateElement(c.Doc,new ElementId(BuiltInCategory.OST_GenericModel));ds.Name="后勤用房 · 菱格遮阳屏";ds.SetShape(g);c.Mark(ds,ds.Name);
  }
  /// <summary>
  /// When the library file is missing or LoadFamily returns false, the first wall-hosted symbol of
  /// the category already in the document is used instead. The chosen symbol is duplicated under
  /// the given name and sized. It is activated before any instance is placed.
  /// </summary>
  static FamilySymbol Hosted(Campus c,BuiltInCategory cat,string path,string name,double width,double height)
  {
   var full=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),@"Autodesk\RVT 2020\Libraries\China\建筑",path);
   Family f=null;FamilySymbol t=null;
   if(File.Exists(full)&&c.Doc.LoadFamily(full,out f)&&f!=null)t=f.GetFamilySymbolIds().Select(id=>(FamilySymbol)c.Doc.GetElement(id)).FirstOrDefault();
   if(t==null)t=new FilteredElementCollector(c.Doc).OfClass(typeof(FamilySymbol)).OfCategory(cat).Cast<FamilySymbol>().FirstOrDefault(s=>s.Family.FamilyPlacementType==FamilyPlacementType.OneLevelBasedHosted);
   if(t==null)throw new InvalidOperationException("No wall-hosted family available for "+name);
   var s2=(FamilySymbol)t.Duplicate(name);
   var w=s2.get_Parameter(BuiltInParameter.WINDOW_WIDTH);var h=s2.get_Parameter(BuiltInParameter.WINDOW_HEIGHT);
   if(w!=null&&!w.IsReadOnly)w.Set(F(width));if(h!=null&&!h.IsReadOnly)h.Set(F(height));s2.Activate();c.Doc.Regenerate();return s2;
  }
  public static void Build(Campus c)
  {
   var plaster=c.Mat("附房 · 象牙白矿物涂层",231,228,211,0);
   var concrete=c.Mat("附房 · 石灰岩挑板",207,207,190,0);
   var roofM=c.Mat("附房 · 深灰屋面",100,109,109,0);
   var bronze=c.Mat("附房 · 阳极氧化铝",110,103,86,0);
   var glass=c.Mat("附房 · 蓝灰栏板玻璃",96,157,162,37);
   var wall=MainBuilding.LayerType<WallType>(new FilteredElementCollector(c.Doc).OfClass(typeof(WallType)).Cast<WallType>().First(t=>t.Kind==WallKind.Basic),"附房 · 外墙 220",plaster,.22);
   var floor=MainBuilding.LayerType<FloorType>(new FilteredElementCollector(c.Doc).OfClass(typeof(FloorType)).Cast<FloorType>().First(t=>!t.IsFoundationSlab),"附房 · 悬挑楼板 240",concrete,.24);
   var roof=MainBuilding.LayerType<RoofType>(new FilteredElementCollector(c.Doc).OfClass(typeof(RoofType)).Cast<RoofType>().First(t=>t.GetCompoundStructure()!=null),"附房 · 保温平屋顶 220",roofM,.22);
   var door=Hosted(c,BuiltInCategory.OST_Doors,@"门\普通门\平开门\双扇\双面嵌板玻璃门.rfa","园区 · 双扇门 1600",1.6,2.25);
   var window=Hosted(c,BuiltInCategory.OST_Windows,@"窗\普通窗\固定窗\固定窗.rfa","园区 · 固定窗 1800",1.8,1.65);
   foreach(Parameter p in window.Parameters)if(!p.IsReadOnly&&p.StorageType==StorageType.ElementId&&p.Definition.ParameterType==ParameterType.Material&&(p.Definition.Name.Contains("玻璃")||p.Definition.Name.ToLowerInvariant().Contains("glass")))p.Set(glass.Id);
   // Slabs, walls and openings are placed storey by storey on c.Levels. The roof and parapets then
   // go on c.Levels[storeys], so that level must exist.
   Action<string,double,double,double,double,int> pavilion=(n,x,y,w,h,storeys)=>
   {
    var r=Rect(x,y,w,h);
    for(int b=0;b<storeys;b++)
    {
     // Slab overhang beyond the walls: 0.08 on the ground floor, 0.85 on the upper floor of a
     // two-storey building, and 0.28 otherwise.
     var lv=c.Levels[b];double o=b==0?.08:storeys==2?.85:.28;
     var fl=c.Doc.Create.NewFloor(Loop(Rect(x,y,w+2*o,h+2*o),b*4.2),floor,lv,false);c.Mark(fl,n+" · "+(b+1)+"层楼板");
     for(int i=0;i<4;i++)
     {
      var p0=r[i];var p1=r[(i+1)%4];var line=Line.CreateBound(P(p0[0],p0[1],0),P(p1[0],p1[1],0));
      var wl=Wall.Create(c.Doc,line,wall.Id,lv.Id,F(4.2),0,false,false);c.Mark(wl,n+" · 外墙");
      // Each side gets between 3 and 6 openings, about one per 3.4. A side of 20 gives
      // floor(20/3.4)=5, while a side of 9 gives 2, which is raised to 3.
      int m=Math.Max(3,Math.Min(6,(int)Math.Floor(line.Length/F(3.4))));
      for(int k=0;k<m;k++)
      {
       // The middle ground-floor opening becomes the door: on edge 1 (east) for 后勤用房 and on edge 0
       // (south) for the others. Openings sit at the centres of m equal segments, and windows get
       // a 0.95 sill.
       bool entry=b==0&&i==(n=="后勤用房"?1:0)&&k==m/2;double t=(k+.5)/m;
       var at=P(p0[0]+(p1[0]-p0[0])*t,p0[1]+(p1[1]-p0[1])*t,4.2*b+(entry?0:.95));
       var fi=c.Doc.Create.NewFamilyInstance(at,entry?door:window,wl,lv,StructuralType.NonStructural);c.Mark(fi,n+(entry?" · 主入口":" · 外窗"));
      }
     }
    }
    var mc=new ModelCurveArray();
    var rf=c.Doc.Create.NewFootPrintRoof(Loop(Rect(x,y,w+.9,h+1),storeys*4.2),c.Levels[storeys],roof,out mc);
    // Only edges whose X extent exceeds F(1), the south and north ones, define slope, which gives
    // a gable roof.
    if(n=="园区配套小屋")foreach(ModelCurve e in mc){var cv=e.GeometryCurve;if(Math.Abs(cv.GetEndPoint(1).X-cv.GetEndPoint(0).X)>F(1)){rf.set_DefinesSlope(e,true);rf.set_SlopeAngle(e,.1308996938995747);}}
    c.Mark(rf,n+(n=="园区配套小屋"?" · 双坡金属屋顶":" · 平屋顶"));
    double top=storeys*4.2;var pr=Rect(x,y,w+.9,h+1);
    for(int i=0;i<4;i++){var a0=pr[i];var a1=pr[(i+1)%4];var pw=Wall.Create(c.Doc,Line.CreateBound(P(a0[0],a0[1],0),P(a1[0],a1[1],0)),wall.Id,c.Levels[storeys].Id,F(.58),0,false,false);c.Mark(pw,n+" · 屋面女儿墙");}
    // The entrance canopy stands over the door: on the east side of 后勤用房, the south side otherwise.
    c.Prism(n+" · 入口雨棚",n=="后勤用房"?Rect(x+w/2+.6,y,1.6,Math.Min(h-1,6)):Rect(x,y-h/2-.6,Math.Min(w-1,6),1.6),2.95,.16,concrete,BuiltInCategory.OST_GenericModel);
    if(storeys==2)
    {
     c.Prism(n+" · 南向挑廊",Rect(x,y-h/2-.64,w+1.5,1.55),3.91,.26,concrete,BuiltInCategory.OST_GenericModel);
     c.Prism(n+" · 二层南向遮阳檐",Rect(x,y-h/2-.52,w+1.35,1.37),7.59,.19,plaster,BuiltInCategory.OST_GenericModel);
     c.Prism(n+" · 东向遮阳檐",Rect(x+w/2+.42,y,1.05,h+1.35),7.59,.19,plaster,BuiltInCategory.OST_GenericModel);
     // The column bases at 0.08 with height 3.83 reach 3.91, the level of the walkway slab.
     foreach(double dx in new[]{-.5*w+.42,0,.5*w-.42})c.Prism(n+" · 底层柱廊",Rect(x+dx,y-h/2-1.12,.24,.24),.08,3.83,plaster,BuiltInCategory.OST_GenericModel);
     c.Prism(n+" · 二层阳台栏板",Rect(x,y-h/2-.77,w+1.4,.055),4.2,1,glass,BuiltInCategory.OST_GenericModel);
     c.Prism(n+" · 二层栏杆扶手",Rect(x,y-h/2-.77,w+1.4,.07),5.2,.055,bronze,BuiltInCategory.OST_GenericModel);
     // The plant-room coping starts at top+1.86, which is where the plant room, at top+0.21 plus
     // 1.65, ends.
     c.Prism(n+" · 屋顶机房",Rect(x+1,y+1,5.5,5.4),top+.21,1.65,plaster,BuiltInCategory.OST_GenericModel);
     c.Prism(n+" · 机房压顶",Rect(x+1,y+1,5.85,5.75),top+1.86,.15,concrete,BuiltInCategory.OST_GenericModel);
     // The early return means the lattice and fins below only apply to single-storey buildings.
     return;
    }
    if(n=="后勤用房")
    {
     FrontLattice(c,x,y-h/2-.28,w-.55,bronze);
     // The 15 fins are evenly spaced, 0.8 in from each end of the west face. With h=20 the spacing
     // is 18.4/14, about 1.31.
     for(int i=0;i<15;i++)c.Prism(n+" · 西晒竖向格栅",Rect(x-w/2-.17,y-h/2+.8+i*(h-1.6)/14,.28,.085),.24,3.65,bronze,BuiltInCategory.OST_GenericModel);
    }
   };
   pavilion("后勤用房",-33,-23,9,20,1);
   pavilion("园区配套小屋",27,-4,16,8,1);
   pavilion("管理小楼",32,-32,12,14,2);
  }
 }
}
