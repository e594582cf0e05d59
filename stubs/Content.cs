// Stand-in for SharePoint's content database: the farm's site collections, webs, lists, items and
// users, read from the XML file that the site's appSetting SharePointContent names, once per request.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class Content
    {
        public static XElement Farm
        {
            get
            {
                HttpContext context = HttpContext.Current;
                XElement farm = (XElement)context.Items["SharePointContent"];
                if (farm == null)
                {
                    farm = XElement.Load(Path.Combine(HttpRuntime.AppDomainAppPath, ConfigurationManager.AppSettings["SharePointContent"]));
                    context.Items["SharePointContent"] = farm;
                }
                return farm;
            }
        }

        // Attribute names are matched as SharePoint matches field names in its user information list: in any case.
        public static string Value(XElement element, string name)
        {
            XAttribute attribute = element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            return attribute == null ? null : attribute.Value;
        }

        public static bool IsUnder(string path, string root)
        {
            root = root.TrimEnd('/');
            return path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
        }

        // The site or web whose URL is the longest one that the path falls under.
        public static XElement Longest(IEnumerable<XElement> elements, string path)
        {
            return elements.Where(e => IsUnder(path, Value(e, "url"))).OrderByDescending(e => Value(e, "url").Length).FirstOrDefault();
        }
    }
}
