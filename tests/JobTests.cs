/*
 * Renders the example page's rollup web part with given attribute text and query strings, and
 * checks the resulting HTML as plain text. The static Site.Render takes the part's attributes and
 * an optional query, while a Site instance can also take app settings or page-load code.
 * ChangeContent alters the content between renders on one instance, which the reader and cache
 * tests rely on. InOrder checks that fragments follow one another and Count counts exact
 * occurrences, so the tests assert fragments and their order rather than whole pages.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace LanroNo.Tests
{
    // One test for each job of the web part, on the example's page and sample content.
    public class JobTests
    {
        internal static void InOrder(string html, params string[] texts)
        {
            int at = 0;
            foreach (string text in texts)
            {
                // Each search starts just past the previous match, so the texts must appear in the
                // given order without overlapping; in "abcab" with "b" then "a", b is found at 1,
                // the search resumes at 2 and finds a at 3.
                int found = html.IndexOf(text, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "'" + text + "' not found in order");
                at = found + text.Length;
            }
        }

        internal static int Count(string html, string text)
        {
            // Escaping makes characters such as '|', '.' or '(' match literally; matches do not
            // overlap, so "aa" counts once in "aaa".
            return Regex.Matches(html, Regex.Escape(text)).Count;
        }

        [Fact]
        public void Rollup_shows_the_newest_posts_of_every_board_of_the_site_collection()
        {
            string html = Site.Render("NbrItems=\"4\" ShowPresence=\"false\"");
            InOrder(html, "I will bring the mock-ups.", "The portal project starts", "The north car park", "Agreed, and the team sites");
            Assert.DoesNotContain("The search is much faster", html);
            Assert.DoesNotContain("Holiday planning", html);
            Assert.DoesNotContain("Office closed", html);
            // The topic link writes the hyphen of the topic title as %2D and the ampersand as
            // &amp;, while spaces stay as they are.
            Assert.Contains("href=\"http://intranet/team/Lists/Projects Forum/Flat.aspx?RootFolder=/team/Lists/Projects Forum/Kick%2Doff of the portal project&amp;Source=/Default.aspx\"", html);
            Assert.Equal(3, Count(html, "class='ms-newdocument-icon'"));
            // The pattern accepts both "1 day ago" and "N days ago", the two forms
            // TimeDeltaAsString gives for a day or more.
            Assert.Matches(@"Bob Stone \| \d+ days? ago", html);
        }

        [Fact]
        public void Threaded_posts_follow_their_thread_with_replies_indented()
        {
            string html = Site.Render("ShowPosts=\"threaded\" ShowPictures=\"none\" NbrItems=\"9\"");
            // Expects the first thread's post, then a reply indented 25px and a reply to it at
            // 50px, before the later threads.
            InOrder(html, "Our new intranet is live", "padding-left:25px", "The search is much faster", "padding-left:50px", "Agreed, and the team sites",
                "The north car park", "The portal project starts", "I will bring");
        }

        [Fact]
        public void Author_pictures_come_from_the_users_account()
        {
            Site site = new Site("ShowPictures=\"Author\" NbrItems=\"1\"");
            // The apostrophes check that name and email are encoded as &#39; in attributes and
            // text; the photo's account name is contoso\ann, the login without its claims prefix.
            site.ChangeContent(content => content.Replace("Ann Lee", "Ann O'Lee").Replace("ann@contoso.example", "ann.o'lee@contoso.example"));
            string html = site.Render();
            Assert.Contains("src='/_layouts/15/userphoto.aspx?size=S&amp;accountname=contoso\\ann' title='Ann O&#39;Lee'", html);
            Assert.Contains("sip='ann.o&#39;lee@contoso.example'", html);
            Assert.Contains("Ann O&#39;Lee | ", html);
        }

        [Fact]
        public void Included_lists_limit_the_rollup()
        {
            // IncludeBlogs names a list as web/list, here only the team web's Projects Forum, so
            // the General Discussion post drops out.
            string html = Site.Render("IncludeBlogs=\"team/Projects Forum\" NbrItems=\"9\"");
            Assert.Contains("I will bring the mock-ups.", html);
            Assert.DoesNotContain("The north car park", html);
        }

        [Fact]
        public void Property_filter_keeps_the_current_users_posts()
        {
            // Only the current user's posts may remain, so the names of the other two authors must
            // be absent.
            string html = Site.Render("PropertyFilter=\"Author LIKE '*{username}'\" ShowPresence=\"false\" NbrItems=\"9\"");
            InOrder(html, "I will bring the mock-ups.", "Our new intranet is live");
            Assert.DoesNotContain("Bob Stone", html);
            Assert.DoesNotContain("Carla Diaz", html);
        }

        [Fact]
        public void Footer_shows_extra_columns_likes_site_list_and_replies()
        {
            // ExtraColumn separates fields with ';', and a ':' after a field name gives its
            // format, so Due Date prints as 15 Jan 2027.
            string html = Site.Render("ExtraColumn=\"Category;Due Date:{0:dd MMM yyyy}\" ShowLikes=\"true\" ShowReplies=\"true\" ShowSiteName=\"true\" "
                + "ShowListName=\"true\" ShowPresence=\"false\" NbrItems=\"9\"");
            Assert.Contains("Facilities | 15 Jan 2027 | Bob Stone | <a href='/' title='go to the Site..'>Intranet</a> | General Discussion | ", html);
            Assert.Contains("General | <IMG src='/_layouts/15/images/LikeFull.11x11x32.png' title='Likes'> 3 | Ann Lee", html);
            Assert.Matches("Ann Lee \\| .*? \\| <nobr>Replies: 2</nobr></div>", html);
        }

        [Fact]
        public void Several_site_collections_merge_newest_first()
        {
            Site site = new Site("SiteName=\"http://intranet;http://intranet/sites/hr\" NbrItems=\"5\"");
            string html = site.Render();
            InOrder(html, "I will bring", "The portal project starts", "The north car park", "Please enter your holidays", "Agreed, and the team sites");
            Assert.DoesNotContain("The search is much faster", html);
            // Readers naming only dana make SPList.CanRead refuse the current user, so the HR post
            // vanishes from the next render.
            site.ChangeContent(content => content.Replace("Lists/HR Questions\"", "Lists/HR Questions\" readers=\"i:0#.w|contoso\\dana\""));
            Assert.DoesNotContain("Please enter your holidays", site.Render());
        }

        [Fact]
        public void Options_and_app_settings_style_the_items()
        {
            string html = new Site("NbrItems=\"1\" Options=\"bodystyle=color:gray|icon=fa-comments|iconsize=18|iconcolor=green|css=a<b|refresh=2|trace=1\"",
                "<add key=\"AEDU_TitleStyle\" value=\"color:navy\" /><add key=\"AEDU_BodyStyle\" value=\"color:black\" />").Render();
            Assert.Contains("<span class=AEDUitemtitle style='color:navy'>", html);
            Assert.Contains("style='padding:0 0 2px 0;color:gray'", html);
            Assert.Contains("<i class='fa fa-comments' style='font-size:18px;color:green'></i>", html);
            // The '<' of css=a<b is written as the CSS escape \3C plus a space, so it cannot close
            // the style element.
            Assert.Contains("<style>a\\3C b</style>", html);
            Assert.Contains("setTimeout(\"AEDUpageReload", html);
            Assert.Contains("<li>Option trace=1", html);
        }

        [Fact]
        public void Report_mode_takes_its_settings_from_the_query_string()
        {
            // wp=1 selects report mode, where count, list, pictures, more and options come from
            // the query; icon=Q%26A decodes to Q&A.
            string html = Site.Render("NbrItems=\"5\"", "wp=1&count=1&list=team/Projects%20Forum&pictures=3&more=2&options=dialogwidth=600|icon=Q%26A");
            Assert.Equal(1, Count(html, "class=AEDUbody"));
            Assert.Contains("src='/team/SiteAssets/team.png'", html);
            Assert.Contains("I will... <a class=AEDUlink", html);
            Assert.Contains("SP.UI.ModalDialog.showModalDialog({url:'http://intranet/team/Lists/Projects Forum/Flat.aspx?", html);
            Assert.Contains(" ,width:600, title:'Discussion'", html);
            Assert.Contains("padding-top:4px'>Q&amp;A</td>", html);
        }

        [Fact]
        public void Cache_keeps_the_site_data_for_its_duration()
        {
            Site cached = new Site("CacheDuration=\"5\" NbrItems=\"1\"");
            Site uncached = new Site("NbrItems=\"1\"");
            foreach (Site site in new[] { cached, uncached })
            {
                // Each site renders once and then has its content changed; only the cached one
                // must still show the old text on the next render.
                Assert.Contains("I will bring the mock-ups.", site.Render());
                site.ChangeContent(content => content.Replace("I will bring the mock-ups.", "Changed."));
            }
            Assert.Contains("I will bring the mock-ups.", cached.Render());
            Assert.Contains("Changed.", uncached.Render());
            Assert.Contains("The north car park", cached.Render("wp=1&list=http://intranet/Lists/General%20Discussion"));

            Site shared = new Site("CacheDuration=\"5\" NbrItems=\"1\"");
            Func<string, string> bobsForum = content => content.Replace("Lists/Projects Forum\"", "Lists/Projects Forum\" readers=\"i:0#.w|contoso\\bob\"");
            // Bob alone may read the Projects Forum and becomes the current user, so his render
            // includes the forum post.
            shared.ChangeContent(content => bobsForum(content).Replace("currentUser=\"i:0#.w|contoso\\ann\"", "currentUser=\"i:0#.w|contoso\\bob\""));
            Assert.Contains("I will bring the mock-ups.", shared.Render());
            // This change applies only the readers rule without the switch to Bob, so data cached
            // for Bob must not reach the next render.
            shared.ChangeContent(bobsForum);
            Assert.DoesNotContain("I will bring the mock-ups.", shared.Render());
        }

        [Fact]
        public void Evaluation_expires_thirty_days_after_the_install_date()
        {
            // The page-load code moves the install date 31 days back, one day past the evaluation
            // period, so no item renders.
            string html = new Site("NbrItems=\"5\"", pageLoad: "Rollup.InstallDate = DateTime.Now.AddDays(-31);").Render();
            Assert.Contains("30 day Evaluation period has expired!", html);
            Assert.DoesNotContain("AEDUitem", html);
        }

        [Fact]
        public void Disabled_by_query_renders_nothing()
        {
            // The zone writes each part's div with its ID and CssClass, so an empty div means the
            // part wrote no content.
            Assert.Contains("<div id=\"Rollup\" class=\"\"></div>", Site.Render("NbrItems=\"5\"", "AEdisabled=1"));
        }

        [Fact]
        public void Font_awesome_registers_its_stylesheet_once()
        {
            string html = Site.Render("NbrItems=\"1\" Options=\"fontawesome=1|icon=fa-comments\"");
            // CssRegistration adds a link only once per URL, so the stylesheet must occur exactly
            // once.
            Assert.Equal(1, Count(html, "<link rel=\"stylesheet\" type=\"text/css\" href=\"//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css\" />"));
        }

        [Fact]
        public void Connection_value_fills_the_filter_placeholder()
        {
            // The [filter] placeholder takes the filter query value, General Discussion, so only
            // that list's post remains.
            string html = Site.Render("IncludeBlogs=\"[filter]\" NbrItems=\"9\"", "filter=General%20Discussion");
            Assert.Contains("The north car park", html);
            Assert.DoesNotContain("I will bring", html);
        }

        [Fact]
        public void Edit_mode_shows_the_editor_part_with_the_evaluation_line()
        {
            // ToolPaneView=2 opens edit mode: items still render, and the editor part follows with
            // the version, details link and days left.
            string html = Site.Render("NbrItems=\"1\"", "ToolPaneView=2");
            Assert.Contains("I will bring the mock-ups.", html);
            InOrder(html, "<div id=\"Rollup_editorPart\">", "Version 1.0.51", "(Details..)", "30 day Evaluation period: 30 days left");
        }
    }
}
