using System.Web.UI;

[assembly: WebResource("LanroNo.CommentsIcon.gif", "image/gif")]
[assembly: WebResource("LanroNo.avatar.gif", "image/gif")]
