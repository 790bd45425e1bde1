// Starts the add-in as the host does: a small database, one fixed asset, "Twórz OT" run on it twice.
using System;
using Soneta.SrodkiTrwale;

namespace Host
{
    static class Program
    {
        static void Main()
        {
            var host = new AddInHost();
            var srodek = new SrodekTrwaly { Kod = "KOMP", Nazwa = "Komputer", NumerInwentarzowy = "ST/1" };
            using (var tr = host.Session.Logout(true))
            {
                SrodkiTrwaleModule.GetInstance(host.Session).SrodkiTrwale.AddRow(srodek);
                tr.CommitUI();
            }
            var historia = srodek.Last;
            var ot = (DokumentST)host.Run(typeof(SrodekTrwalyHistoria), "Twórz OT", historia);
            Console.WriteLine("OT " + ot.ID + " for " + srodek.NumerInwentarzowy + " " + srodek.Nazwa + ", lines: " + ot.Pozycje.Count);
            Console.WriteLine("\"Twórz OT\" offered again: " + host.IsOffered(typeof(SrodekTrwalyHistoria), "Twórz OT", historia));
        }
    }
}
