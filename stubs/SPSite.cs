// Stand-in for SharePoint's SPSite: a site collection of the content file, opened as the current user,
// as the system account in elevated code, or as the user whose token it is given.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        internal const string SystemAccount = "SHAREPOINT\\system";
        internal XElement element;
        internal string login = Content.Value(Content.Farm, "currentUser");
        string path;

        internal SPSite(XElement element, string path)
        {
            this.element = element;
            this.path = path;
        }

        public SPSite(string requestUrl)
        {
            element = Content.Longest(Content.Farm.Elements("site"), requestUrl);
            if (element == null)
                throw new FileNotFoundException("The site " + requestUrl + " could not be found in the Web application.");
            path = Uri.UnescapeDataString(new Uri(requestUrl).AbsolutePath);
            if (SPSecurity.elevated) login = SystemAccount;
        }

        public SPSite(string requestUrl, SPUserToken userToken) : this(requestUrl)
        {
            login = userToken.login;
        }

        public SPUserToken UserToken { get { return new SPUserToken { login = login }; } }

        public string Url { get { return Content.Value(element, "url"); } }

        public SPWeb OpenWeb()
        {
            return new SPWeb(this, Content.Longest(element.Descendants("web"), path) ?? element.Element("web"));
        }

        public SPWeb OpenWeb(Guid id)
        {
            return new SPWeb(this, element.Descendants("web").First(w => new Guid(Content.Value(w, "id")) == id));
        }

        /// <summary>
        /// Does nothing in this stub, whereas SharePoint's SPSite releases its unmanaged resources
        /// on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public class SPUserToken
    {
        internal string login;
    }
}
