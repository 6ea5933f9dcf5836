// Stand-in for SharePoint 2010's site collections, webs, users and request context
// (Microsoft.SharePoint): not SharePoint, only the types and members this project calls, held in
// memory. Every SPSite or SPWeb opened on the same site shares the one in-memory web tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Web;

namespace Microsoft.SharePoint
{
    public enum SPCalendarType { None = 0, Gregorian = 1, Japan = 3, Taiwan = 4, Korea = 5, Hijri = 6, Thai = 7, Hebrew = 8, GregorianMEFrench = 9, GregorianArabic = 10, GregorianXLITEnglish = 11, GregorianXLITFrench = 12, KoreaJapanLunar = 14, ChineseLunar = 15, SakaEra = 16, UmAlQura = 23 }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0, ViewListItems = 1, AddListItems = 2, EditListItems = 4, DeleteListItems = 8,
        OpenItems = 0x200000, ViewPages = 0x20000, ViewFormPages = 0x1000, FullMask = ulong.MaxValue
    }

    public enum SPPrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }

    public class SPSite : IDisposable
    {
        private static readonly Dictionary<Guid, SPWeb> RootWebs = new Dictionary<Guid, SPWeb>();
        private static readonly Administration.SPWebApplicationCollection WebApplications = new Administration.SPWebApplicationCollection();

        /// <summary>Stands up a new site collection with an empty root web; the host's part.</summary>
        public static SPSite Create(string url, string title)
        {
            Guid id = Guid.NewGuid();
            SPWeb root = new SPWeb(id, null, url.TrimEnd('/'), title);
            lock (RootWebs) RootWebs[id] = root;
            return new SPSite(id);
        }

        public SPSite(Guid id)
        {
            SPWeb root;
            lock (RootWebs)
                if (!RootWebs.TryGetValue(id, out root)) throw new System.IO.FileNotFoundException("No site with id " + id);
            RootWeb = root;
        }

        public SPSite(string requestUrl)
        {
            lock (RootWebs)
                foreach (SPWeb web in RootWebs.Values)
                    if (requestUrl.StartsWith(web.Url, StringComparison.OrdinalIgnoreCase)) { RootWeb = web; break; }
            if (RootWeb == null) throw new System.IO.FileNotFoundException("No site at " + requestUrl);
        }

        public Guid ID { get { return RootWeb.SiteId; } }
        public SPWeb RootWeb { get; private set; }
        public string Url { get { return RootWeb.Url; } }

        /// <summary>
        /// Always gives the root web, and the same shared object on each call. SharePoint opens the
        /// web at the URL the SPSite was created with and returns a new SPWeb that the caller
        /// disposes.
        /// </summary>
        public SPWeb OpenWeb() { return RootWeb; }

        public SPWeb OpenWeb(Guid gWebId)
        {
            SPWeb web = RootWeb.FindWeb(gWebId);
            if (web == null) throw new System.IO.FileNotFoundException("No web with id " + gWebId);
            return web;
        }

        public SPWeb OpenWeb(string strUrl)
        {
            string path = strUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(strUrl).AbsolutePath : strUrl;
            SPWeb best = RootWeb;
            foreach (SPWeb web in RootWeb.AllWebs())
                if (path.StartsWith(web.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase) && web.ServerRelativeUrl.Length > best.ServerRelativeUrl.Length)
                    best = web;
            return best;
        }

        public string MakeFullUrl(string strUrl)
        {
            if (strUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return strUrl;
            Uri root = new Uri(Url);
            return root.GetLeftPart(UriPartial.Authority) + strUrl;
        }

        public Administration.SPWebApplication WebApplication { get { return WebApplications.GetOrAdd(ID); } }

        /// <summary>
        /// Close and Dispose do nothing, unlike SharePoint, which releases the site's resources, so
        /// objects stay usable after them.
        /// </summary>
        public void Close() { }
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        private readonly List<SPWeb> _webs = new List<SPWeb>();

        internal SPWeb(Guid siteId, SPWeb parent, string url, string title)
        {
            SiteId = siteId;
            ID = parent == null ? siteId : Guid.NewGuid();
            ParentWeb = parent;
            Url = url;
            Title = title;
            Lists = new SPListCollection(this);
            Properties = new SPPropertyBag();
            AllUsers = new SPUserCollection();
            SiteGroups = new SPGroupCollection(this);
            RegionalSettings = new SPRegionalSettings();
            ContentTypes = new SPContentTypeCollection();
            Exists = true;
        }

        internal Guid SiteId { get; private set; }
        internal IEnumerable<SPWeb> AllWebs()
        {
            yield return this;
            foreach (SPWeb web in _webs)
                foreach (SPWeb sub in web.AllWebs()) yield return sub;
        }

        internal SPWeb FindWeb(Guid id)
        {
            foreach (SPWeb web in AllWebs()) if (web.ID == id) return web;
            return null;
        }

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public string Url { get; private set; }
        public string ServerRelativeUrl { get { string path = new Uri(Url).AbsolutePath; return path.Length > 1 ? path.TrimEnd('/') : "/"; } }
        public SPSite Site { get { return new SPSite(SiteId); } }
        public SPWeb ParentWeb { get; private set; }
        public bool IsRootWeb { get { return ParentWeb == null; } }
        public bool Exists { get; private set; }
        public bool AllowUnsafeUpdates { get; set; }
        public bool RecycleBinEnabled { get { return true; } }
        public SPListCollection Lists { get; private set; }
        public SPWebCollection Webs { get { return new SPWebCollection(this, _webs); } }
        public SPPropertyBag Properties { get; private set; }
        public SPUserCollection AllUsers { get; private set; }
        public SPGroupCollection SiteGroups { get; private set; }
        public SPRegionalSettings RegionalSettings { get; private set; }
        public SPContentTypeCollection ContentTypes { get; private set; }
        public SPFieldTypeDefinitionCollection FieldTypeDefinitionCollection { get { return SPFieldTypes.Definitions; } }
        public CultureInfo Locale { get { return CultureInfo.GetCultureInfo((int)RegionalSettings.LocaleId); } }
        /// <summary>
        /// Always 1033, unlike SharePoint, which gives the web's own language.
        /// </summary>
        public uint Language { get { return 1033; } }
        /// <summary>
        /// Always null, unlike SharePoint, which gives the site's user information list.
        /// </summary>
        public SPList SiteUserInfoList { get { return null; } }

        public SPFieldCollection AvailableFields
        {
            get
            {
                SPFieldCollection fields = new SPFieldCollection(null, this);
                foreach (SPList list in Lists)
                    foreach (SPField field in list.Fields)
                        if (!fields.ContainsField(field.InternalName)) fields.Attach(field);
                return fields;
            }
        }

        public SPUser CurrentUser
        {
            get
            {
                string login = HttpContext.Current != null && HttpContext.Current.User != null ? HttpContext.Current.User.Identity.Name : null;
                // Without a signed-in name, this falls back to the process account. SharePoint
                // gives null for an anonymous user.
                if (string.IsNullOrEmpty(login)) login = Environment.UserName;
                return Site.RootWeb.AllUsers.Ensure(this, login);
            }
        }

        internal SPWeb AddWeb(string strWebUrl, string title)
        {
            SPWeb web = new SPWeb(SiteId, this, Url + "/" + strWebUrl.Trim('/'), title);
            _webs.Add(web);
            return web;
        }

        public SPList GetList(string strUrl)
        {
            string path = strUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(strUrl).AbsolutePath : strUrl;
            foreach (SPWeb web in Site.RootWeb.AllWebs())
                foreach (SPList list in web.Lists)
                    if (path.TrimEnd('/').StartsWith(list.RootFolder.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase)) return list;
            throw new System.IO.FileNotFoundException("No list at " + strUrl);
        }

        public SPFolder GetFolder(Guid uniqueId)
        {
            foreach (SPList list in Lists)
            {
                SPFolder folder = list.RootFolder.Find(uniqueId);
                if (folder != null) return folder;
            }
            return new SPFolder(this, null, null);
        }

        public SPFile GetFile(string strUrl)
        {
            return GetFileOrFolderObject(strUrl) as SPFile ?? new SPFile(null, strUrl);
        }

        public SPFile GetFile(Guid uniqueId)
        {
            foreach (SPList list in Lists)
            {
                SPFile file = list.RootFolder.FindFile(uniqueId);
                if (file != null) return file;
            }
            return new SPFile(null, null);
        }

        public object GetFileOrFolderObject(string strUrl)
        {
            string path = strUrl.StartsWith("/", StringComparison.Ordinal) ? strUrl : (ServerRelativeUrl.TrimEnd('/') + "/" + strUrl);
            foreach (SPList list in Lists)
            {
                object obj = list.RootFolder.FindByUrl(path.TrimEnd('/'));
                if (obj != null) return obj;
            }
            return null;
        }

        /// <summary>
        /// Any login is added without being resolved, unlike SharePoint, which throws for a login
        /// it cannot resolve.
        /// </summary>
        public SPUser EnsureUser(string logonName) { return Site.RootWeb.AllUsers.Ensure(this, logonName); }

        /// <summary>
        /// Gives every subweb, unlike SharePoint, which leaves out those the current user cannot
        /// see.
        /// </summary>
        public SPWebCollection GetSubwebsForCurrentUser() { return Webs; }

        /// <summary>
        /// Both overloads always grant, unlike SharePoint, which checks the user's permissions on
        /// the web.
        /// </summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask) { return true; }
        public bool DoesUserHavePermissions(string login, SPBasePermissions permissionMask) { return true; }

        /// <summary>
        /// Does nothing, since changes already live in the shared in-memory tree, while SharePoint
        /// writes them to its database here.
        /// </summary>
        public void Update() { }
        public void Close() { }
        public void Dispose() { }
    }

    public class SPWebCollection : IEnumerable
    {
        private readonly SPWeb _parent;
        private readonly List<SPWeb> _webs;

        internal SPWebCollection(SPWeb parent, List<SPWeb> webs) { _parent = parent; _webs = webs; }

        public int Count { get { return _webs.Count; } }
        public SPWeb this[int index] { get { return _webs[index]; } }
        public SPWeb Add(string strWebUrl) { return _parent.AddWeb(strWebUrl, strWebUrl); }
        public IEnumerator GetEnumerator() { return _webs.GetEnumerator(); }
    }

    /// <summary>A web's property bag.</summary>
    public class SPPropertyBag : StringDictionary
    {
        public void Update() { }
    }

    public class SPUser
    {
        internal SPUser(SPWeb web, int id, string loginName)
        {
            ParentWeb = web;
            ID = id;
            LoginName = loginName;
            Name = loginName;
        }

        public int ID { get; private set; }
        public string LoginName { get; private set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public bool IsDomainGroup { get; set; }
        public bool IsSiteAdmin { get; set; }
        public SPWeb ParentWeb { get; private set; }
        /// <summary>The site's groups that have this user among their users.</summary>
        public SPGroupCollection Groups { get { return ParentWeb.Site.RootWeb.SiteGroups.Having(this); } }
    }

    public class SPUserCollection : IEnumerable
    {
        private readonly List<SPUser> _users = new List<SPUser>();

        internal SPUser Ensure(SPWeb web, string login)
        {
            SPUser user = _users.Find(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase));
            if (user == null) _users.Add(user = new SPUser(web, _users.Count + 1, login));
            return user;
        }

        public SPUser this[string loginName] { get { return _users.Find(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase)); } }
        public IEnumerator GetEnumerator() { return _users.GetEnumerator(); }
    }

    public class SPPrincipalInfo
    {
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public bool IsSharePointGroup { get; set; }
        public SPPrincipalType PrincipalType { get; set; }
    }

    public class SPRegionalSettings
    {
        public SPRegionalSettings()
        {
            LocaleId = 1033;
            WorkDays = 62;
            CalendarType = (short)SPCalendarType.Gregorian;
            TimeZone = new SPTimeZone();
        }

        public uint LocaleId { get; set; }
        public short WorkDays { get; set; }
        public short CalendarType { get; set; }
        public uint FirstDayOfWeek { get; set; }
        public short AdjustHijriDays { get; set; }
        public bool IsRightToLeft { get; set; }
        public SPTimeZone TimeZone { get; private set; }
    }

    public class SPTimeZone
    {
        public ushort ID { get { return 0; } }
        /// <summary>
        /// Converts with the machine's local time zone, not the web's regional time zone as
        /// SharePoint does.
        /// </summary>
        public DateTime UTCToLocalTime(DateTime date) { return date.ToLocalTime(); }
    }

    /// <summary>The request's SharePoint context; the host puts it into HttpContext.Current.Items.</summary>
    public class SPContext
    {
        internal const string ItemsKey = "Microsoft.SharePoint.SPContext";

        private readonly SPFormContext _formContext = new SPFormContext();

        public SPContext(SPWeb web) { Web = web; }

        public static SPContext Current
        {
            get { return HttpContext.Current == null ? null : HttpContext.Current.Items[ItemsKey] as SPContext; }
            set { if (HttpContext.Current != null) HttpContext.Current.Items[ItemsKey] = value; }
        }

        public SPWeb Web { get; private set; }
        public SPSite Site { get { return Web.Site; } }
        public SPList List { get; set; }
        public SPListItem ListItem { get; set; }
        public SPRegionalSettings RegionalSettings { get { return Web.RegionalSettings; } }
        public SPViewContext ViewContext { get; set; }
        public SPFormContext FormContext { get { return _formContext; } }
        public bool IsPopUI { get { return HttpContext.Current != null && HttpContext.Current.Request.QueryString["IsDlg"] == "1"; } }
    }

    /// <summary>The form of the request: its mode and the field controls on it.</summary>
    public class SPFormContext
    {
        private readonly ArrayList _fieldControls = new ArrayList();

        public SPFormContext() { FormMode = WebControls.SPControlMode.Display; }

        public WebControls.SPControlMode FormMode { get; set; }
        public ArrayList FieldControlCollection { get { return _fieldControls; } }
    }

    public class SPViewContext
    {
        public SPView View { get; set; }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();
        public static bool CatchAccessDeniedException { get; set; }

        /// <summary>Runs the code; the stand-in has a single account, so nothing is elevated.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) { secureCode(); }
    }
}
