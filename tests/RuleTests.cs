/*
 * Each test writes the example site into a fresh temporary folder through Site, with the test's
 * part properties, query string or appSettings, and renders Default.aspx once or twice. The HTML
 * is then checked with xunit assertions and with the InOrder and Count helpers brought in from
 * JobTests. Site moves the sample's Created dates so that its "today" is the real today, which
 * keeps relative filters, new flags and printed dates stable on any run day.
 */
using System;
using System.IO;
using Xunit;
using static LanroNo.Tests.JobTests;

namespace LanroNo.Tests
{
    // The rules, branches and error paths the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void Words_beyond_More_are_cut_with_the_more_link_and_styles_are_dropped()
        {
            // NbrItems="1" with IncludeBlogs="General Discussion" leaves a single item, so the
            // three words kept by More="3" can only be "The north car".
            string html = Site.Render("ShowPictures=\"none\" More=\"3\" MoreText=\"more..\" IncludeBlogs=\"General Discussion\" NbrItems=\"1\"");
            // The dots are escaped, and the link's attributes are left open with [^>]* so that
            // only the class, the MoreText label and the trailing "..." are fixed.
            Assert.Matches("The north car\\.\\.\\. <a class=AEDUlink [^>]*>more\\.\\.</a>", html);
            Assert.DoesNotContain("color: red", html);
        }

        [Fact]
        public void Html_bodies_are_truncated_with_their_open_tags_closed()
        {
            string html = Site.Render("ShowPictures=\"none\" SuppressHtml=\"false\" More=\"40\" NbrItems=\"9\"");
            Assert.Contains("<br/><p>I will bring the mock-ups.</p></td>", html);
            // The cut text and its "(read more)" link both sit inside the paragraph's closing
            // </p>, which shows that the tag left open by the cut is closed after the link.
            Assert.Matches("<p>The portal project starts on Monday with\\.\\.\\. <a [^>]*>\\(read more\\)</a></p></td>", html);
            // The image in this body is kept as markup, not removed, when SuppressHtml is false.
            Assert.Contains("<br/>Our new intranet is live. <img src=\"/SiteAssets/launch.jpg\"", html);
            Assert.DoesNotContain("ExternalClass", html);
        }

        [Fact]
        public void Topics_only_and_most_recent_per_topic_leave_out_posts()
        {
            string topics = Site.Render("ShowPosts=\"original_topics_only\" NbrItems=\"9\"");
            InOrder(topics, "The portal project starts", "The north car park", "Our new intranet is live");
            Assert.DoesNotContain("I will bring", topics);
            // With most_recent_per_topic_only, each topic gives one item, so three topics give
            // exactly three AEDUbody cells.
            string recent = Site.Render("ShowPosts=\"most_recent_per_topic_only\" NbrItems=\"9\"");
            InOrder(recent, "I will bring", "The north car park", "Agreed, and the team sites");
            Assert.Equal(3, Count(recent, "class=AEDUbody"));
        }

        [Fact]
        public void Only_one_post_per_list_keeps_the_newest_of_each()
        {
            // Two lists are left, so two bodies: the newest post of the team forum and that of
            // General Discussion.
            string html = Site.Render("OnlyOnePostPerList=\"true\" NbrItems=\"9\"");
            InOrder(html, "I will bring", "The north car park");
            Assert.Equal(2, Count(html, "class=AEDUbody"));
        }

        /// <summary>
        /// Each row gives an IncludeBlogs value and a query string, and says whether the team
        /// forum's topic and the General Discussion topic appear; for example "!team" drops the
        /// team list only, and "[board]" takes its list name from the board query value.
        /// </summary>
        [Theory]
        [InlineData("te*", "", true, false)]
        [InlineData("!team", "", false, true)]
        [InlineData("!team/Projects Forum", "", false, true)]
        [InlineData("!/", "", true, false)]
        [InlineData("team/", "", true, false)]
        [InlineData("%7Bc0dffdfe-ea11-402b-a808-9a5017eae7bb%7D", "", true, false)]
        [InlineData("http://intranet/team/Lists/Projects Forum/AllItems.aspx", "", true, false)]
        [InlineData("[board]", "board=General%20Discussion", false, true)]
        [InlineData("nothing/here", "", false, false)]
        public void Included_lists_follow_their_rules(string includes, string query, bool team, bool general)
        {
            string html = Site.Render("IncludeBlogs=\"" + includes + "\" NbrItems=\"9\"", query);
            Assert.Equal(team, html.Contains("The portal project starts"));
            Assert.Equal(general, html.Contains("The north car park"));
            // "No items found." is expected exactly when neither list matched, as for
            // "nothing/here", and must be absent whenever either did.
            Assert.Equal(!team && !general, html.Contains("No items found."));
        }

        [Fact]
        public void Subsites_only_rolls_up_the_web_and_those_below_it()
        {
            // SubsitesOnly limits the rollup to the named web and the webs below it, so the root's
            // General Discussion is left out.
            string html = Site.Render("SiteName=\"http://intranet/team\" SubsitesOnly=\"true\" NbrItems=\"9\"");
            Assert.Contains("The portal project starts", html);
            Assert.DoesNotContain("The north car park", html);
        }

        [Fact]
        public void Property_filter_takes_relative_dates_and_columns_not_shown()
        {
            // "&gt;" stands for ">" in the attribute text. {today-2} is measured against today,
            // which the shifted Created dates make match the sample.
            string recent = Site.Render("PropertyFilter=\"Created &gt; {today-2}\" NbrItems=\"9\"");
            InOrder(recent, "I will bring", "The portal project starts");
            Assert.Equal(2, Count(recent, "class=AEDUbody"));
            // Category is not shown as a column, yet the filter compares its raw stored value,
            // prefix included.
            string general = Site.Render("PropertyFilter=\"[Category] = 'string;#General'\" NbrItems=\"9\"");
            Assert.Contains("Our new intranet is live", general);
            Assert.Equal(1, Count(general, "class=AEDUbody"));
        }

        [Fact]
        public void Extra_columns_drop_lookup_prefixes_and_link_urls_on_the_right()
        {
            string html = Site.Render("ExtraColumn=\"Project;Link\" ShowReplies=\"true\" ShowListName=\"true\" ShowPresence=\"false\" ShowDate=\"false\" NbrItems=\"9\"",
                "wp=1&options=extrasright=1|linklist=1|replies=Answers");
            Assert.Contains("Carla Diaz | <a href='http://intranet/team/Lists/Projects Forum'>Projects Forum</a> | <nobr>Answers: 1</nobr> | Portal</div>", html);
            // The Link column's URL becomes the anchor's href, and the text after it is the anchor
            // text.
            Assert.Contains("<nobr>Answers: 0</nobr> | <a href='http://intranet/parking'> Parking map</a></div>", html);
        }

        [Fact]
        public void A_star_site_name_rolls_up_every_site_collection_of_the_web_application()
        {
            // The trailing star widens the rollup to every site collection. Nine items are allowed
            // but seven are expected, so the limit is not what sets the count.
            string html = Site.Render("SiteName=\"http://intranet*\" NbrItems=\"9\"");
            InOrder(html, "The north car park", "Please enter your holidays", "Agreed, and the team sites");
            Assert.Equal(7, Count(html, "class=AEDUbody"));
        }

        /// <summary>
        /// Each row places a key either in the LicenseKey property or in appSettings and names the
        /// message that must replace the rollup.
        /// </summary>
        [Theory]
        [InlineData("LicenseKey=\"AEDU-2-2020-99999-1-1000\"", "", "Invalid License Key")]
        [InlineData("LicenseKey=\"AEDU\"", "", "License Key Error")]
        [InlineData("LicenseKey=\"AEDU-2-2020-20000-1-1000\"", "", "No valid SP 2019 License Key")]
        [InlineData("", "<add key=\"AEWB\" value=\"AEWB-1-2020-99999-1-100\" />", "Invalid License Key")]
        [InlineData("", "<add key=\"AENR\" value=\"1\" />", "30 day Evaluation period has expired!")]
        public void Keys_that_fail_their_check_show_their_message_instead_of_the_rollup(string key, string appSettings, string message)
        {
            string html = new Site("NbrItems=\"5\" " + key, appSettings).Render();
            Assert.Contains(message + "<br><b>", html);
            // No AEDUitem markup means no items were rendered after the key failed.
            Assert.DoesNotContain("AEDUitem", html);
        }

        [Fact]
        public void The_feature_license_file_is_read_when_no_key_is_set()
        {
            Site site = new Site("NbrItems=\"5\"");
            // The file is written after the Site is built but before the render that must read it.
            File.WriteAllText(Path.Combine(site.Folder, "\\Features\\LanroNo\\License.txt"), "AEDU-2-2020-99999-1-1000");
            Assert.Contains("Invalid License Key", site.Render());
        }

        [Fact]
        public void A_title_ending_in_disabled_renders_nothing()
        {
            // The Rollup div is still written, but it stays empty.
            Assert.Contains("<div id=\"Rollup\" class=\"\"></div>", Site.Render("Title=\"News/disabled\" NbrItems=\"5\""));
        }

        [Fact]
        public void Header_and_footer_placeholders_add_links_for_contributors()
        {
            // The string ends at IncludeBlogs= so that each render can append a different quoted
            // list name.
            string parts = "Header=\"[addnewitem:Start a discussion]\" Footer=\"[viewall] {date}\" NbrItems=\"1\" IncludeBlogs=";
            string contributor = Site.Render(parts + "\"General Discussion\"");
            Assert.Contains("{url:'http://intranet/Lists/General Discussion/NewForm.aspx', title:'New Post'", contributor);
            Assert.Contains(">Start a discussion</a>", contributor);
            // {date} is replaced by today's short date, and [viewall] becomes a dialog link to the
            // list.
            Assert.Contains("{url:'http://intranet/Lists/General Discussion', title:'Discussion'})}tdql1();\">view all posts..</a> " + DateTime.Today.ToString("d"), contributor);
            // On the team forum the add-item link is missing, while view all is still rendered.
            string reader = Site.Render(parts + "\"team/Projects Forum\"");
            Assert.DoesNotContain("Start a discussion", reader);
            Assert.Contains("view all posts..", reader);
        }

        [Fact]
        public void Author_date_body_and_new_flag_can_be_switched_off()
        {
            string html = Site.Render("ShowAuthor=\"false\" ShowDate=\"false\" ShowBody=\"false\" NewFlag=\"false\" NbrItems=\"1\"");
            // With all four switches off, only the title link and a <br/> are left in the item's
            // cell.
            Assert.Contains("Kick-off of the portal project</span></a><br/></td></tr></table>", html);
        }

        [Fact]
        public void New_flag_days_and_dates_follow_their_settings()
        {
            // AE_NewFlag set to 1 leaves only one of the three items recent enough for the new
            // icon. ShowTimeDelta="false" prints the absolute date, two days before today at
            // 11:00.
            string html = new Site("ShowTimeDelta=\"false\" ShowPresence=\"false\" NbrItems=\"3\"", "<add key=\"AE_NewFlag\" value=\"1\" />").Render();
            Assert.Equal(1, Count(html, "class='ms-newdocument-icon'"));
            Assert.Contains("Carla Diaz | " + DateTime.Today.AddDays(-2).ToShortDateString() + " 11:00", html);
        }

        [Fact]
        public void Originator_options_show_the_topics_author_and_date()
        {
            // The single item is the newest reply, but author and date come from the topic it
            // answers.
            string html = Site.Render("ShowTimeDelta=\"false\" ShowPresence=\"false\" NbrItems=\"1\"", "wp=1&options=author=Originator|date=Originator");
            Assert.Contains("I will bring the mock-ups.", html);
            Assert.Contains("Carla Diaz | " + DateTime.Today.AddDays(-2).ToShortDateString() + " 11:00", html);
        }

        [Fact]
        public void More_option_links_to_a_longer_list()
        {
            // The same Site is rendered twice, once without and once with the AEDRshow value that
            // the more link carries.
            Site site = new Site("NbrItems=\"2\" Options=\"more=6|moretext=All posts\"");
            Assert.Contains("?AEDRshow=6'>All posts</a>", site.Render());
            string longer = site.Render("AEDRshow=6");
            // With AEDRshow=6 the list grows from two items to six, and the more link is no longer
            // rendered.
            Assert.Equal(6, Count(longer, "class=AEDUbody"));
            Assert.DoesNotContain("All posts", longer);
        }

        [Fact]
        public void Author_pictures_fall_back_to_the_default_then_the_person_icon()
        {
            // userphoto=0 is set in the options. The first author has a picture, and the second
            // falls back to DefaultThumbnail, which comes after it.
            string own = Site.Render("ShowPictures=\"Author\" DefaultThumbnail=\"/img/none.png\" NbrItems=\"2\"", "wp=1&options=userphoto=0");
            InOrder(own, "src='http://intranet/pics/ann.jpg' title='Ann Lee'", "src='/img/none.png'");
            string plain = Site.Render("ShowPictures=\"Author\" NbrItems=\"2\"", "wp=1&options=userphoto=0");
            // Without DefaultThumbnail the fallback is the person icon under _layouts.
            Assert.Contains("src='/_layouts/images/person.gif'", plain);
        }

        [Fact]
        public void SharePoint_2010_uses_the_parts_web_resources_and_the_locale_images()
        {
            Site site = new Site("ShowPictures=\"Author\" ShowReplies=\"true\" NbrItems=\"2\" Options=\"replies=icon\"", "<add key=\"AE_LCID\" value=\"1031\" />");
            // ChangeContent rewrites content.xml after the constructor, turning the version string
            // into the one the test name ties to SharePoint 2010.
            site.ChangeContent(content => content.Replace("version=\"16.0.10337.12109\"", "version=\"14.0.7015.1000\""));
            string html = site.Render();
            Assert.Contains("src='http://intranet/pics/ann.jpg'", html);
            Assert.Matches("<img [^>]*src='/WebResource.axd\\?d=[^']*' title=''>", html);
            Assert.Matches("<img src='/WebResource.axd\\?d=[^']*' title='Replies'> 1", html);
            // AE_LCID decides the locale folder of the images under _layouts.
            Assert.Contains("src='/_layouts/1031/images/new.gif'", html);
        }

        [Theory]
        [InlineData("Embedded", "src='/SiteAssets/launch.jpg'", "src='/img/none.png'")]
        [InlineData("SiteIcon", "src='/SiteAssets/intranet.png'", "src='/team/SiteAssets/team.png'")]
        [InlineData("DiscussionIcon", "src='/_layouts/15/images/LanroNo/DiscussIcon.png'", "src='/_layouts/15/images/LanroNo/DiscussIcon.png'")]
        public void Pictures_come_from_the_body_the_site_or_the_part(string pictures, string general, string team)
        {
            string html = Site.Render("ShowPictures=\"" + pictures + "\" DefaultThumbnail=\"/img/none.png\" NbrItems=\"9\"");
            // Each row gives the picture expected before the team topic and before the General
            // Discussion topic.
            InOrder(html, team, "The portal project starts", general, "Our new intranet is live");
        }

        [Fact]
        public void A_dialog_width_that_is_no_number_is_ignored()
        {
            string html = Site.Render("DetailViewPopup=\"true\" NbrItems=\"1\" Options=\"dialogwidth=wide\"");
            // The dialog is still opened with its title URL-escaped, the hyphen written as %2D.
            Assert.Contains("Kick%2Doff of the portal project', title:'Discussion'", html);
        }
    }
}
