/*
 * Adds toolbar actions to "KOSZT" tuples that turn their "SrodkiTrwale" relations into fixed
 * assets and OT acquisition documents, handling each relation on its own. The steps depend on one
 * another: DodajNumeryŚT fills inventory numbers, TwórzŚT needs those numbers and links each asset
 * as the relation's host, and TwórzOT needs that host. Both creation steps reuse what already
 * exists: a hosted asset, an asset found by number, or an existing OT. The results of each
 * relation are gathered into a list whose GetResult is returned.
 */
using System;
using Soneta.Business;
using Soneta.Business.UI; //dla akcji
using Soneta.Business.Db; //dla akcji
using Soneta.Core;
using Soneta.Types;
using Soneta.CRM;
using Soneta.Ksiega;
using Soneta.Handel;
using Soneta.Magazyny;
using Soneta.Zadania;
using Soneta.Kasa;
using Soneta.Kadry;
using Soneta.KadryPlace;
using Soneta.SrodkiTrwale;
using Soneta.Core.DbTuples;

[assembly: Worker(typeof(tordeNor.FunkcjaSTKoszt), typeof(DbTuple))]


namespace tordeNor
{
    public class FunkcjaSTKoszt
    {

        /// <summary>
        /// The tuple the actions run on; every action goes through its relations.
        /// </summary>
        [Context]
        public DbTuple Tuple { get; set; }

        [Context]
        public Context Cx { get; set; }

        [Action("Twórz ŚT", Target = ActionTarget.ToolbarWithText)]
        public object TwórzŚT()
        {
            // Receives whatever RelTworzST returns for each relation, null included.
            ListaObiektowST lst = new ListaObiektowST();
            foreach (DbTupleRel rel in Tuple.Relations)
            {
                lst.Dodaj(RelTworzST(rel));
            }
            return lst.GetResult();
        }

        [Action("Ustal numer inwentarzowy", Target = ActionTarget.ToolbarWithText)]
        public void DodajNumeryŚT()
        {
            foreach (DbTupleRel rel in Tuple.Relations)
            {
                // The asset type is passed, together with the tuple date, to the inventory number
                // lookup.
                string stTyp = (string)rel.Features["STTyp"];
                // Only empty numbers are filled, so running the action again keeps the numbers
                // already assigned.
                if ((string)rel.Features["NumerInwentarzowy"] == "")
                {
                    using (ITransaction t = rel.Session.Logout(true))
                    {
                        rel.Features["NumerInwentarzowy"] = FunkcjaRelST.ZnajdzKolejnyNumerInwentarzowy(rel.Session, stTyp, rel.DbTuple.Data);
                        t.CommitUI();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the asset for one relation. It returns null for relations of other definitions
        /// or with an empty inventory number. Otherwise it returns the current host if set, an
        /// existing asset with the same inventory number (linked as host), or a newly created asset
        /// linked as host.
        /// </summary>
        public static SrodekTrwalyBase RelTworzST(DbTupleRel rel)
        {
            SrodekTrwalyBase st = null;
            if (rel.Definicja.Name == "SrodkiTrwale")
            {
                if (rel.Host == null)
                {
                    string stTyp = (string)rel.Features["STTyp"];
                    string numerInw = (string)rel.Features["NumerInwentarzowy"];
                    if (numerInw == "")
                        return null;

                    SrodkiTrwaleModule stm = SrodkiTrwaleModule.GetInstance(rel.Session);
                    // An existing asset with this number is reused and linked instead of a
                    // duplicate being created.
                    st = stm.SrodkiTrwale.WgNumeruInwentarzowego[numerInw];
                    if (st != null)
                    {
                        using (ITransaction t = rel.Session.Logout(true))
                        {
                            rel.Host = st;
                            t.CommitUI();
                        }
                    }
                    else
                    {
                        string name = (string)rel.Features["Nazwa"];
                        MiejsceUzytkowania miejsce = (MiejsceUzytkowania)rel.Features["MiejsceUżytkowania"];
                        Pracownik prc = (Pracownik)rel.Features["Pracownik"];
                        using (ITransaction t = rel.Session.Logout(true))
                        {
                            // Depreciation kind used to pick the classification entry; it stays
                            // empty for ordinary assets, which then get no KRST.
                            string rodz = "";
                            // STTyp "WNIP" gives an intangible asset, "WYP" low-value equipment,
                            // and any other value an ordinary fixed asset.
                            if (stTyp == "WNIP")
                            {
                                st = new WartoscNiematerialnaIPrawna();
                                rodz = "WNIP"; //amortyzacja
                            }
                            else if (stTyp == "WYP")
                            {
                                st = new SrodekWyposazenie();
                                rodz = "NISKOCENNE"; //amortyzacja
                            }
                            else
                                st = new SrodekTrwaly();

                            stm.SrodkiTrwale.AddRow(st);
                            st.Nazwa = name;
                            st.NumerInwentarzowy = numerInw;
                            // The acquisition document comes from the tuple's DokumentKsiegowy
                            // field, which IsVisibleTwórzŚT requires to be set.
                            st.PozyskanieDokument = (DokEwidencji)rel.DbTuple.Fields["DokumentKsiegowy"];
                            st.Last.Odpowiedzialny = prc;
                            st.Last.MiejsceUzytkowania = miejsce;
                            if (rodz != "")
                            {
                                // Every entry whose DataOd is not after the tuple date qualifies,
                                // and each one overwrites the previous, so the last qualifying
                                // entry in enumeration order is kept. For tax-type assets only
                                // entries with a value basis are taken.
                                foreach (RodzajST rd in stm.KRST.WgTyp[st.Typ, rodz])
                                {
                                    if (rel.DbTuple.Data >= rd.DataOd)
                                    {
                                        if (st.Typ != TypSrodkaTrwalego.Podatkowa || ((st.Typ == TypSrodkaTrwalego.Podatkowa) && (rd.Podstawa == PodstawaKST.Wartość)))
                                            st.Last.KRST = rd;
                                    }
                                }
                            }
                            // Unboxing to int throws if Ilosc is not set.
                            st.Last.Ilosc = (int)rel.Features["Ilosc"];
                            rel.Host = st;
                            t.CommitUI();
                        }
                    }
                }
                else
                    return (rel.Host as SrodekTrwalyBase);
            }
            return st;
        }

        //tuples
        public static bool IsVisibleTwórzŚT(DbTuple tuple)
        {
            // Shown only for "KOSZT" tuples that have an accounting document, which new assets
            // take as their acquisition document.
            return (tuple.Definicja.Symbol == "KOSZT" && (DokEwidencji)tuple.Fields["DokumentKsiegowy"] != null);
        }
 

        [Action("Twórz OT", Target = ActionTarget.ToolbarWithText)]
        public object TwórzOT()
        {
            // Receives whatever RelTworzOT returns for each relation, null included.
            ListaObiektowDOKST lst = new ListaObiektowDOKST();
            foreach (DbTupleRel rel in Tuple.Relations)
            {
                lst.Dodaj(RelTworzOT(rel));
            }
            return lst.GetResult();
        }

        //tuples
        public static bool IsVisibleTwórzOT(DbTuple tuple)
        {
            return (tuple.Definicja.Symbol == "KOSZT");
        }

        //tuples
        public static DokumentST RelTworzOT(DbTupleRel rel)
        {
            // Returns null for relations of other definitions or without a host. Returns the host
            // asset's OT if it has one; otherwise it creates that OT. The host is cast to
            // SrodekTrwalyBase, so any other host type throws.
            DokumentST okst = null;
            if (rel.Definicja.Name == "SrodkiTrwale")
            {
                if ((rel.Host != null) && (((SrodekTrwalyBase)rel.Host).OT == null))
                {
                    using (ITransaction t = rel.Session.Logout(true))
                    {
                        // Unboxing to Currency requires KwotaNetto to be set.
                        Currency wart = (Currency)rel.Features["KwotaNetto"];
                        okst = new OT((SrodekTrwalyBase)rel.Host);
                        SrodkiTrwaleModule stm = SrodkiTrwaleModule.GetInstance(rel.Session);
                        stm.DokumentyST.AddRow(okst);
                        // Both the tax value and the balance value of every position get the
                        // relation's net amount.
                        foreach (ObrotST ob in okst.Pozycje)
                        {
                            ob.WartoscPodatkowa = wart;
                            ob.WartoscBilansowa = wart;
                        }
                        t.CommitUI();
                    }
                }
                else if ((rel.Host != null) && (((SrodekTrwalyBase)rel.Host).OT != null))
                {
                    return ((SrodekTrwalyBase)rel.Host).OT;
                }
            }
            return okst;
        }
    }
}
