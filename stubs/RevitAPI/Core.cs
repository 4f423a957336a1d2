// Stand-in of Revit 2020's API (elements, parameters, transactions, collectors): see README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public sealed class ElementId : IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);
        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory category) { IntegerValue = (int)category; }
        public ElementId(BuiltInParameter parameter) { IntegerValue = (int)parameter; }
        public int IntegerValue { get; }
        public int CompareTo(ElementId other) { return IntegerValue.CompareTo(other.IntegerValue); }
        public override bool Equals(object obj) { return obj is ElementId o && o.IntegerValue == IntegerValue; }
        public override int GetHashCode() { return IntegerValue; }
        public override string ToString() { return IntegerValue.ToString(); }
        public static bool operator ==(ElementId a, ElementId b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
    }

    public class Definition
    {
        internal Definition(string name, ParameterType type) { Name = name; ParameterType = type; }
        public string Name { get; }
        public ParameterType ParameterType { get; }
    }

    /// <summary>A parameter is a view on one value of its element's undoable state.</summary>
    public class Parameter
    {
        internal readonly Element Owner;
        internal readonly string Key;
        internal Func<object> Getter;
        internal Action<object> Setter;
        internal Parameter(Element owner, string key, string name, StorageType storage, ParameterType type, bool readOnly)
        {
            Owner = owner; Key = key; StorageType = storage; IsReadOnly = readOnly;
            Definition = new Definition(name, type);
        }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; internal set; }
        public bool HasValue { get { return Value != null; } }
        internal object Value
        {
            get { return Getter != null ? Getter() : Owner.Get<object>(Key); }
            set { if (Setter != null) Setter(value); else Owner.Set(Key, value); }
        }
        public string AsString() { return Value as string; }
        public int AsInteger() { var v = Value; return v is int i ? i : 0; }
        public double AsDouble() { var v = Value; return v is double d ? d : v is int i ? i : 0; }
        public ElementId AsElementId() { return Value as ElementId ?? ElementId.InvalidElementId; }
        /// <summary>
        /// Gives the stored value in invariant format with no units, unlike Revit, which formats it
        /// in the project's display units.
        /// </summary>
        public string AsValueString() { var v = Value; return v == null ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture); }
        private bool Store(object v, StorageType kind)
        {
            if (IsReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            if (StorageType != kind) throw new InvalidOperationException("The parameter's storage type is " + StorageType + ".");
            Value = v; Owner.Changed(this); return true;
        }
        public bool Set(string value) { return Store(value, StorageType.String); }
        public bool Set(int value) { return StorageType == StorageType.Double ? Store((double)value, StorageType.Double) : Store(value, StorageType.Integer); }
        public bool Set(double value) { return Store(value, StorageType.Double); }
        public bool Set(ElementId value) { return Store(value, StorageType.ElementId); }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> items;
        internal ParameterSet(IEnumerable<Parameter> all) { items = all.ToList(); }
        public int Size { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class Category
    {
        /// <summary>
        /// Takes the name from the enum with OST_ removed, so OST_GenericModel gives GenericModel,
        /// unlike Revit, whose category names are display names such as Generic Models.
        /// </summary>
        internal Category(BuiltInCategory c) { Id = new ElementId(c); Name = c.ToString().Replace("OST_", ""); }
        public ElementId Id { get; }
        public string Name { get; }
    }

    public class Categories
    {
        private readonly Dictionary<BuiltInCategory, Category> all = new Dictionary<BuiltInCategory, Category>();
        public Category this[BuiltInCategory c] { get { Category x; if (!all.TryGetValue(c, out x)) all[c] = x = new Category(c); return x; } }
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class DesignOption : Element { }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        private readonly Element owner;
        internal LocationPoint(Element e) { owner = e; }
        public XYZ Point { get { return owner.Get<XYZ>("Point"); } }
        public double Rotation { get { return owner.Get<double>("Rotation"); } }
    }

    public class Reference
    {
        internal readonly ElementId Target;
        internal readonly string Tag;
        internal object Geometry;
        public Reference(Element element) { Target = element.Id; Tag = ""; }
        internal Reference(ElementId id, string tag, object geometry) { Target = id; Tag = tag; Geometry = geometry; }
        public ElementId ElementId { get { return Target; } }
        /// <summary>
        /// Builds the string from the integer id and a tag, unlike Revit, which builds it from the
        /// element's unique id.
        /// </summary>
        public string ConvertToStableRepresentation(Document document) { return Target.IntegerValue + ":" + Tag; }
    }

    /// <summary>
    /// Base of every element. Mutable state lives in a dictionary whose writes are logged, so a
    /// transaction's rollback restores every element it touched.
    /// </summary>
    public class Element
    {
        internal Document Doc;
        internal int IdValue = -1;
        internal BuiltInCategory Cat = BuiltInCategory.INVALID;
        private Dictionary<string, object> state = new Dictionary<string, object>();
        private Dictionary<string, Parameter> parameters;

        public ElementId Id { get { return new ElementId(IdValue); } }
        public Document Document { get { return Doc; } }
        public bool IsValidObject { get { return Doc != null && Doc.IsValidObject && Doc.Contains(this); } }
        public Category Category { get { return Cat == BuiltInCategory.INVALID || Doc == null ? null : Doc.Settings.Categories[Cat]; } }
        public virtual string Name { get { return Get<string>("Name") ?? ""; } set { Set("Name", value); } }
        public virtual Location Location { get { return null; } }
        public bool Pinned { get { return Get<bool>("Pinned"); } set { Set("Pinned", value); } }
        /// <summary>
        /// Every element reports no group here and no design option on the next line, whatever
        /// Revit would report for grouped or optioned elements.
        /// </summary>
        public ElementId GroupId { get { return ElementId.InvalidElementId; } }
        public DesignOption DesignOption { get { return null; } }
        public virtual ElementId LevelId { get { return Get<ElementId>("LevelId") ?? ElementId.InvalidElementId; } }
        public ParameterSet Parameters { get { return new ParameterSet(AllParameters()); } }

        internal T Get<T>(string key, T fallback = default(T))
        {
            object v; return state.TryGetValue(key, out v) && v is T t ? t : fallback;
        }
        internal bool Has(string key) { return state.ContainsKey(key); }
        internal void Set(string key, object value)
        {
            object old; bool had = state.TryGetValue(key, out old);
            if (had && Equals(old, value)) return;
            if (Doc != null && IdValue >= 0) Doc.Record(() => { if (had) state[key] = old; else state.Remove(key); });
            state[key] = value;
        }
        internal Dictionary<string, object> CopyState() { return new Dictionary<string, object>(state); }
        internal void LoadState(Dictionary<string, object> s) { state = new Dictionary<string, object>(s); }

        /// <summary>Built-in parameters of this kind of element; subclasses add theirs.</summary>
        protected virtual void Define() { }
        internal Parameter Add(BuiltInParameter bip, StorageType storage, ParameterType type = ParameterType.Invalid, bool readOnly = false, Func<object> getter = null, Action<object> setter = null)
        {
            return Add(bip.ToString(), bip.ToString(), storage, type, readOnly, getter, setter);
        }
        internal Parameter Add(string key, string name, StorageType storage, ParameterType type, bool readOnly = false, Func<object> getter = null, Action<object> setter = null)
        {
            var p = new Parameter(this, "p:" + key, name, storage, type, readOnly) { Getter = getter, Setter = setter };
            parameters[key] = p; return p;
        }
        private Dictionary<string, Parameter> Table()
        {
            if (parameters == null)
            {
                parameters = new Dictionary<string, Parameter>();
                Add(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, ParameterType.Text);
                Add(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, ParameterType.Text);
                Define();
            }
            return parameters;
        }
        internal virtual IEnumerable<Parameter> AllParameters() { return Table().Values; }
        public Parameter get_Parameter(BuiltInParameter parameter) { Parameter p; return Table().TryGetValue(parameter.ToString(), out p) ? p : null; }
        public virtual Parameter LookupParameter(string name) { return AllParameters().FirstOrDefault(p => p.Definition.Name == name); }
        /// <summary>Called after a parameter of this element was set.</summary>
        internal virtual void Changed(Parameter p) { }

        public virtual GeometryElement get_Geometry(Options options) { return null; }
        /// <summary>
        /// Ignores the view argument and always covers the fine-detail geometry, unlike Revit,
        /// which gives the box as the element appears in the given view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) { return Box(); }
        internal virtual BoundingBoxXYZ Box()
        {
            var points = new List<XYZ>();
            Collect(get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), points);
            return Bounds(points);
        }
        internal static BoundingBoxXYZ Bounds(IList<XYZ> points)
        {
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
            };
        }
        private static void Collect(GeometryElement g, List<XYZ> points)
        {
            if (g == null) return;
            foreach (GeometryObject o in g)
            {
                if (o is Solid s) points.AddRange(s.Vertices());
                else if (o is GeometryInstance i) Collect(i.GetInstanceGeometry(), points);
                else if (o is Curve c) points.AddRange(c.Tessellate());
            }
        }

        public virtual ElementId GetTypeId() { return ElementId.InvalidElementId; }
        public virtual bool IsValidType(ElementId typeId) { return false; }
        public virtual ElementId ChangeTypeId(ElementId typeId) { throw new InvalidOperationException("This element has no type."); }
        /// <summary>Elements deleted together with this one.</summary>
        internal virtual IEnumerable<ElementId> Dependents() { return Enumerable.Empty<ElementId>(); }
        /// <summary>Moves the element by a rigid transform (MoveElement, RotateElement).</summary>
        internal virtual void Apply(Transform t) { throw new InvalidOperationException("The element cannot be moved."); }
        internal Reference Ref(string tag, object geometry) { return new Reference(Id, tag, geometry); }
    }

    public abstract class ElementType : Element
    {
        public virtual string FamilyName { get { return Get<string>("FamilyName") ?? ""; } }
        internal virtual IEnumerable<ElementType> Siblings() { return Doc.All().OfType<ElementType>().Where(t => t.GetType() == GetType()); }
        public virtual ElementType Duplicate(string name)
        {
            if (Siblings().Any(t => t.Name == name)) throw new ArgumentException("The name " + name + " is already in use.");
            var copy = (ElementType)Activator.CreateInstance(GetType(), true);
            copy.Cat = Cat;
            copy.LoadState(CopyState());
            copy.Set("Name", name);
            Doc.Add(copy);
            return copy;
        }
        protected override void Define() { Add(BuiltInParameter.SYMBOL_NAME_PARAM, StorageType.String, ParameterType.Text, true, () => Name); }
    }

    public class ProjectInformation : Element
    {
        public string Number { get { return Get<string>("Number") ?? "Project Number"; } set { Set("Number", value); } }
    }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle) { EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle; }
        public double EastWest { get; } public double NorthSouth { get; } public double Elevation { get; } public double Angle { get; }
    }

    public class ProjectLocation : Element
    {
        /// <summary>
        /// Ignores the point argument and keeps only the position, while Revit applies the position
        /// relative to that point.
        /// </summary>
        public void SetProjectPosition(XYZ point, ProjectPosition position) { Set("Position", position); }
    }

    public interface IFailuresPreprocessor { FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor); }

    public class FailureMessageAccessor
    {
        internal string Text; internal FailureSeverity Severity; internal ICollection<ElementId> Ids;
        public string GetDescriptionText() { return Text; }
        public FailureSeverity GetSeverity() { return Severity; }
        public ICollection<ElementId> GetFailingElementIds() { return Ids; }
    }

    public class FailureMessage
    {
        internal string Text;
        public string GetDescriptionText() { return Text; }
    }

    public class FailuresAccessor
    {
        internal readonly List<FailureMessageAccessor> Messages;
        internal FailuresAccessor(List<FailureMessageAccessor> messages) { Messages = messages; }
        public IList<FailureMessageAccessor> GetFailureMessages() { return Messages.ToList(); }
        public void DeleteWarning(FailureMessageAccessor message) { Messages.Remove(message); }
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor; internal bool ClearAfterRollback;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
        public IFailuresPreprocessor GetFailuresPreprocessor() { return Preprocessor; }
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
    }

    public class Transaction : IDisposable
    {
        private readonly Document doc; private readonly string name;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private int mark;
        private FailureHandlingOptions options = new FailureHandlingOptions();
        public Transaction(Document document, string name) { doc = document; this.name = name; }
        public string GetName() { return name; }
        public TransactionStatus GetStatus() { return status; }
        public FailureHandlingOptions GetFailureHandlingOptions() { return options; }
        public void SetFailureHandlingOptions(FailureHandlingOptions o) { options = o; }
        public TransactionStatus Start()
        {
            if (doc.Open != null) throw new InvalidOperationException("A transaction is already open in " + doc.Title + ".");
            if (!doc.IsValidObject) throw new InvalidOperationException("The document is closed.");
            mark = doc.Mark(); doc.Open = this; status = TransactionStatus.Started; return status;
        }
        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            doc.Regenerate();
            var accessor = new FailuresAccessor(doc.TakeFailures());
            var result = options.Preprocessor == null ? FailureProcessingResult.Continue : options.Preprocessor.PreprocessFailures(accessor);
            if (result == FailureProcessingResult.ProceedWithRollBack || accessor.Messages.Any(m => m.Severity != FailureSeverity.Warning))
            {
                doc.Undo(mark); doc.Open = null; status = TransactionStatus.RolledBack; return status;
            }
            doc.Open = null; doc.Committed(); status = TransactionStatus.Committed; return status;
        }
        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            doc.Undo(mark); doc.TakeFailures(); doc.Open = null; status = TransactionStatus.RolledBack; return status;
        }
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document doc; private TransactionStatus status = TransactionStatus.Uninitialized; private int mark; private bool modified;
        public TransactionGroup(Document document, string name) { doc = document; }
        public TransactionStatus GetStatus() { return status; }
        public TransactionStatus Start()
        {
            if (doc.Open != null) throw new InvalidOperationException("A transaction is open.");
            mark = doc.Mark(); modified = doc.IsModified; doc.Groups++; status = TransactionStatus.Started; return status;
        }
        private void End() { if (doc.Open != null) throw new InvalidOperationException("A transaction inside the group is still open."); doc.Groups--; }
        public TransactionStatus RollBack() { End(); doc.Undo(mark); doc.IsModified = modified; status = TransactionStatus.RolledBack; return status; }
        public TransactionStatus Assimilate() { End(); doc.Committed(); status = TransactionStatus.Committed; return status; }
        /// <summary>
        /// Works the same as Assimilate here. In Revit, Commit keeps the group's transactions as
        /// separate undo steps and only Assimilate merges them into one.
        /// </summary>
        public TransactionStatus Commit() { return Assimilate(); }
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> items;
        /// <summary>
        /// Elements can be read with no filter applied, unlike Revit, which throws when a collector
        /// with no filter is iterated or counted.
        /// </summary>
        public FilteredElementCollector(Document document) { items = document.All(); }
        public FilteredElementCollector OfClass(Type type) { items = items.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { items = items.Where(e => e.Cat == category); return this; }
        public FilteredElementCollector WhereElementIsElementType() { items = items.Where(e => e is ElementType); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { items = items.Where(e => !(e is ElementType)); return this; }
        public Element FirstElement() { return items.FirstOrDefault(); }
        public int GetElementCount() { return items.Count(); }
        public IList<Element> ToElements() { return items.ToList(); }
        public ICollection<ElementId> ToElementIds() { return items.Select(e => e.Id).ToList(); }
        public IEnumerator<Element> GetEnumerator() { return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id) { return CheckoutStatus.OwnedByCurrentUser; }
    }
}
