// The host's part and no more: opens a stand-in database, runs an add-in action, shows a view or a page extender.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Soneta.Business;

namespace Host
{
    public class AddInHost
    {
        static readonly Assembly AddIn = typeof(tordeNor.FunkcjaTworzOT).Assembly;

        public AddInHost(string database = "DEMO", string operatorName = "Administrator")
        {
            Login = new Login(database, operatorName);
            Session = Login.CreateSession(false, false);
        }

        public Login Login { get; }
        public Session Session { get; }

        public Context NewContext() => new Context(Session);

        /// <summary>The actions the add-in registers for rows of this type: worker, method and its [Action].</summary>
        public static IEnumerable<Tuple<Type, MethodInfo, ActionAttribute>> Actions(Type rowType) =>
            from w in AddIn.GetCustomAttributes<WorkerAttribute>()
            where w.DataType.IsAssignableFrom(rowType)
            orderby Depth(w.DataType) descending
            from m in w.WorkerType.GetMethods()
            let a = m.GetCustomAttribute<ActionAttribute>()
            where a != null
            select Tuple.Create(w.WorkerType, m, a);

        static int Depth(Type t) => t == null ? 0 : 1 + Depth(t.BaseType);

        /// <summary>Creates the worker of the action and fills its [Context] properties; fill gets each parameter object, as the host's dialog.</summary>
        object Prepare(Type worker, Context cx, object[] rows, Action<object> fill)
        {
            var w = Activator.CreateInstance(worker);
            foreach (var p in worker.GetProperties().Where(p => p.IsDefined(typeof(ContextAttribute)) && p.CanWrite))
            {
                var t = p.PropertyType;
                if (t == typeof(Context)) p.SetValue(w, cx);
                else if (t == typeof(Session)) p.SetValue(w, cx.Session);
                else if (t.IsArray) { var a = Array.CreateInstance(t.GetElementType(), rows.Length); Array.Copy(rows, a, rows.Length); p.SetValue(w, a); }
                else if (rows.Length > 0 && t.IsInstanceOfType(rows[0])) p.SetValue(w, rows[0]);
                else if (t.GetConstructor(new[] { typeof(Context) }) != null)
                {
                    var par = Activator.CreateInstance(t, cx);
                    fill?.Invoke(par);
                    var empty = t.GetProperties().FirstOrDefault(q => q.IsDefined(typeof(RequiredAttribute)) && string.IsNullOrEmpty(q.GetValue(par)?.ToString()));
                    if (empty != null) throw new ArgumentException(empty.Name + " is required");
                    cx[t] = par;
                    p.SetValue(w, par);
                }
            }
            return w;
        }

        bool Visible(object worker, MethodInfo action, Context cx, object[] rows)
        {
            var v = worker.GetType().GetMethod("IsVisible" + action.Name);
            if (v == null) return true;
            var args = v.GetParameters().Select(p => p.ParameterType == typeof(Context) ? cx : rows.FirstOrDefault(r => p.ParameterType.IsInstanceOfType(r))).ToArray();
            return (bool)v.Invoke(v.IsStatic ? null : worker, args);
        }

        /// <summary>Whether the action of that caption is offered on these rows.</summary>
        public bool IsOffered(Type rowType, string caption, params object[] rows)
        {
            var cx = Context(rows);
            return Actions(rowType).Where(a => a.Item3.Caption == caption).Any(a => Visible(Prepare(a.Item1, cx, rows, null), a.Item2, cx, rows));
        }

        /// <summary>Runs the action of that caption on the current row (or the selected rows) as the host does, and returns what it shows.</summary>
        public object Run(Type rowType, string caption, object[] rows, Action<object> fill = null, Context cx = null)
        {
            cx = cx ?? Context(rows);
            var a = Actions(rowType).FirstOrDefault(x => x.Item3.Caption == caption) ?? throw new InvalidOperationException("No action " + caption + " on " + rowType.Name);
            var worker = Prepare(a.Item1, cx, rows, fill);
            if (!Visible(worker, a.Item2, cx, rows)) throw new InvalidOperationException("Action " + caption + " is hidden");
            try { return a.Item2.Invoke(worker, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public object Run(Type rowType, string caption, object row, Action<object> fill = null) => Run(rowType, caption, new[] { row }, fill);

        Context Context(object[] rows)
        {
            var cx = NewContext();
            foreach (var r in rows.Take(1)) cx.Set(r);
            return cx;
        }

        /// <summary>Shows a list: creates the ViewInfo by its type, raises InitContext and CreateView.</summary>
        public View ShowView(string viewInfoType, Context cx) => ((ViewInfo)Activator.CreateInstance(AddIn.GetType("tordeNor." + viewInfoType, true), true)).Show(cx);

        /// <summary>Makes a page extender with the context: its (Context) constructor, or its [Context] properties.</summary>
        public object Extender(string type, Context cx, params object[] rows)
        {
            var t = AddIn.GetType("tordeNor." + type, true);
            return t.GetConstructor(new[] { typeof(Context) }) != null ? Activator.CreateInstance(t, cx) : Prepare(t, cx, rows, null);
        }
    }
}
