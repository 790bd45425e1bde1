using Host;
using Soneta.SrodkiTrwale;
using Xunit;

namespace tordeNor.Tests
{
    public class SrodkiTrwaleTests
    {
        [Fact]
        public void TworzOT_AddsTheAssetsOT_AndHidesItself()
        {
            var host = new AddInHost();
            var srodek = new SrodekTrwaly { Nazwa = "Komputer", NumerInwentarzowy = "ST/1" };
            SrodkiTrwaleModule.GetInstance(host.Session).SrodkiTrwale.AddRow(srodek);

            var ot = host.Run(typeof(SrodekTrwalyHistoria), "Twórz OT", srodek.Last);

            Assert.Same(srodek.OT, ot);
            Assert.False(host.IsOffered(typeof(SrodekTrwalyHistoria), "Twórz OT", srodek.Last));
        }
    }
}
