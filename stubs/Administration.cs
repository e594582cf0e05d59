// Stand-in for SharePoint's farm administration: the farm's build version and the site collections
// of a web application, read from the content file.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local { get { return new SPFarm(); } }
        public Version BuildVersion { get { return new Version(Content.Value(Content.Farm, "version")); } }
    }

    public class SPWebApplication
    {
        Uri uri;

        public static SPWebApplication Lookup(Uri requestUri)
        {
            return new SPWebApplication { uri = requestUri };
        }

        public IEnumerable<SPSite> Sites
        {
            get
            {
                return Content.Farm.Elements("site").Select(s => new Uri(Content.Value(s, "url")))
                    .Where(u => u.Scheme == uri.Scheme && u.Host == uri.Host && u.Port == uri.Port)
                    .Select(u => new SPSite(u.OriginalString)).ToList();
            }
        }
    }
}
