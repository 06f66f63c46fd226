/*
 * Checks the BeldeLin menu by rendering it through Host.Render, mostly against a fresh DemoSite,
 * and testing the returned HTML for substrings, counts and order. The Render helpers set
 * properties from "Name=Value" text and require the evaluation banner in every result; the test
 * whose output is empty calls Host.Render directly. Some tests build their own site or add items
 * and lists before rendering, and one changes the static licenseInfo and restores it.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Xunit;

namespace DorroRex
{
    // One class, so that tests sharing HttpContext, SPContext and BeldeLin.licenseInfo run one by one.
    public class MenuTests
    {
        /// <summary>
        /// Page in the demo root web; tests append a query to it to feed [name] placeholders or
        /// edit mode.
        /// </summary>
        const string Page = Host.DemoUrl + "/default.aspx";

        static string Render(SPSite site, string url, params string[] properties)
        {
            string html = Host.Render(site, url, properties);
            // No test here sets a valid key, so the banner must appear even where a key is passed
            // or licenseInfo is set.
            Assert.Contains("<font color=#cc0000>Evaluation Version</font>", html);
            return html;
        }

        static string Render(params string[] properties)
        {
            // A new DemoSite per call, which also replaces any altered demo site registered under
            // the same URL.
            return Render(Host.DemoSite(), Page, properties);
        }

        static int Count(string html, string pattern)
        {
            // Escaped so the pattern counts literally; matches don't overlap.
            return Regex.Matches(html, Regex.Escape(pattern)).Count;
        }

        [Fact]
        public void ListGivesTableOfIconsLinkedTitlesAndDescriptionsInColumns()
        {
            // Settings is hidden from user1, leaving four items; in two columns they fill two
            // rows, hence two "<tr><td width=48", and colspan=4 covers an icon cell and a text
            // cell per column.
            string html = Render("ListName=Links", "PictureColumn=Picture", "DescriptionColumn=Description", "NbrColumns=2", "Header=Menu", "Footer=More");

            Assert.Contains("<table class=AEMWcontainer", html);
            Assert.Contains("<tr><td colspan=4 class=AEMWheader style='padding-left:5px;'>Menu</td></tr>", html);
            // Home's Target "new window" gives target='_blank', and its Tooltip fills both alt and
            // title.
            Assert.Contains("<a class=AEMWpiclink href='http://localhost/sites/demo' target='_blank'><img class=BeldeLinIcon style='display:block; margin:0px; border:none;' src='/sites/demo/Pictures/home.png' width='48' alt='Go home' title='Go home'/></a>", html);
            Assert.Contains("<a class=AEMWtitle style='' href='http://localhost/sites/demo' target='_blank'>Home</a><br/>The start page</td>", html);
            // News's Color becomes its text cell's background; it has no Target, so no target
            // attribute.
            Assert.Contains("style='padding-left:5px;;background-color:#ffcc00'><a class=AEMWtitle style='' href='http://localhost/sites/demo/News.aspx'>News</a>", html);
            // Report's Target "popup" opens its URL in a dialog titled Details.
            Assert.Contains("showModalDialog({url:'http://localhost/sites/demo/Report.aspx', title:'Details'})", html);
            Assert.Contains("<tr><td colspan=4 class=AEMWfooter style='padding-left:5px;'>More</td></tr></table>", html);
            Assert.Equal(2, Count(html, "<tr><td width=48"));

            SPSite site = Host.DemoSite();
            Host.AddItem(site.OpenWeb().Lists["Links"], null, "Title", "Tips & tricks", "URL", Host.DemoUrl + "/Tom's.aspx, Tips", "Picture", "/sites/demo/Pictures/Tom's.png", "Description", "Do's & don'ts");
            html = Render(site, Page, "ListName=Links", "PictureColumn=Picture", "DescriptionColumn=Description");
            Assert.Contains("<a class=AEMWpiclink href='http://localhost/sites/demo/Tom&#39;s.aspx'><img class=BeldeLinIcon style='display:block; margin:0px; border:none;' src='/sites/demo/Pictures/Tom&#39;s.png'", html);
            Assert.Contains(">Tips &amp; tricks</a><br/>Do&#39;s &amp; don&#39;ts</td>", html);
            // Options popup=1 sends Tips through the dialog although the item has no Target.
            Assert.Contains("{url:'http://localhost/sites/demo/Tom\\u0027s.aspx'", Render(site, Page, "ListName=Links", "PictureColumn=Picture", "Options=popup=1"));
        }

        [Theory]
        [InlineData("vertical", "</td><td class=AEMWitem style='padding-left:5px;'><span class=AEMWtitle style=''>Phone</span></td></tr>")]
        [InlineData("vertical_Icons_only", "alt='Mail' title='Mail'/></td></tr><tr>")]
        [InlineData("horizontal__Icons_only", "alt='Mail' title='Mail'/></td><td width=48")]
        [InlineData("vertical_Icon_above_Text", "<div class=AEMWitem style='padding-left:5px;'><span class=AEMWtitle style=''>Phone</span></div></td></tr>")]
        [InlineData("horizontal", "<div style='position:relative'><img class=BeldeLinIcon")]
        public void LayoutsPlaceIconsAndTitles(string layout, string expected)
        {
            // A list name with a slash reads that folder: Pictures/Icons gives mail and phone.
            string html = Render("ListName=Pictures/Icons", "Layout=" + layout);
            Assert.Contains(expected, html);
            // Horizontal layouts put both items in one row; vertical ones give each item its own
            // row.
            Assert.Equal(layout.StartsWith("horizontal") ? 1 : 2, Count(html, "<tr>"));
        }

        [Fact]
        public void RowsAreClosedAndPaddedByNbrColumns()
        {
            // Four visible items in three columns: the second row holds only Team room and pads
            // its two missing columns with two empty cells each, four in all.
            Assert.Contains(">Team room</a></td><td></td><td></td><td></td><td></td></tr></table>", Render("ListName=Links", "NbrColumns=3"));
            // Icon above text uses one cell per item, so two items in three columns leave one
            // empty cell.
            Assert.Contains(">Phone</span></div></td><td></td></tr></table>", Render("ListName=Pictures/Icons", "Layout=vertical_Icon_above_Text", "NbrColumns=3"));
        }

        /// <summary>
        /// View Top's limit of 3 stops before Team room; a folder path leaves out the root's
        /// square; Top on the folder keeps mail only; subsites lists sub webs with their logos
        /// instead of list items; [list], [view] and [site] take the query parameters of those
        /// names; SiteName takes a path relative to the site collection or a full URL.
        /// </summary>
        [Theory]
        [InlineData("", ">Report<", ">Team room<", "ListName=Links", "ViewName=Top")]
        [InlineData("", "/Icons/phone.png", "/Pictures/square.png", "ListName=Pictures/Icons")]
        [InlineData("", "/Icons/mail.png", "/Icons/phone.png", "ListName=Pictures/Icons", "ViewName=Top")]
        [InlineData("", "href='http://localhost/sites/demo/Projects' target='_blank'><img class=BeldeLinIcon style='display:block; margin:0px; border:none;' src='/sites/demo/Projects/logo.png'", ">Home<", "ListName=subsites", "Options=icon=siteicon")]
        [InlineData("?list=Links&view=Top", ">Report<", ">Team room<", "ListName=[list]", "ViewName=[view]")]
        [InlineData("?site=Team", ">Team calendar<", ">Home<", "SiteName=[site]", "ListName=Links")]
        [InlineData("", ">Team documents<", ">Home<", "SiteName=Team", "ListName=Links")]
        [InlineData("", ">Team documents<", ">Home<", "SiteName=http://localhost/sites/demo/Team", "ListName=Links")]
        public void ItemsComeFromViewsFoldersSubSitesAndOtherWebs(string query, string expected, string unexpected, params string[] properties)
        {
            string html = Render(Host.DemoSite(), Page + query, properties);
            Assert.Contains(expected, html);
            Assert.DoesNotContain(unexpected, html);
        }

        /// <summary>
        /// A site under its own URL, so detail form and attachment URLs show which web they come
        /// from; its columns differ in names and types from Links.
        /// </summary>
        static SPSite ColumnsSite()
        {
            var web = new SPWeb("http://localhost/sites/columns");
            SPList list = web.Lists.Add("Columns", SPListTemplateType.GenericList);
            list.Fields.Add("Title", SPFieldType.Calculated);
            list.Fields.Add("Link", SPFieldType.Text);
            list.Fields.Add("Pic", SPFieldType.Text);
            list.Fields.Add("Description", SPFieldType.Lookup);
            list.Fields.Add("Open in new window", SPFieldType.Boolean);
            // The part before ";#" is dropped, giving Calc and Lookup; {user} becomes the login
            // without its domain, user1; the text after the comma is left out of the link; src is
            // taken from the img markup; true in "Open in new window" gives target='_blank'.
            Host.AddItem(list, null, "Title", "string;#Calc", "Link", "http://x/{user}/page,Text", "Pic", "<img src=\"/img/a.png\" alt=\"\">", "Description", "3;#Lookup", "Open in new window", true);
            Host.AddItem(list, null, "Title", "string;#Mail", "Link", "mailto:{accountname}", "Pic", "fa-envelope", "Open in new window", false).Attachments.Add("att.png");
            return new SPSite(web);
        }

        [Fact]
        public void ItemColumnsGiveLinksPicturesTitlesAndTargets()
        {
            string html = Render(ColumnsSite(), Page, "ListName=Columns", "URLColumn=Link", "PictureColumn=Pic", "DescriptionColumn=Description");
            Assert.Contains("src='/img/a.png'", html);
            Assert.Contains("<a class=AEMWtitle style='' href='http://x/user1/page' target='_blank'>Calc</a><br/>Lookup</td>", html);
            Assert.Contains("<i style='font-size:24pt' class='fa fa-envelope'></i>", html);
            Assert.Contains("<a class=AEMWtitle style='' href='mailto:DEMO\\user1'>Mail</a>", html);

            string detailView = "href='http://localhost/sites/columns/Lists/Columns/DispForm.aspx?ID=2";
            // DetailView links to the list's DispForm.aspx for the item's ID with the page path
            // URL-encoded as Source; with PictureColumn empty, the picture is the attachment, at
            // the list's attachment prefix plus ID 2 and the file name.
            html = Render(ColumnsSite(), Page, "ListName=Columns", "URLColumn=DetailView", "PictureColumn=");
            Assert.Contains(detailView + "&amp;Source=%2fsites%2fdemo%2fdefault.aspx'><img class=BeldeLinIcon style='display:block; margin:0px; border:none;' src='http://localhost/sites/columns/Lists/Columns/Attachments/2/att.png'", html);
            // Inside the dialog the URL ends at the ID, with no Source parameter.
            Assert.Contains("{url:'http://localhost/sites/columns/Lists/Columns/DispForm.aspx?ID=2'", Render(ColumnsSite(), Page, "ListName=Columns", "URLColumn=DetailView", "PictureColumn=", "Options=popup=1"));

            // With FileRef as link column the images still appear, and the 200×100 banner is drawn
            // 96 wide across two columns, twice the 48 of the 100×100 square.
            html = Render("ListName=Pictures", "URLColumn=FileRef");
            Assert.Contains("<td colspan=2 width=48 class=AEMWicon style=''><a class=AEMWpiclink href='/sites/demo/Pictures/banner.png' target='_blank'><img class=BeldeLinIcon style='display:block; margin:0px; border:none;' src='/sites/demo/Pictures/banner.png' width='96'", html);
            Assert.Contains("src='/sites/demo/Pictures/square.png' width='48'", html);
        }

        [Fact]
        public void GroupsColumnShowsItemOnlyToMembers()
        {
            string html = Render("ListName=Links");
            // Team room needs Members, which holds user1; Settings needs Owners, which does not.
            Assert.Contains(">Team room<", html);
            Assert.DoesNotContain(">Settings<", html);

            SPSite site = Host.DemoSite();
            // Groups may name several groups split by ";": Nobody is no group of the web, yet the
            // item shows because Members matches.
            Host.AddItem(site.OpenWeb().Lists["Links"], null, "Title", "Found", "Groups", "Nobody; Members");
            Assert.Contains(">Found<", Render(site, Page, "ListName=Links"));
        }

        /// <summary>
        /// Options is a list of key=value pairs split by "|". doublesize=0 drops the banner's
        /// colspan, maxitems=2 stops before Report, a missing picture column falls back to the icon
        /// option, {color} in IconStyle takes the item's Color, and ItemCSSstyle gets that color
        /// appended as background.
        /// </summary>
        [Theory]
        [InlineData("<tr><td colspan=2 class=AEMWheader style='color:red'>H</td></tr>", null, "Header=H", "Options=headerstyle=color:red")]
        [InlineData("<tr><td colspan=2 class=AEMWfooter style='color:red'>F</td></tr>", null, "Footer=F", "Options=footerstyle=color:red")]
        [InlineData("<img src='/_layouts/15/images/DorroRex/RightArrow1.png'align=right", null, "Options=arrow=1")]
        [InlineData("<style>.x{}</style>", null, "Options=css=.x{}")]
        [InlineData("<td width=48 class=AEMWicon style=''><a class=AEMWpiclink href='/sites/demo/Pictures/banner.png'", "colspan=2", "ListName=Pictures", "PictureColumn=FileRef", "URLColumn=FileRef", "Options=doublesize=0")]
        [InlineData("src='/sites/demo/Pictures/square.png' width='96'", "src='/sites/demo/Pictures/Icons/mail.png' width='96'", "ListName=Pictures", "PictureColumn=FileRef", "Options=squaresize=1")]
        [InlineData("{url:'http://localhost/sites/demo', title:'Details'}", null, "Options=popup=1")]
        [InlineData("<li>Shuffling=5", null, "Options=shuffle=1|trace=1")]
        [InlineData("onmouseover=\"style.opacity=0.5;style.filter='gray'\" onmouseout=", null, "IconStyle=filter:gray", "Options=hoverfilter=1")]
        [InlineData(">News<", ">Report<", "Options=maxitems=2")]
        [InlineData("<i style='font-size:30pt' class='fa fa-star'></i>", null, "PictureColumn=Nope", "Options=icon=fa-star|faiconsize=30")]
        [InlineData("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'><li>Option trace=1<li>List=Links", null, "Options=trace=1")]
        [InlineData("<td width=48 class=AEMWicon style=''><a class=AEMWpiclink href='http://localhost/sites/demo/Team'><img", null, "ListName=subsites", "Options=icon=/i.png", "LinkTarget=false")]
        [InlineData(".BeldeLinIcon:hover {opacity: 0.5;", null, "HoverEffect=true")]
        [InlineData("<td width=32 class=AEMWicon style=''><a class=AEMWpiclink href='http://localhost/sites/demo/News.aspx'><img class=BeldeLinIcon style='display:block; margin:0px; border:none;' src='/sites/demo/Pictures/news.png' width='32'", null, "ThumbnailWidth=32")]
        [InlineData("<table class=AEMWcontainer border=0 cellspacing='0' cellpadding='4' style='padding:4px'>", null, "MenuCSSstyle=padding:4px")]
        [InlineData("<img class=BeldeLinIcon align=center style='display:block; margin:0px; border:none;' src='/sites/demo/Pictures/news.png' width='48' height=20 ", null, "IconStyle=center;image-height:20px")]
        [InlineData("class=AEMWicon style='border-color:#ffcc00'>", null, "IconStyle=border-color:{color}")]
        [InlineData("<a class=AEMWtitle style='color:blue' href='http://localhost/sites/demo/News.aspx'>News</a>", null, "TitleStyle=color:blue")]
        [InlineData("<td class=AEMWitem style='color:red;background-color:#ffcc00'>", null, "ItemCSSstyle=color:red")]
        public void OptionsAndStylesShapeTheMenu(string expected, string unexpected, params string[] properties)
        {
            // Every case starts from the Links list with its Picture column; properties are set in
            // order, so a case could override either.
            string html = Render(new[] { "ListName=Links", "PictureColumn=Picture" }.Concat(properties).ToArray());
            Assert.Contains(expected, html);
            if (unexpected != null)
            {
                Assert.DoesNotContain(unexpected, html);
            }
        }

        /// <summary>
        /// Each key yields its message at both ends: first without "&lt;br&gt;", since Substring(4)
        /// drops those four characters, followed by the license link, and last in full, with the
        /// menu table in between.
        /// </summary>
        [Theory]
        [InlineData("AEMW-1-1-1-1-1", "<br>Invalid License Key")]
        [InlineData("AEMW-2-x", "<br>License Key Error")]
        public void WithoutValidKeyTheMenuRendersUnderEvaluationBanner(string key, string message)
        {
            string html = Render("ListName=Links", "LicenseKey=" + key);
            Assert.StartsWith(message.Substring(4) + "<br><b><a href=", html);
            Assert.Contains("<table class=AEMWcontainer", html);
            Assert.EndsWith(message, html);
        }

        [Theory]
        [InlineData("?AEdisabled=1", "Title=Menu")]
        [InlineData("", "Title=Menu/disabled")]
        public void SwitchedOffPartRendersNothing(string query, string title)
        {
            // AEdisabled=1 in the query or a Title ending in "/disabled" switches the part off, so
            // not even the banner is written and the helper that requires it is bypassed.
            Assert.Equal("", Host.Render(Host.DemoSite(), Page + query, "ListName=Links", title));
        }

        [Theory]
        [InlineData("<br>No Sharepoint List defined!")]
        [InlineData("<br>Nope: Sharepoint List not found!", "ListName=Nope")]
        [InlineData("Sharepoint View not found: Nope", "ListName=Links", "ViewName=Nope")]
        [InlineData("<br>Pictures/Icons: Sharepoint List not found!", "ListName=Pictures/Icons", "ViewName=Nope")]
        [InlineData("<br>The specified Sharepoint List is empty!", "ListName=Empty")]
        [InlineData("<br>Site not found:Nope", "SiteName=Nope", "ListName=Links")]
        [InlineData("<br>Site not found:http://localhost/sites/nope", "SiteName=http://localhost/sites/nope", "ListName=Links")]
        [InlineData("<br>Title (Name) column not found", "ListName=Links", "TitleColumn=Name")]
        public void MessagesTellWhatIsMissing(string message, params string[] properties)
        {
            // Every case also gets an empty list named Empty; with Pictures/Icons and an unknown
            // view, the message names the list path as not found rather than the view.
            SPSite site = Host.DemoSite();
            site.OpenWeb().Lists.Add("Empty", SPListTemplateType.GenericList);
            Assert.Contains(message, Render(site, Page, properties));
        }

        [Fact]
        public void SuppressEmptySilencesTheEmptyListMessage()
        {
            SPSite site = Host.DemoSite();
            site.OpenWeb().Lists.Add("Empty", SPListTemplateType.GenericList);
            // Footer /suppressempty leaves no text containing "empty" at all.
            Assert.DoesNotContain("empty", Render(site, Page, "ListName=Empty", "Footer=/suppressempty"));
        }

        [Fact]
        public void EditModeRendersToolPaneAfterTheMenu()
        {
            // Without ToolPaneView=2 in the query no tool pane is written.
            Assert.DoesNotContain("MENU VENDOR AG", Render("ListName=Links"));
            string html = Render(Host.DemoSite(), Page + "?ToolPaneView=2", "ListName=Links");
            Assert.Contains("MENU VENDOR AG</a><br><span style='color:gray'>&nbsp;&nbsp;Version 1.1.5</span>&nbsp;&nbsp;<a href=", html);
            // The tool pane follows the menu's closing table tag.
            Assert.True(html.IndexOf("</table>") < html.IndexOf("MENU VENDOR AG"));
            // With licenseInfo empty no green license line appears.
            Assert.DoesNotContain("color=green", html);
            try
            {
                // licenseInfo is static, so finally resets it for later tests even if the
                // assertion fails; the helper still requires the banner.
                BeldeLin.licenseInfo = "Licensed";
                Assert.Contains("<br/>&nbsp;<font color=green>Licensed</font>", Render(Host.DemoSite(), Page + "?ToolPaneView=2", "ListName=Links"));
            }
            finally
            {
                BeldeLin.licenseInfo = "";
            }
        }
    }
}
