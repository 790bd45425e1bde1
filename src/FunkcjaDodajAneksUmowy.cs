/*
 * Adds two toolbar actions to a BasicDocument that each create a follow-up document in the "Umowy"
 * register and tie it back to the current document. Both actions first run TworzDok, which creates
 * and types the new document and fills it from the current one. They then run dodajReferencje,
 * which adds a relation row on the current document's tuple under the named field and points that
 * row at the new document. Each step commits its own transaction, so the new document already
 * exists when the relation is made. The IsVisible methods show both actions only for documents
 * whose definition symbol is "U".
 */
using System;
using System.Diagnostics;
using Soneta.Business;
using Soneta.CRM;
using Soneta.Types;
using Soneta.Handel;
using Soneta.Core.DbTuples;
using Soneta.Core;
using Soneta.Workflow.Dms;
using Soneta.Workflow.Dms.Config;

[assembly: Worker(typeof(tordeNor.FunkcjaDodajAneksUmowy), typeof(BasicDocument))]



namespace tordeNor
{
    class FunkcjaDodajAneksUmowy
    {

        [Context]
        public Soneta.Business.Context Context { get; set; }
        [Context]
        public BasicDocument Doc { get; set; }




        [Action("Dodaj aneks", Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText, Icon = ActionIcon.Add)]
        public BasicDocument TworzAneks()
        {
            BasicDocument aneksprotokol = TworzDok("Aneks do umowy");
            dodajReferencje(aneksprotokol, "Aneksy");
            return aneksprotokol;
        }

        [Action("Dodaj protokół", Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText, Icon = ActionIcon.Performance)]
        public BasicDocument TworzProtokół()
        {

            BasicDocument aneksprotokol = TworzDok("Protokół do umowy");
            dodajReferencje(aneksprotokol, "Protokoły");
            return aneksprotokol;

        }



        public void dodajReferencje(BasicDocument aneksprotokol, string RelName)
        {
            Trace.WriteLine("dodajReferencje ","Twórz Aneks/Protokół");
            DbTupleFieldDefinition tupleFieldDef = null;
            // Looks up the relation field by exact name among the fields of the current document's
            // tuple definition. If names repeat, the last match is kept; if none matches, the
            // field definition stays null.
            foreach (DbTupleFieldDefinition field in Doc.DbTuple.Definicja.Fields)
            {
                if (field.Name == RelName)
                {
                    tupleFieldDef = field;
                }
            }
            using (ITransaction t = Context.Session.Logout(true))
            {
                // The relation row is built on the current document's tuple and added to the
                // module's relations table. Only then is the new document set as its Host, all
                // inside one committed transaction.
                DbTupleRel addRel = new DbTupleRel(Doc.DbTuple, tupleFieldDef);
                Doc.DbTuple.Module.TuplesRelations.AddRow(addRel);
                addRel.Host = aneksprotokol;
                t.CommitUI();
            }



        }


        public BasicDocument TworzDok(string nazwa)
        {
            BasicDocument aneksprotokol = null;
            // The second transaction below works on the document as committed here, after it has
            // been added to the table with its DocumentType already set.
            using (ITransaction t = Context.Session.Logout(true))
            {
                DmsModule dmsModule = DmsModule.GetInstance(Context.Session);
                BasicDocumentDefinition docdef = dmsModule.BasicDocDefs.ByName[nazwa];
                Register register = dmsModule.Registers.ByName["Umowy"];
                Trace.WriteLine("Towrzę nowy " + nazwa +" dbDef: "+ docdef+ " rejestr "+register, "Twórz Aneks/Protokół");
                aneksprotokol = new BasicDocument(docdef, register);
                dmsModule.BasicDocs.AddRow(aneksprotokol);
                DbTupleDefinition tupleDef = Soneta.Core.CoreModule.GetInstance(Context.Session).TuplesDefs.WgNazwa["BasicDocs", "Protokół-Aneks"];
                Trace.WriteLine("ustawiam DocumentType na " + tupleDef, "Twórz Aneks/Protokół");
                aneksprotokol.DocumentType = tupleDef;
                t.CommitUI();
            }
            using (ITransaction t = Context.Session.Logout(true))
            {
                Trace.WriteLine("ustawiam pola ", "Twórz Aneks/Protokół");
                aneksprotokol.BusinessEntity = Doc.BusinessEntity;
                // The new document's "Umowa" tuple field is linked to the current document only
                // when the new document has a tuple. Otherwise only a trace line is written, and
                // BusinessEntity is still copied.
                if (aneksprotokol.DbTuple != null)
                {
                        Trace.WriteLine("ustawiam pola Umowa ", "Twórz Aneks/Protokół");
                    aneksprotokol.DbTuple.Fields["Umowa"] = Doc;
                }
                else
                {
                    Trace.WriteLine("nie ma tupla ", "Twórz Aneks/Protokół");
                }
                t.CommitUI();
            }
            return aneksprotokol;
        }

        public static bool IsVisibleTworzAneks(BasicDocument doc)
        {
            // Same check as IsVisibleTworzProtokół, so both actions appear together, only for
            // definition symbol "U".
            return doc.Definition.Symbol == "U";
        }

        public static bool IsVisibleTworzProtokół(BasicDocument doc)
        {
            return doc.Definition.Symbol == "U";
        }

    }
}
