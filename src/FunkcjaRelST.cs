/*
 * Adds toolbar actions to tuple relations whose definition is named SrodkiTrwale. Two of them hand
 * the relation to FunkcjaSTKoszt to create related fixed-asset records, and a third fills the
 * relation's NumerInwentarzowy feature. The numbering routine is public and static, and the
 * asset-card action in FunkcjaŚTTools calls it too, so asset cards and relation features share one
 * sequence. It finds the highest running number already used in either place for the same pattern
 * and returns the next one.
 */
using System;
using System.Linq;
using Soneta.Core.DbTuples;
using Soneta.Business;
using Soneta.Core;
using Soneta.SrodkiTrwale;

[assembly: Worker(typeof(tordeNor.FunkcjaRelST), typeof(DbTupleRel))]


namespace tordeNor
{
    public class FunkcjaRelST
    {
        [Context]
        public DbTupleRel Rel { get; set; }

        [Action("Karoteka ST", Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText)]
        public SrodekTrwalyBase TworzST()
        {
            return FunkcjaSTKoszt.RelTworzST(Rel);
        }
        public static bool IsVisibleTworzST(Soneta.Core.DbTuples.DbTupleRel rel)
        {
            return rel.Definicja.Name == "SrodkiTrwale";
        }


        [Action("OT", Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText)]
        public DokumentST TworzOT()
        {
            return FunkcjaSTKoszt.RelTworzOT(Rel);
        }
        public static bool IsVisibleTworzOT(Soneta.Core.DbTuples.DbTupleRel rel)
        {
            return rel.Definicja.Name == "SrodkiTrwale";
        }



        [Action("Ustal numer inwentarzowy", Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText)]
        public void UstalNumerST()
        {
            // The type code comes from the relation's STTyp feature and the date from the tuple's
            // Data. The codes ST, WNIP and WYP give a number; any other value writes an empty
            // string.
            string Typ = (string)Rel.Features["STTyp"];


            using (ITransaction t = Rel.Session.Logout(true))
            {

                Rel.Features["NumerInwentarzowy"] = ZnajdzKolejnyNumerInwentarzowy(Rel.Session, Typ, Rel.DbTuple.Data);
                t.CommitUI();
            }

        }

        /// <summary>
        /// The action is shown only while the feature is exactly an empty string, so it disappears
        /// once a number has been assigned.
        /// </summary>
        public static bool IsVisibleUstalNumerST(Soneta.Core.DbTuples.DbTupleRel rel)
        {
            return rel.Definicja.Name == "SrodkiTrwale" && (string)rel.Features["NumerInwentarzowy"] == "";
        }



        /// <summary>
        /// Scans asset cards and cost relations, takes the larger maximum plus one and pads it to
        /// four digits. For example, largest card number 7 and largest relation number 12 give 13,
        /// returned as ST/0013/ followed by the year.
        /// </summary>
        public static string ZnajdzKolejnyNumerInwentarzowy(Session session, string Typ, Soneta.Types.Date data)
        {
            int maxNumerST = 0;
            int maxNumer = 0;

            // LIKE pattern in which % stands for the running number: ST/%/year, WN/%/year for
            // WNIP, or W/%/MM/year for WYP with a two-digit month.
            string Numer = "ST/%/" + data.Year;
            if (Typ == "WNIP") Numer = "WN/%/" + data.Year;
            else if (Typ == "WYP") Numer = "W/%/" + data.Month.ToString().PadLeft(2, '0') + "/" + data.Year;

            var stModule = SrodkiTrwaleModule.GetInstance(session);

            var numerCondition  = new Soneta.Business.FieldCondition.Like("NumerInwentarzowy", Numer);
            var STview = stModule.SrodkiTrwale.WgNumeruInwentarzowego[numerCondition].CreateView();
            STview.Condition &= numerCondition;

            // The running number is the second slash-separated part. Card numbers that do not
            // split or parse that way are skipped by the empty catch.
            foreach (SrodekTrwalyBase ST in STview)
            {
                try
                {
                    string pam = (ST.NumerInwentarzowy.Split('/')[1]);
                    int tmp = int.Parse(pam);
                    if (maxNumerST < tmp) maxNumerST = tmp;
                }
                catch (Exception) { }
            }


            var coreModule = Soneta.Core.CoreModule.GetInstance(session);
            // Selects relations of tuples with definition symbol KOSZT and relation definition
            // SrodkiTrwale whose NumerInwentarzowy feature matches the same pattern. The condition
            // is used both for the index slice and for the view's own Condition.
            var relCondition = new Soneta.Business.FieldCondition.Equal("DbTuple.Definicja.Symbol", "KOSZT") &
                                new Soneta.Business.FieldCondition.Equal("Definicja.Name", "SrodkiTrwale") &
                                new Soneta.Business.FieldCondition.Like("Features.NumerInwentarzowy", Numer);


            var omView = coreModule.TuplesRelations.WgDefinicja[relCondition].CreateView();
            omView.Condition &= new Soneta.Business.FieldCondition.Equal("DbTuple.Definicja.Symbol", "KOSZT") &
                new Soneta.Business.FieldCondition.Equal("Definicja.Name", "SrodkiTrwale") &
                new Soneta.Business.FieldCondition.Like("Features.NumerInwentarzowy", Numer);

            foreach (DbTupleRel D in omView)
            {
                string M = (string)D.Features["NumerInwentarzowy"];
                M = M.Split('/')[1];
                int tmp = int.Parse(M);
                if (maxNumer < tmp) maxNumer = tmp;
            }

            int maxNumerAll = Math.Max(maxNumerST, maxNumer) + 1;


            // PadLeft only pads, so a number above 9999 keeps all of its digits.
            if (Typ == "ST") return "ST/" + maxNumerAll.ToString().PadLeft(4, '0') + "/" + data.Year;
            if (Typ == "WNIP") return "WN/" + maxNumerAll.ToString().PadLeft(4, '0') + "/" + data.Year;
            else if (Typ == "WYP") return "W/" + maxNumerAll.ToString().PadLeft(4, '0') + "/" + data.Month.ToString().PadLeft(2, '0') + "/" + data.Year;
            return "";
        }
    }
}
