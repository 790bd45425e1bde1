/*
 * Registers two toolbar actions with the Soneta platform and defines the classes they use. One
 * action adds a new fixed-asset document for the asset in the current history row. The other is
 * driven by a parameters form: the form's constructor loads stored settings into the static Api,
 * calls its token methods, and caches organization lists, and the action passes the user's choices
 * to RezultatImportuGP. Two configuration classes read and write named attributes under one
 * DocumentLib/Baza node of CfgManager. InitApi must run before any Api token call.
 * DbTupleMCExtender exposes a filtered relations view and visibility flags for a DbTuple found in
 * the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.SrodkiTrwale;
using Soneta.Core;
using Soneta.Ksiega;

using Soneta.Types;
using Soneta.Tools;

using Soneta.Business.App;
using Soneta.Kasa;
using Soneta.Handel;

using Soneta.Business.Db;

using baniGPOS;

[assembly: Worker(typeof(tordeNor.FunkcjaTworzOTWyp), typeof(SrodekWyposazenieHistoria))]
[assembly: Worker(typeof(tordeNor.FunkcjaImportujGP), typeof(DokEwidencji))]

namespace tordeNor
{
    /// <summary>
    /// Action shown on SrodekWyposazenieHistoria rows, as registered by the first assembly Worker
    /// attribute. It creates a document for the row's asset and returns it as the action result.
    /// </summary>
    public class FunkcjaTworzOTWyp
    {
        /// <summary>
        /// Both properties are filled by the platform's [Context] injection before Funkcja runs; ST
        /// is the row the action was invoked on.
        /// </summary>
        [Context]
        public Context Context { get; set; }
        [Context]
        public SrodekWyposazenieHistoria ST { get; set; }

        [Action("Twórz OT",
                Description = "Twórz ŚT lub WYP",
                Mode = ActionMode.SingleSession,
                Target = ActionTarget.ToolbarWithText,
                Icon = ActionIcon.DIM)]
        public DokumentST Funkcja()
        {
            // The document is only constructed here; it becomes part of the session when AddRow
            // runs inside the transaction below.
            DokumentST d = new OT(ST.Srodek);
            // Logout(true) opens an editable transaction. CommitUI applies the added row;
            // disposing the transaction without that call would leave the row unsaved.
            using (var tr = Context.Session.Logout(true))
            {
                SrodkiTrwaleModule m = SrodkiTrwaleModule.GetInstance(Context.Session);
                m.DokumentyST.AddRow(d);
                tr.CommitUI();
            }
            // Returned after the transaction is disposed, so the caller receives a row that is
            // already committed to the session.
            return d;
        }

        /// <summary>
        /// Picked up by name (IsVisible plus the action method name), so the button appears only
        /// while the asset's OT property is null. This stops a second document being created from
        /// the same asset.
        /// </summary>
        public static bool IsVisibleFunkcja(SrodekWyposazenieHistoria st)
        {
            return (st.Srodek.OT == null); 
        }
    }


    /// <summary>
    /// Import action registered on DokEwidencji. Its input is an ImportGPiParms instance taken from
    /// the context, which the platform shows as a form before the action runs.
    /// </summary>
    public class FunkcjaImportujGP
    {
        [Context]
        public Context Context { get; set; }

        [Context]
        public ImportGPiParms Parms { get; set; }


        [Action("Importuj GoPOS",
               Description = "Importuj GoPOS",
               Priority = 1000,
               Mode = ActionMode.Progress,
               Target = ActionTarget.ToolbarWithText,
               Icon = ActionIcon.ADD)]
        public RezultatImportuGP Funkcja()
        {

            // ImportOrgs() is evaluated at this moment, so the organization set reflects the form
            // state at click time, including the TERMA database check.
            RezultatImportuGP r = new RezultatImportuGP(Context, Parms.Okres, Parms.DefinicjaEwidencji, Parms.TypDokumentuGP, Parms.ImportOrgs(), Parms.KontrahenciDlaOsFizycznej);
            r.Init();

                    return r;
            
        }
        /// <summary>
        /// Parameters form for the import. Priority attributes order the fields on the form (10
        /// period, 20 definition, 30 type, 35 all-organizations flag, 40 organization, 90, 99). All
        /// network setup happens in the constructor, so opening the form already talks to Api.
        /// </summary>
        public class ImportGPiParms : ContextBase
        {
            /// <summary>
            /// Kept for later lookups: the document definition list and the database-name check in
            /// isTerma.
            /// </summary>
            Context cx;
            [Priority(20)]
            DefinicjaDokumentu def;

            baniGPOS.CommonDocument.DocType typGP;

            /// <summary>
            /// FromTo.Month covers the whole month containing the given day. If today falls in
            /// March, the default period is all of February.
            /// </summary>
            [Priority(10)]
            FromTo okres = FromTo.Month(Date.Today.AddMonths(-1));
            
            /// <summary>
            /// Each entry is "id|name", the same shape the Organization getter returns and its
            /// setter parses, so a picked entry round-trips.
            /// </summary>
            string[] stringOrgList; //lista organizacji restauracji
            List<OrgInfo> posOrglist;


            string[] stringStockOrgList; //lista organizacji do magazynow
            List<OrgInfo> stockOrglist;

            /// <summary>
            /// orgId 0 means no single organization is chosen; the Organization getter then returns
            /// an empty string.
            /// </summary>
            bool wszystkieOrganizacje = true;
            int orgId = 0;


            /// <summary>
            /// Field initializers run before the constructor body, so this is still true there. The
            /// new stock token and StockOrganizationsNew list are the ones loaded, and changing
            /// NowyGostock afterwards only stores the flag.
            /// </summary>
            bool nowyGoStock = true;

            /// <summary>
            /// Passed unchanged as the last argument to RezultatImportuGP.
            /// </summary>
            bool kntDlaOsFiz = true;

            public ImportGPiParms(Context cx) : base(cx)
            {
                this.cx = cx;

                // Must come first: InitApi copies the stored servers, logins and keys into Api's
                // static members, which the token calls below depend on.
                CfgGPTordeNorender.InitApi(cx);



                Api.GetPOSToken(false);


                if (nowyGoStock)
                {
                    Api.GetStockTokenNew(false);
                }
                else
                {
                    Api.GetStockToken(false);
                }


                // Read only after the token calls above, and copied once. Later changes on the
                // form do not refresh these lists.
                posOrglist = OrgInfo.PosOrganizations;
                // The array is sized to the list and filled in the same order, so index i in both
                // refers to the same organization.
                stringOrgList = new string[posOrglist.Count];

                int i = 0;
                foreach (var item in posOrglist)
                {
                    stringOrgList[i] = item.id + "|" + item.name;
                    i++;
                }



                if (nowyGoStock)
                {
                    stockOrglist = OrgInfo.StockOrganizationsNew;
                }
                else
                {
                    stockOrglist = OrgInfo.StockOrganizations;
                }
                // Same "id|name" layout as the POS array, built from whichever stock list was
                // chosen above.
                stringStockOrgList = new string[stockOrglist.Count];

                i = 0;
                foreach (var item in stockOrglist)
                {
                    stringStockOrgList[i] = item.id + "|" + item.name;
                    i++;
                }

            }

            /// <summary>
            /// True for the four listed document types. Every other type is treated as a stock
            /// import, so this choice drives GetOrganization, GetListOrganization and ImportOrgs.
            /// </summary>
            bool IsPos()
            {
                return (TypDokumentuGP == baniGPOS.CommonDocument.DocType.OrderEshop
                    || TypDokumentuGP == baniGPOS.CommonDocument.DocType.Order
                    || TypDokumentuGP == baniGPOS.CommonDocument.DocType.Reservation
                    || TypDokumentuGP == baniGPOS.CommonDocument.DocType.Ho);

            }

            public FromTo Okres
            {
                get
                {
                    return okres;
                }
                set
                {
                    okres = value;
                }
            }

            public DefinicjaDokumentu DefinicjaEwidencji
            {
                get
                {
                    return def;
                }
                set
                {
                    def = value;
                }
            }

            /// <summary>
            /// Supplies the picker values for DefinicjaEwidencji by the GetList naming convention;
            /// the view holds all document definitions, unfiltered.
            /// </summary>
            public object GetListDefinicjaEwidencji()
            {
                return CoreModule.GetInstance(cx).DefDokumentow.CreateView();
            }



            /// <summary>
            /// OnChanged refreshes the form, which matters because the organization list and lookup
            /// switch between POS and stock lists when this type changes.
            /// </summary>
            [Priority(30)]
            public baniGPOS.CommonDocument.DocType TypDokumentuGP
            {
                get
                {
                    return typGP;
                }
                set
                {
                    typGP = value;
                    OnChanged();
                }
            }
            /// <summary>
            /// Also read by IsReadOnlyOrganization, so toggling it locks or unlocks the
            /// single-organization picker.
            /// </summary>
            [Priority(35)]
            public bool WszystkieOrganizacje
            {
                get
                {
                    return wszystkieOrganizacje;
                }

                set
                {
                    wszystkieOrganizacje = value;
                    OnChanged();
                }
            }
            /// <summary>
            /// Display and input use "id|name". The getter looks the id up through GetOrganization,
            /// so after the document type changes the same id is searched in the other list.
            /// </summary>
            [Priority(40)]
            public string Organization
            {
                get
                {
                    if (orgId != 0)
                    {
                        return GetOrganization().id + "|" + GetOrganization().name;
                    }
                    return "";
                }
                set
                {
                    // Only the text before the first '|' matters; "12|Name" sets orgId to 12. A
                    // value with no '|' or a non-numeric id leaves the previous orgId in place,
                    // because the parse error is swallowed.
                    string[] tokens = value.Split('|');
                    if (tokens.Length > 1)
                    {
                        try
                        {
                            orgId = int.Parse(tokens[0]);

                        }
                        catch { }
                    }
                    OnChanged();
                }
            }


            /// <summary>
            /// Read-only-by-name hook for Organization: the picker is locked while all
            /// organizations are selected.
            /// </summary>
            public bool IsReadOnlyOrganization()
            {

                return wszystkieOrganizacje;
            }
            /// <summary>
            /// Looks orgId up in the POS or stock list according to IsPos.
            /// </summary>
            public OrgInfo GetOrganization()
            {
                if (IsPos())
                {
                    return OrgInfo.GetOrgById(orgId, posOrglist);
                }
                else
                {
                    return OrgInfo.GetOrgById(orgId, stockOrglist);
                }
            }

            /// <summary>
            /// The picker offers the cached strings of the list that matches the current document
            /// type.
            /// </summary>
            public object GetListOrganization()
            {
                if (IsPos())
                {
                    return stringOrgList;
                }
                else
                {
                    return stringStockOrgList;
                }

            }

            /// <summary>
            /// Case-insensitive check of the logged-in database name for "TERMA". It selects which
            /// fixed id set ImportOrgs accepts.
            /// </summary>
            bool isTerma
            {
                get
                {
                    return cx.Login.Database.Name.ToUpper().Contains("TERMA");
                }
            }



            /// <summary>
            /// With all organizations selected, the cached list is filtered by fixed id sets chosen
            /// by IsPos and isTerma; ids outside the set are skipped even when the service lists
            /// them. For a POS type on a non-TERMA database with listed ids 2, 3 and 7, the result
            /// keeps 2 and 7.
            /// </summary>
            public List<OrgInfo> ImportOrgs()
            {
                List<OrgInfo> o = new List<OrgInfo>();
                if (WszystkieOrganizacje)
                {
                    if (IsPos())
                    {
                        foreach (var item in posOrglist)
                        {
                            if ((!isTerma && (
                                item.id == 7
                                || item.id == 5
                                || item.id == 2
                                || item.id == 6
                                || item.id == 4
                                || item.id == 27
                                || item.id == 29))
                                ||
                                (isTerma && (item.id == 1
                                || item.id == 8
                                || item.id == 9
                                || item.id == 11
                                || item.id == 12
                                || item.id == 13
                                || item.id == 14
                                || item.id == 16
                                || item.id == 19
                                || item.id == 20
                                || item.id == 23 || item.id==25))

                                )

                            {
                                o.Add(item);
                            }
                        }


                    }
                    else
                    {
                        foreach (var item in stockOrglist)
                        {
                            // Stock counterpart of the POS filter, with its own id sets for each
                            // database kind.
                            if ((!isTerma && (item.id == 1 || item.id == 2 || item.id == 9)) || (isTerma && (item.id == 6 || item.id == 8)))
                            {
                                o.Add(item);
                            }
                        }
                    }
                }
                else
                {
                    // Otherwise the result always has exactly one element, whatever
                    // GetOrganization returns for the current orgId.
                    o.Add(GetOrganization());
                }
                return o;

            }

            /// <summary>
            /// Priority 99 puts this last on the form. The value is not read outside this class,
            /// and the lists were already loaded in the constructor.
            /// </summary>
            [Priority(99)]
            public bool NowyGostock
            {
                get
                {
                    return nowyGoStock;
                }

                set
                {
                    nowyGoStock = value;
                    OnChanged();
                }
            }

            [Priority(90)]
            public bool KontrahenciDlaOsFizycznej
            {
                get
                {
                    return kntDlaOsFiz;
                }

                set
                {
                    kntDlaOsFiz = value;
                    OnChanged();
                }
            }
        }
    }

    /// <summary>
    /// Settings page whose properties each map to a same-named attribute under DocumentLib/Baza.
    /// Missing values read as "" or 0. Session comes from the context on the page, or is set
    /// directly by InitApi.
    /// </summary>
    public class CfgGPTordeNorender
    {
        [Context]
        public Session Session { get; set; }
        [Context]
        public Context Context { get; set; }

        /// <summary>
        /// The attribute name string must match in getter and setter. Renaming it would leave the
        /// stored value behind under the old name.
        /// </summary>
        public string PosSerwer
        {
            get { return GetValue<string>("PosSerwer", ""); }
            set { SetValue<string>("PosSerwer", value, Soneta.Config.AttributeType.Text); }
        }

        public string PosEmail
        {
            get { return GetValue<string>("PosEmail", ""); }
            set { SetValue<string>("PosEmail", value, Soneta.Config.AttributeType.Text); }
        }

        public string PosPassword
        {
            get { return GetValue<string>("PosPassword", ""); }
            set { SetValue<string>("PosPassword", value, Soneta.Config.AttributeType.Text); }
        }
        public string PosClientId
        {
            get { return GetValue<string>("PosClientId", ""); }
            set { SetValue<string>("PosClientId", value, Soneta.Config.AttributeType.Text); }
        }

        public string PosClientSecret
        {
            get { return GetValue<string>("PosClientSecret", ""); }
            set { SetValue<string>("PosClientSecret", value, Soneta.Config.AttributeType.Text); }
        }

        /// <summary>
        /// Stored as an Int attribute; GetValue casts the stored object to int, so a value written
        /// with another type would throw on read.
        /// </summary>
        public int PosOrgId
        {
            get { return GetValue<int>("PosOrgId", 0); }
            set { SetValue<int>("PosOrgId", value, Soneta.Config.AttributeType.Int); }
        }


        public string StockSerwer
        {
            get { return GetValue<string>("StockSerwer", ""); }
            set { SetValue<string>("StockSerwer", value, Soneta.Config.AttributeType.Text); }
        }

        public string StockEmail
        {
            get { return GetValue<string>("StockEmail", ""); }
            set { SetValue<string>("StockEmail", value, Soneta.Config.AttributeType.Text); }
        }

        public string StockPassword
        {
            get { return GetValue<string>("StockPassword", ""); }
            set { SetValue<string>("StockPassword", value, Soneta.Config.AttributeType.Text); }
        }
        public string StockClientId
        {
            get { return GetValue<string>("StockClientId", ""); }
            set { SetValue<string>("StockClientId", value, Soneta.Config.AttributeType.Text); }
        }

        public string StockClientSecret
        {
            get { return GetValue<string>("StockClientSecret", ""); }
            set { SetValue<string>("StockClientSecret", value, Soneta.Config.AttributeType.Text); }
        }

        public int StockOrgId
        {
            get { return GetValue<int>("StockOrgId", 0); }
            set { SetValue<int>("StockOrgId", value, Soneta.Config.AttributeType.Int); }
        }


        public string StockNewSerwer
        {
            get { return GetValue<string>("StockNewSerwer", ""); }
            set { SetValue<string>("StockNewSerwer", value, Soneta.Config.AttributeType.Text); }
        }

        public string StockNewEmail
        {
            get { return GetValue<string>("StockNewEmail", ""); }
            set { SetValue<string>("StockNewEmail", value, Soneta.Config.AttributeType.Text); }
        }

        public string StockNewPassword
        {
            get { return GetValue<string>("StockNewPassword", ""); }
            set { SetValue<string>("StockNewPassword", value, Soneta.Config.AttributeType.Text); }
        }
        public string StockNewClientId
        {
            get { return GetValue<string>("StockNewClientId", ""); }
            set { SetValue<string>("StockNewClientId", value, Soneta.Config.AttributeType.Text); }
        }

        public string StockNewClientSecret
        {
            get { return GetValue<string>("StockNewClientSecret", ""); }
            set { SetValue<string>("StockNewClientSecret", value, Soneta.Config.AttributeType.Text); }
        }

        public string ReservationSerwer
        {
            get { return GetValue<string>("ReservationSerwer", ""); }
            set { SetValue<string>("ReservationSerwer", value, Soneta.Config.AttributeType.Text); }
        }

        /// <summary>
        /// Stored as "ReservationApi" but copied by InitApi into Api.ReservationApiKey.
        /// </summary>
        public string ReservationApi
        {
            get { return GetValue<string>("ReservationApi", ""); }
            set { SetValue<string>("ReservationApi", value, Soneta.Config.AttributeType.Text); }
        }




        /// <summary>
        /// Instance wrappers bind the static helpers to this page's Session.
        /// </summary>
        void SetValue<T>(string name, T value, Soneta.Config.AttributeType type)
        {
            SetValue<T>(Session, name, value, type);
        }
        T GetValue<T>(string name, T def)
        {
            return GetValue<T>(Session, name, def);
        }

        /// <summary>
        /// Each call opens its own transaction, creates the DocumentLib module node and Baza
        /// section if missing, then adds the attribute or overwrites its value. CommitUI makes each
        /// property write persist on its own.
        /// </summary>
        public static void SetValue<T>(Session session, string name, T value, Soneta.Config.AttributeType type)
        {
            using (var t = session.Logout(true))
            {
                var cfg = new Soneta.Config.CfgManager(session);
                // CfgTordeNorender writes to the same DocumentLib/Baza node, so attribute names
                // must stay unique across both classes.
                var parent = cfg.Root.FindSubNode("DocumentLib", false) ?? cfg.Root.AddNode("DocumentLib", Soneta.Config.CfgNodeType.Module);
                var node = parent.FindSubNode("Baza", false) ?? parent.AddNode("Baza", Soneta.Config.CfgNodeType.Section);
                Soneta.Config.CfgAttribute a = node.FindAttribute(name, false);
                if (a == null)
                    node.AddAttribute(name, type, value);
                else
                    a.Value = value;

                t.CommitUI();
            }
        }

        /// <summary>
        /// Read-only walk: any missing node, missing attribute or null value yields def. The final
        /// cast unboxes, so reading an attribute stored as another type throws
        /// InvalidCastException.
        /// </summary>
        public static T GetValue<T>(Session session, string name, T def)
        {
            var cfg = new Soneta.Config.CfgManager(session);
            var node = cfg.Root.FindSubNode("DocumentLib", false);
            if (node == null) return def;
            var node2 = node.FindSubNode("Baza", false);
            if (node2 == null) return def;
            Soneta.Config.CfgAttribute a = node2.FindAttribute(name, false);
            if (a == null) return def;
            if (a.Value == null) return def;
            return (T)a.Value;
        }

        /// <summary>
        /// Shown only to operators whose name starts with SERWIS or ADMINISTRATOR, compared in
        /// upper case.
        /// </summary>
        public bool IsVisible { get { return Context.Login.Operator.Name.ToUpper().StartsWith("SERWIS") || Context.Login.Operator.Name.ToUpper().StartsWith("ADMINISTRATOR"); } }


        /// <summary>
        /// Uses a separate session created from the login, disposed at the end. The instance is
        /// built by hand, so Session is set explicitly rather than injected.
        /// </summary>
        public static void InitApi(Context cx)
        {
            using (var session = cx.Login.CreateSession(true, false))
            {
                var cfg = new CfgGPTordeNorender();
                cfg.Session = session;
                // Api members are static, so these values stay in place for every later token or
                // import call until InitApi runs again.
                Api.PosSerwer = cfg.PosSerwer;
                Api.PosEmail = cfg.PosEmail;
                Api.PosClientId = cfg.PosClientId;
                Api.PosClientSecret = cfg.PosClientSecret;
                Api.PosOrgId = cfg.PosOrgId;
                Api.PosPassword = cfg.PosPassword;


                Api.StockSerwer = cfg.StockSerwer;
                Api.StockEmail = cfg.StockEmail;
                Api.StockClientId = cfg.StockClientId;
                Api.StockClientSecret = cfg.StockClientSecret;
                Api.StockOrgId = cfg.StockOrgId;
                Api.StockPassword = cfg.StockPassword;

                Api.StockNewSerwer = cfg.StockNewSerwer;
                Api.StockNewEmail = cfg.StockNewEmail;
                Api.StockNewClientId = cfg.StockNewClientId;
                Api.StockNewClientSecret = cfg.StockNewClientSecret;
                Api.StockNewPassword = cfg.StockNewPassword;


                Api.ReservationSerwer = cfg.ReservationSerwer;
                Api.ReservationApiKey = cfg.ReservationApi;

            }
        }
    }



    /// <summary>
    /// Settings for a direct SQL source plus three query texts. They share the DocumentLib/Baza
    /// storage with CfgGPTordeNorender.
    /// </summary>
    public class CfgTordeNorender
    {
        [Context]
        public Session Session { get; set; }
        [Context]
        public Context Context { get; set; }

        /// <summary>
        /// Each of these is read and written through the shared DocumentLib/Baza node with "" as
        /// the default.
        /// </summary>
        public string SerwerSQL
        {
            get { return GetValue<string>("SerwerSQL", ""); }
            set { SetValue<string>("SerwerSQL", value, Soneta.Config.AttributeType.Text); }
        }

        public string SerwerUser
        {
            get { return GetValue<string>("SerwerUser", ""); }
            set { SetValue<string>("SerwerUser", value, Soneta.Config.AttributeType.Text); }
        }

        public string SerwerHaslo
        {
            get { return GetValue<string>("SerwerHaslo", ""); }
            set { SetValue<string>("SerwerHaslo", value, Soneta.Config.AttributeType.Text); }
        }


        public string SerwerBaza
        {
            get { return GetValue<string>("SerwerBaza", ""); }
            set { SetValue<string>("SerwerBaza", value, Soneta.Config.AttributeType.Text); }
        }

        /// <summary>
        /// Query texts are stored verbatim as Text attributes; nothing here parses or checks them.
        /// </summary>
        public string NagQuery
        {
            get { return GetValue<string>("NagQuery", ""); }
            set { SetValue<string>("NagQuery", value, Soneta.Config.AttributeType.Text); }
        }

        public string ElemQuery
        {
            get { return GetValue<string>("ElemQuery", ""); }
            set { SetValue<string>("ElemQuery", value, Soneta.Config.AttributeType.Text); }
        }

        public string PlatQuery
        {
            get { return GetValue<string>("PlatQuery", ""); }
            set { SetValue<string>("PlatQuery", value, Soneta.Config.AttributeType.Text); }
        }

        void SetValue<T>(string name, T value, Soneta.Config.AttributeType type)
        {
            SetValue<T>(Session, name, value, type);
        }
        T GetValue<T>(string name, T def)
        {
            return GetValue<T>(Session, name, def);
        }

        /// <summary>
        /// Same storage steps as CfgGPTordeNorender.SetValue. Both classes write the same node, so
        /// the two copies must stay in step.
        /// </summary>
        public static void SetValue<T>(Session session, string name, T value, Soneta.Config.AttributeType type)
        {
            using (var t = session.Logout(true))
            {
                var cfg = new Soneta.Config.CfgManager(session);
                var parent = cfg.Root.FindSubNode("DocumentLib", false) ?? cfg.Root.AddNode("DocumentLib", Soneta.Config.CfgNodeType.Module);
                var node = parent.FindSubNode("Baza", false) ?? parent.AddNode("Baza", Soneta.Config.CfgNodeType.Section);
                Soneta.Config.CfgAttribute a = node.FindAttribute(name, false);
                if (a == null)
                    node.AddAttribute(name, type, value);
                else
                    a.Value = value;

                t.CommitUI();
            }
        }

        /// <summary>
        /// Same lookup and default rules as CfgGPTordeNorender.GetValue.
        /// </summary>
        public static T GetValue<T>(Session session, string name, T def)
        {
            var cfg = new Soneta.Config.CfgManager(session);
            var node = cfg.Root.FindSubNode("DocumentLib", false);
            if (node == null) return def;
            var node2 = node.FindSubNode("Baza", false);
            if (node2 == null) return def;
            Soneta.Config.CfgAttribute a = node2.FindAttribute(name, false);
            if (a == null) return def;
            if (a.Value == null) return def;
            return (T)a.Value;
        }

        /// <summary>
        /// Same operator-name rule as the other settings page.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return Context.Login.Operator.Name.ToUpper().StartsWith("SERWIS")
                    || Context.Login.Operator.Name.ToUpper().StartsWith("ADMINISTRATOR");
            }
        }
    }


    /// <summary>
    /// Extender created with the current Context. Dokument is set only when the context holds a
    /// DbTuple; otherwise it stays null, and every member below dereferences it.
    /// </summary>
    public class DbTupleMCExtender
    {
        public Soneta.Core.DbTuples.DbTuple Dokument { get; set; }
        Soneta.Business.Context Cx;
        public DbTupleMCExtender(Soneta.Business.Context cx)
        {
            Cx = cx;
            if (cx.Contains(typeof(Soneta.Core.DbTuples.DbTuple)))
            {
                Dokument = (Soneta.Core.DbTuples.DbTuple)cx[typeof(Soneta.Core.DbTuples.DbTuple)];

            }
        }
        /// <summary>
        /// Ensures the context holds the "KontaMag" field definition, then returns the tuple's
        /// relations narrowed to that definition name.
        /// </summary>
        public Soneta.Business.View Elementy
        {
            get
            {

                string name = "KontaMag";
                // The false argument asks the context for an existing entry without requiring one,
                // so a null result triggers the search below.
                Soneta.Core.DbTuples.DbTupleFieldDefinition dbField = Cx[typeof(Soneta.Core.DbTuples.DbTupleFieldDefinition), false] as Soneta.Core.DbTuples.DbTupleFieldDefinition;
                if (dbField == null || dbField.Name != name)
                {
                    // Definitions are found by the pair "WFWorkflows" and the tuple's own
                    // definition name, and only their fields are scanned.
                    var defs = this.Dokument.Module.TuplesDefs.WgNazwa["WFWorkflows", this.Dokument.Definicja.Nazwa].Fields;
                    foreach (Soneta.Core.DbTuples.DbTupleFieldDefinition def in defs)
                    {

                        // The loop does not stop at the first match. If several fields share the
                        // name, the last one ends up in dbField and in the context.
                        if (def.Name == name)
                        {
                            dbField = def;
                            Cx.Set(def);
                        }
                    }
                }

                Soneta.Business.View view = Dokument.Relations.CreateView();
                // &= narrows any condition the view already carries instead of replacing it.
                view.Condition &= new Soneta.Business.FieldCondition.Equal("Definicja.Name", name);

                return view;
            }
        }


        /// <summary>
        /// Section visibility is tied to the tuple definition symbol: "MC" here, "KOSZT" below.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return Dokument.Definicja.Symbol == "MC"; 
            }
        }

        public bool IsVisibleKoszt
        {
            get
            {
                return Dokument.Definicja.Symbol == "KOSZT";
            }
        }

        public void dd()
        {
            Soneta.Kasa.KasaModule kasa = KasaModule.GetInstance(Cx.Session);

            var zaplaty = kasa.Zaplaty.WgPodmiot[(Soneta.Kasa.IPodmiotKasowy)this.Dokument.BasicDocument.BusinessEntity].CreateView();
            zaplaty.Condition &= new Soneta.Business.FieldCondition.Equal("Rozliczono", false) & new Soneta.Business.FieldCondition.NotEqual("StanRozliczenia", StanRozliczenia.Skompensowany);
        }

        /// <summary>
        /// Checks for the field before casting. If the field holds something other than a
        /// SposobZaplaty, the cast throws. It is true only for the exact name "Przedpłata przelew".
        /// </summary>
        public bool IsVisibleWypBank
        {
            get
            {
                return this.Dokument.Fields["Forma płatności"] != null && ((Soneta.Kasa.SposobZaplaty)this.Dokument.Fields["Forma płatności"]).Nazwa == "Przedpłata przelew";
            }
        }

        /// <summary>
        /// Same case-insensitive database-name check as in ImportGPiParms, read from the tuple's
        /// own session.
        /// </summary>
        public bool isTerma
        {
            get
            {
                return this.Dokument.Session.Login.Database.Name.ToUpper().Contains("TERMA");
            }
        }

        /// <summary>
        /// Defined as the exact negation of isTerma, so exactly one of the two is true for any
        /// database.
        /// </summary>
        public bool isHotel
        {
            get
            {
                return !isTerma;
            }

        }
    }

}
