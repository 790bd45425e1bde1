/*
 * Holds a list of fixed assets with one selected item, for use as a result or selection object.
 * Dodaj skips null and items already in the list, while DodajTablice appends the array as given.
 * GetST returns an asset cast to the class matching its Typ, and PokazSt does the same for the
 * selection. DokumentySesji reloads every listed asset by Guid from another session.
 */
using Soneta.Business;
using Soneta.SrodkiTrwale;
using System;
using System.Collections.Generic;
using System.Linq;

namespace tordeNor
{
    public class ListaST
    {

        private List<SrodekTrwalyBase> srodki = new List<SrodekTrwalyBase>();
        public Session ses;

        public List<SrodekTrwalyBase> Srodki
        {
            get
            {
                return srodki;
            }
        }

        public void Dodaj(SrodekTrwalyBase st)
        {
            if (st != null && !(Srodki.Contains(st)))
            {
                Srodki.Add(st);
            }
        }

        public object GetST(SrodekTrwalyBase stb)
        {
            if (stb.Typ == TypSrodkaTrwalego.Wyposazenie)
            {
                // Each cast checks that the runtime class agrees with Typ and throws
                // InvalidCastException if not. Types outside these three are returned unchanged.
                return (SrodekWyposazenie)stb;

            }
            else if (stb.Typ == TypSrodkaTrwalego.Wartosc_niematerialna)
            {
                return (WartoscNiematerialnaIPrawna)stb;
            }
            else if (stb.Typ == TypSrodkaTrwalego.Srodek_trwaly)
            {
                return (SrodekTrwaly)stb;
            }
            else
            {
                return stb;
            }
        }

        public object GetResult()
        {
            // An empty list yields null instead of this object.
            if (this.Srodki.Count==0)
            {
                return null;
            }
            return this;
        }

        public void DodajTablice(SrodekTrwalyBase[] sts)
        {
            Srodki.AddRange(sts);
        }


        private SrodekTrwalyBase wybrany;

       

        public SrodekTrwalyBase WybranyST {
            get { return wybrany; }
            set 
            {
                wybrany = value;
                // Setting a non-null asset signals a change on that asset's session; clearing the
                // selection signals nothing.
                if (wybrany != null) wybrany.Session.InvokeChanged();
            } 
        }

      
        public object PokazSt()
        {
            return WybranyST == null ? null : GetST(WybranyST);
        }

        public List<SrodekTrwalyBase> DokumentySesji(Session ses)
        {
            SrodkiTrwaleModule srm = SrodkiTrwaleModule.GetInstance(ses);
            List<SrodekTrwalyBase> l = new List<SrodekTrwalyBase>();
            foreach (SrodekTrwalyBase st in Srodki)
            {
                // Looks up each asset by Guid in the given session's module, keeping list order.
                l.Add(srm.SrodkiTrwale[st.Guid]);
            }


            return l;
        }
    }
}
