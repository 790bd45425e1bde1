// Stand-in for the host ERP's business core (Soneta.Business): login, sessions, rows, tables, keys, views, conditions, context.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Soneta.Types;

namespace Soneta.Business
{
    public class Database { public string Name { get; set; } }
    public class Operator { public string Name { get; set; } }

    /// <summary>One in-memory database; every session of a login sees the same rows.</summary>
    public class Login
    {
        internal readonly Dictionary<Type, List<Row>> Data = new Dictionary<Type, List<Row>>();
        internal readonly Dictionary<Type, int> LastId = new Dictionary<Type, int>();
        readonly List<Tuple<Type, string, Type>> features = new List<Tuple<Type, string, Type>>();
        public Login(string database, string operatorName) { Database = new Database { Name = database }; Operator = new Operator { Name = operatorName }; }
        public Database Database { get; }
        public Operator Operator { get; }
        public Date CurrentDate { get; set; } = Date.Today;
        /// <summary>
        /// This stub ignores readOnly and config, so every session may change rows; in the host, a
        /// session created read-only refuses edits.
        /// </summary>
        public Session CreateSession(bool readOnly, bool config) => new Session(this);
        /// <summary>Declares a feature of the rows of a type, as the database's feature definitions do.</summary>
        public void DeclareFeature(Type rowType, string name, Type type) => features.Add(Tuple.Create(rowType, name, type));
        readonly List<Tuple<Type, string>> history = new List<Tuple<Type, string>>();
        /// <summary>Declares a history feature: Features[name] gives its HistoryFeature, Features[name, date] its value at a date.</summary>
        public void DeclareHistoryFeature(Type rowType, string name, Type type) { DeclareFeature(rowType, name, type); history.Add(Tuple.Create(rowType, name)); }
        internal bool IsHistory(Row row, string name) => history.Any(h => h.Item2 == name && h.Item1.IsInstanceOfType(row));
        internal object FeatureDefault(Row row, string name)
        {
            var f = features.LastOrDefault(x => x.Item2 == name && x.Item1.IsInstanceOfType(row));
            return f == null ? null : DefaultOf(f.Item3);
        }
        /// <summary>What an unset value of the type reads as: "" for text, the type's default for a value type.</summary>
        internal static object DefaultOf(Type t) => t == typeof(string) ? "" : t.IsValueType ? Activator.CreateInstance(t) : null;
        internal List<Row> Rows(Type table) { if (!Data.TryGetValue(table, out var l)) Data[table] = l = new List<Row>(); return l; }
    }

    public class Session : IDisposable
    {
        readonly Dictionary<Type, Module> modules = new Dictionary<Type, Module>();
        internal Session(Login login) { Login = login; }
        public Login Login { get; }
        internal T GetModule<T>() where T : Module, new()
        {
            if (!modules.TryGetValue(typeof(T), out var m)) modules[typeof(T)] = m = new T { Session = this };
            return (T)m;
        }
        /// <summary>
        /// The transaction returned here does nothing on Commit or CommitUI, because edits in this
        /// stub go straight into the rows shared by the login; in the host, Commit applies the
        /// transaction's changes to the session.
        /// </summary>
        public ITransaction Logout(bool editMode) => new Transaction();
        /// <summary>
        /// Save does nothing in this stub, and rows added to a table are at once seen by every
        /// session of the login; in the host, Save writes the session's changes to the database.
        /// </summary>
        public void Save() { }
        public void InvokeChanged() { }
        public void Dispose() { }
    }

    public interface ITransaction : IDisposable
    {
        void Commit();
        void CommitUI();
    }

    class Transaction : ITransaction
    {
        public void Commit() { }
        public void CommitUI() { }
        public void Dispose() { }
    }

    public abstract class Module
    {
        public Session Session { get; internal set; }
        protected static T Get<T>(object o) where T : Module, new() => SessionOf(o).GetModule<T>();
        internal static Session SessionOf(object o)
        {
            switch (o)
            {
                case Session s: return s;
                case Context c: return c.Session;
                case Row r: return r.Session;
                case Module m: return m.Session;
                case ContextBase b: return b.Session;
                default: throw new ArgumentException("No session in " + o);
            }
        }
        readonly Dictionary<Type, Table> tables = new Dictionary<Type, Table>();
        protected T Table<T>() where T : Table, new()
        {
            if (!tables.TryGetValue(typeof(T), out var t)) tables[typeof(T)] = t = new T { Module = this };
            return (T)t;
        }
    }

    public interface IGuidedRow { Guid Guid { get; } }

    public abstract class Row : IGuidedRow
    {
        FeatureCollection features;
        public int ID { get; internal set; }
        public Guid Guid { get; } = Guid.NewGuid();
        public Session Session { get; internal set; }
        public Table Table { get; internal set; }
        public Module Module => Table?.Module;
        public FeatureCollection Features => features ?? (features = new FeatureCollection(this));
        public bool IsLive => Table != null;
        public SubTable<Attachment> Attachments => Db.BusinessModule.GetInstance(this).Attachments.Where(a => a.Parent == this);
        public virtual void Delete() { Table?.Remove(this); }
        /// <summary>Called once the row is added to its table; the stand-in does here what the host derives on a new row.</summary>
        protected internal virtual void OnAdded() { }
        public override string ToString() => GetType().Name + " " + ID;
    }

    public abstract class GuidedRow : Row { }

    public class FeatureCollection
    {
        readonly Row row;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly Dictionary<string, SortedDictionary<Date, object>> dated = new Dictionary<string, SortedDictionary<Date, object>>();
        internal FeatureCollection(Row row) { this.row = row; }
        public object this[string name]
        {
            get => values.TryGetValue(name, out var v) ? v : row.Session?.Login.IsHistory(row, name) == true ? new HistoryFeature(this, name, History(name).Keys.ToList()) : row.Session?.Login.FeatureDefault(row, name);
            set => values[name] = value;
        }
        SortedDictionary<Date, object> History(string name) => dated.TryGetValue(name, out var h) ? h : dated[name] = new SortedDictionary<Date, object>();
        /// <summary>A history feature: the value set for the latest date up to the given one.</summary>
        public object this[string name, Date date]
        {
            get
            {
                var h = History(name).Where(kv => kv.Key <= date).ToList();
                return h.Count > 0 ? h.Last().Value : row.Session?.Login.FeatureDefault(row, name);
            }
            set => History(name)[date] = value;
        }
    }

    public enum AttachmentType { Default, File }

    public class Attachment : Row
    {
        byte[] data = new byte[0];
        public Attachment(Row parent, AttachmentType type) { Parent = parent; Type = type; }
        public Row Parent { get; }
        public AttachmentType Type { get; }
        public string Name { get; set; }
        public void LoadFromStream(Stream s) { var m = new MemoryStream(); s.CopyTo(m); data = m.ToArray(); }
        public Stream SaveToStream() => new MemoryStream(data, false);
    }

    public abstract class Table : IEnumerable
    {
        public Module Module { get; internal set; }
        public Session Session => Module.Session;
        internal List<Row> Rows => Session.Login.Rows(GetType());
        public void AddRow(Row row)
        {
            var login = Session.Login;
            login.LastId.TryGetValue(GetType(), out var id);
            login.LastId[GetType()] = row.ID = id + 1;
            row.Table = this;
            row.Session = Session;
            Rows.Add(row);
            row.OnAdded();
        }
        internal void Remove(Row row) { Rows.Remove(row); row.Table = null; }
        public int Count => Rows.Count;
        public bool IsEmpty => Rows.Count == 0;
        public Row this[int id] => Rows.FirstOrDefault(r => r.ID == id);
        public Row this[Guid guid] => Rows.FirstOrDefault(r => r.Guid == guid);
        public View CreateView() => new View(() => Rows.ToList());
        public IEnumerator GetEnumerator() => Rows.ToList().GetEnumerator();
    }

    public abstract class Table<T> : Table, IEnumerable<T> where T : Row
    {
        IEnumerable<T> All() => Rows.Cast<T>().ToList();
        public new T this[int id] => (T)base[id];
        public new T this[Guid guid] => (T)base[guid];
        public SubTable<T> Where(Func<T, bool> test) => new SubTable<T>(() => All().Where(test));
        /// <summary>A key on the rows' property paths; a unique key gives the first match.</summary>
        protected Key<T> Key(params string[] paths) => new Key<T>(All, (r, v) => Match(r, paths, v));
        protected SubKey<T> SubKey(params string[] paths) => new SubKey<T>(All, (r, v) => Match(r, paths, v));
        protected Key<T> Key(Func<T, object[], bool> test) => new Key<T>(All, test);
        static bool Match(T row, string[] paths, object[] values)
        {
            for (int i = 0; i < paths.Length && i < values.Length; i++)
                if (!FieldCondition.Same(FieldCondition.Read(row, paths[i]), values[i])) return false;
            return true;
        }
        public new IEnumerator<T> GetEnumerator() => All().GetEnumerator();
    }

    public class Key<T> where T : Row
    {
        internal readonly Func<IEnumerable<T>> Source;
        internal readonly Func<T, object[], bool> Test;
        internal Key(Func<IEnumerable<T>> source, Func<T, object[], bool> test) { Source = source; Test = test; }
        public T this[params object[] values] => Source().FirstOrDefault(r => Test(r, values));
        public SubTable<T> this[RowCondition condition] => new SubTable<T>(Source)[condition];
    }

    public class SubKey<T> where T : Row
    {
        readonly Func<IEnumerable<T>> source;
        readonly Func<T, object[], bool> test;
        internal SubKey(Func<IEnumerable<T>> source, Func<T, object[], bool> test) { this.source = source; this.test = test; }
        public SubTable<T> this[params object[] values] => new SubTable<T>(() => source().Where(r => test(r, values)));
        public SubTable<T> this[RowCondition condition] => new SubTable<T>(source)[condition];
    }

    public class SubTable : IEnumerable
    {
        internal readonly Func<IEnumerable<Row>> Source;
        internal SubTable(Func<IEnumerable<Row>> source) { Source = source; }
        public int Count => Source().Count();
        public bool IsEmpty => !Source().Any();
        public Row GetFirst() => Source().FirstOrDefault();
        public SubTable this[RowCondition condition] => new SubTable(() => Source().Where(condition.Test));
        public View CreateView() => new View(() => Source().ToList());
        public IEnumerator GetEnumerator() => Source().ToList().GetEnumerator();
    }

    public class SubTable<T> : SubTable, IEnumerable<T> where T : Row
    {
        internal SubTable(Func<IEnumerable<T>> source) : base(source) { }
        public new T GetFirst() => (T)base.GetFirst();
        public new SubTable<T> this[RowCondition condition] => new SubTable<T>(() => Source().Where(condition.Test).Cast<T>());
        public new IEnumerator<T> GetEnumerator() => Source().Cast<T>().ToList().GetEnumerator();
    }

    public class View : IEnumerable<Row>
    {
        readonly Func<IEnumerable<Row>> source;
        internal View(Func<IEnumerable<Row>> source) { this.source = source; }
        public RowCondition Condition { get; set; } = RowCondition.Empty;
        public bool AllowNew { get; set; } = true;
        public bool AllowEdit { get; set; } = true;
        public bool AllowUpdate { get; set; } = true;
        public int LoadingRowsCount { get; set; }
        IEnumerable<Row> Rows => source().Where(Condition.Test);
        public int Count => Rows.Count();
        public Row GetFirst() => Rows.FirstOrDefault();
        public IEnumerator<Row> GetEnumerator() => Rows.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class RowCondition
    {
        public static readonly RowCondition Empty = new Pred(r => true);
        internal abstract bool Test(Row row);
        public static RowCondition operator &(RowCondition a, RowCondition b) => new Pred(r => a.Test(r) && b.Test(r));
        class Pred : RowCondition
        {
            readonly Func<Row, bool> f;
            public Pred(Func<Row, bool> f) { this.f = f; }
            internal override bool Test(Row row) => f(row);
        }
    }

    /// <summary>Conditions on a property path of the row, read by reflection ("Definicja.Symbol", "Features.X", "[Features.X]").</summary>
    public abstract class FieldCondition : RowCondition
    {
        readonly string path;
        protected FieldCondition(string path) { this.path = path.Trim('[', ']'); }
        internal override bool Test(Row row) => Check(Read(row, path));
        protected abstract bool Check(object value);

        internal static object Read(object o, string path)
        {
            var parts = path.Trim('[', ']').Split('.');
            for (int i = 0; i < parts.Length && o != null; i++)
            {
                if (o is Row r && parts[i] == "Features" && i + 1 < parts.Length) { o = r.Features[parts[++i]]; continue; }
                PropertyInfo p = null;
                for (var t = o.GetType(); p == null && t != null; t = t.BaseType)
                    p = t.GetProperty(parts[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p == null) throw new ArgumentException("No field " + parts[i] + " in " + o.GetType().Name);
                o = p.GetValue(o);
            }
            return o;
        }

        static bool IsNumber(object o) => o is int || o is long || o is decimal || o is double || o is short || o is float;
        internal static bool Same(object a, object b)
        {
            if (a is Currency ca) a = ca.Value;
            if (b is Currency cb) b = cb.Value;
            if (a is Date da) a = (DateTime)da;
            if (b is Date db) b = (DateTime)db;
            if (IsNumber(a) && IsNumber(b)) return Convert.ToDecimal(a) == Convert.ToDecimal(b);
            return Equals(a, b);
        }

        public class Equal : FieldCondition
        {
            readonly object value;
            public Equal(string path, object value) : base(path) { this.value = value; }
            protected override bool Check(object v) => Same(v, value);
        }

        public class NotEqual : FieldCondition
        {
            readonly object value;
            public NotEqual(string path, object value) : base(path) { this.value = value; }
            protected override bool Check(object v) => !Same(v, value);
        }

        public class Like : FieldCondition
        {
            readonly Regex pattern;
            public Like(string path, string pattern) : base(path)
            {
                this.pattern = new Regex("^" + Regex.Escape(pattern ?? "").Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            protected override bool Check(object v) => v != null && pattern.IsMatch(v.ToString());
        }

        public class Contain : FieldCondition
        {
            readonly FromTo period;
            public Contain(string path, FromTo period) : base(path) { this.period = period; }
            protected override bool Check(object v) => v is Date d ? period.Contains(d) : v is DateTime t && period.Contains(t);
        }

        public class In : FieldCondition
        {
            readonly object[] values;
            public In(string path, params object[] values) : base(path) { this.values = values; }
            public In(string path, IEnumerable values) : base(path) { this.values = values.Cast<object>().ToArray(); }
            protected override bool Check(object v) => values.Any(x => Same(v, x));
        }

        public class FieldBool : FieldCondition
        {
            public FieldBool(string path) : base(path) { }
            protected override bool Check(object v) => v is bool b && b;
        }
    }

    /// <summary>What the host hands a worker: the session and the objects of the current list.</summary>
    public class Context
    {
        readonly Dictionary<Type, object> items = new Dictionary<Type, object>();
        public Context(Session session) { Session = session; }
        public Session Session { get; }
        public Login Login => Session.Login;
        public object this[Type type]
        {
            get => items.TryGetValue(type, out var v) ? v : throw new InvalidOperationException("No " + type.Name + " in the context");
            set => items[type] = value;
        }
        public object this[Type type, bool required] => items.TryGetValue(type, out var v) ? v : required ? this[type] : null;
        public bool Contains(Type type) => items.ContainsKey(type);
        public void Set(object o)
        {
            for (var t = o.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) items[t] = o;
        }
        public bool Get<T>(out T value)
        {
            var ok = items.TryGetValue(typeof(T), out var v);
            value = ok ? (T)v : default(T);
            return ok;
        }
        public void TryAdd<T>(Func<T> create) { if (!Contains(typeof(T))) items[typeof(T)] = create(); }
        public Context Clone(Session session)
        {
            var c = new Context(session);
            foreach (var kv in items) c.items[kv.Key] = kv.Value;
            return c;
        }
    }

    /// <summary>Base of a worker's parameter object, made by the host with its (Context) constructor.</summary>
    public class ContextBase
    {
        public ContextBase(Context context) { Context = context; }
        public Context Context { get; }
        public Session Session => Context.Session;
        public event EventHandler Changed;
        protected virtual void OnChanged(EventArgs e) => Changed?.Invoke(this, e);
        protected void OnChanged() => OnChanged(EventArgs.Empty);
    }

    public class ContextEventArgs : EventArgs
    {
        public ContextEventArgs(Context context) { Context = context; }
        public Context Context { get; }
    }

    public class CreateViewEventArgs : ContextEventArgs
    {
        public CreateViewEventArgs(Context context) : base(context) { }
        public View View { get; set; }
    }

    public delegate void ContextEventHandler(object sender, ContextEventArgs args);
    public delegate void CreateViewEventHandler(object sender, CreateViewEventArgs args);

    /// <summary>A list the host shows: it raises InitContext, then CreateView for the view.</summary>
    public class ViewInfo
    {
        public string ResourceName { get; set; }
        public event ContextEventHandler InitContext;
        public event CreateViewEventHandler CreateView;
        public View Show(Context context)
        {
            InitContext?.Invoke(this, new ContextEventArgs(context));
            var args = new CreateViewEventArgs(context);
            CreateView?.Invoke(this, args);
            return args.View;
        }
    }

    [Flags] public enum ActionMode { None = 0, SingleSession = 1, ReadOnlySession = 2, Progress = 4, RunOne = 8 }
    [Flags] public enum ActionTarget { Menu = 1, Toolbar = 2, ToolbarWithText = 4, Document = 8 }
    public enum ActionIcon { None, ACCEPT, ADD, Add, ArrowGreen, CogArrow, DBTASK, DIM, Doc, Edit, Gratification, IMPORT, Import, Info, Money, NEW, Performance, Planning, Printer, Set, Settings, Sound }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class WorkerAttribute : Attribute
    {
        public WorkerAttribute(Type worker, Type dataType) { WorkerType = worker; DataType = dataType; }
        public Type WorkerType { get; }
        public Type DataType { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : Attribute
    {
        public ActionAttribute(string caption) { Caption = caption; }
        public string Caption { get; }
        public string Description { get; set; }
        public ActionMode Mode { get; set; }
        public ActionIcon Icon { get; set; }
        public ActionTarget Target { get; set; }
        public int Priority { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ContextAttribute : Attribute { }

    public class CaptionAttribute : Attribute { public CaptionAttribute(string caption) { Caption = caption; } public string Caption { get; } }
    public class PriorityAttribute : Attribute { public PriorityAttribute(int priority) { Priority = priority; } public int Priority { get; } }
    public class RequiredAttribute : Attribute { }
}
