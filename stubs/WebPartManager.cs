// Stand-in for System.Web's WebPartManager, which Mono's System.Web lacks: a page's manager, found by its page.
using System.Web.UI;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartManager : Control
    {
        protected override void OnInit(EventArgs e)
        {
            Page.Items[typeof(WebPartManager)] = this;
            base.OnInit(e);
        }

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }
    }
}
