/*
 * Extends a registry document with its KOSZT tuple. TupleKoszt returns the first related tuple
 * whose definition symbol is KOSZT, or null. IsVisible is true only when such a tuple exists.
 * SrodkiTrwale returns a view of that tuple's relations limited to definitions named SrodkiTrwale,
 * or null when there is no tuple.
 */
using Soneta.Business;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.Types;

namespace tordeNor
{
    public class KosztExtender
    {
        [Context]
        public Context Cx { get; set; }
        [Context]
        public DokEwidencji Dokument { get; set; }



        public DbTuple TupleKoszt
        {
            get
            {
                var cm = CoreModule.GetInstance(Dokument.Session);
                // The result is not cached, so each access enumerates the relations again.
                // SrodkiTrwale reads it up to three times.
                foreach (DbTupleRel r in cm.TuplesRelations.WgHost[Dokument])
                {
                    if (r.DbTuple.Definicja.Symbol == "KOSZT")
                        return r.DbTuple;

                }
                return null;
            }
        }

        public View SrodkiTrwale
        {
            get
            {
                if (this.TupleKoszt != null)
                {
                    var sTrName = "SrodkiTrwale";
                    DbTupleFieldDefinition f = null;
                    if (Cx != null)
                    {
                        // A field definition already in the context is reused only if its name is
                        // SrodkiTrwale. Otherwise the fields of the tuple's definition under
                        // "WFWorkflows" are searched, and each match is stored in the context.
                        f = Cx[typeof(DbTupleFieldDefinition), false] as DbTupleFieldDefinition;
                    }

                    if (f == null || f.Name != sTrName)
                    {
                        foreach (DbTupleFieldDefinition tf in Dokument.Module.TuplesDefs.WgNazwa["WFWorkflows", this.TupleKoszt.Definicja.Nazwa].Fields)
                        {
                            if (tf.Name == sTrName)
                            {
                                f = tf;
                                if (Cx != null)
                                {
                                    Cx.Set(tf);
                                }
                            }
                        }
                    }
                    View v = this.TupleKoszt.Relations.CreateView();
                    // The filter is added to the view's existing condition with &=, so the view
                    // keeps any condition it started with.
                    v.Condition &= new FieldCondition.Equal("Definicja.Name", sTrName);
                    return v;
                }
                else
                    return null;
            }
        }

        public bool IsVisible
        {
            get
            {
                return this.TupleKoszt != null;
            }
        }
    }
}
