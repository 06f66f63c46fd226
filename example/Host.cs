/*
 * Runs the BeldeLin web part outside SharePoint and returns its HTML as a string. Render builds an
 * ASP.NET request and a SharePoint context for a page URL, copies "Name=Value" strings onto a new
 * part's properties, then runs a bare Page whose Load handler writes the part's contents and, with
 * ToolPaneView=2 in the query, its editor parts. DemoSite builds the in-memory site, lists and sub
 * webs the part reads, and AddItem fills items from name/value pairs. Each Render call replaces
 * the static HttpContext.Current and SPContext.Current, so renders must not overlap.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;

namespace DorroRex
{
    // Does SharePoint's part as host: puts the menu web part on a page of a site, sets its
    // properties, renders it on a request for the page and, in edit mode, its tool pane.
    public static class Host
    {
        public const string DemoUrl = "http://localhost/sites/demo";

        // mono BeldeLinHost.exe "<page URL with query>" [Property=Value ...]
        static void Main(string[] args)
        {
            Console.WriteLine(Render(DemoSite(), args[0], args.Skip(1).ToArray()));
        }

        public static string Render(SPSite site, string url, params string[] properties)
        {
            // These AppDomain keys give ASP.NET a virtual path of "/" and the program's folder as
            // application path, which the request and Page need when no web server has set up an
            // application.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            var uri = new Uri(url);
            // The request takes the URL without its query, and the query without its "?":
            // "…/default.aspx?site=Team" gives "…/default.aspx" and "site=Team". The response
            // writes to TextWriter.Null, so the page's own output is dropped.
            var context = new HttpContext(new HttpRequest("", uri.GetLeftPart(UriPartial.Path), uri.Query.TrimStart('?')), new HttpResponse(TextWriter.Null));
            context.User = new GenericPrincipal(new GenericIdentity(@"DEMO\user1"), new string[0]);
            HttpContext.Current = context;
            SPContext.Current = new SPContext(site, site.OpenWeb());

            var part = new BeldeLin();
            foreach (string pair in properties)
            {
                // Split at the first '=' only, so "Options=popup=1" sets Options to "popup=1"; a
                // pair with no '=' gives p = -1 and Substring throws ArgumentOutOfRangeException.
                int p = pair.IndexOf('=');
                // The name must match a public property exactly; an unknown name leaves property
                // null and the next line throws.
                PropertyInfo property = typeof(BeldeLin).GetProperty(pair.Substring(0, p));
                property.SetValue(part, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(pair.Substring(p + 1)));
            }

            var html = new StringWriter();
            var writer = new HtmlTextWriter(html);
            var page = new Page();
            page.Load += delegate
            {
                // Mono's WebPart.RenderControl throws, so render as a zone's chrome does.
                typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(part, new object[] { writer });
                // The editor parts are written after the part's contents, so in edit mode their
                // HTML follows the menu.
                if (page.Request.QueryString["ToolPaneView"] == "2")
                {
                    // Mono's WebPart lacks CreateEditorParts: call it on the part's own type.
                    var editorParts = (EditorPartCollection)part.GetType().GetMethod("CreateEditorParts").Invoke(part, null);
                    foreach (EditorPart editorPart in editorParts)
                    {
                        editorPart.RenderControl(writer);
                    }
                }
            };
            // The part gets the page but is never added to its controls, so the page's own
            // rendering skips it and only the Load handler writes it.
            part.Page = page;
            page.ProcessRequest(context);
            return html.ToString();
        }

        // Adds an item to a list's folder (or its root when folder is null), with field/value pairs.
        public static SPListItem AddItem(SPList list, SPFolder folder, params object[] fieldValues)
        {
            SPListItem item = list.AddItem(folder);
            // Names and values alternate, hence the step of 2; an odd count makes fieldValues[i +
            // 1] throw IndexOutOfRangeException.
            for (int i = 0; i < fieldValues.Length; i += 2)
            {
                item[(string)fieldValues[i]] = fieldValues[i + 1];
            }
            return item;
        }

        /// <summary>
        /// Builds a fresh site each call; new SPSite registers the root web under DemoUrl in a
        /// static table, so each call replaces the previous demo site, added items included.
        /// </summary>
        public static SPSite DemoSite()
        {
            var web = new SPWeb(DemoUrl) { Title = "Demo" };
            web.Groups.Add("Members", @"DEMO\user1");
            web.Groups.Add("Owners", @"DEMO\admin");

            SPList links = web.Lists.Add("Links", SPListTemplateType.GenericList);
            foreach (string field in new[] { "Title", "Description", "Color", "Tooltip", "Target", "Groups" })
            {
                links.Fields.Add(field, SPFieldType.Text);
            }
            links.Fields.Add("URL", SPFieldType.URL);
            links.Fields.Add("Picture", SPFieldType.URL);
            AddItem(links, null, "Title", "Home", "URL", DemoUrl + ", Home page", "Picture", "/sites/demo/Pictures/home.png, Home", "Description", "The start page", "Tooltip", "Go home", "Target", "new window");
            AddItem(links, null, "Title", "News", "URL", DemoUrl + "/News.aspx, News", "Picture", "/sites/demo/Pictures/news.png", "Color", "#ffcc00");
            AddItem(links, null, "Title", "Report", "URL", DemoUrl + "/Report.aspx, Report", "Picture", "/sites/demo/Pictures/report.png", "Target", "popup");
            AddItem(links, null, "Title", "Team room", "URL", DemoUrl + "/Team, Team", "Picture", "/sites/demo/Pictures/team.png", "Groups", "Members");
            AddItem(links, null, "Title", "Settings", "URL", DemoUrl + "/_layouts/15/settings.aspx, Settings", "Picture", "/sites/demo/Pictures/settings.png", "Groups", "Owners");
            // View Top keeps the first 3 items of the folder read: Home, News and Report.
            links.Views.Add("Top", 3);

            SPList pictures = web.Lists.Add("Pictures", SPListTemplateType.PictureLibrary);
            pictures.Fields.Add("FileRef", SPFieldType.Text);
            pictures.Fields.Add("Title", SPFieldType.Text);
            pictures.Fields.Add("ImageWidth", SPFieldType.Integer);
            pictures.Fields.Add("ImageHeight", SPFieldType.Integer);
            AddItem(pictures, null, "FileRef", "/sites/demo/Pictures/banner.png", "Title", "Banner", "ImageWidth", 200, "ImageHeight", 100);
            AddItem(pictures, null, "FileRef", "/sites/demo/Pictures/square.png", "Title", "Square", "ImageWidth", 100, "ImageHeight", 100);
            // The folder is itself an item of the root folder, so root reads see banner, square
            // and Icons; the items added to icons are reached as Pictures/Icons.
            SPFolder icons = pictures.AddFolder("Icons");
            pictures.Views.Add("Top", 1);
            AddItem(pictures, icons, "FileRef", "/sites/demo/Pictures/Icons/mail.png", "Title", "Mail", "ImageWidth", 32, "ImageHeight", 32);
            AddItem(pictures, icons, "FileRef", "/sites/demo/Pictures/Icons/phone.png", "Title", "Phone", "ImageWidth", 32, "ImageHeight", 32);

            var team = new SPWeb(DemoUrl + "/Team") { Title = "Team", Description = "The team's site", SiteLogoUrl = "/sites/demo/Team/logo.png" };
            SPList teamLinks = team.Lists.Add("Links", SPListTemplateType.GenericList);
            teamLinks.Fields.Add("Title", SPFieldType.Text);
            teamLinks.Fields.Add("URL", SPFieldType.URL);
            AddItem(teamLinks, null, "Title", "Team calendar", "URL", DemoUrl + "/Team/Calendar.aspx, Calendar");
            AddItem(teamLinks, null, "Title", "Team documents", "URL", DemoUrl + "/Team/Documents, Documents");
            web.Webs.Add(team);
            web.Webs.Add(new SPWeb(DemoUrl + "/Projects") { Title = "Projects", Description = "Running projects", SiteLogoUrl = "/sites/demo/Projects/logo.png" });
            return new SPSite(web);
        }
    }
}
