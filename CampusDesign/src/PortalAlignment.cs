/*
 * Finds one curtain wall and two basic walls by their instance comment text. It pairs each basic
 * wall's nearest end with an end of the curtain wall and finds the basic wall's planar end face
 * lying in the curtain wall's plane. Read builds these pairs and records any problem in Issue.
 * Install adds a locked alignment for each clean pair without one, then re-reads to confirm each
 * pair has exactly one lock. MoveTest shifts the curtain wall 100 mm and checks that the side tips
 * follow while the rear ends stay put; Run does this inside a transaction group and rolls the move
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace CampusDesign
{
internal static class PortalAlignment
{
    /// <summary>
    /// Revit lengths are in feet, so this is 0.5/304.8. It bounds endpoint gaps, face-plane offsets
    /// and the move checks.
    /// </summary>
    const double Tolerance=0.0016404199475065617; //0.5 mm
    static string Name(Wall w){return w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString()??"";}
    static XYZ End(Wall w,int index){return ((LocationCurve)w.Location).Curve.GetEndPoint(index);}
    /// <summary>
    /// Ids are sorted so that two snapshots of the same joint can be compared with SequenceEqual.
    /// </summary>
    static int[] Neighbours(Wall w,int index)
    {return ((LocationCurve)w.Location).get_ElementsAtJoin(index).Cast<Element>().OfType<Wall>().Where(k=>k.Id!=w.Id).Select(k=>k.Id.IntegerValue).OrderBy(id=>id).ToArray();}
    /// <summary>
    /// F and S are the end indices (0 or 1) that meet. EndFace is the side wall's face in the
    /// curtain plane. Locks holds existing locked dimensions, and a non-null Issue blocks
    /// installing.
    /// </summary>
    sealed class Node
    {
        public Wall Front,Side;
        public int F,S;
        public List<Dimension> Locks=new List<Dimension>();
        public Reference EndFace;
        public string Issue;
        public object Describe()
        {return new{front=Front.Id.IntegerValue,front_end=F,side=Side.Id.IntegerValue,side_end=S,lock_ids=Locks.Select(l=>l.Id.IntegerValue).ToArray(),locked_alignment=Locks.Count>0,wall_end_join=Neighbours(Front,F).Contains(Side.Id.IntegerValue),rear_neighbours=Neighbours(Side,1-S),issue=Issue};}
    }
    /// <summary>
    /// Matches only a locked dimension with exactly two references, one to the front wall and one
    /// whose stable representation string equals the side's end face.
    /// </summary>
    static bool Matches(Document d,Dimension dim,Node n)
    {if(!dim.IsLocked)return false;var a=dim.References;if(a==null||a.Size!=2)return false;var r=a.Cast<Reference>().ToList();return r.Any(x=>x.ElementId==n.Front.Id)&&r.Any(x=>x.ElementId==n.Side.Id&&x.ConvertToStableRepresentation(d)==n.EndFace.ConvertToStableRepresentation(d));}
    /// <summary>
    /// Returns an empty list unless exactly one matching curtain wall and two matching basic walls
    /// exist.
    /// </summary>
    static List<Node> Read(Document d)
    {var walls=new FilteredElementCollector(d).OfClass(typeof(Wall)).Cast<Wall>().ToList();var fronts=walls.Where(w=>Name(w)=="行政主楼 · 南门厅三层通高玻璃幕墙"&&w.WallType.Kind==WallKind.Curtain).ToList();var sides=walls.Where(w=>Name(w)=="行政主楼 · 玻璃门厅侧返"&&w.WallType.Kind==WallKind.Basic).ToList();var nodes=new List<Node>();if(fronts.Count!=1||sides.Count!=2)return nodes;var dims=new FilteredElementCollector(d).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();foreach(var side in sides)
    {var front=fronts[0];var n=new Node{Front=front,Side=side};nodes.Add(n);double best=double.MaxValue;for(int f=0;f<2;f++)for(int s=0;s<2;s++){double dist=End(front,f).DistanceTo(End(side,s));if(dist<best){best=dist;n.F=f;n.S=s;}}
    // The loop above keeps the closest of the four end combinations. The normal is the front axis
    // turned horizontal, so a perpendicular side gives |along·normal| near 1.
    var normal=((End(front,1)-End(front,0)).Normalize()).CrossProduct(XYZ.BasisZ).Normalize();var along=(End(side,1)-End(side,0)).Normalize();
    if(best>Tolerance||front.LevelId!=side.LevelId||Math.Abs(along.DotProduct(normal))<0.99999)
    {n.Issue="轴线端点、直角或基准标高与设计不一致。";continue;}
    var point=End(side,n.S);
    // ComputeReferences makes the faces carry references that NewAlignment can use. This takes the
    // first planar face parallel to the normal whose plane passes within tolerance of the side
    // tip.
    var face=side.get_Geometry(new Options{ComputeReferences=true,DetailLevel=ViewDetailLevel.Fine}).OfType<Solid>().SelectMany(s=>s.Faces.Cast<Face>()).OfType<PlanarFace>().FirstOrDefault(p=>p.Reference!=null&&Math.Abs(p.FaceNormal.DotProduct(normal))>0.99999&&Math.Abs((p.Origin-point).DotProduct(normal))<Tolerance);
    if(face==null){n.Issue="未找到可引用的侧返墙前端面。";continue;}
    n.EndFace=face.Reference;n.Locks=dims.Where(dim=>Matches(d,dim,n)).ToList();
    // Duplicate locks become an issue, which later blocks both Install and MoveTest.
    if(n.Locks.Count>1)n.Issue="已有多重同一端面的约束，请检查。";}
    // F values {0,0} give one distinct value, so both nodes are flagged.
    if(nodes.Select(n=>n.F).Distinct().Count()!=2)foreach(var n in nodes)n.Issue="两侧返墙指向同一个幕墙端。";
    return nodes;
    }
    /// <summary>
    /// Requires two issue-free nodes. Only unlocked pairs get a lock, so a rerun adds nothing.
    /// First throws if the front's level has no non-template floor plan.
    /// </summary>
    static int Install(Document d,List<Node> nodes)
    {if(nodes.Count!=2||nodes.Any(n=>n.Issue!=null))throw new InvalidOperationException("门厅墙端或引用不满足安全建锁条件。");int added=0;
    foreach(var n in nodes.Where(n=>n.Locks.Count==0))
    {var view=new FilteredElementCollector(d).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().First(v=>!v.IsTemplate&&v.ViewType==ViewType.FloorPlan&&v.GenLevel!=null&&v.GenLevel.Id==n.Front.LevelId);
    var dim=d.Create.NewAlignment(view,new Reference(n.Front),n.EndFace);if(!dim.IsLocked)throw new InvalidOperationException("Revit 未锁定入口幕墙与侧返端面。");added++;}
    // Regenerates first so the new dimensions are collected by the re-read.
    d.Regenerate();if(Read(d).Any(n=>n.Locks.Count!=1))throw new InvalidOperationException("无法回读两道唯一的幕墙端面锁定。");return added;
    }
    public static void Build(Document d)
    {Install(d,Read(d));}
    public static object Inspect(Document d)
    {return Result(d,Read(d),"audit",0,null);}
    /// <summary>
    /// Example: an empty node list gives matched 0 and skipped 2. The existing count excludes the
    /// locks just added.
    /// </summary>
    static object Result(Document d,List<Node> nodes,string mode,int added,object test)
    {int aligned=nodes.Count(n=>n.Issue==null);return new{mode=mode,project=d.Title,path=d.PathName,saved=false,matched=aligned,added=added,existing=nodes.Count(n=>n.Locks.Count==1)-added,skipped=2-aligned,pairs=nodes.Select(n=>n.Describe()).ToArray(),moved_test=test};}
    /// <summary>
    /// Outward is 100 mm in feet, pointing from the first side's tip toward its rear end.
    /// </summary>
    public static object MoveTest(Document d)
    {var nodes=Read(d);if(nodes.Count!=2||nodes.Any(n=>n.Issue!=null||n.Locks.Count!=1))throw new InvalidOperationException("没有检测到两道唯一的有效锁定对齐。");var first=nodes[0];var outward=((End(first.Side,1-first.S)-End(first.Side,first.S)).Normalize())*(100.0/304.8);
    // Positions and rear joins are captured before the move for comparison afterwards.
    var frontBefore=nodes.Select(n=>End(n.Front,n.F)).ToList();var sideBefore=nodes.Select(n=>End(n.Side,n.S)).ToList();var backBefore=nodes.Select(n=>End(n.Side,1-n.S)).ToList();var neighbours=nodes.Select(n=>Neighbours(n.Side,1-n.S)).ToList();
    ElementTransformUtils.MoveElement(d,first.Front.Id,outward);d.Regenerate();var results=new List<object>();
    for(int i=0;i<nodes.Count;i++)
    {var n=nodes[i];var frontAfter=End(n.Front,n.F);var sideAfter=End(n.Side,n.S);var backAfter=End(n.Side,1-n.S);
    // Each tip must shift by outward and stay on the front end, while the rear end and its joined
    // walls stay unchanged.
    if(frontAfter.DistanceTo(frontBefore[i]+outward)>Tolerance||sideAfter.DistanceTo(sideBefore[i]+outward)>Tolerance||sideAfter.DistanceTo(frontAfter)>Tolerance||backAfter.DistanceTo(backBefore[i])>Tolerance||!Neighbours(n.Side,1-n.S).SequenceEqual(neighbours[i]))throw new InvalidOperationException("门厅侧返墙 "+n.Side.Id.IntegerValue+" 未按预期随动，或后端位置/邻墙发生变化。");
    results.Add(new{side=n.Side.Id.IntegerValue,tip_delta_mm=Math.Round(sideBefore[i].DistanceTo(sideAfter)*304.8,3),axis_gap_mm=Math.Round(frontAfter.DistanceTo(sideAfter)*304.8,3),rear_delta_mm=Math.Round(backBefore[i].DistanceTo(backAfter)*304.8,3),rear_neighbours=neighbours[i]});}
    return new{move_mm=100,sides=results,passed=true};
    }
    public static object Run(UIApplication app,bool apply)
    {var uidoc=app.ActiveUIDocument;if(uidoc==null||uidoc.Document.ProjectInformation.Number!="DZ-ADM-01")throw new InvalidOperationException("请激活行政园区项目。");
    // Audit mode and unusable pairs return the report without opening any transaction.
    var d=uidoc.Document;var nodes=Read(d);if(!apply||nodes.Count!=2||nodes.Any(n=>n.Issue!=null))return Result(d,nodes,apply?"apply":"audit",0,null);
    // IsModifiable is true when a transaction is already open, so this refuses that case as well
    // as read-only documents.
    if(d.IsReadOnly||d.IsModifiable)throw new InvalidOperationException("当前项目不允许启动端面约束事务。");
    using(var group=new TransactionGroup(d,"玻璃门厅端面联动"))
    {group.Start();
    try{int added=0;if(nodes.Any(n=>n.Locks.Count==0))using(var t=new Transaction(d,"锁定前幕墙与侧返前端")){t.Start();added=Install(d,nodes);if(t.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("端面锁定无法提交。");}
    // The finally block always rolls the move back, while the returned report object is kept.
    object test;using(var t=new Transaction(d,"门厅联动回滚检验")){t.Start();try{test=MoveTest(d);}finally{t.RollBack();}}
    // When nothing was added the group is discarded; otherwise it is assimilated into one undo
    // step.
    var result=Result(d,Read(d),"apply",added,test);if(added==0)group.RollBack();else if(group.Assimilate()!=TransactionStatus.Committed)throw new InvalidOperationException("门厅联动未提交。");return result;}
    finally{if(group.GetStatus()==TransactionStatus.Started)group.RollBack();}}
    }
}
}
