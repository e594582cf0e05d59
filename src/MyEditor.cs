using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace LanroNo
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("Discussion Rollup Web Part" +
                         "<br>&copy; 2020 <a href='http://www.northwind.example/sharepoint' title='Northwind Solutions Sharepoint Homepage'>NORTHWIND SOLUTIONS</a>");
            writer.Write("<br><span style='color:gray'>&nbsp;&nbsp;Version 1.0.51</span>");
            writer.Write("&nbsp;<a href='http://www.northwind.example/apps/page.asp?Q=5824' target=_blank>(Details..)</a>");
            // The licence line is written only when ElviMex.licenseInfo differs from the empty
            // string; its text is inserted into the markup as it stands.
            if (ElviMex.licenseInfo != "")
            {
                writer.Write("<br/>&nbsp;<font color=green>" + ElviMex.licenseInfo + "</font>");
            }
        }

        /// <summary>
        /// The pane has no input controls, so no web part values are copied into it.
        /// </summary>
        public override void SyncChanges() { }
        /// <summary>
        /// Reports success to the web part framework without changing any web part property.
        /// </summary>
        public override bool ApplyChanges() {
            return true;
        }

        public MyEditor() { }
    }
}
