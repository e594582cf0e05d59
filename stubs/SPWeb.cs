// Stand-in for SharePoint's SPWeb: a web of the content file, with its lists, its site's users and the
// cross-list query GetSiteData.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPWeb : IDisposable
    {
        internal XElement element;

        internal SPWeb(SPSite site, XElement element)
        {
            Site = site;
            this.element = element;
        }

        public SPSite Site { get; private set; }
        internal string ServerRelativeUrl { get { return Content.Value(element, "url"); } }
        public string Url { get { return new Uri(Site.Url).GetLeftPart(UriPartial.Authority) + ServerRelativeUrl.TrimEnd('/'); } }
        public string Title { get { return Content.Value(element, "title"); } }
        public string SiteLogoUrl { get { return Content.Value(element, "logo"); } }
        public uint Language { get { return uint.Parse(Content.Value(element, "language")); } }
        public SPRegionalSettings RegionalSettings { get { return new SPRegionalSettings(); } }
        public SPUserCollection SiteUsers { get { return new SPUserCollection(Site.element); } }
        public SPList SiteUserInfoList { get { return new SPList(this, Site.element, "user"); } }

        public Dictionary<Guid, SPList> Lists
        {
            get { return element.Elements("list").Select(l => new SPList(this, l, "item")).ToDictionary(l => l.ID); }
        }

        public SPUser CurrentUser
        {
            get
            {
                // Reads the farm's current user, not the site's login, so a site opened elevated
                // or with a token still reports the request's user; SharePoint reports the account
                // the site was opened as.
                string login = Content.Value(Content.Farm, "currentUser");
                XElement user = Site.element.Elements("user").FirstOrDefault(u => Content.Value(u, "login") == login);
                return user == null ? new SPUser(login, login, null) : new SPUser(user);
            }
        }

        public SPList GetList(string strUrl)
        {
            string path = strUrl.StartsWith("http") ? Uri.UnescapeDataString(new Uri(strUrl).AbsolutePath) : strUrl;
            SPList list = Lists.Values.FirstOrDefault(l => Content.IsUnder(path, l.ServerRelativeUrl));
            if (list == null)
                throw new FileNotFoundException("List does not exist: " + strUrl);
            return list;
        }

        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            DataTable table = new DataTable();
            table.Columns.Add("ListId");
            table.Columns.Add("WebId");
            table.Columns.Add("ID");
            foreach (XElement field in XElement.Parse("<ViewFields>" + query.ViewFields + "</ViewFields>").Elements("FieldRef"))
            {
                string name = Content.Value(field, "Name");
                if (!table.Columns.Contains(name)) table.Columns.Add(name);
            }

            string scope = string.IsNullOrEmpty(query.Webs) ? null : Content.Value(XElement.Parse(query.Webs), "Scope");
            IEnumerable<XElement> webs = new[] { element };
            if (scope == "SiteCollection") webs = Site.element.Descendants("web");
            else if (scope == "Recursive") webs = element.DescendantsAndSelf("web");

            XElement lists = XElement.Parse(query.Lists);
            string template = Content.Value(lists, "ServerTemplate");
            HashSet<Guid> ids = new HashSet<Guid>(lists.Elements("List").Select(l => new Guid(Content.Value(l, "ID"))));

            List<KeyValuePair<SPList, XElement>> items = new List<KeyValuePair<SPList, XElement>>();
            foreach (XElement web in webs)
            {
                foreach (SPList list in new SPWeb(Site, web).Lists.Values)
                {
                    if (template != null ? Content.Value(list.element, "template") != template : !ids.Contains(list.ID)) continue;
                    if (!list.CanRead(Site.login)) continue;
                    items.AddRange(list.element.Elements("item").Select(i => new KeyValuePair<SPList, XElement>(list, i)));
                }
            }

            // Every FieldRef in the query, including any under a Where, becomes a sort key and
            // nothing is filtered; SharePoint applies the Where and sorts only by the OrderBy.
            foreach (XElement order in XElement.Parse("<Query>" + query.Query + "</Query>").Descendants("FieldRef").Reverse())
            {
                string name = Content.Value(order, "Name");
                int direction = Content.Value(order, "Ascending") == "False" ? -1 : 1;
                items = items.OrderBy(i => i.Key.FieldValue(i.Value, name) ?? "", Comparer<string>.Create((a, b) => direction * Compare(a, b))).ToList();
            }
            if (query.RowLimit > 0) items = items.Take((int)query.RowLimit).ToList();

            foreach (KeyValuePair<SPList, XElement> item in items)
            {
                DataRow row = table.NewRow();
                row["ListId"] = item.Key.ID.ToString("B");
                row["WebId"] = Content.Value(item.Key.ParentWeb.element, "id");
                foreach (DataColumn column in table.Columns)
                {
                    if (column.Ordinal > 1) row[column] = item.Key.FieldValue(item.Value, column.ColumnName) ?? "";
                }
                table.Rows.Add(row);
            }
            return table;
        }

        // Numbers compare as numbers, everything else (dates are stored sortable) as text.
        static int Compare(string a, string b)
        {
            decimal x, y;
            if (decimal.TryParse(a, out x) && decimal.TryParse(b, out y)) return x.CompareTo(y);
            return string.CompareOrdinal(a, b);
        }

        /// <summary>
        /// Empty in this stub, unlike SharePoint's SPWeb, which releases its resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPRegionalSettings
    {
        public SPTimeZone TimeZone { get { return new SPTimeZone(); } }
    }

    // The web's time zone is the server's own.
    public class SPTimeZone
    {
        public DateTime UTCToLocalTime(DateTime date)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), TimeZoneInfo.Local);
        }
    }

    public class SPUser
    {
        internal SPUser(string name, string loginName, string email)
        {
            Name = name;
            LoginName = loginName;
            Email = email;
        }

        internal SPUser(XElement user) : this(Content.Value(user, "name"), Content.Value(user, "login"), Content.Value(user, "email")) { }

        public string Name { get; private set; }
        public string LoginName { get; private set; }
        public string Email { get; private set; }
    }

    public class SPUserCollection
    {
        XElement site;

        internal SPUserCollection(XElement site)
        {
            this.site = site;
        }

        public SPUser GetByID(int id)
        {
            XElement user = site.Elements("user").FirstOrDefault(u => Content.Value(u, "id") == id.ToString());
            if (user == null)
                throw new ArgumentException("User cannot be found.");
            return new SPUser(user);
        }
    }
}
