// Stand-in for the GoPOS client library: each service is a folder named by its server setting.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace baniGPOS
{
    /// <summary>
    /// Settings copied in by CfgGPTordeNorender.InitApi. A token call fails when its folder is missing.
    /// </summary>
    public static class Api
    {
        public static string PosSerwer { get; set; }
        public static string PosEmail { get; set; }
        public static string PosClientId { get; set; }
        public static string PosClientSecret { get; set; }
        public static int PosOrgId { get; set; }
        public static string PosPassword { get; set; }

        public static string StockSerwer { get; set; }
        public static string StockEmail { get; set; }
        public static string StockClientId { get; set; }
        public static string StockClientSecret { get; set; }
        public static int StockOrgId { get; set; }
        public static string StockPassword { get; set; }

        public static string StockNewSerwer { get; set; }
        public static string StockNewEmail { get; set; }
        public static string StockNewClientId { get; set; }
        public static string StockNewClientSecret { get; set; }
        public static string StockNewPassword { get; set; }

        public static string ReservationSerwer { get; set; }
        public static string ReservationApiKey { get; set; }

        public static void GetPOSToken(bool refresh) => Folder(PosSerwer);
        public static void GetStockToken(bool refresh) => Folder(StockSerwer);
        public static void GetStockTokenNew(bool refresh) => Folder(StockNewSerwer);

        static string Folder(string dir)
        {
            if (!Directory.Exists(dir))
                throw new DirectoryNotFoundException("GoPOS: brak serwisu '" + dir + "'");
            return dir;
        }

        internal static T Read<T>(string dir, string file) => JsonConvert.DeserializeObject<T>(File.ReadAllText(Path.Combine(Folder(dir), file)));
    }

    /// <summary>
    /// An organisation (outlet) listed in organizations.json of a service folder; it remembers that folder.
    /// </summary>
    public class OrgInfo
    {
        public int id { get; set; }
        public string name { get; set; }
        [JsonIgnore]
        internal string folder;

        public static List<OrgInfo> PosOrganizations => Load(Api.PosSerwer);
        public static List<OrgInfo> StockOrganizations => Load(Api.StockSerwer);
        public static List<OrgInfo> StockOrganizationsNew => Load(Api.StockNewSerwer);

        static List<OrgInfo> Load(string dir)
        {
            var list = Api.Read<List<OrgInfo>>(dir, "organizations.json");
            list.ForEach(o => o.folder = dir);
            return list;
        }

        public static OrgInfo GetOrgById(int id, List<OrgInfo> orgs) => orgs.FirstOrDefault(o => o.id == id);
    }
}
