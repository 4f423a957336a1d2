/*
 * Builds the campus surroundings through the Revit API in two stages that share the static `types`
 * map. Prepare authors each custom family (road stripe, palm, two broadleaf variants, cypress,
 * car, lamp, bench, fence unit) in its own family document, saves and loads it, and records its
 * symbol ids. Grounds then lays topography, floor pads, stripe markings, the gatehouse and fence
 * runs. Landscape activates every registered symbol and places flags, trees, furniture and cars,
 * drawing angles and car choices from a seeded Random. Lengths are written in metres and go
 * through F on their way into model units.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using Autodesk.Revit.DB; using Autodesk.Revit.DB.Architecture; using Autodesk.Revit.DB.Structure;
namespace CampusDesign{
static class Site{
 /// <summary>
 /// Tau is one full turn in radians; angles built from it stay within 0..2π.
 /// </summary>
 const BuiltInCategory SiteCat=BuiltInCategory.OST_Site;const double Tau=Math.PI*2;
 /// <summary>
 /// These parameter names are created in Stripe and looked up again in Markings, so both sides must
 /// use the same strings.
 /// </summary>
 const string StripeKey="Marquage routier",StripeLength="Longueur du marquage",StripeWidth="Largeur du marquage";
 /// <summary>
 /// Shared by Prepare, Markings, Grounds and Landscape, and emptied again by Prepare. "key" maps to
 /// the type named Standard, and "key/TypeName" maps to every type, e.g. "Berline/Bleu".
 /// </summary>
 static readonly Dictionary<string,ElementId> types=new Dictionary<string,ElementId>();
 static XYZ P(double x,double y,double z){return Campus.P(x,y,z);}static double F(double m){return Campus.F(m);}static SolidOptions Opt(ElementId material){return new SolidOptions(material??ElementId.InvalidElementId,ElementId.InvalidElementId);}
 /// <summary>
 /// Closes the polygon by joining the last point back to the first through the modulo. Callers must
 /// therefore not repeat the first point, or that closing edge would have zero length.
 /// </summary>
 static CurveLoop Loop(IList<XYZ> pts){var loop=new CurveLoop();for(int i=0;i<pts.Count;i++)loop.Append(Line.CreateBound(pts[i],pts[(i+1)%pts.Count]));return loop;}
 /// <summary>
 /// Unlike Rod, depth here is in metres and goes through F.
 /// </summary>
 static Solid Push(IList<XYZ> pts,XYZ dir,double depth,ElementId mat=null){return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>{Loop(pts)},dir,F(depth),Opt(mat));}
 /// <summary>
 /// Circular section made of two half arcs. The reference axis switches to BasisY for near-vertical
 /// rods, so the cross product cannot collapse to zero. The extrusion depth is the model-unit
 /// distance a→b, so no F is applied.
 /// </summary>
 static Solid Rod(XYZ a,XYZ b,double radius,ElementId material=null){var dir=(b-a).Normalize();var side=dir.CrossProduct(Math.Abs(dir.Z)>.95?XYZ.BasisY:XYZ.BasisZ).Normalize();var normal=dir.CrossProduct(side);var r=F(radius);var loop=new CurveLoop();loop.Append(Arc.Create(a+side*r,a-side*r,a+normal*r));loop.Append(Arc.Create(a-side*r,a+side*r,a-normal*r));
  return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>{loop},dir,a.DistanceTo(b),Opt(material));}
 static double[] V(double a,double b){return new[]{a,b};}
 /// <summary>
 /// Corners run (x,y),(xx,y),(xx,yy),(x,yy), which is counter-clockwise when xx&gt;x and yy&gt;y.
 /// Markings relies on this corner order.
 /// </summary>
 static double[][] R(double x,double y,double xx,double yy){return new[]{V(x,y),V(xx,y),V(xx,yy),V(x,yy)};}
 /// <summary>
 /// Reuses a material with the same name if one exists, otherwise creates it. In both cases the
 /// colour is overwritten.
 /// </summary>
 static Material FM(Document d,string name,int r,int g,int b){var m=new FilteredElementCollector(d).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(x=>x.Name==name)??(Material)d.GetElement(Material.Create(d,name));m.Color=new Autodesk.Revit.DB.Color((byte)r,(byte)g,(byte)b);return m;}
 /// <summary>
 /// If a family named "DZ - key" is already in the project, its types are registered and authoring
 /// is skipped. A rerun therefore keeps the earlier geometry.
 /// </summary>
 static void FamilyAsset(Campus c,string key,BuiltInCategory category,Action<Document> draw){var existing=new FilteredElementCollector(c.Doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(x=>x.Name=="DZ - "+key);if(existing!=null){Register(c,key,existing);return;}string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"Autodesk","RVT 2020","Family Templates");
  // Falls back to the second template path when the first file is missing. The finished family is
  // written to AssetDir.
  var template=Path.Combine(root,"English","Metric Generic Model.rft");if(!File.Exists(template))template=Path.Combine(root,"Chinese","公制常规模型.rft");var output=Path.Combine(c.AssetDir,"DZ - "+key+".rfa");var doc=c.Doc.Application.NewFamilyDocument(template);
  // The failure preprocessor collects errors and warnings raised while the family geometry is
  // built.
  try{using(var tr=new Transaction(doc,"Compose "+key)){tr.Start();var failures=new Project.Failures();tr.SetFailureHandlingOptions(tr.GetFailureHandlingOptions().SetClearAfterRollback(true).SetFailuresPreprocessor(failures));
   // The current type is forced to be named Standard because Register maps the bare key to that
   // name. A failed commit throws and reports the collected errors.
   doc.OwnerFamily.FamilyCategory=doc.Settings.Categories[category];if(doc.FamilyManager.CurrentType==null)doc.FamilyManager.NewType("Standard");else if(doc.FamilyManager.CurrentType.Name!="Standard")doc.FamilyManager.RenameCurrentType("Standard");draw(doc);if(tr.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("Family geometry did not commit: "+key+" "+string.Join(" / ",failures.Errors));
   // Warnings are de-duplicated, prefixed with the key and appended to a log file in AssetDir.
   if(failures.Warnings.Count>0)File.AppendAllLines(Path.Combine(c.AssetDir,"族草图提示.txt"),failures.Warnings.Distinct().Select(s=>key+" · "+s));}
   // The finally block closes the family document without saving, even when commit, save or load
   // throws.
   doc.SaveAs(output,new SaveAsOptions{OverwriteExistingFile=true,MaximumBackups=1,Compact=true});var family=doc.LoadFamily(c.Doc);Register(c,key,family);}finally{doc.Close(false);}}
 /// <summary>
 /// Every type is registered under "key/Name"; the Standard type is also registered under the bare
 /// key.
 /// </summary>
 static void Register(Campus c,string key,Family family){foreach(var id in family.GetFamilySymbolIds()){var symbol=(FamilySymbol)c.Doc.GetElement(id);types[key+"/"+symbol.Name]=id;if(symbol.Name=="Standard")types[key]=id;}}
 /// <summary>
 /// Clearing types first stops ids from an earlier run from surviving. Each call authors or reuses
 /// one family under a fixed key, which later lookups must match exactly.
 /// </summary>
 public static void Prepare(Campus c){Directory.CreateDirectory(c.AssetDir);types.Clear();FamilyAsset(c,StripeKey,BuiltInCategory.OST_Site,Stripe);FamilyAsset(c,"Phoenix dactylifera",BuiltInCategory.OST_Planting,Palm);FamilyAsset(c,"Celtis australis",BuiltInCategory.OST_Planting,d=>Broadleaf(d,false));FamilyAsset(c,"Olea europaea",BuiltInCategory.OST_Planting,d=>Broadleaf(d,true));FamilyAsset(c,"Cupressus sempervirens",BuiltInCategory.OST_Planting,Cypress);FamilyAsset(c,"Berline",BuiltInCategory.OST_Entourage,Car);FamilyAsset(c,"Luminaire de parvis",BuiltInCategory.OST_LightingFixtures,Lamp);FamilyAsset(c,"Banc en bois",SiteCat,Bench);FamilyAsset(c,"Cloture ajouree",SiteCat,Fence);}
 static IEnumerable<double[]> ParkingRows(){yield return V(-24.5,0);yield return V(-12.8,1);yield return V(-7.45,0);}

 #region 程序化 RFA 构件
 /// <summary>
 /// Trunk and dry skirt are stacked blends from Crown. Eighteen fronds form two tiers of nine, and
 /// four short fronds point upward.
 /// </summary>
 static void Palm(Document d){
  var bark=FM(d,"Phoenix - stipe",132,106,74);var dry=FM(d,"Phoenix - palmes seches",143,123,80);var greens=new[]{FM(d,"Phoenix - vert profond",61,88,62),FM(d,"Phoenix - vert olive",91,119,68),FM(d,"Phoenix - feuilles au soleil",123,144,78)};
  Crown(d,0,0,0,new[]{V(0,.29),V(.52,.23),V(4,.18),V(5.75,.21),V(6.02,.31)},10,.02,bark);Crown(d,0,0,5.65,new[]{V(0,.24),V(.28,.45),V(.70,.20)},9,.03,dry);
  // Tier 1 is turned .054 of a turn against tier 0, and lengths vary by ±7% through the sine. For
  // q=0,i=0: angle 0, len 2.9, mid 1.334; the frond rises from 6.03 to 6.33 at mid, then droops to
  // 5.11.
  for(int q=0;q<2;q++)for(int i=0;i<9;i++){double angle=Tau*(i/9.0+.054*q),len=(q==0?2.9:2.52)*(1+.07*Math.Sin(3.9*i)),baseZ=6.03+.12*q,dip=q==0?.30:.85,end=q==0?-.92:.03,mid=.46*len;var m=greens[(i+q)%3];
   // Two segments meet at mid with equal width .35, so the frond reads as one leaf that is widest
   // at the bend.
   FrondPart(d,angle,0,mid,baseZ,baseZ+dip,.085,.350,m);FrondPart(d,angle,mid,len,baseZ+dip,baseZ+end,.350,.032,m);}
  // The upright fronds start at a .42 rad offset and then step a quarter turn.
  for(int i=0;i<4;i++){double a=.42+i*Tau/4;FrondPart(d,a,0,1.08,6.10,7.28,.08,.11,greens[2]);}
 }
 static void FrondPart(Document d,double angle,double lo,double hi,double z0,double z1,double w0,double w1,Material m){
  // Maps a fraction t along the frond and a lateral offset w into world space. (l,w) is rotated by
  // angle, and z is interpolated linearly from z0 to z1.
  Func<double,double,XYZ> sec=(t,w)=>{double l=lo+(hi-lo)*t;return P(l*Math.Cos(angle)-w*Math.Sin(angle),l*Math.Sin(angle)+w*Math.Cos(angle),z0+(z1-z0)*t);};var pts=new List<XYZ>();
  // Eighteen points are traced: out along one side for k=0..8, then back along the other side for
  // j=8..0, so the outline never crosses itself. Even stations use 32% of the width and odd ones
  // the full width, which gives the serrated edge.
  for(int side=0;side<2;side++)for(int k=0;k<=8;k++){int j=side==0?k:8-k;double u=j/8.0,wAll=w0+(w1-w0)*u;double offset=wAll*(j%2==0?.32:1);pts.Add(sec(u,offset*(side==0?1:-1)));}
  // up is the cross product of the sloped frond axis and the lateral direction, which makes it
  // normal to the plane holding pts. Every frond binds its thickness to the same shared parameter.
  var dir=new XYZ(Math.Cos(angle),Math.Sin(angle),0);var normal=new XYZ(-Math.Sin(angle),Math.Cos(angle),0);var up=(dir*(hi-lo)+XYZ.BasisZ*(z1-z0)).CrossProduct(normal).Normalize();Panel(d,pts,up,.035,m,"Epaisseur des palmes");}
 static void Broadleaf(Document d,bool olive){
  var bark=FM(d,"Ecorce de feuillu",107,92,69);
  var leaf=olive?new[]{FM(d,"Olivier - vert grise",115,132,89),FM(d,"Olivier - argent",143,153,104),FM(d,"Olivier - ombre",95,117,82)}:new[]{FM(d,"Micocoulier - couronne",69,96,70),FM(d,"Micocoulier - rameaux",84,110,72),FM(d,"Micocoulier - feuillage clair",99,125,81)};
  // The olive is the same tree scaled by .64. The trunk leans .10·size in x.
  double size=olive?.64:1.0;NativeRod(d,P(0,0,0),P(.10*size,0,3.15*size),.21*size,bark);
  // Six branches leave the trunk at 1.90·size and end alternately at 3.70 and 4.15·size. A leaf
  // cluster starts .55·size below each branch tip.
  for(int i=0;i<6;i++){double a=i*Tau/6+.24,x=1.10*Math.Cos(a)*size,y=1.10*Math.Sin(a)*size,bz=(i%2==0?3.70:4.15)*size;NativeRod(d,P(0,0,1.90*size),P(x,y,bz),.10*size,bark);
   // Cluster radii are scaled by 1.56±.12 through a sine of the branch index, so neighbouring
   // clusters differ in size.
   double scale=(1.56+.12*Math.Sin(i*2.3))*size;Crown(d,x,y,bz-.55*size,new[]{V(0,.23*scale),V(.33*size,.8*scale),V(1.1*size,1*scale),V(2.03*size,.72*scale),V(2.48*size,.15*scale)},8,.085,leaf[i%3]);}
  // Only this central crown exposes its top blend height as a parameter.
  Crown(d,0,0,4.4*size,new[]{V(0,.52*size),V(.7*size,1.73*size),V(1.55*size,1.48*size),V(2.53*size,.20*size)},8,.06,leaf[1],"Hauteur de la cime");
 }
 static void Cypress(Document d){var trunk=FM(d,"Cypres - tronc",110,91,62);var foliage=FM(d,"Cypres - feuillage",54,83,61);NativeRod(d,P(0,0,0),P(0,0,1.65),.13,trunk);Crown(d,0,0,.58,new[]{V(0,.24),V(.53,.65),V(2,.73),V(3.7,.59),V(5.09,.27),V(5.72,.035)},9,.05,foliage,"Hauteur de la fleche");}
 /// <summary>
 /// The body, glazing, roof and pillars are XZ profiles extruded along Y by CarSection.
 /// </summary>
 static void Car(Document d){
  var body=FM(d,"Carrosserie - ivoire",220,222,217);var glass=FM(d,"Vitrage automobile",75,100,109);var rubber=FM(d,"Pneu graphite",46,48,48);var metal=FM(d,"Jante en alliage",163,171,174);var gold=FM(d,"Optique avant",237,228,190);var red=FM(d,"Feu arriere",166,51,45);var fm=d.FamilyManager;
  // The body is 1.70 wide from y=-.85, and its depth is bound to a width parameter.
  CarSection(d,new[]{V(-2.14,.38),V(-1.94,.29),V(1.92,.29),V(2.17,.43),V(2.15,.72),V(1.73,.83),V(.86,.90),V(-1.02,.92),V(-1.95,.83),V(-2.14,.74)},-.85,1.70,body,"Largeur de la carrosserie");
  // The glazing is narrower than the body (1.492 from -.746), so it sits inside the body sides.
  CarSection(d,new[]{V(-1.34,.84),V(-.73,1.34),V(-.43,1.43),V(.39,1.43),V(1.19,.87)},-.746,1.492,glass);
  CarSection(d,new[]{V(-.81,1.34),V(-.48,1.46),V(.36,1.46),V(.52,1.38),V(-.45,1.40)},-.76,1.52,body);
  // s=-1 and s=1 build the two sides. Pillars, wheels and lights are mirrored through y or through
  // s.
  for(int s=-1;s<=1;s+=2){double y=s<0?-.76:.745;
   CarSection(d,new[]{V(-.24,.88),V(-.19,1.397),V(-.11,1.397),V(-.145,.88)},y,.026,rubber);foreach(double x in new[]{-1.32,1.33}){double inner=s*.733,outer=s*.896;
   // Tyre radius .302 spans |y| .733–.896. The .177 rim runs from .893 to .91, so it stands
   // slightly proud of the tyre.
   NativeRod(d,P(x,inner,.314),P(x,outer,.314),.302,rubber);NativeRod(d,P(x,s*.893,.314),P(x,s*.91,.314),.177,metal);}
   // Headlights sit at the front (x≈2.145) and tail lights at the back (x≈-2.155).
   NativeBox(d,2.145,s<0?-.78:.50,.54,.032,.28,.12,gold);NativeBox(d,-2.155,s<0?-.79:.49,.56,.032,.30,.13,red);}
  // "Teinte carrosserie" already exists because FinishForm created it for the ivory body material.
  // Each NewType becomes the current type, so the Set that follows gives that type its own
  // material. The Standard type keeps ivory.
  var color=fm.get_Parameter("Teinte carrosserie");fm.Set(color,body.Id);foreach(var c in new[]{new[]{115,139,154},new[]{156,165,164},new[]{78,85,88},new[]{150,76,69}}){var name=c[0]==115?"Bleu":c[0]==156?"Argent":c[0]==78?"Graphite":"Grenat";fm.NewType(name);fm.Set(color,FM(d,"Carrosserie - "+name,c[0],c[1],c[2]).Id);}
 }
 static void Lamp(Document d){var al=FM(d,"Eclairage - aluminium patine",94,104,102);var gl=FM(d,"Eclairage - diffuseur opale",218,219,192);NativeRod(d,P(0,0,0),P(0,0,3.68),.055,al);NativeRod(d,P(0,0,3.55),P(.52,0,3.79),.04,al);NativeBox(d,.35,-.11,3.73,.42,.22,.075,al);NativeBox(d,.39,-.095,3.70,.33,.19,.032,gl,"Epaisseur du diffuseur");}
 /// <summary>
 /// Two steel legs, four seat boards, two back posts and two back boards.
 /// </summary>
 static void Bench(Document d){var wood=FM(d,"Mobilier - bois huile",151,105,65);var steel=FM(d,"Mobilier - acier brun",80,84,77);
  foreach(double x in new[]{-.66,.56}){NativeBox(d,x,-.21,0,.10,.42,.40,steel);}
  // Seat boards are .128 apart in y. SeatBoard centres each board on x=0 by running it from -.94
  // over 1.88.
  for(int i=0;i<4;i++)SeatBoard(d,-.25+i*.128,.40,.111,.075,wood);
  foreach(double x in new[]{-.66,.58}){NativeBox(d,x,.19,.46,.08,.07,.43,steel);}
  for(int i=0;i<2;i++)SeatBoard(d,.175,.61+i*.15,.073,.125,wood);
 }
 /// <summary>
 /// One 3.5 m fence unit: a pier from x -.15 to .15 plus rails of 3.20 ending at 3.35. This meets
 /// the next unit's pier, which starts at 3.5-.15 when RunFence spaces units 3.5 apart.
 /// </summary>
 static void Fence(Document d){
  var stone=FM(d,"Cloture - pierre creme",212,211,194);var cap=FM(d,"Cloture - couronnement",181,181,163);
  NativeBox(d,-.15,-.20,0,.30,.40,1.82,stone);NativeBox(d,-.185,-.234,1.82,.37,.468,.10,cap,"Epaisseur du chaperon");
  NativeBox(d,.15,-.12,.02,3.20,.24,.41,stone);NativeBox(d,.15,-.11,1.54,3.20,.22,.16,stone);
  // Two parallelogram braces, each spanning 1.59 in x and rising from .42 to 1.54.
  for(int i=0;i<2;i++){double x=.16+i*1.59;CarSection(d,new[]{V(x,.42),V(x+1.59,1.54),V(x+1.32,1.54),V(x,.63)},-.092,.184,stone,"Epaisseur des diagonales");}
 }
 /// <summary>
 /// Shear that slants the central axis, zero at y=1. At y=-39 it shifts x by (1+39)·.175 = 7.0.
 /// </summary>
 static double Axis(double y){return(1-y)*.175;}
 static double[][] Align(double[][] arr){return arr.Select(p=>V(p[0]+Axis(p[1]),p[1])).ToArray();}
 static void Pad(Campus c,string name,double[][] xy,double z,double height,Material m,params double[][][] openings){
  // Floor types are keyed by material and thickness in mm, e.g. .08 → "… · 80 mm". A missing type
  // is duplicated from the first non-foundation floor type that has a compound structure, then
  // reduced to one structural layer. The local types shadows the static map.
  string typeName="DZ-SITE · "+m.Name+" · "+Math.Round(height*1000)+" mm";var types=new FilteredElementCollector(c.Doc).OfClass(typeof(FloorType)).Cast<FloorType>();var type=types.FirstOrDefault(f=>f.Name==typeName);if(type==null){var template=types.First(f=>!f.IsFoundationSlab&&f.GetCompoundStructure()!=null);type=(FloorType)template.Duplicate(typeName);var cs=type.GetCompoundStructure();cs.SetLayers(new List<CompoundStructureLayer>{new CompoundStructureLayer(F(height),MaterialFunctionAssignment.Structure,m.Id)});type.SetCompoundStructure(cs);}
  var level=c.Levels[0];var loop=Curves(Loop(xy.Select(v=>new XYZ(F(v[0]),F(v[1]),level.Elevation)).ToArray()));
  var floor=c.Doc.Create.NewFloor(loop,type,level,false);
  // The floor is sketched at the level and then offset so its top lies at z+height. For example,
  // z=-.08 and height .08 give a top at 0.
  floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(F(z+height)-level.Elevation);
  // Regeneration runs only when openings follow, so the new floor is updated before it is cut.
  if(openings.Length>0)c.Doc.Regenerate();
  foreach(var o in openings){var cut=Curves(Loop(o.Select(v=>P(v[0],v[1],z+height)).ToArray()));c.Doc.Create.NewOpening(floor,cut,true);}
  c.Mark(floor,name);
 }
 /// <summary>
 /// top is the finished surface. Slabs are always .08 thick, so the bottom is top-.08.
 /// </summary>
 static void Slab(Campus c,string label,double x,double y,double xx,double yy,double top,Material material,params double[][][] openings){Pad(c,label,R(x,y,xx,yy),top-.08,.08,material,openings);}
 /// <summary>
 /// Intersection of the infinite lines AB and CD using 2D cross products; parallel lines make the
 /// denominator zero. Example: A(0,0) B(2,0) C(1,-1) D(1,1) gives t=2/4 → (1,0).
 /// </summary>
 static double[] Crossing(double[] a,double[] b,double[] c,double[] d){double e=b[0]-a[0],f=b[1]-a[1],g=d[0]-c[0],h=d[1]-c[1];double t=((c[0]-a[0])*h-(c[1]-a[1])*g)/(e*h-f*g);return V(a[0]+t*e,a[1]+t*f);}
 /// <summary>
 /// The stripe symbol must be active before instances can be placed.
 /// </summary>
 static void Markings(Campus c,string name,IList<double[][]> polys,double z){var symbol=(FamilySymbol)c.Doc.GetElement(types[StripeKey]);if(!symbol.IsActive){symbol.Activate();c.Doc.Regenerate();}foreach(var poly in polys){
  // The stripe family runs along +X, with its width along +Y from the insertion point. For a
  // rectangle taller than wide, the instance is inserted at corner (x1,y0) and turned +90°. Its
  // length then runs up from y0 and its width back from x1 to x0.
  double dx=poly[1][0]-poly[0][0],dy=poly[2][1]-poly[0][1];bool horizontal=dy>dx;XYZ at=P(horizontal?poly[1][0]:poly[0][0],poly[0][1],z);var instance=c.Doc.Create.NewFamilyInstance(at,symbol,c.Levels[0],StructuralType.NonStructural);instance.LookupParameter(StripeLength).Set(F(Math.Max(dx,dy)));instance.LookupParameter(StripeWidth).Set(F(Math.Min(dx,dy)));if(horizontal)ElementTransformUtils.RotateElement(c.Doc,instance.Id,Line.CreateBound(at,at+XYZ.BasisZ),Math.PI/2);c.Mark(instance,name);}}
 /// <summary>
 /// Octagonal planter outline on the +x side, mirrored by side and then sheared with Align. inset
 /// shrinks it inward; the planting layer uses .17 inside the kerb outline.
 /// </summary>
 static double[][] Bed(int side,double from,double to,double inset){var outer=new[]{V(1.25+inset,from+1.25),V(3.40,from+inset),V(4.78-inset,from+.12+inset),V(4.78-inset,to-1.44),V(3.77-inset,to-.15-inset),V(2.56+inset,to-inset),V(1.25+inset,to-1.18),V(1.14+inset,(from+to)*.5)};return Align(outer.Select(q=>V(q[0]*side,q[1])).ToArray());}
 public static void Grounds(Campus c){
  var turf=c.Mat("自然地形 · 橄榄草地",150,155,123,0);var dryBed=c.Mat("景观 · 地被及草坪",131,150,102,0);var shrubBed=c.Mat("景观 · 旱生植物种植带",113,133,86,0);var road=c.Mat("道路 · 深灰沥青",76,80,82,0);var lot=c.Mat("场内 · 细粒沥青",97,99,98,0);var plaza=c.Mat("广场 · 暖灰石材",193,187,169,0);var kerb=c.Mat("路缘 · 浅米石灰岩",220,215,194,0);var path=c.Mat("步道 · 浅色砂岩",207,200,178,0);var formal=c.Mat("广场 · 青灰分格",142,148,135,0);
  // A 7×7 grid of 49 points sits about .35 below zero, with a small sine/cosine undulation of
  // under .15.
  var cloud=new List<XYZ>();foreach(double x in new[]{-47,-39,-21,0,21,39,47})foreach(double y in new[]{-51,-42,-22,0,18,31,40})cloud.Add(P(x,y,-.35+.095*Math.Sin(.07*x+.1*y)+.053*Math.Cos(.17*y)));var topo=TopographySurface.Create(c.Doc,cloud);topo.MaterialId=turf.Id;c.Mark(topo,"基地连续自然地形 · 北非缓坡");
  Slab(c,"西侧城市道路",-47,-51,-40.9,40,-.02,road);Slab(c,"东侧城市道路",41.5,-51,47,40,-.02,road);Slab(c,"南侧城市道路",-40.9,-51,41.5,-45.2,-.02,road);Slab(c,"北侧服务道路",-40.9,35.6,41.5,40,-.02,road);
  // The south walk stops between 12.32 and 19.45; the gate slab later fills that gap.
  Slab(c,"西侧人行道",-40.9,-45.2,-39.63,35.6,.055,path);Slab(c,"东侧人行道",40.28,-45.2,41.5,35.6,.055,path);Slab(c,"南侧人行道 · 西段",-39.63,-45.2,12.32,-42.82,.055,path);Slab(c,"南侧人行道 · 东段",19.45,-45.2,40.28,-42.82,.055,path);Slab(c,"北侧人行道",-39.63,34.15,40.28,35.6,.055,path);
  var northWest=new[]{V(-39.63,3),V(-28,2),V(-24,6.5),V(-24,27.5),V(-28,33.85),V(-39.63,33.85)};
  var northEast=new[]{V(23.1,7),V(28,3),V(40.28,3),V(40.28,34),V(22.9,34)};
  var lotWest=R(-38.7,-34.47,-27.82,-11.66);var lotEast=R(18.28,-8.62,35.94,.65);var adminLot=R(22.5,-41.42,39.79,-24.66);var adminGreen=R(23.8,-40.1,38.9,-24.76);
  var plinthLine=new[]{V(-47,5.65),V(47,5.65)};
  // The forecourt boundary follows the south walk and both green edges, then steps along the
  // y=5.65 line. Crossing places the corners exactly where the diagonal green edges meet that
  // line.
  var lower=new[]{V(-39.63,-42.82),V(40.28,-42.82),northEast[2],northEast[1],Crossing(northEast[1],northEast[0],plinthLine[0],plinthLine[1]),V(19.216666666666665,5.65),V(19,5.0),V(6.35,5.0),V(6.35,3.9),V(-6.35,3.9),V(-6.35,5.0),V(-19,5.0),V(-19.216666666666665,5.65),Crossing(northWest[1],northWest[2],plinthLine[0],plinthLine[1]),northWest[1],northWest[0]};
  // The three lots are cut out as openings and are then refilled by their own pads.
  Pad(c,"南前场 · 停车场与消防车道",lower,-.08,.08,lot,lotWest,lotEast,adminLot);
  Pad(c,"行政楼基座周边铺装",new[]{V(-22.8,5.65),V(-19.216666666666665,5.65),V(-20.0,8),V(-3,32),V(3,32),V(20,8),V(19.216666666666665,5.65),V(22.8,5.65),V(22.8,33.1),V(-22.8,33.1)},-.105,.08,plaza);
  Pad(c,"西北 · 绿地",northWest,-.120,.180,dryBed);
  Pad(c,"东北 · 庭院林地",northEast,-.120,.180,dryBed);
  // The green is cut by adminGreen, which the next pad fills. That pad has its own inner opening
  // in turn.
  Pad(c,"东院 · 管理楼绿地",adminLot,-.025,.08,dryBed,adminGreen);
  Pad(c,"东院 · 管理楼人行入口",adminGreen,.015,.08,path,R(25.92,-39.08,38.08,-24.92));
  Pad(c,"管理楼西侧地被",R(23.02,-40.86,25,-24.85),.095,.075,shrubBed);Pad(c,"管理楼南侧绿篱",R(25.28,-41,39.32,-39.54),.095,.075,shrubBed);Pad(c,"管理楼东侧绿篱",R(38.51,-39.48,39.41,-22.52),.095,.075,shrubBed);
  Pad(c,"西翼后勤楼庭院",lotWest,.015,.08,path,R(-37.58,-33.08,-28.42,-12.92));
  Pad(c,"东翼服务楼周边步道",lotEast,.015,.08,path,R(18.92,-8.08,35.08,.08));
  // core is the sheared central axis. p3 and p4 are where the two entry diagonals meet its west
  // and east sides.
  var core=Align(R(-5.13,-39.9,5.13,-4.1));var centralPoint=V(-16.4,-4.2);var x3=V(9.1,-3.85);
  var p3=Crossing(centralPoint,V(-4.05,-4.9),core[0],core[3]);var p4=Crossing(V(1.2,-5.9),x3,core[1],core[2]);
  var q5=V(17.2,-2.64);var p5=V(19.05,.68);
  // The plaza outline is stitched to core and lotEast corners through Crossing, so shared edges
  // coincide.
  Pad(c,"主楼入口集散广场",new[]{V(-23.6,4.99),V(-23.6,-.9),centralPoint,p3,core[3],core[2],p4,x3,q5,Crossing(q5,p5,lotEast[0],lotEast[3]),lotEast[3],Crossing(q5,p5,lotEast[3],lotEast[2]),p5,V(22.6,1.23),V(22.6,4.99)},.012,.073,plaza);
  Pad(c,"中央花园 · 人行主轴",core,.012,.108,path);
  // Five cross strips .12 wide and 8.76 apart, sheared to follow the axis.
  var joints=new List<double[][]>();for(int i=0;i<=4;i++){double top=-39.72+i*8.76;joints.Add(Align(R(-5.1,top,5.1,top+.12)));}
  foreach(var j in joints)Pad(c,"中央花园 · 横向铺装分格",j,.123,.009,formal);
  // Four pairs of planters. Each kerb runs from .123 to .388 and its planting layer starts at
  // .388; materials alternate by pair index.
  for(int i=0;i<4;i++)foreach(int side in new[]{-1,1}){double at=-39.2+i*8.77,extent=at+7.4;Pad(c,"花池 "+(i+1)+(side<0?" 西":" 东")+" · 石材压顶",Bed(side,at,extent,0),.123,.265,kerb);Pad(c,"花池 "+(i+1)+(side<0?" 西":" 东")+" · 种植层",Bed(side,at+.08,extent-.08,.17),.388,.025,i%2==0?dryBed:shrubBed);}
  // Eleven stall lines, 2.69 apart, .09 thick and 4.88 long, centred on the row x.
  foreach(double[] row in ParkingRows()){var cuts=new List<double[][]>();for(int i=0;i<=10;i++){double y=-37.76+i*2.69;cuts.Add(R(row[0]-2.44,y-.045,row[0]+2.44,y+.045));}
   // The end line runs along the row on the side chosen by the row flag.
   double tipX=row[0]+(row[1]==0?-2.4:2.4);cuts.Add(R(tipX-.04,-37.8,tipX+.04,-10.81));Markings(c,"西停车场 · 车位热熔标线",cuts,.006);}
  // The row below -16 gets its end line to the south, the other row to the north.
  foreach(double y in new[]{-22.1,-11.4}){var cuts=new List<double[][]>();for(int i=0;i<=9;i++){double x=8.88+i*2.69;cuts.Add(R(x-.045,y-2.43,x+.045,y+2.43));}
   // Ten stall lines per east row, plus one long end line at 2.4 from the row centre.
   double tipY=y+(y<-16?-2.4:2.4);cuts.Add(R(8.84,tipY-.04,33.13,tipY+.04));Markings(c,"东停车场 · 车位热熔标线",cuts,.006);}
  // Dashes 2.36 long repeat every 5.9 m along the centres of the west and east roads, 14 on each.
  var roads=new List<double[][]>();for(int i=0;i<14;i++){double y=-44+i*5.9;roads.Add(R(-44.04,y,-43.91,y+2.36));roads.Add(R(44.16,y,44.29,y+2.36));}
  // South road dashes are left out for 4<x<19.
  for(int i=0;i<15;i++){double x=-40+i*5.65;if(x<4||x>19)roads.Add(R(x,-48.21,x+2.21,-48.09));}
  // Six .31 bars, .65 apart, crossing the west road; the loop variable x holds a y value.
  for(int i=0;i<6;i++){double x=-11.8+i*.65;roads.Add(R(-46.75,x,-41.18,x+.31));}
  // Eight bars crossing the south road; here y holds an x value.
  for(int i=0;i<8;i++){double y=4.8+i*.59;roads.Add(R(y,-50.6,y+.29,-45.45));}
  // z=-.015 puts the stripes just above the road top at -.02.
  Markings(c,"道路 · 中线及人行横道",roads,-.015);
  Slab(c,"门区 · 车辆出入口",12.32,-45.2,19.45,-42.82,.066,lot);
  // The fence runs form a loop: -40→2 along the south edge, then 19.5→40.5. From there 22 units go
  // north to y=34, 23 units go west to x=-40, and 22 units go south back to y=-43. Between x=2 and
  // 19.5 there is no fence.
  Guard(c);var symbol=(FamilySymbol)c.Doc.GetElement(types["Cloture ajouree"]);if(!symbol.IsActive){symbol.Activate();c.Doc.Regenerate();}RunFence(c,-40,-43,12,0);RunFence(c,19.5,-43,6,0);RunFence(c,40.5,-43,22,Math.PI/2);RunFence(c,40.5,34,23,Math.PI);RunFence(c,-40,34,22,-Math.PI/2);}
 static double[][] Oval(double x,double y,double rx,double ry,int n){return Enumerable.Range(0,n).Select(i=>V(x+rx*Math.Cos(Tau*i/n),y+ry*Math.Sin(Tau*i/n))).ToArray();}
 /// <summary>
 /// The gatehouse is stacked elliptical pads around one centre, with rods for mullions and
 /// bollards.
 /// </summary>
 static void Guard(Campus c){Material stone=c.Mat("岗亭 · 石灰岩",216,215,200,0),glass=c.Mat("岗亭 · 蓝绿玻璃",95,144,148,0),metal=c.Mat("岗亭 · 金属屋面",136,147,145,0);double x=20.12,y=-41.60;
  Pad(c,"南门岗亭 · 弧形基座",Oval(x,y,2.12,1.46,20),.075,.175,stone);Pad(c,"南门岗亭 · 窗台",Oval(x,y,1.73,1.13,20),.25,.90,stone);Pad(c,"南门岗亭 · 环形玻璃",Oval(x,y,1.66,1.08,20),1.15,1.46,glass);
  // Ten mullions sit on a 1.64×1.08 ellipse, just inside the 1.66×1.08 glass ring.
  for(int i=0;i<10;i++){double a=Tau*i/10,px=x+1.64*Math.Cos(a),py=y+1.08*Math.Sin(a);c.Solid("南门岗亭 · 竖梃",Rod(P(px,py,1.12),P(px,py,2.64),.04,metal.Id),metal,BuiltInCategory.OST_Site);}
  Pad(c,"南门岗亭 · 悬挑檐口",Oval(x,y,2.39,1.66,24),2.61,.22,stone);Pad(c,"南门岗亭 · 遮阳顶",Oval(x,y,2.27,1.55,24),2.83,.075,metal);
  foreach(double postX in new[]{12.16,18.41})c.Solid("门区 · 防撞柱",Rod(P(postX,-43.37,.065),P(postX,-43.37,.85),.115,metal.Id),metal,BuiltInCategory.OST_Site);
 }
 static void Flags(Campus c){Flag(c,-3,26,29.4,4.45,1.85);Flag(c,-8.9,-1.75,.085,5.56,1.6);Flag(c,17.7,-39.74,.01,5.66,1.65);}
 /// <summary>
 /// edge maps unit coordinates to a flag w wide and 2w/3 tall, top at z+h and .049 clear of the
 /// staff. Each part is extruded .012 along +Y from y+offset.
 /// </summary>
 static void Flag(Campus c,double x,double y,double z,double h,double w){Material staffM=c.Mat("旗杆 · 拉丝不锈钢",169,174,170,0),g=c.Mat("阿尔及利亚国旗 · 绿",0,104,64,0),wh=c.Mat("阿尔及利亚国旗 · 白",243,241,225,0),r=c.Mat("阿尔及利亚国旗 · 红",191,43,54,0);c.Solid("阿尔及利亚国旗 · 旗杆",Rod(P(x,y,z),P(x,y,z+h+.12),.046,staffM.Id),staffM,BuiltInCategory.OST_Site);Action<string,Material,double[][],double> edge=(part,m,pts,offset)=>{var v=pts.Select(p=>P(x+.049+p[0]*w,y+offset,z+h-w*2/3+p[1]*w*2/3)).ToArray();c.Solid("阿尔及利亚国旗 · "+part,Push(v,XYZ.BasisY,.012,m.Id),m,BuiltInCategory.OST_Site);};edge("旗面 · 绿",g,R(0,0,.5,1),0);edge("旗面 · 白",wh,R(.5,0,1,1),0);
  // n and q locate where the outer circle (R1) meets the inner circle (R2) offset by d: n≈.159 and
  // q≈.198. The outer arc runs from a1 to 2π-a1 in 21 points. Scaling x by 2/3 makes the shapes
  // round once the unit square is stretched to the flag's proportions.
  double cx=.5,cy=.5,R1=.254,R2=.208,d=.095,n=(R1*R1-R2*R2+d*d)/(2*d),q=Math.Sqrt(R1*R1-n*n),a1=Math.Atan2(q,n),a2=Math.Atan2(q,n-d);var moon=new List<double[]>();for(int i=0;i<=20;i++){double a=a1+(Tau-2*a1)*i/20;moon.Add(V(cx+R1*Math.Cos(a)*2/3,cy+R1*Math.Sin(a)));}
  // The inner arc is traced backward through 17 interior points, closing the crescent outline.
  for(int i=1;i<18;i++){double a=Tau-a2-(Tau-2*a2)*i/18;moon.Add(V(cx+(d+R2*Math.Cos(a))*2/3,cy+R2*Math.Sin(a)));}
  // Ten points alternate between radii .135 and .054 to form a five-pointed star.
  var star=new List<double[]>();for(int i=0;i<10;i++){double a=i*Math.PI/5,r0=i%2==0?.135:.054;star.Add(V(.57+r0*Math.Cos(a)*2/3,.5+r0*Math.Sin(a)));}
  // Offsets ±.014 put a copy on each side of the .012 panel, leaving a .002 gap to each face.
  foreach(double s in new[]{-.014,.014}){edge("croissant",r,moon.ToArray(),s);edge("etoile",r,star.ToArray(),s);}}
 /// <summary>
 /// The types indexer throws if the key was never registered. Rotations below .0001 rad are
 /// skipped.
 /// </summary>
 static void Place(Campus c,string symbol,string desc,double x,double y,double z,double angle=0){var type=(FamilySymbol)c.Doc.GetElement(types[symbol]);var at=P(x,y,z);var inst=c.Doc.Create.NewFamilyInstance(at,type,c.Levels[0],StructuralType.NonStructural);if(Math.Abs(angle)>.0001)ElementTransformUtils.RotateElement(c.Doc,inst.Id,Line.CreateBound(at,at+XYZ.BasisZ),angle);c.Mark(inst,desc);}
 static void RunFence(Campus c,double x,double y,int count,double a){for(int i=0;i<count;i++)Place(c,"Cloture ajouree","园区围墙 · 3.50 m 镂空预制单元",x+3.5*i*Math.Cos(a),y+3.5*i*Math.Sin(a),.07,a);}

 /// <summary>
 /// All symbols are activated, then one regenerate follows. The fixed seed makes the layout repeat
 /// only while the random draws below happen in the same order.
 /// </summary>
 public static void Landscape(Campus c){foreach(var id in types.Values.Distinct()){var s=(FamilySymbol)c.Doc.GetElement(id);if(!s.IsActive)s.Activate();}c.Doc.Regenerate();Flags(c);var rng=new Random(217);
  const string palm="Phoenix dactylifera";const string hackberry="Celtis australis";const string olive="Olea europaea";const string cypress="Cupressus sempervirens";
  Action<string,string,double,double,double> tree=(species,label,x,y,z)=>Place(c,species,label,x,y,z,rng.NextDouble()*Tau);
  // Ten palms are spaced 7.75 apart, with a lamp 2 m north of every second one.
  for(int i=0;i<10;i++){double yy=-39+i*7.75;tree(palm,"海枣 · 西侧林荫道",-39.18,yy,.055);if(i%2==0)Place(c,"Luminaire de parvis","西侧道路照明",-40.58,yy+2,.055,Math.PI);}
  for(int i=0;i<8;i++){double yy=-39.2+9.7*i;tree(palm,"海枣 · 东侧道路",40.97,yy,.055);}
  foreach(double x in new[]{-36.2,-29.5,-22.7,-15.8,-9,-2,26.7,34.4})tree(palm,"海枣 · 南侧街道",x,-44.38,.055);
  foreach(double x in new[]{-34,-25,24.2,34})tree(palm,"海枣 · 北侧道路",x,34.81,.055);
  foreach(var p in new[]{V(27.2,9),V(32,7.4),V(37,8.7),V(25.9,15.8),V(30.7,13.1),V(35.9,14.2),V(38.1,19.3),V(26.3,21.4),V(32.5,20.2),V(28.8,25.8),V(35.2,25.4),V(25.4,30.4),V(32.1,30.7),V(37.4,30.1)})tree(hackberry,"东北庭院 · 欧洲朴树",p[0],p[1],.058);
  // Points west of x=-33 get olives; the rest get hackberries.
  foreach(var p in new[]{V(-34.8,8),V(-29.4,10.5),V(-36.2,16.7),V(-28.3,20.3),V(-34,25.7),V(-29,30.5)})tree(p[0]<-33?olive:hackberry,"西北庭院 · 地中海乔木",p[0],p[1],.058);
  foreach(double y in new[]{-38.25,-33.9,-29.4,-25.8})tree(cypress,"管理庭院 · 意大利柏",24.05,y,.174);
  foreach(double x in new[]{26.6,30.1,34.3,37.6})tree(cypress,"管理庭院 · 南缘常绿树阵",x,-40.30,.174);
  foreach(double y in new[]{-36.8,-31.4,-25.8,-21.9,-16.5})tree(cypress,"东侧围墙 · 常绿树阵",39.18,y,.065);
  foreach(double x in new[]{-34.5,-30.8})tree(olive,"后勤庭院 · 橄榄",x,-36.40,.008);
  foreach(var p in new[]{V(-21.4,-.85),V(-17,2.8),V(15.8,2.8)})tree(olive,"主楼前场 · 橄榄",p[0],p[1],.090);
  // Per bay, olives sit ±3.18 from the sheared axis and benches ±2.71 at top+3.7, turned to face
  // the axis. One lamp per bay stands 4.98 west of the axis.
  for(int i=0;i<4;i++){double top=-35.8+i*8.77;foreach(int s in new[]{-1,1}){double y=top+s*.79;tree(olive,"中央花园 · 橄榄",Axis(y)+s*3.18,y,.417);Place(c,"Banc en bois","中央花园 · 长凳",Axis(top+3.7)+s*2.71,top+3.7,.125,s<0?-.12:Math.PI-.12);}Place(c,"Luminaire de parvis","步行轴 · 庭院灯",Axis(top)-4.98,top,.125,.13);}
  // Repeated entries weight the draw: Standard and Argent each appear twice in seven.
  var colors=new[]{"Standard","Argent","Graphite","Bleu","Standard","Argent","Grenat"};int idNo=0;
  // Each stall is left empty when the draw exceeds .72. Cars are centred between stall lines at
  // (i+.5)·2.69, jittered by ±.075 in y and ±.125 in x.
  foreach(var row in ParkingRows())for(int i=0;i<10;i++){if(rng.NextDouble()>.72)continue;double y=-37.76+(i+.5)*2.69+(rng.NextDouble()-.5)*.15;double x=row[0]+(rng.NextDouble()-.5)*.25;var col=colors[rng.Next(colors.Length)];
   Place(c,"Berline/"+col,"停车区 · 小客车 "+(++idNo),x,y,.012,(row[1]==0?0:Math.PI)+(rng.NextDouble()-.5)*.035);}
  // East stalls are empty when the draw exceeds .65; cars face according to which row they are in.
  foreach(double y in new[]{-22.1,-11.4}){for(int i=0;i<9;i++){if(rng.NextDouble()>.65)continue;double x=8.88+(i+.5)*2.69;var col=colors[rng.Next(colors.Length)];Place(c,"Berline/"+col,"停车区 · 小客车 "+(++idNo),x,y,.012,y<-16?Math.PI/2:-Math.PI/2);}}
  Place(c,"Berline/Argent","城市道路 · 车辆",-45.36,-23.5,-.017,Math.PI/2);Place(c,"Berline/Standard","城市道路 · 车辆",-42.55,7.3,-.017,-Math.PI/2);Place(c,"Berline/Bleu","城市道路 · 车辆",42.96,6.6,-.017,Math.PI/2);Place(c,"Berline/Graphite","城市道路 · 车辆",23.65,-49.57,-.017,Math.PI);
 }
 #endregion

 #region 构件 · 原生拉伸、融合和尺寸
 static CurveArray Curves(IEnumerable<Curve> edges){CurveArray a=new CurveArray();foreach(var e in edges)a.Append(e);return a;}
 /// <summary>
 /// An existing parameter of that name is returned unchanged, so later forms share it and only the
 /// first call sets the value and the instance flag.
 /// </summary>
 static FamilyParameter LengthControl(Document doc,string name,double metres,bool instance=false){var f=doc.FamilyManager;var p=f.get_Parameter(name);if(p!=null)return p;p=f.AddParameter(name,BuiltInParameterGroup.PG_GEOMETRY,ParameterType.Length,instance);f.Set(p,F(metres));return p;}
 /// <summary>
 /// The ivory car body uses "Teinte carrosserie"; every other material gets "Finition" plus its
 /// name. Either way, one parameter per name is shared by all forms using that material.
 /// </summary>
 static void FinishForm(Document doc,GenericForm form,Material material){var f=doc.FamilyManager;var pn=material.Name=="Carrosserie - ivoire"?"Teinte carrosserie":"Finition "+material.Name;var p=f.get_Parameter(pn);if(p==null){p=f.AddParameter(pn,BuiltInParameterGroup.PG_MATERIALS,ParameterType.Material,false);f.Set(p,material.Id);}f.AssociateElementParameterToFamilyParameter(form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM),p);}
 /// <summary>
 /// The sketch plane passes through origin with the given normal. Only the extrusion end is tied to
 /// the optional length parameter.
 /// </summary>
 static Extrusion Extrude(Document doc,CurveArray boundary,XYZ origin,XYZ normal,double depth,Material material,string depthName=null,bool instance=false){var profiles=new CurveArrArray();profiles.Append(boundary);var plane=Plane.CreateByNormalAndOrigin(normal,origin);var sketch=SketchPlane.Create(doc,plane);var form=doc.FamilyCreate.NewExtrusion(true,profiles,sketch,F(depth));FinishForm(doc,form,material);if(depthName!=null)doc.FamilyManager.AssociateElementParameterToFamilyParameter(form.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM),LengthControl(doc,depthName,depth,instance));return form;}
 /// <summary>
 /// The vertices must lie in the plane through vertices[0] normal to normal.
 /// </summary>
 static Extrusion Panel(Document doc,IList<XYZ> vertices,XYZ normal,double depth,Material material,string depthName=null){return Extrude(doc,Curves(Loop(vertices)),vertices[0],normal,depth,material,depthName);}
 static Extrusion NativeBox(Document doc,double x,double y,double z,double width,double depth,double height,Material material,string depthName=null){return Panel(doc,new[]{P(x,y,z),P(x+width,y,z),P(x+width,y+depth,z),P(x,y+depth,z)},XYZ.BasisZ,height,material,depthName);}
 /// <summary>
 /// The profile is drawn in the YZ plane at x=-.94 and extruded 1.88 along X. All boards share
 /// "Longueur des lames".
 /// </summary>
 static Extrusion SeatBoard(Document doc,double y,double z,double depth,double height,Material material){return Panel(doc,new[]{P(-.94,y,z),P(-.94,y+depth,z),P(-.94,y+depth,z+height),P(-.94,y,z+height)},XYZ.BasisX,1.88,material,"Longueur des lames");}
 /// <summary>
 /// Multiplying by .3048 turns the model-unit distance back into metres, because Extrude applies F
 /// to the depth again.
 /// </summary>
 static Extrusion NativeRod(Document doc,XYZ a,XYZ b,double radius,Material material,string lengthName=null){var dir=(b-a).Normalize();var side=dir.CrossProduct(Math.Abs(dir.Z)>.95?XYZ.BasisY:XYZ.BasisZ).Normalize()*F(radius);var normal=dir.CrossProduct(side);var path=a.DistanceTo(b)*.3048;return Extrude(doc,Curves(new Arc[]{Arc.Create(a+side,a-side,a+normal),Arc.Create(a-side,a+side,a-normal)}),a,dir,path,material,lengthName);}
 static Extrusion CarSection(Document doc,double[][] xz,double y,double depth,Material material,string depthName=null){var pts=xz.Select(p=>P(p[0],y,p[1])).ToArray();return Panel(doc,pts,XYZ.BasisY,depth,material,depthName);}
 /// <summary>
 /// Each section {height offset, radius} becomes a polygon with the given number of sides. The
 /// radius is wobbled by distortion·(cos(3a+.7)+.6·sin 5a), and each pair of neighbouring loops is
 /// joined by a blend. A 5-section trunk yields 4 blends.
 /// </summary>
 static void Crown(Document doc,double x,double y,double z,double[][] sections,int sides,double distortion,Material material,string topDepth=null){CurveArray previous=null;for(int i=0;i<sections.Length;i++){var s=sections[i];var pts=new List<XYZ>();for(int k=0;k<sides;k++){double a=k*Tau/sides,r=s[1]*(1+distortion*(Math.Cos(3*a+.7)+.6*Math.Sin(5*a)));pts.Add(P(x+r*Math.Cos(a),y+r*Math.Sin(a),z+s[0]));}var loop=Curves(Loop(pts));
   // The blend starts on the previous section's plane and is raised by the height difference. Only
   // the last blend is bound to topDepth.
   if(previous!=null){var startZ=z+sections[i-1][0];var plane=Plane.CreateByNormalAndOrigin(XYZ.BasisZ,P(x,y,startZ));var e=doc.FamilyCreate.NewBlend(true,loop,previous,SketchPlane.Create(doc,plane));var delta=s[0]-sections[i-1][0];e.TopOffset=F(delta);FinishForm(doc,e,material);if(topDepth!=null&&i==sections.Length-1)doc.FamilyManager.AssociateElementParameterToFamilyParameter(e.get_Parameter(BuiltInParameter.BLEND_END_PARAM),LengthControl(doc,topDepth,delta));}
   previous=loop;}}
 /// <summary>
 /// The profile is .09 wide and .009 tall in the YZ plane, extruded 4.88 along X, with length as an
 /// instance parameter. Regenerating here makes the sketch lines available to the collector below.
 /// </summary>
 static void Stripe(Document doc){var paint=FM(doc,"交通 · 暖白标线",223,222,207);Extrude(doc,Curves(Loop(new[]{P(0,0,0),P(0,.09,0),P(0,.09,.009),P(0,0,.009)})),XYZ.Zero,XYZ.BasisX,4.88,paint,StripeLength,true);doc.Regenerate();
  // Finds a section view looking along X and the two vertical sketch edges of length .009, sorted
  // by Y. Pinning the one at Y=0 makes width changes move only the other edge.
  var view=new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<ViewSection>().First(v=>!v.IsTemplate&&Math.Abs(v.ViewDirection.X)>.999);var ends=new FilteredElementCollector(doc).OfClass(typeof(CurveElement)).Cast<CurveElement>().Where(e=>e.GeometryCurve is Line l&&l.IsBound&&Math.Abs(l.Direction.Z)>.99999&&Math.Abs(l.Length-F(.009))<.000001).OrderBy(e=>e.GeometryCurve.GetEndPoint(0).Y).ToArray();if(ends.Length!=2)throw new InvalidOperationException("Missing width edges in the road marking sketch.");ends[0].Pinned=true;var refs=new ReferenceArray();foreach(var e in ends)refs.Append(e.GeometryCurve.Reference);
  // The dimension between the two edges is labelled with the instance width parameter, so Markings
  // can set each stripe's width.
  var dim=doc.FamilyCreate.NewLinearDimension(view,Line.CreateBound(P(0,0,.1),P(0,.09,.1)),refs);dim.FamilyLabel=LengthControl(doc,StripeWidth,.09,true);}
 #endregion
}
}
