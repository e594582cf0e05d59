// Stand-in for SharePoint's SPContext: the site collection and web of the current request.
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Takes the content file's first site collection whatever the request URL, where SharePoint
    /// takes the one holding the request.
    /// </summary>
    public class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        public static SPContext Current
        {
            get
            {
                SPContext context = (SPContext)HttpContext.Current.Items[typeof(SPContext)];
                if (context == null)
                {
                    context = new SPContext();
                    context.Site = new SPSite(Content.Farm.Elements("site").First(), HttpContext.Current.Request.Path);
                    context.Web = context.Site.OpenWeb();
                    HttpContext.Current.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }
    }
}
