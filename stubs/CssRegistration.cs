// Stand-in for SharePoint's CssRegistration control: links a stylesheet in the current page's head, once per URL.
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public class CssRegistration
    {
        public static void Register(string name)
        {
            Page page = (Page)HttpContext.Current.Handler;
            string key = "CssRegistration:" + name;
            if (page.Items.Contains(key)) return;
            page.Items[key] = name;
            page.Header.Controls.Add(new LiteralControl("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + HttpUtility.HtmlAttributeEncode(name) + "\" />"));
        }
    }
}
