// Stand-in for SharePoint's WebPartZone: the control that holds web parts on a page and renders each
// one in a div carrying the part's ID and CssClass.
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    [ParseChildren(true)]
    public class WebPartZone : Control
    {
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate ZoneTemplate { get; set; }

        protected override void OnInit(System.EventArgs e)
        {
            if (ZoneTemplate != null) ZoneTemplate.InstantiateIn(this);
            base.OnInit(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (Control control in Controls)
            {
                WebPart part = control as WebPart;
                if (part == null)
                {
                    control.RenderControl(writer);
                    continue;
                }
                // Mono's WebPart can't render through RenderControl (its Direction throws NotImplementedException),
                // so the zone writes the part's frame and calls the part's own RenderContents.
                writer.Write("<div id=\"" + part.ID + "\" class=\"" + part.CssClass + "\">");
                renderContents.Invoke(part, new object[] { writer });
                writer.Write("</div>");
            }
        }
    }
}
