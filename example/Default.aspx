<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="LanroNo" Namespace="LanroNo" Assembly="LanroNo" %>
<%@ Import Namespace="System.ComponentModel" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<script runat="server">
    // The connection SharePoint's web part manager makes: hands on the query string's filter parameter,
    // as SharePoint's query string filter part does.
    class QueryStringFilter : IWebPartField
    {
        public PropertyDescriptor Schema { get { return null; } }
        public void GetFieldValue(FieldCallback callback) { callback(HttpContext.Current.Request.QueryString["filter"]); }
    }

    void Page_Load(object sender, EventArgs e)
    {
        Rollup.SetConnectionInterface(new QueryStringFilter());
        // Edit mode: the tool pane shows the part's editor parts. Mono has no EditorZone to hold them, so
        // the pane renders them itself.
        if (Request.QueryString["ToolPaneView"] == "2")
        {
            EditorPartCollection editorParts = Rollup.CreateEditorParts();
            ToolPane.SetRenderMethodDelegate((writer, pane) => { foreach (EditorPart part in editorParts) part.RenderControl(writer); });
        }
    }
</script>
<html>
<head runat="server"><title>Discussions</title></head>
<body>
<form runat="server">
<WebPartPages:WebPartZone runat="server" ID="Zone">
<ZoneTemplate>
<LanroNo:ElviMex runat="server" ID="Rollup" Title="Discussions" NbrItems="5" ShowPictures="Author" />
</ZoneTemplate>
</WebPartPages:WebPartZone>
<asp:PlaceHolder runat="server" ID="ToolPane" />
</form>
</body>
</html>
