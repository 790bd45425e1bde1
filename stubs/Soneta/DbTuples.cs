// Stand-in for the host ERP's custom forms (Soneta.Core.DbTuples): form definitions, forms and their relations.
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Business.Runtime;
using Soneta.Types;
using Soneta.Workflow.Dms;

namespace Soneta.Business.Runtime
{
    public enum RuntimeFieldType { Other, Boolean, Currency }

    /// <summary>A field of a form: its name, number and value type (bool is a flag, decimal an amount).</summary>
    public class RuntimeFieldDefinition
    {
        public RuntimeFieldDefinition(string name, Type type) { Name = name; Type = type; }
        public string Name { get; }
        public Type Type { get; }
        public int Lp { get; set; }
        public RuntimeFieldType FieldType => Type == typeof(bool) ? RuntimeFieldType.Boolean : Type == typeof(decimal) ? RuntimeFieldType.Currency : RuntimeFieldType.Other;
    }
}

namespace Soneta.Core.DbTuples
{
    /// <summary>A form definition of a host table ("WFWorkflows", "BasicDocs"); its Fields name each field and its type.</summary>
    public class DbTupleDefinition : Row
    {
        public DbTupleDefinition(string tabela, string nazwa, string symbol) { Tabela = tabela; Nazwa = nazwa; Symbol = symbol; }
        public string Tabela { get; }
        public string Nazwa { get; set; }
        public string Symbol { get; set; }
        public List<DbTupleFieldDefinition> Fields { get; } = new List<DbTupleFieldDefinition>();
        public DbTuple CreateRow(Type[] types, object[] args) => new DbTuple(this, args.FirstOrDefault() as Row);
        public override string ToString() => Nazwa;
    }

    public class DbTupleFieldDefinition : RuntimeFieldDefinition
    {
        public DbTupleFieldDefinition(string name, Type type) : base(name, type) { }
    }

    /// <summary>A form's field values: a stored value, or the default of the field's declared type.</summary>
    public class DbTupleFields
    {
        readonly DbTuple tuple;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal DbTupleFields(DbTuple tuple) { this.tuple = tuple; }
        public object this[string name]
        {
            get
            {
                if (values.TryGetValue(name, out var v)) return v;
                var t = tuple.Definicja?.Fields.FirstOrDefault(f => f.Name == name)?.Type;
                return t == null ? null : Login.DefaultOf(t);
            }
            set => values[name] = value;
        }
        public object this[string name, bool stored] => this[name];
        public object this[int lp, bool stored] => this[tuple.Definicja.Fields.First(f => f.Lp == lp).Name];
    }

    public class DbTuple : Row
    {
        public DbTuple(DbTupleDefinition definicja, Row host) { Definicja = definicja; BasicDocument = host as BasicDocument; Fields = new DbTupleFields(this); }
        public DbTupleDefinition Definicja { get; }
        public BasicDocument BasicDocument { get; set; }
        public DbTupleFields Fields { get; }
        public Date Data { get; set; }
        public Date Termin { get; set; }
        public ChangeInfo FirstChangeInfo { get; set; } = new ChangeInfo();
        public new CoreModule Module => CoreModule.GetInstance(this);
        public SubTable<DbTupleRel> Relations => Module.TuplesRelations.Where(r => r.DbTuple == this);
    }

    /// <summary>A relation of a form through one of its fields; Host is the row it points at.</summary>
    public class DbTupleRel : Row
    {
        public DbTupleRel(DbTuple tuple, DbTupleFieldDefinition definicja) { DbTuple = tuple; Definicja = definicja; }
        public DbTuple DbTuple { get; }
        public DbTupleFieldDefinition Definicja { get; }
        public Row Host { get; set; }
    }
}
