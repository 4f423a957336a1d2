// Stand-in of Revit 2020's API (families: parameters, types, forms, loading, instances): see README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class FamilyParameter
    {
        internal FamilyParameter(string name, ParameterType type, bool instance) { Definition = new Definition(name, type); IsInstance = instance; }
        public Definition Definition { get; }
        public bool IsInstance { get; }
        public StorageType StorageType { get { return Storage(Definition.ParameterType); } }
        internal static StorageType Storage(ParameterType t)
        {
            return t == ParameterType.Material ? StorageType.ElementId : t == ParameterType.Integer || t == ParameterType.YesNo ? StorageType.Integer : t == ParameterType.Text ? StorageType.String : StorageType.Double;
        }
    }

    public class FamilyType
    {
        internal readonly int Key; private readonly FamilyManager manager;
        internal FamilyType(FamilyManager m, int key) { manager = m; Key = key; }
        public string Name { get { return manager.Data.Get<string>("t:" + Key); } }
    }

    /// <summary>Holds a family document's parameters, types, formulas and associations as undoable state.</summary>
    internal class FamilyData : Element { }

    public class FamilyManager
    {
        private readonly Document doc;
        internal FamilyManager(Document d) { doc = d; }
        internal FamilyData Data { get { return doc.All().OfType<FamilyData>().First(); } }
        internal List<FamilyParameter> List { get { return Data.Get<List<FamilyParameter>>("Params") ?? new List<FamilyParameter>(); } }
        internal List<int> TypeKeys { get { return Data.Get<List<int>>("Types") ?? new List<int>(); } }
        public FamilyType CurrentType
        {
            get { int k = Data.Get("Current", -1); return k < 0 ? null : new FamilyType(this, k); }
            set { Data.Set("Current", value.Key); }
        }
        public IEnumerable<FamilyType> Types { get { return TypeKeys.Select(k => new FamilyType(this, k)).ToList(); } }
        public FamilyType NewType(string name)
        {
            if (Types.Any(t => t.Name == name)) throw new ArgumentException("The type name is in use.");
            var current = CurrentType; int key = TypeKeys.Count == 0 ? 1 : TypeKeys.Max() + 1;
            Data.Set("Types", TypeKeys.Concat(new[] { key }).ToList()); Data.Set("t:" + key, name);
            if (current != null) foreach (var p in List) { var v = Data.Get<object>("v:" + current.Key + ":" + p.Definition.Name); if (v != null) Data.Set("v:" + key + ":" + p.Definition.Name, v); }
            Data.Set("Current", key);
            return new FamilyType(this, key);
        }
        public void RenameCurrentType(string name) { Data.Set("t:" + CurrentType.Key, name); }
        public FamilyParameter AddParameter(string name, BuiltInParameterGroup group, ParameterType type, bool isInstance)
        {
            if (get_Parameter(name) != null) throw new ArgumentException("The parameter name is in use.");
            var p = new FamilyParameter(name, type, isInstance);
            Data.Set("Params", List.Concat(new[] { p }).ToList());
            return p;
        }
        public FamilyParameter get_Parameter(string name) { return List.FirstOrDefault(p => p.Definition.Name == name); }
        private void Put(FamilyParameter p, object v)
        {
            if (CurrentType == null) throw new InvalidOperationException("The family has no current type.");
            Data.Set("v:" + CurrentType.Key + ":" + p.Definition.Name, v);
        }
        public void Set(FamilyParameter p, double value) { Put(p, p.StorageType == StorageType.Integer ? (object)(int)value : value); }
        public void Set(FamilyParameter p, int value) { Put(p, p.StorageType == StorageType.Double ? (object)(double)value : value); }
        public void Set(FamilyParameter p, ElementId value) { Put(p, value); }
        public void Set(FamilyParameter p, string value) { Put(p, value); }
        /// <summary>
        /// SetFormula in this stub accepts only a comparison of the form "name op number", where op
        /// is &lt;, &gt; or =, and throws ArgumentException for anything else. Revit's SetFormula
        /// accepts its full formula language, including arithmetic, functions and if(). Comparisons
        /// here evaluate to 1 or 0.
        /// </summary>
        public void SetFormula(FamilyParameter p, string formula) { Formula.Parse(formula); Data.Set("f:" + p.Definition.Name, formula); }
        /// <summary>
        /// Any non-null parameter not owned by the family data passes this check in this stub.
        /// Revit's CanElementParameterBeAssociated also checks that the element parameter is one
        /// that can be associated.
        /// </summary>
        public bool CanElementParameterBeAssociated(Parameter p) { return p != null && !(p.Owner is FamilyData); }
        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            if (elementParameter == null) throw new ArgumentNullException(nameof(elementParameter));
            // This stub does not check that the two parameters have compatible types before
            // recording the association, unlike Revit. Passing null for the family parameter
            // stores null, which removes the association.
            Data.Set("a:" + elementParameter.Owner.IdValue + ":" + elementParameter.Key, familyParameter == null ? null : familyParameter.Definition.Name);
        }
        internal string Associated(Element e, string key) { return Data.Get<string>("a:" + e.IdValue + ":" + key); }
        /// <summary>The values of a type, with formulas evaluated.</summary>
        internal Dictionary<string, object> Values(int typeKey)
        {
            var v = new Dictionary<string, object>();
            foreach (var p in List) { var x = Data.Get<object>("v:" + typeKey + ":" + p.Definition.Name); if (x != null) v[p.Definition.Name] = x; }
            return v;
        }
        internal void ApplyFormulas(Dictionary<string, object> v)
        {
            foreach (var p in List) { var f = Data.Get<string>("f:" + p.Definition.Name); if (f != null) v[p.Definition.Name] = Formula.Evaluate(f, v); }
        }
    }

    /// <summary>The comparisons the project writes: "name op number" with op one of &lt; &gt; =.</summary>
    internal static class Formula
    {
        internal static Tuple<string, string, double> Parse(string f)
        {
            foreach (var op in new[] { "<", ">", "=" })
            {
                int i = f.IndexOf(op, StringComparison.Ordinal);
                if (i > 0) return Tuple.Create(f.Substring(0, i).Trim(), op, double.Parse(f.Substring(i + 1).Trim(), CultureInfo.InvariantCulture));
            }
            throw new ArgumentException("The formula is not supported: " + f);
        }
        internal static object Evaluate(string f, Dictionary<string, object> values)
        {
            var t = Parse(f); object v; values.TryGetValue(t.Item1, out v);
            double x = Convert.ToDouble(v ?? 0, CultureInfo.InvariantCulture);
            return (t.Item2 == "<" ? x < t.Item3 : t.Item2 == ">" ? x > t.Item3 : Math.Abs(x - t.Item3) < 1e-9) ? 1 : 0;
        }
    }

    public partial class Family : Element
    {
        internal Document Definition { get { return Get<Document>("Definition"); } }
        public Category FamilyCategory
        {
            get { return Doc.Settings.Categories[Get<BuiltInCategory>("FamilyCat")]; }
            set { Set("FamilyCat", (BuiltInCategory)value.Id.IntegerValue); }
        }
        public FamilyPlacementType FamilyPlacementType { get { return Get<FamilyPlacementType>("Placement"); } }
        public ISet<ElementId> GetFamilySymbolIds()
        {
            return new HashSet<ElementId>(Doc.All().OfType<FamilySymbol>().Where(s => s.Get<ElementId>("Family") == Id).Select(s => s.Id));
        }
    }

    public class FamilySymbol : ElementType
    {
        public Family Family { get { return (Family)Doc.GetElement(Get<ElementId>("Family")); } }
        public override string FamilyName { get { return Family.Name; } }
        public bool IsActive { get { return Get<bool>("Active"); } }
        public void Activate() { Set("Active", true); }
        internal override IEnumerable<ElementType> Siblings() { return Family.GetFamilySymbolIds().Select(i => (ElementType)Doc.GetElement(i)); }
        internal IEnumerable<FamilyParameter> FamilyParameters { get { var d = Family.Definition; return d == null ? Enumerable.Empty<FamilyParameter>() : d.FamilyManager.List; } }
        internal override IEnumerable<Parameter> AllParameters()
        {
            return base.AllParameters().Concat(FamilyParameters.Where(p => !p.IsInstance).Select(p => Family.ValueParameter(this, p)));
        }
        protected override void Define()
        {
            base.Define();
            if (Get<bool>("Sized")) { Add(BuiltInParameter.WINDOW_WIDTH, StorageType.Double, ParameterType.Length); Add(BuiltInParameter.WINDOW_HEIGHT, StorageType.Double, ParameterType.Length); }
        }
        /// <summary>Type values, then the instance's own, with formulas evaluated.</summary>
        internal Dictionary<string, object> Values(Element instance)
        {
            var v = new Dictionary<string, object>();
            foreach (var p in FamilyParameters)
            {
                object x = (p.IsInstance && instance != null ? instance.Get<object>("p:" + p.Definition.Name) : null) ?? Get<object>("p:" + p.Definition.Name);
                if (x != null) v[p.Definition.Name] = x;
            }
            var d = Family.Definition; if (d != null) d.FamilyManager.ApplyFormulas(v);
            return v;
        }
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get { return (FamilySymbol)Doc.GetElement(Get<ElementId>("Type")); } }
        public Element Host { get { return Doc.GetElement(Get<ElementId>("Host") ?? ElementId.InvalidElementId); } }
        public override ElementId GetTypeId() { return Get<ElementId>("Type"); }
        public override Location Location { get { return new LocationPoint(this); } }
        public override bool IsValidType(ElementId typeId)
        {
            return Doc.GetElement(typeId) is FamilySymbol s && s.Cat == Cat;
        }
        public override ElementId ChangeTypeId(ElementId typeId)
        {
            if (!IsValidType(typeId)) throw new ArgumentException("The type is not valid for this element.");
            Set("Type", typeId); return ElementId.InvalidElementId;
        }
        internal override IEnumerable<Parameter> AllParameters()
        {
            var s = Symbol;
            return base.AllParameters().Concat(s.FamilyParameters.Where(p => p.IsInstance).Select(p => Family.ValueParameter(this, p)));
        }
        protected override void Define()
        {
            Add(BuiltInParameter.IS_VISIBLE_PARAM, StorageType.Integer, ParameterType.YesNo);
        }
        /// <summary>Placement of the family's origin and axes in the model.</summary>
        public virtual Transform GetTransform()
        {
            var t = Transform.CreateRotation(XYZ.BasisZ, Get<double>("Rotation"));
            t.Origin = Get<XYZ>("Point") ?? XYZ.Zero;
            return t;
        }
        internal override void Apply(Transform t)
        {
            var p = t.OfPoint(Get<XYZ>("Point") ?? XYZ.Zero);
            var x = t.OfVector(GetTransform().BasisX);
            Set("Point", p); Set("Rotation", Math.Atan2(x.Y, x.X));
        }
        public override GeometryElement get_Geometry(Options options)
        {
            var symbol = Family.Evaluate(Symbol, this, Doc);
            return new GeometryElement(new GeometryObject[] { new GeometryInstance(symbol, GetTransform()) });
        }
        internal static T Place<T>(Document d, XYZ point, FamilySymbol symbol, Level level, Element host) where T : FamilyInstance, new()
        {
            if (!symbol.IsActive) throw new InvalidOperationException("The symbol is not active.");
            var f = d.Add(new T { Cat = symbol.Cat });
            f.Set("Type", symbol.Id); f.Set("Point", point);
            if (level != null) f.Set("LevelId", level.Id);
            if (host != null) f.Set("Host", host.Id);
            foreach (var p in symbol.FamilyParameters.Where(p => p.IsInstance))
            {
                var v = symbol.Get<object>("p:" + p.Definition.Name); if (v != null) f.Set("p:" + p.Definition.Name, v);
            }
            return f;
        }
    }

    public abstract class GenericForm : Element
    {
        internal GenericForm() { Cat = BuiltInCategory.OST_GenericModel; }
        protected override void Define()
        {
            Add(BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId, ParameterType.Material);
            Add(BuiltInParameter.IS_VISIBLE_PARAM, StorageType.Integer, ParameterType.YesNo);
        }
        /// <summary>The form's solid for the given family parameter values.</summary>
        internal abstract Solid Build(Func<Parameter, object> value, IList<Dimension> dims, IDictionary<string, object> values);
        internal double Number(Func<Parameter, object> value, BuiltInParameter p) { return Convert.ToDouble(value(get_Parameter(p)) ?? 0.0, CultureInfo.InvariantCulture); }
        public override GeometryElement get_Geometry(Options options)
        {
            var fm = Doc.FamilyManager; var t = fm.CurrentType;
            var values = t == null ? new Dictionary<string, object>() : fm.Values(t.Key); fm.ApplyFormulas(values);
            var s = Family.Form(this, Family.Reader(fm, this, values), values, Doc);
            if (s == null) return new GeometryElement(new GeometryObject[0]);
            int i = 0; foreach (Face f in s.Faces) f.Reference = Ref("face:" + i++, f);
            return new GeometryElement(new GeometryObject[] { s });
        }
        /// <summary>Moves profile points lying on a labelled dimension's second reference so the dimension reads its label.</summary>
        internal static List<XYZ> Driven(List<XYZ> points, IList<Dimension> dims, IDictionary<string, object> values, Element form)
        {
            foreach (var d in dims)
            {
                if (d.Get<ElementId>("Drives") != form.Id) continue;
                var label = d.FamilyLabel; if (label == null) continue;
                object v; if (!values.TryGetValue(label.Definition.Name, out v) || !(v is double length)) continue;
                XYZ u = d.Get<XYZ>("Axis"); double s1 = d.Get<double>("S1"), s2 = d.Get<double>("S2");
                double sign = s2 >= s1 ? 1 : -1, delta = length - Math.Abs(s2 - s1);
                points = points.Select(p => Math.Abs(p.DotProduct(u) - s2) < 1e-6 ? p + u * (sign * delta) : p).ToList();
            }
            return points;
        }
    }

    public class Extrusion : GenericForm
    {
        protected override void Define()
        {
            base.Define();
            Add(BuiltInParameter.EXTRUSION_END_PARAM, StorageType.Double, ParameterType.Length);
            Add(BuiltInParameter.EXTRUSION_START_PARAM, StorageType.Double, ParameterType.Length);
        }
        internal override Solid Build(Func<Parameter, object> value, IList<Dimension> dims, IDictionary<string, object> values)
        {
            var plane = Get<Plane>("Plane");
            double start = Number(value, BuiltInParameter.EXTRUSION_START_PARAM), end = Number(value, BuiltInParameter.EXTRUSION_END_PARAM);
            var move = Transform.CreateTranslation(plane.Normal * start);
            var loops = Get<List<List<Curve>>>("Profile").Select(loop =>
            {
                var pts = Driven(loop.Select(c => c.GetEndPoint(0)).ToList(), dims, values, this);
                var curves = loop.Select((c, i) => c is Line ? (Curve)Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]) : c).Select(c => c.CreateTransformed(move)).ToList();
                return CurveLoop.Create(curves);
            }).ToList();
            return Solid.Extrude(loops, plane.Normal, end - start, ElementId.InvalidElementId);
        }
    }

    public class Blend : GenericForm
    {
        protected override void Define()
        {
            base.Define();
            Add(BuiltInParameter.BLEND_TOP_OFFSET_PARAM, StorageType.Double, ParameterType.Length, false, () => Get<object>("p:Top"), v => Set("p:Top", v));
            Add(BuiltInParameter.BLEND_END_PARAM, StorageType.Double, ParameterType.Length, false, () => Get<object>("p:Top"), v => Set("p:Top", v));
        }
        public double TopOffset { get { return Get<double>("p:Top"); } set { Set("p:Top", value); } }
        internal override Solid Build(Func<Parameter, object> value, IList<Dimension> dims, IDictionary<string, object> values)
        {
            var plane = Get<Plane>("Plane");
            double top = Convert.ToDouble(value(get_Parameter(BuiltInParameter.BLEND_TOP_OFFSET_PARAM)) ?? 0.0, CultureInfo.InvariantCulture);
            Func<XYZ, XYZ> onPlane = p => p - plane.Normal * (p - plane.Origin).DotProduct(plane.Normal);
            var bottom = Get<List<Curve>>("Base").Select(c => onPlane(c.GetEndPoint(0))).ToList();
            var upper = Get<List<Curve>>("Top").Select(c => onPlane(c.GetEndPoint(0)) + plane.Normal * top).ToList();
            return Solid.Loft(new List<IList<XYZ>> { bottom, upper }, ElementId.InvalidElementId);
        }
    }

    public class Form : GenericForm
    {
        internal override Solid Build(Func<Parameter, object> value, IList<Dimension> dims, IDictionary<string, object> values)
        {
            var sections = Get<List<List<XYZ>>>("Sections");
            if (sections.Count == 1)
            {
                var loop = CurveLoop.Create(sections[0].Select((p, i) => (Curve)Line.CreateBound(p, sections[0][(i + 1) % sections[0].Count])).ToList());
                XYZ v = Get<XYZ>("Vector");
                return Solid.Extrude(new List<CurveLoop> { loop }, v, v.GetLength(), ElementId.InvalidElementId);
            }
            return Solid.Loft(sections.Cast<IList<XYZ>>().ToList(), ElementId.InvalidElementId);
        }
    }

    public static class AdaptiveComponentInstanceUtils
    {
        public static FamilyInstance CreateAdaptiveComponentInstance(Document document, FamilySymbol symbol)
        {
            return FamilyInstance.Place<FamilyInstance>(document, XYZ.Zero, symbol, null, null);
        }
        public static void MoveAdaptiveComponentInstance(FamilyInstance instance, Transform transform, bool unused) { instance.Apply(transform); }
    }

    public partial class Family
    {
        internal static Parameter ValueParameter(Element owner, FamilyParameter p)
        {
            return new Parameter(owner, "p:" + p.Definition.Name, p.Definition.Name, p.StorageType, p.Definition.ParameterType, false);
        }

        /// <summary>Reads an element's parameter through its association with a family parameter, if any.</summary>
        internal static Func<Parameter, object> Reader(FamilyManager fm, Element e, IDictionary<string, object> values)
        {
            return p =>
            {
                if (p == null) return null;
                string name = fm.Associated(e, p.Key); object v;
                if (name != null && values.TryGetValue(name, out v)) return v;
                return p.Value;
            };
        }

        /// <summary>A form's solid in its family document, its parameters read through value.</summary>
        internal static Solid Form(GenericForm form, Func<Parameter, object> value, IDictionary<string, object> values, Document target)
        {
            var dims = form.Doc.All().OfType<Dimension>().ToList();
            var s = form.Build(value, dims, values);
            var mat = value(form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)) as ElementId ?? ElementId.InvalidElementId;
            return s.WithMaterial(Translate(mat, target));
        }

        /// <summary>A material id of any document as the id of the material of that name in target.</summary>
        internal static ElementId Translate(ElementId id, Document target)
        {
            Element m;
            if (id == null || !Document.Registry.TryGetValue(id.IntegerValue, out m) || !(m is Material) || m.Doc == target) return id ?? ElementId.InvalidElementId;
            var found = target.All().OfType<Material>().FirstOrDefault(x => x.Name == m.Name);
            return found == null ? id : found.Id;
        }

        /// <summary>
        /// A symbol's geometry for an instance: the family's forms evaluated with the type's and the
        /// instance's values, nested instances included, in family coordinates.
        /// </summary>
        internal static GeometryElement Evaluate(FamilySymbol symbol, Element instance, Document target)
        {
            var values = symbol.Values(instance);
            return Evaluate(symbol.Family.Definition, values, target);
        }
        internal static GeometryElement Evaluate(Document definition, Dictionary<string, object> values, Document target)
        {
            var items = new List<GeometryObject>();
            if (definition == null) return new GeometryElement(items);
            var fm = definition.FamilyManager;
            foreach (var e in definition.All())
            {
                var read = Reader(fm, e, values);
                var visible = e.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM);
                if (visible != null && read(visible) is int shown && shown == 0) continue;
                if (e is GenericForm form) items.Add(Form(form, read, values, target));
                else if (e is FamilyInstance nested)
                {
                    var v = nested.Symbol.Values(nested);
                    foreach (var p in nested.Symbol.FamilyParameters.Where(p => p.IsInstance))
                    {
                        string name = fm.Associated(nested, "p:" + p.Definition.Name); object x;
                        if (name != null && values.TryGetValue(name, out x)) v[p.Definition.Name] = x;
                    }
                    nested.Symbol.Family.Definition.FamilyManager.ApplyFormulas(v);
                    items.Add(new GeometryInstance(Evaluate(nested.Symbol.Family.Definition, v, target), nested.GetTransform()));
                }
            }
            return new GeometryElement(items);
        }

        /// <summary>Loads a family document into target: the family, one symbol per type, its materials by name.</summary>
        internal static Family Load(Document source, Document target, bool overwrite)
        {
            string name = source.Title;
            var fm = source.FamilyManager;
            return target.Implicitly(() =>
            {
                foreach (var m in source.All().OfType<Material>())
                    if (!target.All().OfType<Material>().Any(x => x.Name == m.Name))
                    {
                        var copy = (Material)target.GetElement(Material.Create(target, m.Name)); copy.Color = m.Color; copy.Transparency = m.Transparency;
                    }
                var family = target.All().OfType<Family>().FirstOrDefault(f => f.Name == name);
                if (family != null && !overwrite) return family;
                if (family == null)
                {
                    family = target.Add(new Family());
                    family.Name = name;
                }
                var cat = source.OwnerFamily.Get<BuiltInCategory>("FamilyCat");
                family.Set("FamilyCat", cat); family.Set("Placement", source.OwnerFamily.FamilyPlacementType); family.Set("Definition", source);
                var types = fm.Types.ToList();
                if (types.Count == 0) types.Add(null);
                foreach (var t in types)
                {
                    string typeName = t == null ? name : t.Name;
                    var symbol = family.GetFamilySymbolIds().Select(i => (FamilySymbol)target.GetElement(i)).FirstOrDefault(s => s.Name == typeName);
                    if (symbol == null)
                    {
                        symbol = target.Add(SymbolFor(cat));
                        symbol.Cat = cat; symbol.Name = typeName; symbol.Set("Family", family.Id);
                    }
                    if (t != null) foreach (var kv in fm.Values(t.Key))
                        symbol.Set("p:" + kv.Key, kv.Value is ElementId id ? Translate(id, target) : kv.Value);
                }
                return family;
            });
        }
        private static FamilySymbol SymbolFor(BuiltInCategory cat)
        {
            return cat == BuiltInCategory.OST_CurtainWallPanels ? new PanelType() : new FamilySymbol();
        }
    }

    public partial class Document
    {
        public Family LoadFamily(Document targetDocument) { return LoadFamily(targetDocument, null); }
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions options)
        {
            if (!IsFamilyDocument) throw new InvalidOperationException("Only a family document can be loaded.");
            if (targetDocument.IsFamilyDocument && targetDocument.Open == null && Open != null) throw new InvalidOperationException("A transaction is open.");
            bool overwrite = false;
            if (options != null && targetDocument.All().OfType<Family>().Any(f => f.Name == Title))
            {
                // The stub always tells OnFamilyFound that the family is not in use, and it
                // ignores the overwriteParameterValues answer. Types are overwritten whenever the
                // callback returns true.
                bool values; if (!options.OnFamilyFound(false, out values)) return null; overwrite = true;
            }
            return Family.Load(this, targetDocument, overwrite);
        }
        public bool LoadFamily(string filename, out Family family)
        {
            family = null; Document source;
            // This stub only loads a path that a family document in this process was saved to, and
            // reads that in-memory document. Revit reads the family file from disk.
            if (!System.IO.File.Exists(filename) || !Saved.TryGetValue(System.IO.Path.GetFullPath(filename), out source) || !source.IsFamilyDocument) return false;
            // If a family of that name is already loaded, this returns it and reports true.
            // Revit's LoadFamily(string, out Family) returns false in that case.
            family = Family.Load(source, this, false);
            return true;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        private readonly DB.Document doc;
        internal Document(DB.Document d) { doc = d; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            return FamilyInstance.Place<FamilyInstance>(doc, location, symbol, level, null);
        }
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            return FamilyInstance.Place<FamilyInstance>(doc, location, symbol, null, null);
        }
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            // This stub accepts only a wall as host and throws for anything else, while Revit also
            // hosts on floors, ceilings, roofs and faces. The instance is rotated to the wall's
            // direction, and structuralType is ignored.
            if (!(host is Wall wall)) throw new ArgumentException("The host must be a wall.");
            var f = FamilyInstance.Place<FamilyInstance>(doc, location, symbol, level, host);
            XYZ dir = (wall.End(1) - wall.End(0)).Normalize();
            f.Set("Rotation", Math.Atan2(dir.Y, dir.X));
            return f;
        }
        public Floor NewFloor(CurveArray profile, FloorType floorType, Level level, bool structural)
        {
            var f = doc.Add(new Floor { Cat = BuiltInCategory.OST_Floors });
            f.Set("Type", floorType.Id); f.Set("LevelId", level.Id);
            f.Set("Loops", (IList<CurveLoop>)Loops(profile));
            f.Set("p:" + BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, profile.Cast<Curve>().First().GetEndPoint(0).Z - level.Elevation);
            return f;
        }
        public Opening NewOpening(Element host, CurveArray profile, bool perpendicularFace)
        {
            // Only floors are accepted as hosts in this stub, while Revit's overload also cuts
            // roofs, ceilings and framing. perpendicularFace is ignored. The profile is added to
            // the floor's own loops rather than kept in the opening.
            if (!(host is Floor floor)) throw new ArgumentException("Openings are made in floors here.");
            var o = doc.Add(new Opening { Cat = BuiltInCategory.OST_FloorOpening }); o.Set("Host", host.Id);
            floor.Set("Loops", (IList<CurveLoop>)floor.Loops.Concat(Loops(profile)).ToList());
            return o;
        }
        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            var r = doc.Add(new FootPrintRoof { Cat = BuiltInCategory.OST_Roofs });
            r.Set("Type", roofType.Id); r.Set("LevelId", level.Id); r.Set("Loops", (IList<CurveLoop>)Loops(footPrint));
            footPrintToModelCurvesMapping = new ModelCurveArray();
            foreach (Curve c in footPrint)
            {
                var m = doc.Add(new ModelCurve { Cat = BuiltInCategory.OST_SketchLines }); m.Set("Curve", c); m.Set("Owner", r.Id);
                footPrintToModelCurvesMapping.Append(m);
            }
            return r;
        }
        public Dimension NewAlignment(View view, Reference reference1, Reference reference2)
        {
            return Dimension.Make(doc, new[] { reference1, reference2 }, true);
        }
        /// <summary>Splits curves into closed loops by their end points, in order.</summary>
        internal static List<CurveLoop> Loops(CurveArray curves)
        {
            var loops = new List<CurveLoop>(); CurveLoop current = null; XYZ start = null;
            foreach (Curve c in curves)
            {
                if (current == null) { current = new CurveLoop(); start = c.GetEndPoint(0); }
                current.Append(c);
                if (c.GetEndPoint(1).DistanceTo(start) < 1e-6) { loops.Add(current); current = null; }
            }
            if (current != null) throw new ArgumentException("The profile is not closed.");
            return loops;
        }
    }

    public class FamilyItemFactory
    {
        private readonly DB.Document doc;
        internal FamilyItemFactory(DB.Document d) { doc = d; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            return FamilyInstance.Place<FamilyInstance>(doc, location, symbol, null, null);
        }
        public ModelCurve NewModelCurve(Curve curve, SketchPlane sketchPlane)
        {
            var m = doc.Add(new ModelCurve { Cat = BuiltInCategory.OST_Lines }); m.Set("Curve", curve); m.Set("Sketch", sketchPlane.Id); return m;
        }
        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            var plane = sketchPlane.GetPlane();
            // isSolid is ignored here, so a void extrusion comes out as a solid. Revit creates a
            // void form when isSolid is false.
            var e = doc.Add(new Extrusion());
            Func<XYZ, XYZ> onPlane = p => p - plane.Normal * (p - plane.Origin).DotProduct(plane.Normal);
            var loops = profile.Cast<CurveArray>().Select(a => a.Cast<Curve>().Select(c => Project(c, onPlane)).ToList()).ToList();
            e.Set("Plane", plane); e.Set("Profile", loops); e.Set("p:" + BuiltInParameter.EXTRUSION_END_PARAM, end); e.Set("p:" + BuiltInParameter.EXTRUSION_START_PARAM, 0.0);
            // The profile's sketch lines are elements of their own, as in a sketch.
            foreach (var c in loops.SelectMany(l => l))
            {
                var m = doc.Add(new ModelCurve { Cat = BuiltInCategory.OST_SketchLines }); m.Set("Curve", c); m.Set("Sketch", sketchPlane.Id); m.Set("Owner", e.Id);
            }
            return e;
        }
        private static Curve Project(Curve c, Func<XYZ, XYZ> onPlane)
        {
            if (c is Arc a) return Arc.Create(onPlane(a.GetEndPoint(0)), onPlane(a.GetEndPoint(1)), onPlane(a.Evaluate(.5, true)));
            return Line.CreateBound(onPlane(c.GetEndPoint(0)), onPlane(c.GetEndPoint(1)));
        }
        public Blend NewBlend(bool isSolid, CurveArray topProfile, CurveArray baseProfile, SketchPlane sketchPlane)
        {
            // Revit can blend profiles with different numbers of edges. This stub needs equal
            // counts because it lofts corresponding start points. isSolid is ignored.
            if (topProfile.Size != baseProfile.Size) throw new ArgumentException("Both profiles need as many curves here.");
            var b = doc.Add(new Blend());
            b.Set("Plane", sketchPlane.GetPlane()); b.Set("Top", topProfile.Cast<Curve>().ToList()); b.Set("Base", baseProfile.Cast<Curve>().ToList());
            var p = sketchPlane.GetPlane();
            b.TopOffset = (topProfile.Cast<Curve>().First().GetEndPoint(0) - p.Origin).DotProduct(p.Normal);
            return b;
        }
        private List<XYZ> Section(ReferenceArray refs)
        {
            return refs.Cast<Reference>().Select(r => ((CurveElement)doc.GetElement(r)).GeometryCurve.GetEndPoint(0)).ToList();
        }
        public Form NewExtrusionForm(bool isSolid, ReferenceArray profile, XYZ direction)
        {
            var f = doc.Add(new Form()); f.Set("Sections", new List<List<XYZ>> { Section(profile) }); f.Set("Vector", direction); return f;
        }
        public Form NewLoftForm(bool isSolid, ReferenceArrayArray profiles)
        {
            var f = doc.Add(new Form()); f.Set("Sections", profiles.Cast<ReferenceArray>().Select(Section).ToList()); return f;
        }
        /// <summary>A dimension between two parallel references along the line's direction; a label then drives the second one.</summary>
        public Dimension NewLinearDimension(View view, Line line, ReferenceArray references)
        {
            // Revit's NewLinearDimension accepts two or more references. This stub accepts exactly
            // two and throws otherwise.
            if (references.Size != 2) throw new ArgumentException("Two references are needed here.");
            XYZ u = line.Direction;
            Func<Reference, XYZ> at = r => r.Geometry is PlanarFace f ? f.Origin : r.Geometry is CurveElement c ? c.GeometryCurve.GetEndPoint(0) : ((CurveElement)doc.GetElement(r)).GeometryCurve.GetEndPoint(0);
            var d = Dimension.Make(doc, references.Cast<Reference>(), false);
            var target = doc.GetElement(references[1]);
            d.Set("Axis", u); d.Set("S1", at(references[0]).DotProduct(u)); d.Set("S2", at(references[1]).DotProduct(u));
            d.Set("Drives", target is CurveElement ce ? ce.Get<ElementId>("Owner") : target.Id);
            return d;
        }
    }
}
