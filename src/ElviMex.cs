/*
 * Rolls discussion posts from one or more SharePoint site collections into a single HTML list
 * inside a web part. OnPreRender records a first-use date and registers icon stylesheets.
 * RenderContents folds the personalized properties, query string overrides and the pipe-separated
 * Options string into a RenderSettings, then checks a license key or the evaluation period. It
 * builds one SPSiteDataQuery and a RollupState, and runs SiteCollectionRollup.Process with
 * elevated privileges once per listed site collection; each run appends one HTML table per shown
 * post to state.rows. RenderContents then orders and trims those rows into the lit buffer, adds
 * header, footer and placeholder links, and writes it, followed by the dmp trace list when tracing
 * is on.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Data;
using System.Collections;
using System.Web;
using System.ComponentModel;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Text.RegularExpressions;
using System.Configuration;
using System.IO;

namespace LanroNo
{
    public class ElviMex : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Output buffer that RenderContents writes in one go. OnPreRender and Process can append
        /// error text to it before the rows are added, so such messages appear above the list; a
        /// failure inside the main try block replaces it entirely.
        /// </summary>
        string lit = "";
        /// <summary>
        /// Diagnostic buffer of &lt;li&gt; fragments. Most appends are guarded by the trace flag,
        /// but the connection callbacks and the option loop append unconditionally; the buffer is
        /// only written to the page when trace is true.
        /// </summary>
        string dmp = "";

        /// <summary>
        /// Backing field for NbrItems, declared further down. It is the default post count and can
        /// be replaced per request by the AEDRshow or, in report mode, the count query string
        /// value.
        /// </summary>
        protected int _NbrItems = 5;

        /// <summary>
        /// Default inline CSS for each post's outer table. It is copied into settings.itemStyle,
        /// where an itemstyle entry in Options can override it, and is attribute-encoded when
        /// written.
        /// </summary>
        protected string _ItemStyle = "background-color:white;border-bottom:1px solid #ddd;margin-bottom:5px";
        [
        Personalizable(),
        WebBrowsable(true),
        WebDescription("Enter the optional web part CSS styles"),
        WebDisplayName("Web Part CSS Style")
        ]
        public string ItemStyle { get { return (this._ItemStyle); } set { this._ItemStyle = value; } }

        /// <summary>
        /// Link text placed after a shortened body. It is wrapped in the same anchor as the title,
        /// so it opens the post the same way, in a popup or a plain link.
        /// </summary>
        protected string _MoreText = "(read more)";
        [
        Personalizable(),
        WebBrowsable(true),
        WebDescription("Enter the text to be displayed for the Details link"),
        WebDisplayName("Detail Link Text")
        ]
        public string MoreText { get { return (this._MoreText); } set { this._MoreText = value; } }

        /// <summary>
        /// Body length limit. With SuppressHtml it counts words; without it, it is the decoded text
        /// length handed to TruncateHtml. A negative value hides the body, and in report mode the
        /// more query string value replaces it.
        /// </summary>
        protected int _More = 30;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDescription("Limit the number of words displayed"),
        WebDisplayName("Max. nbr. of words displayed")
        ]
        public int More { get { return (this._More); } set { this._More = value; } }

        /// <summary>
        /// When true, all tags are removed from the body with a simple regex before the word limit
        /// is applied, so the rendered body is plain text plus the read-more link.
        /// </summary>
        protected bool _SuppressHtml = true;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Suppress HTML"),
        WebDescription("Suppress the HTML tags in the Blog Post body")
        ]
        public bool SuppressHtml { get { return (this._SuppressHtml); } set { this._SuppressHtml = value; } }

        /// <summary>
        /// Selects the optional left-hand picture cell: the author photo, the first image in the
        /// post, the site logo, a fixed discussion icon, or none. In report mode the pictures query
        /// string value overrides it.
        /// </summary>
        protected Pictures _ShowPictures = Pictures.none;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Display Pictures"),
        WebDescription("select the type of pictures to show")
        ]
        public Pictures ShowPictures { get { return (this._ShowPictures); } set { this._ShowPictures = value; } }

        /// <summary>
        /// Despite the name, this value is used as the width of the picture cell and the img width
        /// attribute. Replies in threaded view use four fifths of it, so 50 becomes 40.
        /// </summary>
        protected int _ThumbnailHeight = 50;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Image Width"),
        WebDescription("Enter the desired width of the User's thumnail image in pixels (0=default size)")
        ]
        public int ThumbnailHeight { get { return (this._ThumbnailHeight); } set { this._ThumbnailHeight = value; } }

        /// <summary>
        /// Fallback image URL used when an author has no picture or an embedded-picture post has no
        /// image; when empty, Author mode falls back to a built-in person image.
        /// </summary>
        protected string _DefaultThumbnail = "";
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Default Author Picture"),
        WebDescription("Use the specified default picture if no user picture is available")
        ]
        public string DefaultThumbnail { get { return (this._DefaultThumbnail); } set { this._DefaultThumbnail = value; } }

        /// <summary>
        /// Controls the author name in the item footer; the presence icon below is only rendered as
        /// part of this author block.
        /// </summary>
        protected bool _ShowAuthor = true;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Display Author Name"),
        WebDescription("either display or suppress the discussion post author name")
        ]
        public bool ShowAuthor { get { return (this._ShowAuthor); } set { this._ShowAuthor = value; } }

        protected bool _ShowBody = true;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Display Body Text"),
        WebDescription("either display or suppress the post body text")
        ]
        public bool ShowBody { get { return (this._ShowBody); } set { this._ShowBody = value; } }

        /// <summary>
        /// Presence markup needs the author's e-mail, which is only looked up in Author picture
        /// mode, so in other modes the icon is rendered with an empty address.
        /// </summary>
        protected bool _ShowPresence = true;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Show Presence Icon"),
        WebDescription("Show or hide the Author's presence icon")
        ]
        public bool ShowPresence { get { return (this._ShowPresence); } set { this._ShowPresence = value; } }

        protected bool _ShowListName = false;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Display List Name"),
        WebDescription("either display or suppress the discussion list name")
        ]
        public bool ShowListName { get { return (this._ShowListName); } set { this._ShowListName = value; } }

        protected bool _ShowSiteName = false;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Display Site Name"),
        WebDescription("either display or suppress the site name")
        ]
        public bool ShowSiteName { get { return (this._ShowSiteName); } set { this._ShowSiteName = value; } }

        protected bool _ShowDate = true;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Display Publication Date"),
        WebDescription("either display or suppress the discussion post publication date")
        ]
        public bool ShowDate { get { return (this._ShowDate); } set { this._ShowDate = value; } }

        /// <summary>
        /// When true the footer shows relative text from SPUtility.TimeDeltaAsString against the
        /// site's local time; otherwise the short date and time of the post are printed.
        /// </summary>
        protected bool _ShowTimeDelta = true;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Display published Date as string"),
        WebDescription("either display the published Date as a date or a string")
        ]
        public bool ShowTimeDelta { get { return (this._ShowTimeDelta); } set { this._ShowTimeDelta = value; } }

        /// <summary>
        /// The icon is added when the post's date plus state.newFlagDays, three by default or the
        /// AE_NewFlag app setting, is today or later.
        /// </summary>
        protected bool _NewFlag = true;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Show 'New' icon for new posts"),
        WebDescription("display the 'New' icon flag in the post title for new posts")
        ]
        public bool NewFlag { get { return (this._NewFlag); } set { this._NewFlag = value; } }

        /// <summary>
        /// Reply counts come from querying the thread's folder item by item and are cached per
        /// list, item and thread index when a cache duration is set.
        /// </summary>
        protected bool _ShowReplies = false;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Display number of replies"),
        WebDescription("show or hide the number of replies related to the discussion thread")
        ]
        public bool ShowReplies { get { return (this._ShowReplies); } set { this._ShowReplies = value; } }

        /// <summary>
        /// Adds the LikesCount column to the extra columns, so likes are rendered through the same
        /// footer path as any other extra column.
        /// </summary>
        protected bool _ShowLikes = false;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Display number of Likes"),
        WebDescription("show or hide the number of Likes")
        ]
        public bool ShowLikes { get { return (this._ShowLikes); } set { this._ShowLikes = value; } }

        /// <summary>
        /// Process records each shown list as "ParentWebUrl/Title"; later rows of the same list are
        /// skipped, so the first row in query order wins, which with the default descending Created
        /// sort is the newest post.
        /// </summary>
        protected bool _OnlyOnePostPerList = false;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Show only one post per List"),
        WebDescription("show only the most recent post for each selected List")
        ]
        public bool OnlyOnePostPerList { get { return (this._OnlyOnePostPerList); } set { this._OnlyOnePostPerList = value; } }

        /// <summary>
        /// Chooses between all posts, the newest post per topic, original topics only, or threaded
        /// view with indented replies ordered by ThreadIndex.
        /// </summary>
        protected Posts _ShowPosts = Posts.all;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Show Posts"),
        WebDescription("select the type of posts to show")
        ]
        public Posts ShowPosts { get { return (this._ShowPosts); } set { this._ShowPosts = value; } }

        /// <summary>
        /// Semicolon-separated column names for the footer. An entry that contains both ':' and '{'
        /// is split into a name and a string.Format pattern, so "Due:{0:d}" shows column Due as a
        /// short date. Spaces in names become _x0020_ before querying; the format array has nine
        /// slots.
        /// </summary>
        protected string _ExtraColumn = "";
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Show extra column(s)"),
        WebDescription("optionally display one or more extra columns in the item footer area")
        ]
        public string ExtraColumn { get { return (this._ExtraColumn); } set { this._ExtraColumn = value; } }

        /// <summary>
        /// Raw HTML placed before the rows after they are assembled, so it may also contain the
        /// [addnewitem] and [viewall] placeholders that are replaced later.
        /// </summary>
        protected string _Header = "";
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Header"),
        WebDescription("optionally display a custom web part header")
        ]
        public string Header { get { return (this._Header); } set { this._Header = value; } }

        /// <summary>
        /// Raw HTML appended after the rows; {date} and {time} are replaced with today's short date
        /// and the current long time before it is added.
        /// </summary>
        protected string _Footer = "";
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Footer"),
        WebDescription("optionally display a custom web part footer")
        ]
        public string Footer { get { return (this._Footer); } set { this._Footer = value; } }

        /// <summary>
        /// A DataView RowFilter expression applied to the fetched rows. Names in square brackets
        /// are also added to the query's view fields and the brackets are removed; {today},
        /// {today-N}, {username} and {uid} are expanded per request in Process.
        /// </summary>
        protected string _PropertyFilter = "";
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Property Filter"),
        WebDescription("Enter the optional Property Filter expression for filtering")
        ]
        public string PropertyFilter { get { return (this._PropertyFilter); } set { this._PropertyFilter = value; } }

        /// <summary>
        /// Either semicolon-separated path rules that Process evaluates per row, a list of list
        /// GUIDs in URL-encoded braces, or the URL of a single list; a [filter] or [name] token is
        /// first replaced by the connected field value or a query string value.
        /// </summary>
        protected string _IncludeBlogs = "";
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Lists to be included"),
        WebDescription("Enter the Lists to be included (leave empty to include all Discussion Lists)")
        ]
        public string IncludeBlogs { get { return (this._IncludeBlogs); } set { this._IncludeBlogs = value; } }

        /// <summary>
        /// Empty means the current site collection. A value ending in '*' takes every site
        /// collection of the web application at that URL; otherwise the value is split on ';' and
        /// more than one entry switches on cross-collection date sorting.
        /// </summary>
        protected string _SiteName = "";
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Site Collection Name"),
        WebDescription("optionally enter the name of the site collection if the discussion lists are to be rolled-up in another site collection")
        ]
        public string SiteName { get { return (this._SiteName); } set { this._SiteName = value; } }

        /// <summary>
        /// Switches the query's Webs scope from the whole site collection to a recursive search
        /// below the web where the query runs.
        /// </summary>
        protected bool _SubsitesOnly = false;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Search only Subsites"),
        WebDescription("Roll up only discussions defined in a subsite of the current site")
        ]
        public bool SubsitesOnly { get { return (this._SubsitesOnly); } set { this._SubsitesOnly = value; } }

        /// <summary>
        /// Opens post links in a modal dialog instead of navigating; report mode forces this on
        /// regardless of the stored value.
        /// </summary>
        protected bool _DetailViewPopup = false;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Open Links in Popup Window"),
        WebDescription("open the discussion posts in a Sharepoint popup dialog window")
        ]
        public bool DetailViewPopup { get { return (this._DetailViewPopup); } set { this._DetailViewPopup = value; } }

        /// <summary>
        /// Minutes to cache query results, author picture data and reply counts; 0 disables caching
        /// so every render queries again. The AEDU_CacheDuration app setting overrides it when
        /// present.
        /// </summary>
        protected int _CacheDuration = 0;
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Cache Retention Time"),
        WebDescription("Enter the cache retention time in minutes")
        ]
        public int CacheDuration { get { return (this._CacheDuration); } set { this._CacheDuration = value; } }

        /// <summary>
        /// Pipe-separated key=value pairs parsed in RenderContents, such as
        /// "trace=1|more=10|icon=fa-comments"; OnPreRender also scans the raw string to decide
        /// which icon stylesheets to register.
        /// </summary>
        protected string _Options = "";
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Options"),
        WebDescription("Enter any additional optional web part options as needed")
        ]
        public string Options { get { return (this._Options); } set { this._Options = value; } }

        /// <summary>
        /// First source checked for a license key; when empty, RenderContents falls back to the
        /// AEDU and AEWB app settings and then a License.txt file next to the layouts folder.
        /// </summary>
        protected string _LicenseKey = "";
        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("License Key"),
        WebDescription("Enter your Product License Key")
        ]
        public string LicenseKey { get { return (this._LicenseKey); } set { this._LicenseKey = value; } }

        /// <summary>
        /// Not shown in the editor. OnPreRender sets it on first render when no AENR app setting
        /// exists, and the thirty-day evaluation period in RenderContents is measured from it.
        /// </summary>
        protected DateTime _InstallDate;
        [
        Personalizable(),
        WebBrowsable(false),
        WebDisplayName("Install Date")
        ]
        public DateTime InstallDate { get { return (this._InstallDate); } set { this._InstallDate = value; } }

        /// <summary>
        /// trace turns on the dmp output; Options trace=1 sets it, and trace=2 or rowlimit=2 set
        /// ctrace, which also forces it on. isDisabled is decided in OnPreRender and makes
        /// RenderContents write nothing.
        /// </summary>
        bool trace = false;
        bool isDisabled = false;
        private IWebPartField myProvider;

        /// <summary>
        /// Static, so one value is shared by every instance in the process; RenderContents
        /// overwrites it with the evaluation text or clears it when a key is present.
        /// </summary>
        public static string licenseInfo = "";

        [
        Personalizable(),
        WebBrowsable(true),
        WebDisplayName("Nbr. of Posts"),
        WebDescription("Enter the maximum number of posts to be displayed")
        ]
        public int NbrItems { get { return (this._NbrItems); } set { this._NbrItems = value; } }
        /// <summary>
        /// Returns a collection holding one MyEditor whose ID is derived from this part's ID, so
        /// several instances on a page get distinct editor IDs.
        /// </summary>
        public virtual EditorPartCollection CreateEditorParts()
        {
            ArrayList arrayList = new ArrayList();
            MyEditor myEditor = new MyEditor();
            myEditor.ID = this.ID + "_editorPart";
            arrayList.Add(myEditor);
            return new EditorPartCollection(arrayList);
        }
        /// <summary>
        /// Define our Field Connection
        /// </summary>
        string myFieldValue = "";
        /// <summary>
        /// Callback passed to the provider. A null or DBNull value leaves myFieldValue as it was,
        /// which starts as the empty string; a value is cast to string and later replaces [filter]
        /// in the include list.
        /// </summary>
        private void ReceiveField(object objField)
        {
            dmp += "<li>ReceiveField";
            if (objField != null && objField is System.DBNull == false)
            {
                //Get the field value
                myFieldValue = (string)objField;

                dmp += ": Value=" + myFieldValue + "<br>";
            }
        }
        /// <summary>
        /// Consumer endpoint of a field connection. It keeps the provider and asks for the value
        /// right away, handing ReceiveField as the callback that fills myFieldValue.
        /// </summary>
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            myProvider = provider;
            dmp += "<li>SetConsumerFieldConnection";
            provider.GetFieldValue(ReceiveField);
        }

        /// <summary>
        /// Static counter shared by all instances; RenderContents takes it modulo 100 to name each
        /// auto-refresh function, so the 101st refreshing render reuses the name AEDUpageReload1.
        /// </summary>
        private static int DUInstanceCounter = 0;

        protected override void OnPreRender(EventArgs e)
        {
            // AEdisabled=1 in the query string or a title ending in "/disabled" turns the part off
            // for this request; RenderContents then returns before writing anything.
            isDisabled = this.Page.Request.QueryString["AEdisabled"] == "1" || Title.EndsWith("/disabled");
            if (isDisabled) return;

            string AENR = ConfigurationSettings.AppSettings["AENR"];
            // The first-use date is only stamped while it is still unset and no AENR app setting
            // exists. SetPersonalizationDirty asks the web part framework to save the changed
            // personalized value, and is only called when a WebPartManager is found on the page.
            if (this._InstallDate == DateTime.MinValue && string.IsNullOrEmpty(AENR))
            {
                try
                {
                    bool isReport = false;
                    WebPartManager wpMgr = WebPartManager.GetCurrentWebPartManager(this.Page);
                    isReport = (wpMgr != null);
                    this._InstallDate = DateTime.Now;
                    if (isReport)
                    {
                        SetPersonalizationDirty();
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is not fatal; the message is added to lit and rendering
                    // continues.
                    lit += "Web Part Manager:" + ex.Message;
                }
            }

            // These classes go on the web part's outer element and act as hooks for page-level
            // CSS.
            this.CssClass = "AEDU AEWebpart";

            // fontawesome=1 loads the icon font stylesheet even without an icon option, for
            // example for icons written into the header or footer.
            if (_Options.Contains("fontawesome=1"))
            {
                CssRegistration.Register("//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css");
            }
            if (_Options.Contains("icon="))
            {
                // The check runs on the whole Options string, so "fa-" anywhere selects the icon
                // font; the early return then skips the material icons check, so only one icon set
                // is registered.
                if (_Options.Contains("fa-"))
                {
                    CssRegistration.Register("//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css");
                    return;
                }
                // Either the words material-icons or the ma- prefix used by the icon option loads
                // the material icons font.
                if (_Options.Contains("material-icons") || _Options.Contains("ma-"))
                {
                    CssRegistration.Register("https://fonts.googleapis.com/icon?family=Material+Icons");
                }
            }
        }

        /// <summary>
        /// Cuts HTML to a visible text length while keeping tags balanced. It walks the text
        /// between tags, adding decoded text lengths; when the next segment would reach the limit
        /// it keeps everything up to that segment, adds the first characters needed from it,
        /// appends "[[more]]" and then closing tags for every still-open tag in reverse. For
        /// "&lt;b&gt;Hello world&lt;/b&gt;[eof]" with limit 5 the result is
        /// "&lt;b&gt;Hello[[more]]&lt;/b&gt;"; for "&lt;i&gt;Hi&lt;/i&gt;[eof]" with limit 30
        /// nothing is cut and the result ends "[eof][[more]]", which the caller reads as no
        /// truncation.
        /// </summary>
        private string TruncateHtml(string input, int limit)
        {
            if (trace) dmp += "<li>truncating to " + limit;

            // Tabs and line breaks become spaces, and the loop below collapses runs of spaces, so
            // whitespace never counts as several characters; each pass shortens the string, so the
            // loop ends.
            input = input.Replace("\t", " ");
            input = input.Replace("\r", " ");
            input = input.Replace("\n", " ");

            while (input.IndexOf("  ") != -1)
            {
                input = input.Replace("  ", " ");
            }
            int startOfSection = -1;
            int endOfPreviousSection = -1;
            int totalLength = 0;
            int checkCount = 0;

            // Push and Pop tags as they open and close,
            // when the string runs out, reverse the remaining tags.
            ArrayList tags = new ArrayList();
            string closeIt = String.Empty;

            while (true)
            {
                checkCount++;
                // Each tag costs one iteration, so input with roughly a thousand tags stops here
                // and the returned body is just the error text plus the marker and closing tags.
                if (checkCount > 999)
                {
                    closeIt = "Error: HTML too complex!";
                    break;
                }
                startOfSection = input.IndexOf("<", endOfPreviousSection + 1);
                // No more tags. Process the remainder of the string.
                if (startOfSection == -1)
                {
                    // With no more tags, the rest of the string is treated as one final text
                    // segment so it is still measured against the limit.
                    startOfSection = input.Length;
                }
                // It's going to be too long. Cut it to just under the limit.

                int hlb = HtmlLengthBetween(input, (endOfPreviousSection + 1), startOfSection);

                // Using >= means a segment that exactly reaches the limit is also cut, which adds
                // the marker and the read-more link even though no characters were dropped.
                if (totalLength + hlb >= limit)
                {
                    // bite is never larger than the segment's decoded length, so HtmlSubString
                    // takes its characters from the text before the next tag.
                    int bite = limit - totalLength;
                    closeIt = input.Substring(0, endOfPreviousSection + 1);
                    closeIt += HtmlSubString(input, endOfPreviousSection + 1, bite);
                    break;
                }
                else if (startOfSection == input.Length)
                {
                    closeIt = input;
                    break;
                }
                totalLength += hlb;

                // Check the new tag and add it to the list.
                endOfPreviousSection = input.IndexOf(">", startOfSection);
                // An opening '<' with no closing '>' ends the walk; everything from that '<' on is
                // dropped.
                if (endOfPreviousSection == -1)
                {
                    closeIt = input.Substring(0, startOfSection); break;
                }
                // Some tags don't need to be closed.
                if (input[endOfPreviousSection - 1] != '/')
                {
                    int firstSpace = input.IndexOf(" ", startOfSection);

                    // The tag name ends at the first space inside the tag or at '>', so attributes
                    // are ignored: "<a href=x>" yields "a".
                    if (firstSpace == -1 || firstSpace > endOfPreviousSection) firstSpace = endOfPreviousSection;
                    string tag = input.Substring(startOfSection + 1, (firstSpace - (startOfSection + 1)));

                    // if this is a close tag
                    if (tag.StartsWith("/"))
                    {

                        // A closing tag pops its most recent matching opener and everything opened
                        // after it, so inner tags left unclosed in the source are not closed
                        // twice; a closing tag with no opener is ignored.
                        tag = tag.Substring(1);
                        // pop the tag off the end.
                        int openingTag = tags.LastIndexOf(tag);
                        if (openingTag >= 0)
                            tags.RemoveRange(openingTag, tags.Count - openingTag);

                    }
                    else
                    {
                        tags.Add(tag);
                    }
                }
            }
            if (trace) dmp += "<li>truncated:" + checkCount;

            // The marker is placed before the closing tags so the caller can swap it for the
            // read-more link while the markup still closes correctly.
            closeIt += "[[more]]";
            // Add the remaining tags.
            tags.Reverse();
            foreach (string thisTag in tags)
            {
                closeIt = closeIt + "</" + thisTag + ">";
            }
            return closeIt;
        }

        /// <summary>
        /// Returns the length of the trimmed, HTML-decoded text between two positions, so
        /// "&amp;amp;" counts as one character; whitespace-only segments count as zero.
        /// </summary>
        private int HtmlLengthBetween(string input, int start, int end)
        {
            string ss = input.Substring(start, (end - start)).Trim();

            if (String.IsNullOrEmpty(ss)) return 0;

            string hds = HttpUtility.HtmlDecode(ss);

            return hds.Length;
        }

        /// <summary>
        /// Decodes everything from start to the end of the input, takes the first length characters
        /// and re-encodes them, so an entity is never split in the middle.
        /// </summary>
        private string HtmlSubString(string input, int start, int length)
        {
            string unencoded = HttpUtility.HtmlDecode(input.Substring(start).Trim());
            return HttpUtility.HtmlEncode(unencoded.Substring(0, length));
        }

        /// <summary>
        /// Processes one site collection per call to Process; RenderContents reuses one instance,
        /// changing siteColl between calls, and all results accumulate in the shared RollupState.
        /// </summary>
        private sealed class SiteCollectionRollup
        {
            public RollupState state;
            public RenderSettings settings;
            public string siteColl;

            public void Process()
            {
                string pictureURL;
                // "current" reuses the request's site, which must not be disposed; any other entry
                // opens a new SPSite under the current user's token, and RenderContents disposes
                // it after Process returns because siteName is non-empty exactly when such entries
                // are listed.
                if (siteColl == "current")
                {
                    state.mySite = SPContext.Current.Site;
                }
                else
                {
                    state.mySite = new SPSite(siteColl, SPContext.Current.Site.UserToken);
                }
                using (SPWeb myWeb = state.mySite.OpenWeb())
                {

                    DataTable dtPages;
                    string cacheKey;
                    int cacheDuration = settings.owner._CacheDuration;
                    // A non-numeric app setting makes int.Parse throw, and the catch in
                    // RenderContents then replaces the whole output with the error message.
                    string AECacheDur = ConfigurationSettings.AppSettings["AEDU_CacheDuration"];
                    if (!string.IsNullOrEmpty(AECacheDur)) cacheDuration = int.Parse(AECacheDur);
                    SPUser viewer = SPContext.Current.Web.CurrentUser;
                    // The key combines the web part ID, the site collection, the viewer's login
                    // and every query part, so different users and configurations never share
                    // cached rows; the property filter is not part of it because it is applied to
                    // a DataView after caching.
                    cacheKey = "AEDiscussion" + settings.owner.ID + siteColl + (viewer == null ? "" : viewer.LoginName) + state.query.Webs + state.query.Lists + state.query.Query + state.query.ViewFields + state.query.RowLimit;
                    // A zero duration always queries and never stores; a stale entry left from an
                    // earlier nonzero setting is removed first.
                    if (HttpContext.Current.Cache[cacheKey] == null || cacheDuration == 0)
                    {
                        if (HttpContext.Current.Cache[cacheKey] != null)
                            HttpContext.Current.Cache.Remove(cacheKey);

                        dtPages = myWeb.GetSiteData(state.query);
                        if (cacheDuration > 0)
                        {
                            // Absolute expiration only: the entry is dropped cacheDuration minutes
                            // after insertion regardless of how often it is read.
                            HttpContext.Current.Cache.Insert(cacheKey, dtPages, null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);
                            if (settings.owner.trace) settings.owner.dmp += "<li>Data added to cache..";
                        }
                    }
                    else
                    {
                        if (settings.owner.trace) settings.owner.dmp += "<li>fetching Data from cache  using " + cacheKey;
                        dtPages = (DataTable)HttpContext.Current.Cache[cacheKey];
                    }

                    // The filter is set on this DataView, not on the table, so a cached table
                    // stays unfiltered for other requests.
                    state.dataView = new DataView(dtPages);

                    if (settings.owner.trace) settings.owner.dmp += "<li>Nbr. of rows returned=" + dtPages.Rows.Count;

                    if (!String.IsNullOrEmpty(state.propFilter))
                    {
                        string pf;
                        pf = state.propFilter;
                        if (pf.Contains("{"))
                        {
                            // {today} becomes a #date# literal in invariant short date form, which
                            // is the date syntax DataView filters accept.
                            pf = pf.Replace("{today}", "#" + DateTime.Today.ToString("d", CultureInfo.InvariantCulture) + "#");
                            try
                            {
                                SPWeb wReq = SPContext.Current.Web;
                                SPUser curUser = wReq.CurrentUser;
                                if (curUser != null)
                                {
                                    if (settings.owner.trace)
                                    {
                                        settings.owner.dmp += "<li>CurrentUser=" + curUser.Name + "|" + curUser.LoginName;
                                    }
                                    // Single quotes are doubled so a name containing an apostrophe
                                    // still forms a valid string literal inside the filter.
                                    pf = pf.Replace("{username}", (curUser.Name ?? "").Replace("'", "''"));
                                    pf = pf.Replace("{uid}", (curUser.LoginName ?? "").Replace("'", "''"));

                                }
                            }
                            catch (Exception ex)
                            {
                                if (settings.owner.trace) settings.owner.lit += "User Info Error: " + ex.Message;
                            }
                            if (pf.Contains("{today-"))
                            {
                                // Only the first {today-N} is expanded: for "Created >= {today-7}"
                                // numDays is "7" and the token becomes the date seven days before
                                // today; a non-numeric N throws and ends the render with an error.
                                int posi = pf.IndexOf("{today-");
                                int posi2 = pf.IndexOf("}", posi + 1);
                                if (posi2 > 0)
                                {
                                    string numDays = pf.Substring(posi + 7, posi2 - posi - 7);
                                    if (settings.owner.trace) settings.owner.dmp += "<li>nbrDays=" + numDays;
                                    Int16 nbrDays = Int16.Parse(numDays);
                                    pf = pf.Substring(0, posi) + "#" + DateTime.Today.AddDays(-nbrDays).ToString("d", CultureInfo.InvariantCulture) + "#" + pf.Substring(posi2 + 1);
                                }
                            }
                        }
                        if (settings.owner.trace) settings.owner.dmp += "<li>Property Filter=" + pf;
                        state.dataView.RowFilter = pf;
                    }

                    foreach (DataRowView drvPages in state.dataView)
                    {
                        // Each row names its web and list by GUID, so the web is opened and
                        // disposed per row and the list is looked up inside it.
                        using (SPWeb iSite = myWeb.Site.OpenWeb(new Guid(drvPages["WebId"].ToString())))
                        {
                            if (settings.ctrace) settings.owner.Context.Trace.Write("Discussion Rollup", "Open List");
                            SPList iList = iSite.Lists[new Guid(drvPages["ListId"].ToString())];

                            if (settings.owner.trace)
                            {
                                settings.owner.dmp += "<hr>finding " + iList.ParentWebUrl + " ID=" + drvPages["ID"].ToString() + " Title=" + iList.Title;
                            }
                            string parentWeb;
                            parentWeb = iList.ParentWebUrl;
                            // The root web's URL "/" becomes "" so paths built as parentWeb + "/"
                            // + title read "/List" rather than "//List", which the include rules
                            // depend on.
                            if (parentWeb == "/") parentWeb = "";

                            bool skipRow = false;
                            // Only lists already added to shownLists count, and entries are added
                            // only when a row is actually rendered, so skipped rows never block
                            // later rows of the same list.
                            if (settings.owner._OnlyOnePostPerList)
                            {
                                for (int j = 0; j < state.shownLists.Count; j++)
                                {
                                    if (iList.ParentWebUrl + "/" + iList.Title == (string)state.shownLists[j])
                                    {
                                        if (settings.owner.trace) settings.owner.dmp += "<li>List:duplicate found";
                                        skipRow = true;
                                        break;
                                    }
                                }
                            }

                            string blocPost = drvPages["Body"].ToString();
                            string blocTitle = drvPages["Title"].ToString();
                            bool blankTitle = String.IsNullOrEmpty(blocTitle);
                            int indent = 1;
                            string myThread = "";
                            // A blank Title marks a reply. Its indent is (ThreadIndex length - 46)
                            // / 10, so a 66-character index gives level 2. The thread title is
                            // taken from the first titled row in the unfiltered table whose
                            // ThreadIndex is a prefix of the reply's; if the original post is not
                            // in the fetched rows, the title stays empty.
                            if (blankTitle)
                            {
                                blocPost = drvPages["TrimmedBody"].ToString();
                                if (String.IsNullOrEmpty(blocPost)) blocPost = drvPages["Body"].ToString();
                                //reply
                                myThread = drvPages["ThreadIndex"].ToString();
                                indent = (myThread.Length - 46) / 10;
                                if (settings.owner.trace) settings.owner.dmp += "<li>Thread index=" + myThread + "<li>indent=" + indent;

                                foreach (DataRow r in dtPages.Rows)
                                {
                                    string tidx = r["ThreadIndex"].ToString();
                                    string tit = r["Title"].ToString();
                                    if (!String.IsNullOrEmpty(tit) && settings.owner.trace) settings.owner.dmp += "<li>Thread index=" + tidx;
                                    if (!String.IsNullOrEmpty(tit) && !String.IsNullOrEmpty(tidx) && myThread.StartsWith(tidx))
                                    {
                                        blocTitle = r["Title"].ToString();
                                        break;
                                    }
                                }

                                // In original-topics mode replies are still processed up to here
                                // but never rendered.
                                if (settings.owner._ShowPosts == Posts.original_topics_only) skipRow = true;
                            }
                            else
                            {
                                // Remembers the latest original post's title so threaded view can
                                // hide the repeated title on its following replies.
                                state.threadTitle = blocTitle;
                            }
                            string topicTitle = blocTitle;
                            // Because a reply's blocTitle was replaced by its topic title, replies
                            // and originals share one key per topic, and only the first row of
                            // each topic in query order is kept.
                            if (!skipRow && settings.owner._ShowPosts == Posts.most_recent_per_topic_only)
                            {
                                for (int j = 0; j < state.shownTopics.Count; j++)
                                {
                                    if (iList.ParentWebUrl + "/" + iList.Title + "/" + blocTitle == (string)state.shownTopics[j])
                                    {
                                        if (settings.owner.trace) settings.owner.dmp += "<li>Topic:duplicate found=" + blocTitle;
                                        skipRow = true;
                                        break;
                                    }
                                }
                            }

                            // Rules are tried in order and the first match includes the row.
                            // "path*" is a prefix match on "/web/list"; an entry ending in '/'
                            // matches a whole site; any other entry must equal "/web/list". A "!x"
                            // entry includes the row unless it names the root site ("!/"), the
                            // row's site or its list, so for example "!archive" includes every row
                            // except those under /archive.
                            bool bIncludes = !state.hasIncludes;
                            if (state.hasIncludes)
                            {
                                string siteList = parentWeb + "/" + iList.Title;
                                for (int j = 0; j < state.includes.Length; j++)
                                {
                                    if (settings.owner.trace) settings.owner.dmp += "<li>checking " + HttpUtility.HtmlEncode(siteList + " - " + state.includes[j]);
                                    if (state.includes[j].EndsWith("*"))
                                    {
                                        string parentWebUrlRoot = state.includes[j].Replace("*", "").ToLower();
                                        if (!parentWebUrlRoot.StartsWith("/")) parentWebUrlRoot = "/" + parentWebUrlRoot;
                                        if (siteList.ToLower().StartsWith(parentWebUrlRoot))
                                        {
                                            bIncludes = true;
                                            break;
                                        }
                                    }
                                    else if (state.includes[j].StartsWith("!"))
                                    {
                                        if (settings.owner.trace)
                                        {
                                            settings.owner.dmp += ";Exclude check:" + HttpUtility.HtmlEncode(parentWeb);
                                            settings.owner.dmp += "<li>" + HttpUtility.HtmlEncode(siteList.ToLower());
                                            settings.owner.dmp += "<li>/" + HttpUtility.HtmlEncode(state.includes[j].ToLower().Substring(1));
                                        }
                                        // For the root site parentWeb is "", so only the entry
                                        // "!/" can exclude root lists.
                                        if (parentWeb.ToLower() == "" && state.includes[j].ToLower().Substring(1) == "/")
                                        {
                                            if (settings.owner.trace) settings.owner.dmp += " ..excluding root site";
                                        }
                                        else if (parentWeb.ToLower() == "/" + state.includes[j].ToLower().Substring(1))
                                        {
                                            if (settings.owner.trace) settings.owner.dmp += " ..excluding Site";
                                        }
                                        else if (siteList.ToLower() == "/" + state.includes[j].ToLower().Substring(1))
                                        {
                                            if (settings.owner.trace) settings.owner.dmp += " ..excluding List";
                                        }
                                        else
                                        {
                                            bIncludes = true;
                                            break;
                                        }
                                    }
                                    else if (state.includes[j].EndsWith("/"))
                                    {
                                        if (parentWeb.ToLower() + "/" == "/" + state.includes[j].ToLower())
                                        {
                                            if (settings.owner.trace) settings.owner.dmp += " ..including site";
                                            bIncludes = true;
                                            break;
                                        }
                                    }
                                    else if (siteList.ToLower() == "/" + state.includes[j].ToLower())
                                    {
                                        if (settings.owner.trace) settings.owner.dmp += " ..including list";
                                        bIncludes = true;
                                        break;
                                    }
                                    if (settings.owner.trace) settings.owner.dmp += " ..skipping";
                                }
                            }

                            if (!skipRow)
                            {
                                // newItemUrl, isListAuthor and listAbsUrl are overwritten for
                                // every shown row, so the [addnewitem] and [viewall] links end up
                                // pointing at the list of the last shown row.
                                if (bIncludes)
                                {
                                    if (settings.owner.trace) settings.owner.dmp += "<li><b>adding</b> " + iList.ParentWebUrl;

                                    state.newItemUrl = iSite.Url + "/" + iList.Forms[PAGETYPE.PAGE_NEWFORM].Url;
                                    state.isListAuthor = iList.DoesUserHavePermissions(SPBasePermissions.AddListItems);
                                    if (settings.featuredOnTop)
                                        if (settings.owner.trace) settings.owner.dmp += "<br>IsFeatured=" + drvPages["IsFeatured"];
                                    state.shownLists.Add(iList.ParentWebUrl + "/" + iList.Title);
                                    // building topic along parents 
                                    state.shownTopics.Add(iList.ParentWebUrl + "/" + iList.Title + "/" + blocTitle);

                                    string folderName = "";
                                    state.listAbsUrl = iSite.Url + "/" + iList.RootFolder.Url;
                                    if (settings.owner.trace) settings.owner.dmp += "<li>ListAbsUrl=" + state.listAbsUrl;

                                    string ListForm;
                                    ListForm = iList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
                                    if (settings.owner.trace) settings.owner.dmp += "<li>ListFormUrl=" + ListForm;

                                    int iPos;
                                    // Cuts the display form URL back to its folder, so
                                    // "Lists/D/DispForm.aspx" becomes "Lists/D/".
                                    iPos = ListForm.LastIndexOf("/");
                                    if (iPos > 0)
                                        ListForm = ListForm.Remove(iPos + 1);

                                    string fileRef = drvPages["FileRef"].ToString();
                                    if (settings.owner.trace) settings.owner.dmp += "<li>FileRef=" + fileRef;
                                    // FileRef has the form "id;#path". For a reply such as
                                    // "12;#sites/a/Lists/D/Topic/12_.000" the item's own "/12_."
                                    // segment is cut off, leaving the folder "Topic"; a topic row
                                    // has no such segment and its last path part is the folder
                                    // name.
                                    iPos = fileRef.IndexOf(";");
                                    if (iPos > 0)
                                    {
                                        string itemId = fileRef.Substring(0, iPos);
                                        iPos = fileRef.IndexOf("/" + itemId + "_.");
                                        if (iPos > 0)
                                            fileRef = fileRef.Substring(0, iPos);

                                        iPos = fileRef.LastIndexOf("/");
                                        if (iPos > 0)
                                            folderName = fileRef.Substring(iPos + 1);
                                        if (settings.owner.trace) settings.owner.dmp += "<li>FolderName=" + folderName;
                                    }
                                    // Without a usable FileRef the folder name is rebuilt from the
                                    // title, dropping characters that break the RootFolder URL and
                                    // shrinking runs of dots.
                                    if (String.IsNullOrEmpty(folderName))
                                    {
                                        folderName = blocTitle.Replace("&", "");
                                        folderName = folderName.Replace("/", "");
                                        folderName = folderName.Replace(@"\", "");
                                        // Strange characters can crash
                                        folderName = folderName.Replace("\"", "");
                                        folderName = folderName.Replace("#", "");
                                        folderName = folderName.Replace("%", "");
                                        folderName = folderName.Replace("*", "");
                                        folderName = folderName.Replace("?", "");
                                        folderName = folderName.Replace(":", "");
                                        folderName = folderName.Replace("...", ".");
                                        folderName = folderName.Replace("..", ".");
                                    }
                                    // With the unicode option the whole name is URL-encoded;
                                    // otherwise only '+', '-' and apostrophes are escaped and
                                    // other characters pass through as typed.
                                    if (settings.unicodeUrl)
                                    {
                                        folderName = HttpUtility.UrlEncode(folderName);
                                    }
                                    else
                                    {
                                        folderName = folderName.Replace("+", "%2B");
                                        folderName = folderName.Replace("-", "%2D");
                                        folderName = folderName.Replace("'", "%27");
                                    }
                                    // For parentWeb "/sales", ListForm "Lists/D/", folder "Topic"
                                    // and the default Flat view, the link is listAbsUrl +
                                    // "/Flat.aspx?RootFolder=/sales/Lists/D/Topic".
                                    string itemUrl = state.listAbsUrl + "/" + settings.detailView + ".aspx?RootFolder=" + parentWeb + "/" + ListForm + folderName;
                                    if (settings.owner.trace) settings.owner.dmp += "<li>DetailUrl=" + itemUrl;

                                    string linkTitle = "";
                                    if (settings.detailViewPopup)
                                    {
                                        // The dialogwidth option supplies dialogWidth as "
                                        // ,width:N", which is spliced into the dialog options
                                        // object after the URL.
                                        linkTitle = "<a class=AEDUlink style='color:inherit' onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + HttpUtility.JavaScriptStringEncode(itemUrl) + "'" + settings.dialogWidth + ", title:'Discussion'})}tdql1();\" href=\"#\">";
                                    }
                                    else
                                    {
                                        // Source carries the current page URL so the list page can
                                        // return here.
                                        linkTitle = "<a class=AEDUlink style='color:inherit' href=\"" + HttpUtility.HtmlAttributeEncode(itemUrl + "&Source=" + state.pageUrl) + "\">";
                                    }

                                    DateTime iDate = DateTime.Parse(drvPages["Created"].ToString());

                                    // The date=Originator option dates replies by their parent
                                    // topic item's Created value instead of their own.
                                    if (settings.dateField == "Originator")
                                    {
                                        string parentFolder = drvPages["ParentFolderId"].ToString();
                                        if (!String.IsNullOrEmpty(parentFolder))
                                        {
                                            SPListItem parentSPItem = iList.GetItemById(int.Parse(parentFolder));
                                            iDate = DateTime.Parse(parentSPItem["Created"].ToString());
                                        }
                                    }

                                    blocTitle = linkTitle + "<span class=AEDUitemtitle style='" + HttpUtility.HtmlAttributeEncode(settings.titleStyle) + "'>" + HttpUtility.HtmlEncode(blocTitle) + "</span></a>";
                                    // NEW flag
                                    if (settings.owner._NewFlag && iDate.AddDays(state.newFlagDays) >= DateTime.Today)
                                    {
                                        if (settings.owner.trace) settings.owner.dmp += "<li>Locale ID=" + state.webLCID;
                                        // Major versions above 15 use the sprite-based icon; older
                                        // ones use new.gif from the language folder given by
                                        // state.webLCID.
                                        if (settings.SPVersion > 15)
                                        {
                                            blocTitle += "<span class='ms-newdocument-iconouter'><img class='ms-newdocument-icon' src='/_layouts/15/images/spcommon.png?rev=40' alt='new' title='new'></span>";
                                        }
                                        else
                                        {
                                            blocTitle += "<img src='/_layouts/" + state.webLCID + "/images/new.gif' alt='New' title='New' class='ms-newgif' />";
                                        }
                                    }
                                    blocTitle += "<br/>";

                                    blocPost = blocPost.Replace("&nbsp;", " ");
                                    blocPost = blocPost.Replace("  ", " ");
                                    // Only the first <style> block is removed, and only when a
                                    // closing tag exists after it.
                                    if (blocPost.Contains("<style>"))
                                    {
                                        int stylePos = blocPost.IndexOf("<style>");
                                        int endPos = blocPost.IndexOf("</style>");
                                        if (endPos > 0) blocPost = blocPost.Substring(0, stylePos) + blocPost.Substring(endPos + 8);
                                    }

                                    string pictureSRC = "";
                                    // The embedded picture of a reply comes from its parent
                                    // topic's body. The src is only found when written as
                                    // src="...": "<img alt=\"x\" src=\"/a.png\">" yields "/a.png".
                                    if (settings.showPictures == Pictures.Embedded)
                                    {
                                        string tmpBodyPost;
                                        string parentF;

                                        tmpBodyPost = blocPost;
                                        parentF = drvPages["ParentFolderId"].ToString();
                                        if (!String.IsNullOrEmpty(parentF))
                                        {
                                            int oidparent = int.Parse(parentF);
                                            SPListItem parentSPItem = iList.GetItemById(oidparent);
                                            tmpBodyPost = parentSPItem["Body"].ToString();
                                        }
                                        int iImgPos = tmpBodyPost.ToLower().IndexOf("<img ");
                                        if (iImgPos >= 0)
                                        {
                                            int endImgPos = tmpBodyPost.IndexOf(">", iImgPos + 1);
                                            if (endImgPos > 0)
                                            {
                                                pictureSRC = tmpBodyPost.Substring(iImgPos, endImgPos - iImgPos);
                                                iImgPos = pictureSRC.IndexOf("src=");
                                                if (iImgPos > 0)
                                                {
                                                    endImgPos = pictureSRC.IndexOf("\"", iImgPos + 5);
                                                    if (endImgPos > 0)
                                                    {
                                                        pictureSRC = pictureSRC.Substring(iImgPos + 5, endImgPos - iImgPos - 5);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // A hidden body or a negative limit empties the body, so only
                                    // the title and footer remain.
                                    if (!settings.owner._ShowBody || settings.more < 0)
                                        blocPost = "";
                                    else
                                    {
                                        if (settings.owner._SuppressHtml) blocPost = Regex.Replace(blocPost, "<[^>]*>", string.Empty);
                                        string[] words = blocPost.Split(' ');
                                        // In word mode the body is cut only when it has more words
                                        // than the limit: with a limit of 3, "a b c d" becomes "a
                                        // b c... " followed by the read-more link, while "a b c"
                                        // is left as is.
                                        if (words.Length > settings.more && settings.owner._SuppressHtml)
                                        {
                                            blocPost = "";
                                            for (int c = 0; c < settings.more; c++)
                                            {
                                                blocPost += words[c];
                                                if (c < (settings.more - 1)) blocPost += " ";
                                            }
                                            blocPost = blocPost + "... " + linkTitle + settings.owner._MoreText + "</a>";
                                        }
                                        else if (blocPost.Length > settings.more && !settings.owner.SuppressHtml)
                                        {
                                            string ShortText = "";
                                            if (settings.more > 0)
                                            {
                                                // The rich text wrapper div is removed, and a
                                                // leading <p> has its first closing </p> and its
                                                // opening three characters stripped, so the first
                                                // paragraph runs inline after the title.
                                                if (blocPost.StartsWith("<div class=\"ExternalClass"))
                                                {
                                                    int pos1 = blocPost.IndexOf(">");
                                                    blocPost = blocPost.Substring(pos1 + 1);
                                                    pos1 = blocPost.LastIndexOf("</div>");
                                                    blocPost = blocPost.Substring(0, pos1);
                                                    if (blocPost.StartsWith("<p>"))
                                                    {
                                                        pos1 = blocPost.IndexOf("</p>");
                                                        if (pos1 > 0)
                                                        {
                                                            blocPost = blocPost.Substring(0, pos1) + blocPost.Substring(pos1 + 4);
                                                            blocPost = blocPost.Substring(3);
                                                        }
                                                    }
                                                }
                                                if (settings.owner.trace) settings.owner.dmp += "<br>Body=" + blocPost.Replace("<", "[").Replace(">", "]");
                                                // "[eof]" is appended before truncating: if it
                                                // survives, TruncateHtml cut nothing and the marker
                                                // is dropped without a link; otherwise the marker
                                                // becomes "... " plus the read-more link. With a
                                                // limit of 0, ShortText stays empty and the body is
                                                // rendered empty.
                                                ShortText = settings.owner.TruncateHtml(blocPost + "[eof]", settings.more);
                                                if (settings.owner.trace) settings.owner.dmp += "<br>Trunc=" + ShortText.Replace("<", "[").Replace(">", "]");
                                            }
                                            if (ShortText.EndsWith("[eof][[more]]"))
                                            {
                                                blocPost = ShortText.Replace("[eof][[more]]", "");
                                            }
                                            else
                                            {
                                                blocPost = ShortText.Replace("[[more]]", "... " + linkTitle + settings.owner._MoreText + "</a>");
                                            }
                                            blocPost = blocPost.Replace("[eof]", "");
                                            // TruncateHtml emits "</br>" for each open "<br>" it
                                            // closes; those are removed here.
                                            blocPost = blocPost.Replace("</br>", "");
                                        }
                                    }

                                    //Get user image, account and email
                                    string pUser = drvPages["Author"].ToString();
                                    string userAccount = "";

                                    // The author=Originator option shows the topic's creator on
                                    // replies instead of the reply's own author.
                                    if (settings.authorField == "Originator")
                                    {
                                        string itemFolderID = drvPages["ParentFolderId"].ToString();
                                        if (!String.IsNullOrEmpty(itemFolderID))
                                        {
                                            SPListItem oriSPItem = iList.GetItemById(int.Parse(itemFolderID));
                                            pUser = oriSPItem["Created By"].ToString();
                                        }
                                    }

                                    if (settings.owner.trace) settings.owner.dmp += "<li>Author=" + HttpUtility.HtmlEncode(pUser);
                                    // get User ID
                                    string[] userArray = pUser.Split(';');
                                    int userID = int.Parse(userArray[0]);
                                    string userName = userArray[1].Substring(1);
                                    string email = "";

                                    string AECSSClass = "AEDUitem";
                                    // The reply class contains a space, so it is quoted here as a
                                    // whole attribute value.
                                    if (blankTitle) AECSSClass = "'AEDUitem AEDUreply'";
                                    string myItem = "<table class=" + AECSSClass + " width=100% cellpadding=0 cellspacing=0 style='" + HttpUtility.HtmlAttributeEncode(settings.itemStyle) + "'><tr>";

                                    string myIndent = "";
                                    // In threaded view a reply is padded by its level times the
                                    // indentation option, so level 2 with the default 25 gives
                                    // 50px; its title is cleared when it belongs to the same topic
                                    // as the last original post.
                                    if (blankTitle && settings.owner._ShowPosts == Posts.threaded)
                                    {
                                        myIndent = "padding-left:" + indent * settings.indentation + "px;";
                                        if (settings.owner.trace) settings.owner.dmp += "<li>tit=" + topicTitle + "|" + state.threadTitle;
                                        if (topicTitle == state.threadTitle)
                                        {
                                            blocTitle = "";
                                        }
                                    }
                                    int picH = settings.owner._ThumbnailHeight;
                                    int iconH = 32;
                                    // Replies in thread view get smaller pictures and icons: a
                                    // 50px thumbnail becomes 40 and the icon 24 instead of 32.
                                    if (state.threadView) { if (blankTitle) { picH = (picH * 4) / 5; iconH = 24; } }
                                    if (settings.showPictures == Pictures.DiscussionIcon)
                                    {
                                        myItem += "<td class=AEDUpicture rowspan=2 valign=top style='" + myIndent + "width:" + picH + "px'>";
                                        myItem += "<img style='padding:2px;" + HttpUtility.HtmlAttributeEncode(settings.pictureStyle) + "' width=" + iconH + " src='" + state.imagePath + "LanroNo/DiscussIcon.png'></td>";
                                    }
                                    else
                                    {
                                        if (settings.showPictures == Pictures.Author)
                                        {
                                            //get User picture URL
                                            try
                                            {
                                                pictureURL = "";
                                                string atcontrol = "";
                                                // On versions after 14 with userPhoto on, the user's
                                                // login and e-mail come from the site users and the
                                                // photo URL is built below. Otherwise the user info
                                                // list is read with elevation and cached as
                                                // "picture|email" under a per-user, per-collection
                                                // key.
                                                if (settings.SPVersion > 14 && settings.userPhoto)
                                                {
                                                    SPUser oUser = myWeb.SiteUsers.GetByID(userID);
                                                    userAccount = oUser.LoginName;
                                                    email = oUser.Email;
                                                    if (settings.owner.trace) settings.owner.dmp += "<br>UserInfo=" + HttpUtility.HtmlEncode(userAccount + "|" + email);
                                                }
                                                else
                                                {
                                                    cacheKey = "AEDRUser" + userID + siteColl;

                                                    if (HttpContext.Current.Cache[cacheKey] == null || cacheDuration == 0)
                                                    {
                                                        string siteUrl = SPContext.Current.Web.Url;

                                                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                                                        {
                                                            //Get the Picture
                                                            if (siteColl == "current")
                                                            {
                                                                using (SPSite mySite = new SPSite(siteUrl))
                                                                using (SPWeb myWebRoot = mySite.OpenWeb())
                                                                {
                                                                    SPList siteUsers = myWebRoot.SiteUserInfoList;
                                                                    SPListItem userItem = siteUsers.Items.GetItemById(userID);
                                                                    pictureURL = (string)userItem["Picture"];
                                                                    email = (string)userItem["EMail"];
                                                                }
                                                            }
                                                            else
                                                            {
                                                                using (SPWeb myWebRoot = state.mySite.OpenWeb())
                                                                {
                                                                    SPList siteUsers = myWebRoot.SiteUserInfoList;
                                                                    SPListItem userItem = siteUsers.Items.GetItemById(userID);
                                                                    pictureURL = (string)userItem["Picture"];
                                                                    email = (string)userItem["EMail"];
                                                                }
                                                            }
                                                        });

                                                        if (cacheDuration > 0)
                                                        {
                                                            HttpContext.Current.Cache.Insert(cacheKey, pictureURL + "|" + email, null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);
                                                            if (settings.owner.trace) settings.owner.dmp += "<li>User Data added to cache:" + userID;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        string uc = (string)HttpContext.Current.Cache[cacheKey];
                                                        int iPosUC = uc.IndexOf("|");
                                                        if (iPosUC > 0)
                                                        {
                                                            pictureURL = uc.Substring(0, iPosUC);
                                                            email = uc.Substring(iPosUC + 1);
                                                        }
                                                        if (settings.owner.trace)
                                                        {
                                                            settings.owner.dmp += "<li>fetched User Data from cache for user " + cacheKey + "=" + HttpUtility.HtmlEncode(uc);
                                                        }
                                                    }
                                                }

                                                if (settings.userPhoto)
                                                {
                                                    if (!string.IsNullOrEmpty(email) && settings.useAccountEmail)
                                                    {
                                                        // The photo URL ends with the e-mail when
                                                        // useaccountemail is on and an e-mail exists,
                                                        // otherwise with the login name after its last
                                                        // claims prefix ending in '|'.
                                                        pictureURL = settings.userPhotoPath + email;
                                                    }
                                                    else
                                                    if (!settings.useAccountEmail)
                                                    {
                                                        string uacc = userAccount;
                                                        if (uacc.Contains("|"))
                                                        {
                                                            int pos1 = uacc.IndexOf("|");
                                                            uacc = uacc.Substring(pos1 + 1);
                                                        }
                                                        pictureURL = settings.userPhotoPath + uacc;
                                                    }
                                                }

                                                if (!String.IsNullOrEmpty(pictureURL))
                                                {
                                                    // Picture fields hold "url, description", so
                                                    // everything from the first comma is dropped; the
                                                    // user name becomes the image tooltip only for a
                                                    // real picture.
                                                    int descriptionPos = pictureURL.IndexOf(",");
                                                    if (descriptionPos > 0)
                                                        pictureURL = pictureURL.Substring(0, descriptionPos);
                                                    atcontrol = userName;
                                                }
                                                else
                                                if (!string.IsNullOrEmpty(settings.owner._DefaultThumbnail))
                                                {
                                                    pictureURL = settings.owner._DefaultThumbnail;
                                                }
                                                else
                                                {
                                                    pictureURL = "/_layouts/images/person.gif";
                                                    // Versions before 15 use an avatar image embedded in
                                                    // the assembly instead of the layouts image.
                                                    if (settings.SPVersion < 15)
                                                    {
                                                        pictureURL = settings.owner.Page.ClientScript.GetWebResourceUrl(settings.owner.GetType(), "LanroNo.avatar.gif");
                                                    }
                                                }
                                                myItem += "<td class=AEDUpicture rowspan=2 valign=top style='" + myIndent + "width:" + picH + "px'>";
                                                myItem += "<img style='" + HttpUtility.HtmlAttributeEncode(settings.imageStyle) + "padding:2px;" + HttpUtility.HtmlAttributeEncode(settings.pictureStyle) + "' width=" + picH + " src='" + HttpUtility.HtmlAttributeEncode(pictureURL) + "' title='" + HttpUtility.HtmlAttributeEncode(atcontrol) + "'></td>";

                                            }
                                            catch (Exception ex)
                                            {
                                                // A failure while building the picture cell only
                                                // affects this cell; the message goes into lit,
                                                // which the rows are appended to later, so it shows
                                                // above the list.
                                                settings.owner.lit += "<td><b>" + ex.Message + "</b></td>";
                                            }

                                        }
                                        else
                                        if (settings.showPictures == Pictures.Embedded)
                                        {
                                            if (String.IsNullOrEmpty(pictureSRC) && !String.IsNullOrEmpty(settings.owner._DefaultThumbnail)) pictureSRC = settings.owner._DefaultThumbnail;
                                            if (!String.IsNullOrEmpty(pictureSRC))
                                            {
                                                myItem += "<td class=AEDUpicture rowspan=2 valign=top style='" + myIndent + "width:" + picH + "px'>";
                                                myItem += "<img style='" + HttpUtility.HtmlAttributeEncode(settings.imageStyle) + "padding:2px;" + HttpUtility.HtmlAttributeEncode(settings.pictureStyle) + "' width=" + picH + " src='" + pictureSRC + "'></td>";
                                            }
                                        }
                                        else
                                        if (settings.showPictures == Pictures.SiteIcon)
                                        {
                                            string siteLogo = iSite.SiteLogoUrl;
                                            if (!String.IsNullOrEmpty(siteLogo))
                                            {
                                                myItem += "<td class=AEDUpicture rowspan=2 valign=top style='" + myIndent + "width:" + picH + "px'>";
                                                myItem += "<img style='" + HttpUtility.HtmlAttributeEncode(settings.imageStyle) + "padding:2px;" + HttpUtility.HtmlAttributeEncode(settings.pictureStyle) + "' width=" + picH + " src='" + siteLogo + "'></td>";
                                            }
                                        }
                                        else
                                        if (settings.showPictures == Pictures.none && !String.IsNullOrEmpty(myIndent))
                                        {
                                            myItem += "<td class=AEDUpicture rowspan=2 valign=top style='" + myIndent + "width:1px'>";
                                        }
                                    }

                                    if (!String.IsNullOrEmpty(settings.icon))
                                    {
                                        int iconV = 4;
                                        // A plain icon value is written as raw HTML unless it came
                                        // from the query string, in which case it is encoded.
                                        // "fa-" values become an icon font element; "ma-" values
                                        // use the text after the prefix as the material icon name
                                        // with the size raised by 5, so 22 becomes 27.
                                        string icon = settings.optionsFromUrl ? HttpUtility.HtmlEncode(settings.icon) : settings.icon;
                                        if (settings.icon.StartsWith("fa-"))
                                        {
                                            icon = "<i class='fa " + HttpUtility.HtmlAttributeEncode(settings.icon) + "' style='font-size:" + settings.iconSize + "px;color:" + HttpUtility.HtmlAttributeEncode(settings.iconColor) + "'></i>";
                                        }
                                        else
                                        if (settings.icon.StartsWith("ma-"))
                                        {
                                            icon = "<i style='color:" + HttpUtility.HtmlAttributeEncode(settings.iconColor) + ";font-size:" + (settings.iconSize + 5) + "px' class='material-icons'>" + HttpUtility.HtmlEncode(settings.icon.Substring(3)) + "</i>";
                                            iconV = 3;
                                        }
                                        myItem += "<td valign=top style='width:32px;padding-top:" + iconV + "px'>" + icon + "</td>";
                                    }
                                    string itemPadding = "3px 5px 0 5px";
                                    // With no picture column the body loses its side padding so
                                    // text lines up with the web part edge.
                                    if (settings.showPictures == Pictures.none)
                                    {
                                        itemPadding = "0 0 2px 0";
                                    }
                                    myItem += "<td class=AEDUbody valign=top style='padding:" + itemPadding + ";" + HttpUtility.HtmlAttributeEncode(settings.bodyStyle) + "'>" + blocTitle + blocPost + "</td></tr>";

                                    string myFooter = "";
                                    string extras = "";
                                    if (!String.IsNullOrEmpty(state.extraColumn))
                                    {
                                        for (int cle = 0; cle < state.extraColumns.Length; cle++)
                                        {
                                            if (drvPages[state.extraColumns[cle]] != null)
                                            {
                                                string extraColumnValue = drvPages[state.extraColumns[cle]].ToString();
                                                // A "string;#x" value keeps ";#x" after
                                                // Substring(6), and that leftover ";#" is removed
                                                // when the value is appended.
                                                if (extraColumnValue.StartsWith("string;")) extraColumnValue = extraColumnValue.Substring(6);
                                                if (!String.IsNullOrEmpty(extraColumnValue))
                                                {
                                                    if (settings.owner.trace)
                                                    {
                                                        settings.owner.dmp += "<li>Extra Column=" + extraColumnValue;
                                                    }
                                                    // Lookup values such as "3;#Text" keep only the text
                                                    // after the first ";#".
                                                    int iSep = extraColumnValue.IndexOf(";#");
                                                    if (iSep > 0) extraColumnValue = extraColumnValue.Substring(iSep + 2);
                                                    if (!String.IsNullOrEmpty(extras)) extras += " | ";
                                                    // On version 15 and later likes show as an icon
                                                    // before the count; earlier versions print "1 Like"
                                                    // or "N Likes".
                                                    if (state.extraColumns[cle] == "LikesCount")
                                                    {
                                                        if (settings.SPVersion >= 15)
                                                        {
                                                            extraColumnValue = "<IMG src='/_layouts/15/images/LikeFull.11x11x32.png' title='Likes'> " + extraColumnValue;
                                                        }
                                                        else
                                                        {
                                                            if (extraColumnValue == "1")
                                                                extraColumnValue = extraColumnValue + " Like";
                                                            else
                                                                extraColumnValue = extraColumnValue + " Likes";
                                                        }
                                                    }
                                                    // URL values of the form "url,label" become a link
                                                    // with the label as text; "http:" values become
                                                    // links even without a comma, "https:" ones only
                                                    // with one.
                                                    if (extraColumnValue.StartsWith("http:") || (extraColumnValue.StartsWith("https:") && extraColumnValue.Contains(",")))
                                                    {
                                                        string extraColumnName = extraColumnValue;
                                                        int iPos1 = extraColumnValue.IndexOf(",");
                                                        if (iPos1 >= 0)
                                                        {
                                                            extraColumnName = extraColumnValue.Substring(iPos1 + 1);
                                                            extraColumnValue = extraColumnValue.Substring(0, iPos1);
                                                        }

                                                        extraColumnValue = "<a href='" + extraColumnValue + "'>" + extraColumnName + "</a>";
                                                    }
                                                    // With a format, a value that parses as a date is
                                                    // formatted as a DateTime, so "{0:d}" prints a short
                                                    // date; other values are formatted as plain strings.
                                                    if (!String.IsNullOrEmpty(state.extraFormat[cle]))
                                                    {
                                                        DateTime iDateVal;
                                                        if (DateTime.TryParse(extraColumnValue, out iDateVal))
                                                        {
                                                            extraColumnValue = string.Format(state.extraFormat[cle], iDateVal);
                                                            if (settings.owner.trace) settings.owner.dmp += "<br>Extra Format:" + state.extraFormat[cle] + "=" + extraColumnValue;
                                                        }
                                                        else
                                                        {
                                                            extraColumnValue = string.Format(state.extraFormat[cle], extraColumnValue);
                                                        }
                                                    }
                                                    extras = extras + extraColumnValue.Replace(";#", "");
                                                }
                                            }
                                        }
                                        // Extras go at the start of the footer unless extrasright
                                        // is set, in which case they are added after the reply
                                        // count.
                                        if (!settings.extrasRight)
                                            myFooter += extras;
                                    }

                                    if (settings.owner._ShowAuthor)
                                    {
                                        if (myFooter != "") myFooter += " | ";
                                        if (settings.owner._ShowPresence)
                                        {
                                            // Older versions use a presence image whose onload
                                            // handler is given the author's e-mail; version 15 and
                                            // later use the newer presence markup with a per-row
                                            // ID built from state.count.
                                            string img = "<span><img border=0 height=\"12\" src=\"/_layouts/images/imnhdr.gif\" onload=\"IMNRC('" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(email)) + "')\" ShowOfflinePawn=\"1\" alt=\"presence info\" id=\"AEDU_pawn" + state.count + "_" + HttpUtility.HtmlAttributeEncode(email) + "\" >&nbsp;</span>";
                                            if (settings.SPVersion >= 15)
                                            {
                                                img = "<span class='ms-imnSpan'><a class='ms-imnlink ms-spimn-presenceLink' onclick='IMNImageOnClick(event);return false;' href='#'><span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'><img name='imnmark' title='' class='ms-spimn-img ms-spimn-presence-offline-10x10x32' id='imn_" + state.count + ",type=smtp' alt='Offline' src='/_layouts/15/images/spimn.png' sip='" + HttpUtility.HtmlAttributeEncode(email) + "' showofflinepawn='1'></span></a></span>";
                                            }
                                            myFooter += img;
                                        }
                                        myFooter += HttpUtility.HtmlEncode(userName);
                                    }
                                    if (settings.owner._ShowSiteName)
                                    {
                                        if (myFooter != "") myFooter += " | ";
                                        string siteUrl = iList.ParentWebUrl;
                                        // For other site collections the absolute URL of the row's
                                        // web is used, since ParentWebUrl is server-relative.
                                        if (siteColl != "current")
                                        {
                                            siteUrl = iSite.Url;
                                        }
                                        myFooter += "<a href='" + siteUrl + "' title='go to the Site..'>" + iList.ParentWeb.Title + "</a>";
                                    }
                                    if (settings.owner._ShowListName)
                                    {
                                        if (myFooter != "") myFooter += " | ";
                                        if (settings.linkList)
                                        {
                                            myFooter += "<a href='" + state.listAbsUrl + "'>" + iList.Title + "</a>";
                                        }
                                        else
                                        {
                                            myFooter += iList.Title;
                                        }
                                    }
                                    if (settings.owner._ShowDate)
                                    {
                                        if (myFooter != "") myFooter += " | ";
                                        if (settings.owner._ShowTimeDelta)
                                        {
                                            DateTime serverNow = SPUtility.GetServerNow(iSite);
                                            DateTime localNow = iSite.RegionalSettings.TimeZone.UTCToLocalTime(serverNow);
                                            string timeDelta = SPUtility.TimeDeltaAsString(iDate, localNow);
                                            // The relative date helper can return "No Date"; that
                                            // text is shown as "Today" instead.
                                            if (timeDelta == "No Date") timeDelta = "Today";
                                            myFooter += timeDelta;
                                        }
                                        else
                                        {
                                            myFooter += iDate.ToShortDateString() + " " + iDate.ToShortTimeString();
                                        }
                                    }
                                    if (settings.owner._ShowReplies)
                                    {
                                        int nbrReplies = 0;
                                        // The cache key adds the thread index so replies of one
                                        // topic get separate entries. The reply count is the
                                        // number of items in the topic's folder: ParentFolderId
                                        // for replies, the row's own ID for topics.
                                        cacheKey = "AEDRreply" + drvPages["ListId"].ToString() + drvPages["ID"].ToString() + myThread;
                                        if (HttpContext.Current.Cache[cacheKey] == null || cacheDuration == 0)
                                        {
                                            string parentFolder = drvPages["ParentFolderId"].ToString();
                                            if (settings.owner.trace) settings.owner.dmp += "<li>FolderID=" + parentFolder;
                                            if (String.IsNullOrEmpty(parentFolder)) parentFolder = drvPages["ID"].ToString();
                                            int idParentFolder = int.Parse(parentFolder);
                                            if (settings.owner.trace) settings.owner.dmp += "|" + idParentFolder;
                                            SPFolder fi = iList.GetItemById(idParentFolder).Folder;
                                            SPQuery query = new SPQuery();
                                            query.Folder = fi;
                                            SPListItemCollection listItemCollection = iList.GetItems(query);
                                            nbrReplies = listItemCollection.Count;

                                            if (cacheDuration > 0)
                                            {
                                                HttpContext.Current.Cache.Insert(cacheKey, nbrReplies.ToString(), null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);
                                                if (settings.owner.trace) settings.owner.dmp += "<li>Nbr Replies added to cache:" + myThread;
                                            }
                                        }
                                        else
                                        {
                                            string uc = (string)HttpContext.Current.Cache[cacheKey];
                                            if (settings.owner.trace)
                                            {
                                                settings.owner.dmp += "<li>fetched Nbr Replies from cache:" + myThread + "=" + uc;
                                            }
                                            if (!String.IsNullOrEmpty(uc))
                                                nbrReplies = int.Parse(uc);
                                        }
                                        if (settings.owner.trace) settings.owner.dmp += ";Replies=" + nbrReplies;
                                        // replies=icon shows an image before the number; any other
                                        // value is used as the label, so "Replies" renders
                                        // "Replies: 4".
                                        if (settings.replies == "icon")
                                        {
                                            string replIcon = "/_layouts/images/notescallout.gif";
                                            if (settings.SPVersion < 15)
                                            {
                                                replIcon = settings.owner.Page.ClientScript.GetWebResourceUrl(settings.owner.GetType(), "LanroNo.CommentsIcon.gif");
                                            }
                                            myFooter += " | <nobr><img src='" + replIcon + "' title='Replies'> " + nbrReplies + "</nobr>";
                                        }
                                        else
                                        {
                                            myFooter += " | <nobr>" + HttpUtility.HtmlEncode(settings.replies) + ": " + nbrReplies + "</nobr>";
                                        }
                                    }

                                    if (settings.extrasRight && !String.IsNullOrEmpty(extras))
                                    {
                                        if (myFooter != "") myFooter += " | ";
                                        myFooter += extras;
                                    }

                                    // The footer row is only added when something was written to
                                    // it; its spacer cell keeps the footer aligned with the body
                                    // when an icon column is present.
                                    if (myFooter != "")
                                    {
                                        myItem += "<tr>";
                                        if (!String.IsNullOrEmpty(settings.icon)) myItem += "<td width=25>&nbsp;</td>";
                                        itemPadding = "0 5px 5px 5px";
                                        if (settings.showPictures == Pictures.none)
                                        {
                                            itemPadding = "0 0 8px 0";
                                        }

                                        myItem += "<td valign=bottom><div class=AEDUfooter style='color:#666;padding:" + itemPadding + ";font-size:12px;" + HttpUtility.HtmlAttributeEncode(settings.footerStyle) + "'>" + myFooter + "</div></td></tr>";
                                    }
                                    myItem += "</table>";
                                    state.rows.Add(myItem);

                                    // Keys like "yy-MM-dd-HH-mm-ss|index" sort chronologically as
                                    // strings because every date part is zero-padded; the index
                                    // after '|' tells RenderContents which row to output. Only the
                                    // first 999 rows get a key.
                                    if (state.multipleSiteCollections && state.count < 999)
                                    {
                                        state.rowDates[state.count] = iDate.ToString("yy-MM-dd-HH-mm-ss") + "|" + state.count;
                                    }

                                    // With a single site collection the loop stops at the
                                    // requested count; with several, all matching rows are kept so
                                    // the newest can be picked after sorting.
                                    state.count++;
                                    if (state.count >= settings.nbrPostItems && !state.multipleSiteCollections) break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-render settings snapshot built by RenderContents from properties, query string
        /// values, app settings and Options, then read by SiteCollectionRollup.Process.
        /// </summary>
        private sealed class RenderSettings
        {
            public int nbrPostItems, more;
            public Pictures showPictures;
            public bool detailViewPopup, ctrace, featuredOnTop, linkList, unicodeUrl, optionsFromUrl;
            public string imageStyle, icon, titleStyle, bodyStyle, itemStyle, pictureStyle, footerStyle, dialogWidth, detailView, authorField, dateField;
            public bool extrasRight;
            public int indentation;
            public string userPhotoPath;
            public bool userPhoto;
            public int SPVersion;
            public bool useAccountEmail;
            public string replies;
            public int iconSize;
            public string iconColor;
            public ElviMex owner;
        }
        /// <summary>
        /// Mutable rendering state shared by every Process call of one render. count, rows,
        /// rowDates, shownLists and shownTopics accumulate across site collections, so one-per-list
        /// and one-per-topic dedupe also spans collections.
        /// </summary>
        private sealed class RollupState
        {
            public RenderSettings settings;
            public SPSite mySite;
            public int count;
            public string siteName;
            public ArrayList siteCollections;
            public bool multipleSiteCollections;
            public SPSiteDataQuery query;
            public string extraColumn;
            public string[] extraColumns, extraFormat;
            public string propFilter;
            public bool hasIncludes, threadView;
            public int newFlagDays;
            public string webLCID, newItemUrl, listAbsUrl;
            public bool isListAuthor;
            public string imagePath, pageUrl;
            public ArrayList shownLists, shownTopics;
            public string[] includes;
            public DataView dataView;
            public ArrayList rows;
            public string[] rowDates;
            public string threadTitle;

            /// <summary>
            /// Run with elevated privileges. It lists every site collection of the web application
            /// found at siteName and keeps only their URLs, disposing each SPSite the enumeration
            /// returns.
            /// </summary>
            public void AddWebApplicationSites()
            {
                SPWebApplication webApp = SPWebApplication.Lookup(new System.Uri(siteName));
                foreach (SPSite sitecoll in webApp.Sites)
                {
                    if (settings.owner.trace) settings.owner.dmp += "<li>adding Sitecoll:" + sitecoll.Url;
                    siteCollections.Add(sitecoll.Url);
                    sitecoll.Dispose();
                }
            }
        }
        /// <summary>
        /// Render this Web Part to the output parameter specified.
        /// </summary>
        /// <param name="writer"> The HTML writer to write out to </param>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // A disabled part writes nothing, not even the license message.
            if (isDisabled) return;

            RenderSettings settings = new RenderSettings();
            settings.owner = this;

            settings.nbrPostItems = _NbrItems;
            settings.more = _More;
            settings.showPictures = _ShowPictures;
            settings.detailViewPopup = _DetailViewPopup;

            string myBlogs;
            myBlogs = _IncludeBlogs;
            string opt = _Options;

            // Any "wp" query string value switches to report mode, which forces popups and lets
            // count, more, list, options and pictures values override the stored properties;
            // AEDRshow, set by the show-more link, overrides the count in any mode.
            bool isReport = HttpContext.Current.Request.QueryString["wp"] != null;
            if (HttpContext.Current.Request.QueryString["AEDRshow"] != null)
            {
                settings.nbrPostItems = int.Parse(HttpContext.Current.Request.QueryString["AEDRshow"]);
            }

            if (isReport)
            {
                settings.detailViewPopup = true;

                if (HttpContext.Current.Request.QueryString["count"] != null)
                {
                    settings.nbrPostItems = int.Parse(HttpContext.Current.Request.QueryString["count"]);
                }
                if (HttpContext.Current.Request.QueryString["more"] != null)
                {
                    settings.more = int.Parse(HttpContext.Current.Request.QueryString["more"]);
                }
                if (HttpContext.Current.Request.QueryString["list"] != null)
                {
                    myBlogs = HttpContext.Current.Request.QueryString["list"];
                }
                if (HttpContext.Current.Request.QueryString["options"] != null)
                {
                    opt = HttpContext.Current.Request.QueryString["options"];
                    settings.optionsFromUrl = true;
                }
                if (HttpContext.Current.Request.QueryString["pictures"] != null)
                {
                    string pict = HttpContext.Current.Request.QueryString["pictures"];
                    int iPic = 0;
                    // pictures accepts either the enum number or its name, so "1" and "Author"
                    // both select author photos.
                    if (int.TryParse(pict, out iPic))
                    {
                        settings.showPictures = (Pictures)iPic;
                    }
                    else
                    {
                        settings.showPictures = (Pictures)Enum.Parse(typeof(Pictures), pict);
                    }
                }
            }
            settings.ctrace = false;
            settings.featuredOnTop = false;
            bool rowLimit = false;
            settings.linkList = false;
            settings.imageStyle = "";
            string css = "";
            int showMoreCount = 0;
            string moreText = "show more..";
            settings.unicodeUrl = false;
            int refresh = 0;
            settings.icon = "";
            // Style defaults come from app settings and can be replaced by Options; an empty title
            // style is filled in later from the version and ShowBody.
            settings.titleStyle = ConfigurationSettings.AppSettings["AEDU_TitleStyle"];
            settings.bodyStyle = ConfigurationSettings.AppSettings["AEDU_BodyStyle"];
            settings.itemStyle = _ItemStyle;
            settings.pictureStyle = ConfigurationSettings.AppSettings["AEDU_PictureStyle"];
            settings.footerStyle = ConfigurationSettings.AppSettings["AEDU_FooterStyle"];
            settings.dialogWidth = "";
            settings.detailView = "Flat";
            settings.authorField = "";
            settings.dateField = "";
            settings.extrasRight = false;
            string sortfield = "Created";
            settings.indentation = 25;
            settings.userPhotoPath = "/_layouts/15/userphoto.aspx?size=S&accountname=";
            settings.userPhoto = false;
            // The farm's major build version drives markup choices throughout; userPhoto defaults
            // on from version 15.
            settings.SPVersion = SPFarm.Local.BuildVersion.Major;
            if (settings.SPVersion >= 15)
            {
                settings.userPhoto = true;
            }
            settings.useAccountEmail = false;
            settings.replies = "Replies";
            settings.iconSize = 22;
            settings.iconColor = "#0078D7";

            // Each entry splits at its first '=' into a key and value; keys are case-insensitive,
            // unknown keys are ignored, and a later entry overwrites an earlier one. Both trace
            // and rowlimit set ctrace, so in "trace=2|rowlimit=1" the second entry turns it off
            // again.
            foreach (string op in opt.Split('|'))
            {
                string oo = op;
                string ov = "";
                int posEq = oo.IndexOf("=");
                if (posEq > 0) { ov = oo.Substring(posEq + 1); oo = oo.Substring(0, posEq); }
                switch (oo.ToLower())
                {
                    case "titlestyle":
                        settings.titleStyle = ov;
                        break;
                    case "bodystyle":
                        settings.bodyStyle = ov;
                        break;
                    case "itemstyle":
                        settings.itemStyle = ov;
                        break;
                    case "picturestyle":
                        settings.pictureStyle = ov;
                        break;
                    case "footerstyle":
                        settings.footerStyle = ov;
                        break;
                    case "trace":
                        trace = ov == "1";
                        settings.ctrace = ov == "2";
                        break;
                    case "featuredontop":
                        settings.featuredOnTop = ov == "1";
                        break;
                    case "rowlimit":
                        rowLimit = ov == "1";
                        settings.ctrace = ov == "2";
                        break;
                    case "imageborder":
                        settings.imageStyle = ov;
                        break;
                    case "linklist":
                        settings.linkList = ov == "1";
                        break;
                    case "more":
                        showMoreCount = int.Parse(ov);
                        break;
                    case "moretext":
                        moreText = ov;
                        break;
                    case "unicode":
                        settings.unicodeUrl = ov == "1";
                        break;
                    case "refresh":
                        refresh = int.Parse(ov);
                        break;
                    case "icon":
                        settings.icon = ov;
                        break;
                    case "dialogwidth":
                        int dialogWidthValue;
                        // Only a numeric width is accepted; it is stored as a fragment appended to
                        // the dialog options.
                        if (int.TryParse(ov, out dialogWidthValue))
                            settings.dialogWidth = " ,width:" + dialogWidthValue;
                        break;
                    case "detailview":
                        settings.detailView = ov;
                        break;
                    case "author":
                        settings.authorField = ov;
                        break;
                    case "date":
                        settings.dateField = ov;
                        break;
                    case "extrasright":
                        settings.extrasRight = ov == "1";
                        break;
                    case "sort":
                        sortfield = ov;
                        break;
                    case "indentation":
                        settings.indentation = int.Parse(ov);
                        break;
                    case "userphoto":
                        settings.userPhoto = ov == "1";
                        break;
                    case "useaccountemail":
                        settings.useAccountEmail = ov == "1";
                        break;
                    case "replies":
                        settings.replies = ov;
                        break;
                    case "iconsize":
                        settings.iconSize = int.Parse(ov);
                        break;
                    case "iconcolor":
                        settings.iconColor = ov;
                        break;
                    case "css":
                        css = ov;
                        break;
                }
                dmp += "<li>Option " + HttpUtility.HtmlEncode(oo) + "=" + HttpUtility.HtmlEncode(ov);
            }
            // ctrace additionally turns on ASP.NET page tracing and writes timing points at the
            // start and end of rendering.
            if (settings.ctrace)
            {
                trace = true;
                this.Context.Trace.IsEnabled = true;
                this.Context.Trace.Write("Discussion Rollup", "RenderContents Start");
            }

            int qVersion = SPFarm.Local.BuildVersion.Build;
            if (trace) dmp += "<li>SP Version=" + settings.SPVersion + "|Build=" + qVersion;

            int licOK = 0;
            string AELicenseKey = _LicenseKey;
            string licMsg = "";
            // Key sources are tried in order: the LicenseKey property, the AEDU app setting, the
            // AEWB app setting, and finally a License.txt file found by mapping the layouts path
            // and switching its version folder.
            if (String.IsNullOrEmpty(AELicenseKey)) AELicenseKey = ConfigurationSettings.AppSettings["AEDU"];
            if (String.IsNullOrEmpty(AELicenseKey)) AELicenseKey = ConfigurationSettings.AppSettings["AEWB"];
            if (String.IsNullOrEmpty(AELicenseKey))
            {
                try
                {
                    string rootpath = HttpContext.Current.Server.MapPath(@"~\_layouts");
                    if (settings.SPVersion == 15)
                        rootpath = rootpath.Replace("\\14", "\\15");
                    else if (settings.SPVersion == 16)
                        rootpath = rootpath.Replace("\\14", "\\16");

                    if (trace) dmp += "<br>Feature Folder=" + rootpath;
                    int iFp = rootpath.LastIndexOf("\\");
                    string licFile = rootpath.Substring(0, iFp) + @"\Features\LanroNo\License.txt";
                    if (trace) dmp += "<br>LicFile=" + licFile;
                    StreamReader streamReader = new StreamReader(licFile);
                    AELicenseKey = streamReader.ReadToEnd();
                    if (trace) dmp += "<br>LicKey length=" + AELicenseKey.Length;
                    streamReader.Close();
                }
                catch (Exception ex)
                {
                    if (trace) dmp += "<li>License File Read Error:" + ex.Message;
                }
            }
            // Without any key the evaluation period applies: ten days after InstallDate the
            // message reads "20 days left"; after more than thirty days nothing but the expiry
            // message is rendered.
            if (String.IsNullOrEmpty(AELicenseKey))
            {
                TimeSpan ts = DateTime.Now - this._InstallDate;
                if (ts.Days > 30)
                {
                    licMsg = "30 day Evaluation period has expired!";
                }
                else
                {
                    licOK = 4;
                    licenseInfo = "30 day Evaluation period: " + (30 - ts.Days) + " days left";
                }
            }
            else
            {
                try
                {
                    licenseInfo = "";
                    licMsg = "Invalid License Key";
                    // The key is split on '-'. The prefix and second part must match, three
                    // numeric parts are read, and the sixth part must equal a checksum of them and
                    // the prefix letters; the expiry number is then compared with days elapsed
                    // since a fixed start date. Any parse or index failure ends in "License Key
                    // Error".
                    string[] licPart = AELicenseKey.Split(new char[] { '-' });
                    if (licPart[0] == "AEDU" && ( licPart[1] == "2" || licPart[1] == "3")
                        || licPart[0] == "AEWB")
                    {
                        int iYear = int.Parse(licPart[2]);
                        int expDate = int.Parse(licPart[3]);
                        int expType = int.Parse(licPart[4]);

                        if (settings.SPVersion == 16 && qVersion > 10000 && expDate < 28130 && expType != 11)
                            licMsg = "No valid SP 2019 License Key";
                        else if (settings.SPVersion == 16 && expDate < 27254 && expType != 11)
                            licMsg = "No valid SP 2016 License Key";
                        else
                        {
                            int chk1 = (licPart[0][2] - 'A' + 1) * 1000 + (licPart[0][3] - 'A' + 1);
                            int expSum = (iYear + expDate + expType + chk1) % 999;
                            if (licPart[0] == "AEWB")
                            {
                                expSum = (iYear + expDate) % 99;
                            }
                            if (expSum == int.Parse(licPart[5]))
                            {
                                DateTime dStart = new DateTime(1951, 10, 17);
                                TimeSpan ts = DateTime.Now - dStart;
                                int vnow = ts.Days;
                                if (vnow <= expDate)
                                {
                                    licMsg = "";
                                    licOK = 4;
                                    if (expType == 11)
                                    {
                                        licMsg = "Evaluation copy:" + (expDate - vnow) + " days left";
                                    }
                                }
                                else
                                {
                                    licMsg = "Trial License has expired!";
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    licMsg = "License Key Error";
                }
            }
            // Without a valid license or evaluation the message and link replace the whole output
            // and nothing is queried.
            if (licOK == 0)
            {
                writer.Write(licMsg + "<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5824'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2020 <a href='http://www.vendor.example'>Example Vendor</a>)");
                return;
            }
            try
            {
                RollupState state = new RollupState();
                state.settings = settings;

                state.mySite = null;
                state.count = 0;
                state.siteName = this._SiteName;
                state.siteCollections = new ArrayList();
                state.multipleSiteCollections = false;
                // Site collection entries are gathered first; "current" is only added when
                // SiteName is empty, which is what lets the loop below dispose state.mySite only
                // when SiteName is set.
                if (!String.IsNullOrEmpty(state.siteName))
                {
                    if (state.siteName.EndsWith("*"))
                    {
                        state.multipleSiteCollections = true;
                        state.siteName = state.siteName.Replace("*", "");
                        SPSecurity.RunWithElevatedPrivileges(state.AddWebApplicationSites);
                    }
                    else
                    {
                        string[] sc = state.siteName.Split(';');
                        if (trace) dmp += "<li>Nbr. of Sitecollections:" + sc.Length;
                        for (int i = 0; i < sc.Length; i++)
                        {
                            if (trace) dmp += "<li>adding Sitecoll:" + sc[i];
                            state.siteCollections.Add(sc[i]);
                        }
                        if (sc.Length > 1) state.multipleSiteCollections = true;
                    }
                }
                else
                {
                    state.siteCollections.Add("current");
                }
                // The fixed view fields are the ones Process reads on every row; IsFeatured is
                // added only for sorting featured posts on top.
                state.query = new SPSiteDataQuery();
                state.query.ViewFields = "<FieldRef Name=\"ID\"/>";
                state.query.ViewFields += "<FieldRef Name=\"Title\"/>";
                state.query.ViewFields += "<FieldRef Name='Author' Type='User' Nullable='TRUE' />";
                state.query.ViewFields += "<FieldRef Name='Created' Type='Date' />";
                state.query.ViewFields += "<FieldRef Name='Body' />";
                state.query.ViewFields += "<FieldRef Name='TrimmedBody' />";
                state.query.ViewFields += "<FieldRef Name='ThreadIndex' />";
                state.query.ViewFields += "<FieldRef Name='ParentFolderId' />";
                state.query.ViewFields += "<FieldRef Name='FileRef' />";
                if (settings.featuredOnTop) state.query.ViewFields += "<FieldRef Name='IsFeatured' />";
                state.extraColumn = this._ExtraColumn;
                if (this._ShowLikes)
                {
                    if (!String.IsNullOrEmpty(state.extraColumn)) state.extraColumn += ";";
                    state.extraColumn += "LikesCount";
                }
                // Each extra column name is normalized in place so Process reads the same name the
                // query returned; extraFormat stays null for entries without a pattern.
                state.extraColumns = state.extraColumn.Split(';');
                state.extraFormat = new string[9];
                for (int cle = 0; cle < state.extraColumns.Length; cle++)
                {
                    string xc = state.extraColumns[cle];
                    if (!String.IsNullOrEmpty(xc))
                    {
                        if (trace)
                        {
                            dmp += "<li>Extra Column " + cle + "=" + xc;
                        }
                        if (xc.Contains(":") && xc.Contains("{"))
                        {
                            int posc = xc.IndexOf(":");
                            state.extraFormat[cle] = xc.Substring(posc + 1);
                            xc = xc.Substring(0, posc);
                            if (trace) dmp += "|format=" + state.extraFormat[cle];
                        }
                        xc = xc.Replace(" ", "_x0020_");
                        state.query.ViewFields += "<FieldRef Name='" + xc + "' Nullable='TRUE' />";
                        state.extraColumns[cle] = xc;
                    }
                }
                state.propFilter = this._PropertyFilter;
                // Each [Name] is replaced by Name and added to the view fields until no '[' or no
                // ']' remains: "[Status]='Open'" becomes "Status='Open'" with Status queried.
                if (!String.IsNullOrEmpty(this._PropertyFilter) && this._PropertyFilter.Contains("["))
                {
                    int pos1 = 0;
                    do
                    {
                        pos1 = state.propFilter.IndexOf("[");
                        if (pos1 >= 0)
                        {
                            int pos2 = state.propFilter.IndexOf("]");
                            if (pos2 > 0)
                            {
                                string ec = state.propFilter.Substring(pos1 + 1, pos2 - pos1 - 1);
                                if (trace) dmp += "<li>Extra column=" + ec;
                                state.propFilter = state.propFilter.Replace("[" + ec + "]", ec);
                                state.query.ViewFields += "<FieldRef Name='" + ec + "' />";
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    while (pos1 >= 0);
                }
                state.hasIncludes = !String.IsNullOrEmpty(myBlogs);
                bool hasList = false;
                // Only the first bracket token is replaced: [filter] takes the connected field
                // value and any other name a query string value, which is null when absent.
                if (myBlogs.Contains("["))
                {
                    int pos1 = myBlogs.IndexOf("[");
                    int pos2 = myBlogs.IndexOf("]", pos1 + 1);
                    if (pos2 > 0)
                    {
                        string varn = myBlogs.Substring(pos1 + 1, pos2 - pos1 - 1);
                        string ec = "";
                        if (varn == "filter")
                        {
                            ec = myFieldValue;
                        }
                        else
                        {
                            ec = HttpContext.Current.Request.QueryString[varn];
                        }
                        myBlogs = myBlogs.Replace("[" + varn + "]", ec);
                    }
                }
                else
                if (myBlogs.StartsWith("http"))
                {
                    // A URL is resolved to its list's ID so the query below targets just that
                    // list.
                    using (SPSite siteLists = new SPSite(myBlogs))
                    using (SPWeb targetWeb = siteLists.OpenWeb())
                    {
                        SPList targetList = targetWeb.GetList(myBlogs);
                        myBlogs = targetList.ID.ToString();
                        hasList = true;
                        if (trace) dmp += "<li>Single List=" + myBlogs;
                    }
                }
                if (state.hasIncludes)
                {
                    // Explicit list IDs come as "%7B...%7D" entries; braces are removed and "%2D"
                    // becomes '-'. Such queries turn off rule checking in Process; otherwise the
                    // query covers list template 108 and Process applies the rules per row.
                    if (myBlogs.StartsWith("%7B") || hasList)
                    {
                        string strLists = "";
                        string[] ary = myBlogs.Split(';');
                        foreach (string bid in ary)
                        {
                            string oneList;
                            oneList = bid;
                            oneList = oneList.Replace("%7B", "");
                            oneList = oneList.Replace("%7D", "");
                            oneList = oneList.Replace("%2D", "-");
                            if (trace) dmp += "<li>List ID=" + HttpUtility.HtmlEncode(oneList);
                            strLists += "<List ID=\"" + oneList + "\" />";

                        }
                        state.query.Lists = "<Lists>" + strLists + "</Lists>";
                        state.hasIncludes = false;
                    }
                    else
                    {
                        state.query.Lists = "<Lists ServerTemplate=\"108\"/>";
                    }
                }
                else
                {
                    state.query.Lists = "<Lists ServerTemplate=\"108\"/>";
                }
                if (this._SubsitesOnly)
                {
                    state.query.Webs = "<Webs Scope=\"Recursive\"/>";
                }
                else
                {
                    state.query.Webs = "<Webs Scope=\"SiteCollection\"/>";
                }
                // The row limit is only passed to the query with rowlimit=1, so by default every
                // matching row is fetched and Process stops at the count.
                if (settings.nbrPostItems > 0)
                {
                    if (rowLimit) state.query.RowLimit = (uint)settings.nbrPostItems;
                }
                string myQuery = "<OrderBy>";
                if (settings.featuredOnTop)
                {
                    myQuery += "<FieldRef Name='IsFeatured' Ascending='False' />";
                }
                // Threaded view sorts by ThreadIndex and then Created ascending, so replies follow
                // their topic; other modes sort newest first by the sort option, which defaults to
                // Created.
                state.threadView = _ShowPosts == Posts.threaded;
                if (state.threadView)
                {
                    myQuery += "<FieldRef Name='ThreadIndex' Ascending='True' />";
                    myQuery += "<FieldRef Name='Created' Ascending='True' />";
                }
                else
                {
                    myQuery += "<FieldRef Name='" + sortfield + "' Ascending='False' />";
                }
                state.query.Query = myQuery + "</OrderBy>";
                if (trace) dmp += "<li>CAML=" + myQuery.Replace("<", "[").Replace(">", "]");

                state.newFlagDays = 3;
                string newFlag = System.Configuration.ConfigurationSettings.AppSettings["AE_NewFlag"];
                if (!string.IsNullOrEmpty(newFlag))
                    state.newFlagDays = int.Parse(newFlag);
                // The AE_LCID app setting overrides the web's language ID used in the older
                // new-icon image path.
                state.webLCID = SPContext.Current.Web.Language.ToString();
                string AELCID = System.Configuration.ConfigurationSettings.AppSettings["AE_LCID"];
                if (!string.IsNullOrEmpty(AELCID))
                    state.webLCID = AELCID;
                state.newItemUrl = "";
                state.listAbsUrl = "";
                state.isListAuthor = false;
                if (string.IsNullOrEmpty(settings.titleStyle))
                {
                    if (settings.SPVersion < 15)
                    {
                        settings.titleStyle = "font-weight:bold";
                    }
                    else if (_ShowBody)
                    {
                        settings.titleStyle = "font-size:14px;text-transform:uppercase";
                    }
                    else
                    {
                        settings.titleStyle = "font-size:15px";
                    }
                }
                state.imagePath = @"/_layouts/images/";
                if (settings.SPVersion >= 15)
                {
                    state.imagePath = @"/_layouts/15/images/";
                }
                state.pageUrl = HttpContext.Current.Request.Url.PathAndQuery;
                state.shownLists = new ArrayList();
                state.shownTopics = new ArrayList();
                state.includes = myBlogs.ToLower().Split(';');
                state.dataView = null;
                if (settings.ctrace) this.Context.Trace.Write("Discussion Rollup", "OpenWeb");
                state.rows = new ArrayList();
                state.rowDates = new string[999];
                state.threadTitle = "";

                SiteCollectionRollup rollup = new SiteCollectionRollup();
                rollup.state = state;
                rollup.settings = settings;
                // Each collection is processed with elevated privileges; the SPSite opened for a
                // named collection is disposed right after its run.
                foreach (string siteColl in state.siteCollections)
                {
                    rollup.siteColl = siteColl;
                    if (trace) dmp += "<hr>processing Sitecoll:" + siteColl;

                    SPSecurity.RunWithElevatedPrivileges(rollup.Process);

                    if (!String.IsNullOrEmpty(state.siteName))
                    {
                        state.mySite.Dispose();
                    }
                }
                // Sorting ascending and then reversing puts the newest keys first and the null
                // slots of the 999-entry array last.
                if (state.multipleSiteCollections)
                {
                    Array.Sort(state.rowDates);
                    Array.Reverse(state.rowDates);
                }
                // Caps output to the requested count; with several collections the rows were all
                // collected and the newest come from rowDates.
                if (state.count > settings.nbrPostItems) state.count = settings.nbrPostItems;
                for (int c = 0; c < state.count; c++)
                {
                    if (!state.multipleSiteCollections)
                        lit += state.rows[c].ToString();
                    else
                    {
                        int dPos = state.rowDates[c].IndexOf("|");
                        int iP = int.Parse(state.rowDates[c].Substring(dPos + 1));
                        lit += state.rows[iP].ToString();
                    }

                }
                if (!String.IsNullOrEmpty(this._Header))
                {
                    lit = _Header + lit;
                }
                if (!string.IsNullOrEmpty(this._Footer))
                {
                    string ft = this._Footer;
                    ft = ft.Replace("{date}", string.Format("{0:d}", DateTime.Today));
                    ft = ft.Replace("{time}", string.Format("{0:T}", DateTime.Now));
                    lit += ft;
                }
                // The show-more link adds AEDRshow to the current URL and is left out once that
                // parameter is present, so the list expands only once.
                if (showMoreCount > 0 && HttpContext.Current.Request.QueryString["AEDRshow"] == null)
                {
                    lit += " <a href='" + HttpUtility.HtmlAttributeEncode(state.pageUrl) + (state.pageUrl.Contains("?") ? "&amp;" : "?") + "AEDRshow=" + showMoreCount + "'>" + HttpUtility.HtmlEncode(moreText) + "</a>";
                }
                // [addnewitem] or [addnewitem:Text] anywhere in the output becomes a new-post link
                // for the last shown list, opened in a dialog from version 14; when the user
                // cannot add items there, the token is removed.
                if (lit.Contains("[addnewitem"))
                {
                    string newItem = "";
                    string niParam = "";
                    string niJS = "javascript:NewItem('" + state.newItemUrl + "', true);javascript:return false;\" target='_self'";
                    string niURL = state.newItemUrl;
                    if (settings.SPVersion >= 14)
                    {
                        niJS = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + state.newItemUrl + "', title:'New Post', dialogReturnValueCallback: function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\"";
                        niURL = "#";
                    }
                    string niText = "add new item..";
                    if (lit.Contains("[addnewitem:"))
                    {
                        int ci = lit.IndexOf("[addnewitem:");
                        int ei = lit.IndexOf("]", ci + 1);
                        niText = lit.Substring(ci + 12, ei - ci - 12);
                        niParam = ":" + niText;
                    }
                    if (state.isListAuthor)
                    {
                        newItem = "<a class='ms-addnew' ID='idHomePageNewLink' href='" + niURL + "' onclick=\"" + niJS + ">" + niText + "</a>";
                    }
                    lit = lit.Replace("[addnewitem" + niParam + "]", newItem);
                }
                // [viewall] or [viewall:Text] becomes a link that opens the last shown list in a
                // dialog; it is left untouched before version 14.
                if (lit.Contains("[viewall") && settings.SPVersion >= 14)
                {
                    string viewText = "view all posts..";
                    string viewParm = "";
                    if (lit.Contains("[viewall:"))
                    {
                        int vi = lit.IndexOf("[viewall:");
                        int ei = lit.IndexOf("]", vi + 1);
                        viewText = lit.Substring(vi + 9, ei - vi - 9);
                        viewParm = ":" + viewText;
                    }
                    string niJS = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + state.listAbsUrl + "', title:'Discussion'})}tdql1();";
                    lit = lit.Replace("[viewall" + viewParm + "]", "<a class='ms-addnew' href='#' onclick=\"" + niJS + "\">" + viewText + "</a>");
                }
                if (state.count == 0)
                {
                    lit += "No items found.";
                }
            }
            catch (Exception ex)
            {
                // Any error in the rollup replaces all collected output with its message; the
                // stack trace only goes to dmp.
                lit = "Error: " + ex.Message;
                if (trace) dmp += "<br>Error: " + ex.StackTrace;
            }

            // Adds a script that reloads the page after refresh minutes, so refresh=5 waits 300000
            // ms.
            if (refresh > 0)
            {
                DUInstanceCounter++;
                int nDU = DUInstanceCounter % 100;
                lit += "<script type=\"text/javascript\">\n";
                lit += "function AEDUpageReload" + nDU + "() {\n";
                lit += "  u = location.href;";
                lit += "  location.href = u;";
                lit += "}\n";
                lit += "setTimeout(\"AEDUpageReload" + nDU + "();\"," + (refresh * 60000) + ");\n";
                lit += "</script>\n";
            }
            // Loads the dialog script on demand so the popup and dialog links work on pages that
            // do not already include it.
            if (settings.SPVersion >= 15)
            {
                lit += "<script type=\"text/javascript\">\n";
                lit += "SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n";
                lit += "</script>\n";
            }
            if (settings.ctrace)
                this.Context.Trace.Write("Discussion Rollup", "RenderContents End");
            // "<" in the css option is written as the CSS escape "\3C " so the value cannot end
            // the style element early.
            if (!string.IsNullOrEmpty(css))
                lit += "<style>" + css.Replace("<", "\\3C ") + "</style>";

            writer.Write(lit);

            if (trace)
            {
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + dmp + "</ul>");
            }
        }

        public ElviMex()
        {
        }

        /// <summary>
        /// Numeric values accepted by the pictures query string: none is 0, Author 1, Embedded 2,
        /// SiteIcon 3 and DiscussionIcon 4.
        /// </summary>
        public enum Pictures
        {
            none,
            Author,
            Embedded,
            SiteIcon,
            DiscussionIcon
        }

        /// <summary>
        /// Modes read by Process: all shows every row, most_recent_per_topic_only keeps the first
        /// row per topic, original_topics_only skips replies, and threaded sorts by thread and
        /// indents replies.
        /// </summary>
        public enum Posts
        {
            all,
            most_recent_per_topic_only,
            original_topics_only,
            threaded
        }
    }
}
