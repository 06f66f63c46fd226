/*
 * Renders a SharePoint list, one folder or view of a list, or the child webs of a site as an HTML
 * table menu of icons, titles, descriptions and links. The settings are personalizable properties
 * backed by protected fields, and CreateEditorParts supplies a custom editor part to edit them.
 * RenderContents does the work in one pass: it parses the pipe-separated Options string, checks
 * the license key, opens the site and web, fetches the items, optionally shuffles them and filters
 * them by the "Groups" column. It then builds the menu markup into the lit field and trace lines
 * into dmp, and writes both at the end with any extra CSS. Markup is built by string
 * concatenation; titles, descriptions, URLs and colors are HTML-encoded, while header, footer and
 * style settings are inserted as entered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Collections;
using Microsoft.SharePoint;


namespace DorroRex
{
    /// <summary>
    /// Web part whose public properties are shown in the tool pane and stored through
    /// personalization; all rendering happens in RenderContents.
    /// </summary>
    public class BeldeLin : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Empty means the current context web; see RenderContents for the "[param]" and "http"
        /// forms.
        /// </summary>
        protected string _SiteName = "";
        protected string _ListName = "";
        protected string _ViewName = "";
        /// <summary>
        /// "FileRef" is read as a raw path; other names are checked for the URL field type, and an
        /// empty name makes the item's attachments the image source.
        /// </summary>
        protected string _PictureColumn = "FileRef";
        protected string _TitleColumn = "Title";
        /// <summary>
        /// Empty by default, so descriptions appear only after a column is named here.
        /// </summary>
        protected string _DescriptionColumn = "";
        protected string _URLColumn = "URL";
        /// <summary>
        /// Not initialized, so it starts at the first enum member, vertical.
        /// </summary>
        protected layouts _Layout;
        /// <summary>
        /// Number of grid columns in non-horizontal layouts. When tracing is on, the trace lines
        /// compute count % _NbrColumns, so a value of zero throws there.
        /// </summary>
        protected int _NbrColumns = 1;
        protected bool _LinkTarget = true;
        protected bool _HoverEffect = false;
        /// <summary>
        /// A value of zero or less turns off all image lookup for list items and subsites.
        /// </summary>
        protected int _ThumbnailWidth = 48;
        /// <summary>
        /// Also scanned for "padding:" to derive the table cellpadding and the extra width of
        /// double-size icons.
        /// </summary>
        protected string _MenuCSSstyle = "border-collapse:collapse;";
        /// <summary>
        /// Besides plain CSS, it is scanned for "filter:", "center", "image-height:" and "{color}",
        /// which RenderContents turns into attributes.
        /// </summary>
        protected string _IconStyle = "";
        protected string _TitleStyle = "";
        /// <summary>
        /// Used for item text cells and as the fallback style for the header and footer rows.
        /// </summary>
        protected string _ItemCSSstyle = "padding-left:5px;";
        protected string _Header = "";
        /// <summary>
        /// A trailing "/suppressempty" is stripped before display and hides the empty-list message.
        /// </summary>
        protected string _Footer = "";
        /// <summary>
        /// Pipe-separated name=value pairs such as "popup=1|maxitems=5", parsed at the start of
        /// RenderContents.
        /// </summary>
        protected string _Options = "";
        protected string _LicenseKey = "";
        /// <summary>
        /// Accumulates the menu markup and error notes during RenderContents, which writes it in
        /// one piece near the end.
        /// </summary>
        private string lit = "";
        /// <summary>
        /// Accumulates &lt;li&gt; trace entries; it is written only when the "trace=1" option is
        /// set.
        /// </summary>
        private string dmp = "";
        /// <summary>
        /// Static, so it is shared by every instance in the application domain; the key check
        /// resets it to empty.
        /// </summary>
        public static string licenseInfo = "";

        /// <summary>
        /// WebBrowsable exposes the property in the tool pane, and Personalizable makes SharePoint
        /// store its value with the page.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Site Name")]
        [WebDescription("Enter the name of the site")]
        public string SiteName
        {
            // Returns the raw setting; the "[param]" query-string form is resolved only during
            // rendering.
            get { return _SiteName; }
            set { _SiteName = value; }
        }

        /// <summary>
        /// Besides a list title, accepts "subsites", "List/Folder" or "[param]" to read the name
        /// from the query string.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("List Name")]
        [WebDescription("Enter the name of the list")]
        public string ListName
        {
            get { return _ListName; }
            set { _ListName = value; }
        }

        /// <summary>
        /// Applied to a plain list or as the base query for a folder; it may also be given as
        /// "[param]".
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("View Name")]
        [WebDescription("Enter the name of the list view")]
        public string ViewName
        {
            get { return _ViewName; }
            set { _ViewName = value; }
        }

        /// <summary>
        /// The value of this column is the icon source: a URL, an "&lt;img&gt;" tag, or a Font
        /// Awesome class starting with "fa-".
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Menu Picture Field Name")]
        [WebDescription("Enter the name of the Picture column")]
        public string PictureColumn
        {
            get { return _PictureColumn; }
            set { _PictureColumn = value; }
        }

        /// <summary>
        /// Calculated values and "id;#text" lookup values are reduced to their text part before
        /// display.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Menu Title Field Name")]
        [WebDescription("Enter the name of the menu title column")]
        public string TitleColumn
        {
            get { return _TitleColumn; }
            set { _TitleColumn = value; }
        }

        /// <summary>
        /// When it names the same column as URLColumn, only the text after the first comma is
        /// shown.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Menu Description Field Name")]
        [WebDescription("Enter the name of the menu description column")]
        public string DescriptionColumn
        {
            get { return _DescriptionColumn; }
            set { _DescriptionColumn = value; }
        }

        /// <summary>
        /// "detailview" builds a display-form link instead of reading a column; other values name
        /// the column holding the link.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Menu URL Field Name")]
        [WebDescription("Enter the name of the Menu URL Column")]
        public string URLColumn
        {
            get { return _URLColumn; }
            set { _URLColumn = value; }
        }

        /// <summary>
        /// vertical gives an icon cell plus a text cell per item, the two icon-only or
        /// icon-above-text vertical forms use one cell per item, and both horizontal forms put
        /// every item in one row.
        /// </summary>
        public enum layouts { vertical, vertical_Icons_only, horizontal__Icons_only, vertical_Icon_above_Text, horizontal };
        [WebBrowsable(true), Personalizable, WebDisplayName("Menu Layout")]
        [WebDescription("Select the menu layout")]
        public layouts Layout
        {
            get { return _Layout; }
            set { _Layout = value; }
        }

        /// <summary>
        /// Counts grid columns, not items; a double-size item takes two of them.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Nbr. of Columns")]
        [WebDescription("Enter the desired number of columns")]
        public int NbrColumns
        {
            get { return _NbrColumns; }
            set { _NbrColumns = value; }
        }

        /// <summary>
        /// Only used when the list has neither a "Target" nor an "Open in new window" column.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Open Link in new window")]
        [WebDescription("Open the menu link in a new browser window")]
        public bool LinkTarget
        {
            get { return _LinkTarget; }
            set { _LinkTarget = value; }
        }

        /// <summary>
        /// Adds a CSS rule that halves the opacity of BeldeLinIcon images on hover.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Highlight on hover")]
        [WebDescription("highlight the icon when hovering over it (Internet Explorer only)")]
        public bool HoverEffect
        {
            get { return _HoverEffect; }
            set { _HoverEffect = value; }
        }

        /// <summary>
        /// Pixel width of the icons; double-size items get twice this plus twice the table padding.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Picture Width")]
        [WebDescription("Enter the width of the menu picture in pixels")]
        public int ThumbnailWidth
        {
            get { return _ThumbnailWidth; }
            set { _ThumbnailWidth = value; }
        }

        /// <summary>
        /// Written into the style attribute of the outer table.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Menu CSS style")]
        [WebDescription("Enter the CSS style to apply to the web part container")]
        public string MenuCSSstyle
        {
            get { return _MenuCSSstyle; }
            set { _MenuCSSstyle = value; }
        }

        /// <summary>
        /// Applied to each icon cell after the special keys are taken out or read.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Icon CSS Style")]
        [WebDescription("Enter the desired CSS styles for the menu icons")]
        public string IconStyle
        {
            get { return _IconStyle; }
            set { _IconStyle = value; }
        }

        /// <summary>
        /// Applied to the title anchor or span of each item.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Title CSS Style")]
        [WebDescription("Enter the desired CSS styles for the menu titles")]
        public string TitleStyle
        {
            get { return _TitleStyle; }
            set { _TitleStyle = value; }
        }

        /// <summary>
        /// Item cells get this style plus any per-item background color.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Item CSS style")]
        [WebDescription("Enter the CSS style to apply to the menu items")]
        public string ItemCSSstyle
        {
            get { return _ItemCSSstyle; }
            set { _ItemCSSstyle = value; }
        }

        /// <summary>
        /// Inserted without encoding, so it may hold HTML.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Web Part Header")]
        [WebDescription("Enter the optional header text")]
        public string Header
        {
            get { return _Header; }
            set { _Header = value; }
        }

        /// <summary>
        /// Inserted without encoding; see _Footer for the "/suppressempty" suffix.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Web Part Footer")]
        [WebDescription("Enter the optional footer text")]
        public string Footer
        {
            get { return _Footer; }
            set { _Footer = value; }
        }

        /// <summary>
        /// Unknown option names are ignored during parsing.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Options")]
        [WebDescription("Enter additional web part options as needed")]
        public string Options
        {
            get { return _Options; }
            set { _Options = value; }
        }

        /// <summary>
        /// Dash-separated key checked at the start of rendering; without a valid key an evaluation
        /// notice precedes the menu.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("License Key")]
        [WebDescription("Enter your product license key")]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }

        /// <summary>
        /// Supplies a single MyEditor part; deriving its ID from this part's ID keeps it unique
        /// when several instances share a page.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            // EditorPartCollection takes an ICollection, so a plain ArrayList is enough here.
            ArrayList editors = new ArrayList();
            MyEditor editor = new MyEditor();
            editor.ID = ID + "_editorPart";
            editors.Add(editor);
            return new EditorPartCollection(editors);
        }

        /// <summary>
        /// Overridden with an empty body, so the base OnPreRender is not called.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
        }


        /// <summary>
        /// Builds the whole menu. Order matters: options first because they set flags used
        /// everywhere, then the license check, then site, list and items, then one loop per item
        /// that appends cells to lit, and finally lit, the status text, the CSS and the trace are
        /// written in that order.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {

            // Rendering is skipped entirely, license notice included, when the query string has
            // AEdisabled=1 or the part's title ends in "/disabled".
            if ((Page.Request.QueryString["AEdisabled"] == "1") || (Title.EndsWith("/disabled")))
            {
                return;
            }

            // Because this stays true, an invalid license only adds the notice and never ends
            // rendering.
            bool showDebug = true;
            // An empty Options string yields one empty entry, which matches no case and only adds
            // a trace line.
            string[] options = _Options.Split('|');

            bool showDMP = false;
            string headerStyle = "";
            string footerStyle = "";
            string arrow = "";
            string css = "";
            // On by default; only "doublesize=0" turns it off.
            bool doubleSize = true;
            bool squareSize = false;
            bool modalPopup = false;
            bool randomSelection = false;
            string hoverFilter = "";
            // Upper bound on loop positions, not on items shown; see the item loop.
            int maxItems = 9999;
            string icon = "";
            // Font size in points for Font Awesome icons.
            string faIconSize = "24";
            for (int i = 0; i < options.Length; i++)
            {
                var option = options[i];
                string optionValue = "";
                // Requiring j > 0 means "name" alone gets an empty value, and "=x" is kept whole
                // as a name that matches nothing.
                int j = option.IndexOf("=");
                if (j > 0)
                {
                    optionValue = option.Substring(j + 1);
                    option = option.Substring(0, j);
                }
                // Names are matched case-insensitively; values keep their case.
                switch (option.ToLower())
                {
                    case "headerstyle":
                        headerStyle = optionValue;
                        break;
                    case "footerstyle":
                        footerStyle = optionValue;
                        break;
                    case "arrow":
                        arrow = optionValue;
                        break;
                    case "css":
                        css = optionValue;
                        break;
                    case "doublesize":
                        // Any value except "0", including an empty one, leaves double sizing on.
                        doubleSize = (optionValue != "0");
                        break;
                    case "squaresize":
                        squareSize = (optionValue == "1");
                        break;
                    case "popup":
                        modalPopup = (optionValue == "1");
                        break;
                    case "shuffle":
                        randomSelection = (optionValue == "1");
                        break;
                    case "hoverfilter":
                        hoverFilter = optionValue;
                        break;
                    case "maxitems":
                        // int.Parse throws on a non-numeric value, and this loop is outside every
                        // try block, so the exception leaves RenderContents before anything is
                        // written.
                        maxItems = int.Parse(optionValue);
                        break;
                    case "cache":
                        // The value is parsed and discarded, so its only effect is the exception
                        // on non-numeric input.
                        int.Parse(optionValue);
                        break;
                    // Accepted and ignored.
                    case "url":
                        break;
                    case "icon":
                        icon = optionValue;
                        break;
                    case "faiconsize":
                        faIconSize = optionValue;
                        break;
                    case "trace":
                        showDMP = (optionValue == "1");

                        break;
                }
                // Each option is recorded, even ones before "trace" in the string, because dmp is
                // written only after the whole loop has run.
                dmp += "<li>Option " + option + "=" + optionValue;
            }



            string debugText = "";
            // Local copy of the thumbnail width used for the image and double-size checks.
            int iThumbnailWidth = _ThumbnailWidth;
            // Fixed at 15, so arrow images always come from the "/_layouts/15" path.
            int spVersion = 15;

            string footerText = _Footer;
            bool noEmptyError = false;
            // Example: "Contact us/suppressempty" displays "Contact us" and hides the empty-list
            // message.
            if (footerText.EndsWith("/suppressempty"))
            {
                footerText = footerText.Replace("/suppressempty", "");
                noEmptyError = true;
            }

            // Stays 0 unless every key check passes, in which case it becomes 4.
            int licOptions = 0;
            //--------------------
            //--- License Key
            //--------------------

            string licenseKey = _LicenseKey;

            // With no key, debugText stays empty and licOptions stays 0, so the notice appears
            // without a reason line.
            if (!string.IsNullOrEmpty(licenseKey))
            {
                try
                {
                    // debugText is preset so that any check that fails without throwing leaves
                    // "Invalid License Key".
                    licenseInfo = "";
                    debugText = "Invalid License Key";
                    // The parts are a prefix, a second prefix part, seats, days, options and a
                    // check value; fewer than six parts throw inside the try and give "License Key
                    // Error".
                    string[] keyPart = licenseKey.Split('-');
                    if (((keyPart[0] == "AEMW") && (keyPart[1] == "2")) || (keyPart[0] == "AEWB"))
                    {
                        int numSeats = int.Parse(keyPart[2]);
                        int numDays = int.Parse(keyPart[3]);
                        // The check value must equal (seats + days) % 99; for example, seats 5 and
                        // days 200 give 205 % 99 = 7.
                        int kCheck = (numSeats + numDays) % 99;
                        int kOptions = int.Parse(keyPart[4]);
                        if (kCheck == int.Parse(keyPart[5]))
                        {
                            // The key's day count is compared with the days elapsed since this
                            // fixed base date, so it works as an expiry measured from that base.
                            DateTime zeroDate = new DateTime(1951, 10, 17);
                            TimeSpan ts = DateTime.Now - zeroDate;
                            int runningDays = ts.Days;
                            if (runningDays <= numDays)
                            {
                                debugText = "";
                                licOptions = 4;
                                // Options value 11 marks an evaluation key, whose remaining days
                                // (numDays - runningDays) are reported in debugText.
                                if (kOptions == 11)
                                {
                                    debugText = "Evaluation copy:" + (numDays - runningDays) + " days left";
                                }
                            }
                            else
                            {
                                debugText = "Trial License has expired!";
                            }
                        }
                    }
                }
                catch
                {
                    // Catches parse errors and missing parts alike.
                    debugText = "License Key Error";
                }
            }

            // With no valid key the notice is written straight to the writer, so it appears above
            // the menu.
            if (licOptions == 0)
            {
                writer.Write(debugText + "<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5822'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2016 <a href='http://www.vendor.example'>SAMPLE VENDOR LTD</a>)");
                if (showDebug == false)
                {
                    return;
                }
            }


            SPSite myWebSite = null;
            SPWeb web = null;
            // Only an SPSite created here is disposed at the end; the context site belongs to
            // SharePoint.
            bool useRemoteSite = false;
            // Stays true until a user name has been read; items with a Groups value are then
            // skipped while it is still true.
            bool userUnknown = true;
            // Set only for the "subsites" list name; it switches every later lookup from list
            // items to child webs.
            bool showSubsites = false;

            //--------------------
            //--- Web Site and List
            //--------------------
            string site = _SiteName;
            // Any exception not caught further in, including a null site name, ends in "Site not
            // found".
            try
            {
                if (!string.IsNullOrEmpty(site))
                {
                    // Example: "[site]" with ?site=teams/hr in the URL becomes "teams/hr". A
                    // missing parameter gives null, and the StartsWith call below then throws into
                    // the outer catch.
                    if (site.StartsWith("[") && site.EndsWith("]"))
                    {
                        site = HttpContext.Current.Request.QueryString[site.Substring(1, site.Length - 2)];
                    }
                    if (site.StartsWith("http"))
                    {
                        useRemoteSite = true;
                        // An absolute URL opens a separate site collection; OpenWeb with no
                        // argument returns the web that URL names.
                        myWebSite = new SPSite(site);
                        web = myWebSite.OpenWeb();
                    }
                    else
                    {
                        myWebSite = SPContext.Current.Site;
                        // A relative name is opened as a web under the current site collection.
                        web = myWebSite.OpenWeb(site);
                    }
                }
                else
                {
                    // The context web is used as is, and it is not disposed at the end because
                    // site is empty here.
                    web = SPContext.Current.Web;
                }

                //--------------------

                if (!string.IsNullOrEmpty(_ListName))
                {
                    // Copies are taken so the query-string forms can be resolved without changing
                    // the stored settings.
                    string listName = _ListName;
                    string viewName = _ViewName;

                    if (listName.StartsWith("[") && listName.EndsWith("]"))
                    {
                        listName = HttpContext.Current.Request.QueryString[listName.Substring(1, listName.Length - 2)];
                    }
                    SPList list = null;
                    SPListItemCollection items = null;
                    SPWebCollection wc = null;
                    // Lets the catch block close the table when an error occurs after the opening
                    // tag was written.
                    bool tableOpened = false;
                    int nbrOfItems = 0;

                    //--- check for specifics
                    bool descriptionFound = false;
                    bool titleFieldFound = false;
                    bool groupsFound = false;
                    bool imageSizeFound = false;
                    bool imageHeightFound = false;
                    bool tooltipFound = false;
                    bool linkTargetFound = false;
                    bool targetFound = false;
                    bool colorFound = false;


                    // Stays 0 for subsites; used later to choose the display-form path and the
                    // missing-title message.
                    int list_BaseTemplate = 0;

                    //---open specified folder
                    try
                    {
                        // Exact, case-sensitive match on the lowercase word.
                        if (listName == "subsites")
                        {
                            // The child webs of the opened web; each one taken from this
                            // collection is disposed at the end of its loop pass.
                            wc = web.Webs;
                            nbrOfItems = wc.Count;
                            showSubsites = true;
                        }
                        else
                        {
                            // Example: "Documents/Reports" gives the list "Documents" and the
                            // folder "Reports"; only the first two segments are used.
                            string[] listParts = listName.Split('/');

                            // The indexer throws for an unknown title, which the catch further
                            // down reports as "Sharepoint List not found!".
                            list = web.Lists[listParts[0]];

                            if (showDMP)
                            {
                                dmp += "<li>List=" + HttpUtility.HtmlEncode(listParts[0]);
                            }

                            // Stored as an int so it can be compared with SPListTemplateType
                            // values later.
                            list_BaseTemplate = (int)list.BaseTemplate;
                            if (showDMP)
                            {
                                dmp += "<li>List Type=" + list_BaseTemplate;
                            }
                            if (viewName.StartsWith("[") && viewName.EndsWith("]"))
                            {
                                viewName = HttpContext.Current.Request.QueryString[viewName.Substring(1, viewName.Length - 2)];
                            }

                            // The view is applied directly only without a folder part; with a
                            // folder it becomes the base query instead.
                            if (!string.IsNullOrEmpty(viewName) && !listName.Contains("/"))
                            {
                                try
                                {
                                    if (showDMP)
                                    {
                                        dmp += "<li>View=" + HttpUtility.HtmlEncode(viewName);
                                    }
                                    SPView view = list.Views[viewName];
                                    items = list.GetItems(view);
                                }
                                catch
                                {
                                    // Written straight to the writer and followed by a return, so
                                    // nothing collected in lit is written.
                                    writer.Write("Sharepoint View not found: " + HttpUtility.HtmlEncode(viewName));
                                    return;
                                }
                            }
                            else if (listName.Contains("/"))
                            {
                                //----------------
                                //--- Query folder
                                //----------------
                                if (showDMP)
                                {
                                    dmp += "<li>Folder=" + HttpUtility.HtmlEncode(listName);

                                }
                                SPFolder folder = null;
                                int folderPos = 0;
                                bool folderFound = false;
                                // Folder names are compared case-insensitively while folderPos
                                // counts the position, so the matching item can be fetched again
                                // by index. With no match, folder stays null and is assigned to
                                // the query as is.
                                foreach (SPListItem myFolder in list.Folders)
                                {
                                    if (showDMP)
                                    {
                                        dmp += "<li>searching Folder:" + HttpUtility.HtmlEncode(myFolder.Name);

                                    }
                                    if (myFolder.Name.ToLower() == listParts[1].ToLower())
                                    {
                                        folderFound = true;
                                        break;
                                    }
                                    folderPos++;
                                }
                                if (folderFound == true)
                                {
                                    folder = list.Folders[folderPos].Folder;
                                }

                                SPQuery query = null;
                                if (!string.IsNullOrEmpty(viewName))
                                {
                                    // Starting from the view's query keeps its filter and sort
                                    // order, which the Folder property then scopes to one folder.
                                    SPView view = list.Views[viewName];
                                    query = new SPQuery(view);
                                }
                                else
                                {
                                    query = new SPQuery();
                                }
                                query.Folder = folder;

                                if (showDMP)
                                {
                                    dmp += "<li>List=" + HttpUtility.HtmlEncode(listParts[0]);
                                }
                                // The list is looked up again by its name before the folder query
                                // runs.
                                list = web.Lists[listParts[0]];
                                items = list.GetItems(query);
                            }
                            else
                            {
                                // Without a view or folder, every item in the list is used.
                                items = list.Items;
                            }


                            // Shared by the grid, shuffle and loop code below; for subsites it was
                            // set from the web count instead.
                            nbrOfItems = items.Count;

                            //--- security
                            groupsFound = list.Fields.ContainsField("Groups");
                            string userName = "";
                            if (groupsFound == true)
                            {
                                try
                                {
                                    // userUnknown becomes false once the name is read, even when
                                    // it is empty; any failure leaves it true and adds a trace
                                    // line.
                                    userName = HttpContext.Current.User.Identity.Name.ToString();
                                    if (!string.IsNullOrEmpty(userName))
                                    {
                                        if (showDMP)
                                        {
                                            dmp += "<li>Login name=" + userName;
                                        }
                                    }
                                    userUnknown = false;
                                }
                                catch (Exception e)
                                {
                                    dmp += "<li>UserName error:" + e.Message;
                                }
                                if (showDMP)
                                {
                                    dmp += "<li>userName=" + userName;

                                }

                            }
                        }
                        //--- show stuff
                        if (nbrOfItems > 0)
                        {

                            // Both horizontal forms place every item in one table row.
                            bool horizontalLayout = (_Layout == layouts.horizontal) || (_Layout == layouts.horizontal__Icons_only);

                            if (!string.IsNullOrEmpty(arrow))
                            {
                                // The value picks the image file; for example "arrow=2" becomes
                                // "/_layouts/15/images/DorroRex/RightArrow2.png" after the version
                                // rewrite below.
                                arrow = "/_layouts/images/DorroRex/RightArrow" + arrow + ".png";
                                if (spVersion == 15)
                                {
                                    arrow = arrow.Replace("/_layouts", "/_layouts/15");
                                }
                            }


                            // Example: MenuCSSstyle "border:0;padding:4px;" gives "4px", then "4",
                            // used as cellpadding. A value such as "4px 2px" becomes "4 2", which
                            // later fails TryParse and so adds no width.
                            string padding = "0";
                            if (_MenuCSSstyle.Contains("padding:"))
                            {
                                int p1 = _MenuCSSstyle.IndexOf("padding:");

                                padding = _MenuCSSstyle.Substring(p1 + 8);
                                int p2 = padding.IndexOf(";");
                                if (p2 >= 0)
                                {
                                    padding = padding.Substring(0, p2);
                                }
                                padding = padding.Replace("px", "");
                            }
                            string myIconStyle = _IconStyle;
                            string hoverScript = "";
                            // The option works only as a switch. The filter text comes from
                            // IconStyle after "filter:", and IconStyle is cut there; for example
                            // "border:0;filter:gray" gives filter "gray" and icon style
                            // "border:0;". Without that key, "xray" is used.
                            if (!string.IsNullOrEmpty(hoverFilter))
                            {
                                string hoverPossibilities = "xray";
                                int pos = myIconStyle.IndexOf("filter:");
                                if (pos >= 0)
                                {
                                    hoverPossibilities = myIconStyle.Substring(pos + 7);
                                    myIconStyle = myIconStyle.Substring(0, pos);
                                }
                                // Inline mouse handlers added to each img tag; they halve opacity
                                // and set the filter on hover.
                                hoverScript = "onmouseover=\"style.opacity=0.5;style.filter='" + hoverPossibilities + "'\" onmouseout=\"style.opacity=1;style.filter='none'\" ";
                            }
                            //--- Menu container
                            lit += "<table class=AEMWcontainer border=0 cellspacing='0' cellpadding='" + padding + "' style='" + _MenuCSSstyle + "'>";
                            // Set once the opening tag has been appended to lit, so the catch
                            // knows to close it.
                            tableOpened = true;
                            // Span for the header and footer rows. The vertical layout needs two
                            // cells per item, so three columns give "colspan=6". Horizontal
                            // layouts span the item count, and single-cell layouts span the column
                            // count, or nothing for one column.
                            string colSpanString = "colspan=2";
                            if (_Layout == layouts.vertical_Icons_only || _Layout == layouts.vertical_Icon_above_Text)
                            {
                                colSpanString = "";
                                if (_NbrColumns > 1)
                                {
                                    colSpanString = "colspan=" + _NbrColumns;
                                }
                            }
                            else if (horizontalLayout)
                            {
                                colSpanString = "colspan=" + nbrOfItems;
                            }
                            else if (_NbrColumns > 1)
                            {
                                colSpanString = "colspan=" + _NbrColumns * 2;
                            }
                            //--- Menu header
                            if (!string.IsNullOrEmpty(_Header))
                            {
                                if (string.IsNullOrEmpty(headerStyle))
                                {
                                    // The header falls back to the item style when no headerstyle
                                    // option was given.
                                    headerStyle = _ItemCSSstyle;
                                }
                                // Header text is inserted without encoding.
                                lit += "<tr><td " + colSpanString + " class=AEMWheader style='" + headerStyle + "'>" + _Header + "</td></tr>";
                            }

                            if (horizontalLayout)
                            {
                                // Horizontal layouts open their single row here; grid layouts open
                                // rows inside the loop.
                                lit += "<tr>";
                            }
                            if (showSubsites == false)
                            {
                                // Field checks run only for lists. For subsites every flag stays
                                // false, which keeps the item lookups they guard away from the
                                // null item.
                                titleFieldFound = list.Fields.ContainsField(_TitleColumn);
                                descriptionFound = list.Fields.ContainsField(_DescriptionColumn);
                                imageSizeFound = list.Fields.ContainsField("ImageWidth");
                                imageHeightFound = list.Fields.ContainsField("ImageHeight");
                                tooltipFound = list.Fields.ContainsField("Tooltip");
                                linkTargetFound = list.Fields.ContainsField("Open in new window");
                                targetFound = list.Fields.ContainsField("Target");
                                colorFound = list.Fields.ContainsField("Color");

                            }
                            //--- menu items
                            int count = 0;
                            int itemsInRow = 0;
                            // Path and query of the current page, used as the Source parameter of
                            // display-form links so the form can return here.
                            string curURL = HttpContext.Current.Request.Url.PathAndQuery;
                            string curUser = "";
                            string curUser2 = "";
                            try
                            {
                                if (HttpContext.Current.User != null)
                                {
                                    // Example: "DOMAIN\jdoe" is kept whole for "{accountname}" and
                                    // becomes "jdoe" for "{user}".
                                    curUser = HttpContext.Current.User.Identity.Name.ToString();
                                }
                                curUser2 = curUser;
                                int delPos = curUser2.IndexOf('\\');
                                if (delPos >= 0)
                                {
                                    curUser2 = curUser2.Substring(delPos + 1);
                                }
                            }
                            catch (Exception e)
                            {
                                if (showDMP)
                                {
                                    dmp += "<li>CurrentUser Error:" + e.Message;
                                }
                            }

                            // Index list of item positions, in list order unless shuffled.
                            ArrayList presentation = new ArrayList();
                            for (int c = 0; c < nbrOfItems; c++)
                            {
                                presentation.Add(c);
                            }
                            if (randomSelection == true)
                            {
                                if (showDMP)
                                {
                                    dmp += "<li>Shuffling=" + nbrOfItems;

                                }
                                // The seed is the current millisecond, so requests in the same
                                // millisecond share an order.
                                Random rnd = new Random(DateTime.Now.Millisecond);

                                int tmp = 0;
                                int p3;
                                // Swaps positions 0 to n/2 with a random later-or-equal position.
                                // For n = 5, positions 0, 1 and 2 each swap with a random index
                                // from i to 4, so the tail receives only the items swapped into
                                // it.
                                for (int i = 0; i <= (nbrOfItems / 2); i++)
                                {
                                    p3 = rnd.Next(nbrOfItems - i);
                                    p3 += i;
                                    tmp = (int)presentation[i];
                                    presentation[i] = presentation[p3];
                                    presentation[p3] = tmp;
                                }
                                if (showDMP)
                                {
                                    for (int c = 0; c < nbrOfItems; c++)
                                    {
                                        dmp += "<br>" + presentation[c];
                                    }
                                }

                            }

                            // maxItems counts loop positions, not shown items: with maxitems=5,
                            // skipped folders and group-filtered items among the first five still
                            // use up places.
                            for (int c1 = 0; c1 < nbrOfItems; c1++)
                            {
                                if (c1 >= maxItems)
                                {
                                    break;
                                }
                                SPListItem item = null;
                                SPWeb subWeb = null;
                                if (showSubsites == false)
                                {

                                    // The item is taken through the possibly shuffled index.
                                    item = items[(int)presentation[c1]];

                                    // Folders are never shown as menu entries.
                                    if (item.Folder != null)
                                    {
                                        continue;
                                    }
                                    if (showDMP)
                                    {
                                        dmp += "<hr><li><b>ID=" + item.ID + "</b>";

                                    }
                                }
                                else
                                {
                                    // Subsites use the loop index directly, so the shuffle and its
                                    // order do not apply to them.
                                    subWeb = wc[c1];
                                }

                                if (showSubsites || item.Folder == null)
                                {
                                    if (showDMP)
                                    {
                                        dmp += "<hr>";
                                    }
                                    // For subsites this is false, so no group filtering happens
                                    // there.
                                    if (groupsFound == true)
                                    {
                                        try
                                        {
                                            // An item with an empty Groups value is shown to
                                            // everyone.
                                            if (item["Groups"] != null)
                                            {
                                                if (userUnknown == true)
                                                {
                                                    // Restricted items are hidden when the current user
                                                    // could not be determined.
                                                    continue;
                                                }
                                                bool groupFound = false;
                                                try
                                                {
                                                    string groupData = item["Groups"].ToString();
                                                    if (showDMP)
                                                    {
                                                        dmp += "<li>Groups found:" + HttpUtility.HtmlEncode(groupData);

                                                    }
                                                    // get each allowed group
                                                    foreach (string aGroup in groupData.Split(';'))
                                                    {
                                                        string groupName = aGroup.Trim();
                                                        if (showDMP)
                                                        {
                                                            dmp += "<li>resolving group:" + HttpUtility.HtmlEncode(groupName);

                                                        }
                                                        try
                                                        {
                                                            // get a SPGroup object by name
                                                            SPGroup aSPGroup = web.Groups[groupName];
                                                            // is the user in the group?
                                                            if (aSPGroup != null)
                                                            {
                                                                groupFound = aSPGroup.ContainsCurrentUser;
                                                            }
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            if (showDMP)
                                                            {
                                                                dmp += "<li>Group Check Error: " + e.Message;

                                                            }
                                                        }
                                                        if (groupFound == true)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    // Written straight to the writer, so this message
                                                    // appears before the menu, which is written later
                                                    // from lit.
                                                    writer.Write("<br>Group Filter Error: " + e.Message);
                                                }
                                                // Also reached after a failure in the group parsing,
                                                // so such items are hidden.
                                                if (groupFound == false)
                                                {
                                                    if (showDMP)
                                                    {
                                                        dmp += "<li>skipping entry..";
                                                    }
                                                    continue;
                                                }

                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // Errors reading the column do not hide the item; they
                                            // only add a note to the output.
                                            lit += "<br>'Groups' column cannot be accessed:" + e.Message;
                                        }
                                    }
                                    string curImageURL = "";
                                    string curTitle = "";
                                    string curDescription = "";
                                    string curURL_String = "";
                                    bool hasURL = false;

                                    if (showSubsites == true)
                                    {
                                        #region sub sites
                                        // Subsites always link to their own URL.
                                        curURL_String = subWeb.Url;
                                        if (showDMP)
                                        {
                                            dmp += "<li>URL=" + HttpUtility.HtmlEncode(curURL_String);
                                        }
                                        hasURL = true;
                                        #endregion sub sites
                                    }
                                    else if (!string.IsNullOrEmpty(_URLColumn))
                                    {
                                        // Builds a display-form link. For a web with URL W and a
                                        // list folder "Tasks", item 7 gives W +
                                        // "/Lists/Tasks/DispForm.aspx?ID=7"; picture and asset
                                        // libraries use W + "/Tasks/Forms/DispForm.aspx?ID=7".
                                        if (_URLColumn.ToLower() == "detailview")
                                        {
                                            string managedPath = "";
                                            string webPath = "/Lists/";
                                            if ((list_BaseTemplate == (int)SPListTemplateType.PictureLibrary) || (list_BaseTemplate == (int)SPListTemplateType.AssetLibrary))
                                            {
                                                managedPath = "/Forms";
                                                webPath = "/";
                                            }

                                            curURL_String = web.Url + webPath + list.RootFolder.Name + managedPath + "/DispForm.aspx?ID=" + item.ID;
                                            if (!modalPopup)
                                            {
                                                // Modal dialogs leave Source out, since the dialog
                                                // closes without navigating the page.
                                                curURL_String += "&Source=" + HttpUtility.UrlEncode(curURL);
                                            }
                                            hasURL = true;
                                        }
                                        else
                                        {
                                            try
                                            {
                                                if (item[_URLColumn] != null)
                                                {
                                                    // FileRef values are used as they are, without the
                                                    // URL-field parsing.
                                                    if (_URLColumn.ToLower() == "fileref")
                                                    {
                                                        curURL_String = item[_URLColumn].ToString();
                                                    }
                                                    else if (item.Fields[_URLColumn].Type == SPFieldType.URL)
                                                    {
                                                        // SPFieldUrlValue splits the stored "url,
                                                        // description" value, and only the URL part is kept.
                                                        SPFieldUrlValue urlValue = new SPFieldUrlValue(item[_URLColumn].ToString());
                                                        if (showDMP)
                                                        {
                                                            dmp += "<li>URL=" + HttpUtility.HtmlEncode(urlValue.Url) + "|URL description=" + HttpUtility.HtmlEncode(urlValue.Description);
                                                        }
                                                        curURL_String = urlValue.Url;
                                                    }
                                                    else
                                                    {
                                                        curURL_String = item[_URLColumn].ToString();
                                                        //--- link insert
                                                        int p1 = curURL_String.IndexOf(",");
                                                        if (p1 >= 0)
                                                        {
                                                            curURL_String = curURL_String.Substring(0, p1);
                                                        }

                                                    }
                                                    // Placeholders let one link carry the viewer's
                                                    // identity, full login for "{accountname}" and the
                                                    // name after the backslash for "{user}".
                                                    curURL_String = curURL_String.Replace("{accountname}", curUser);
                                                    curURL_String = curURL_String.Replace("{user}", curUser2);
                                                    // hasURL stays false for a null column value, and
                                                    // the item is then rendered without anchors.
                                                    hasURL = true;
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                lit += "<br>Url cannot be accessed";
                                                if (showDMP)
                                                {
                                                    lit += ":" + e.Message;
                                                    dmp += "<li>" + e.StackTrace;

                                                }
                                            }
                                        }
                                    }







                                    if (showSubsites == true)
                                    {
                                        #region sub sites
                                        curTitle = subWeb.Title;
                                        if (showDMP)
                                        {
                                            dmp += "<br>Title=" + HttpUtility.HtmlEncode(curTitle);
                                        }
                                        #endregion sub sites
                                    }
                                    else
                                    {
                                        #region list items
                                        try
                                        {
                                            // Example: a calculated value "string;#Home" loses
                                            // everything through the first '#', giving "Home"; a
                                            // lookup value "3;#Home" is cut after ";#", also
                                            // giving "Home".
                                            if (titleFieldFound == true && (item[_TitleColumn] != null))
                                            {
                                                curTitle = item[_TitleColumn].ToString();
                                                if (showDMP)
                                                {
                                                    dmp += "<li>Title=" + HttpUtility.HtmlEncode(curTitle);
                                                }
                                                if (item.Fields.GetField(_TitleColumn).Type == SPFieldType.Calculated)
                                                {
                                                    curTitle = curTitle.Remove(0, curTitle.IndexOf("#") + 1);
                                                }
                                                if (curTitle.Contains(";#"))
                                                {
                                                    int p1 = curTitle.IndexOf(";#");
                                                    curTitle = curTitle.Substring(p1 + 2);
                                                }
                                            }
                                            else if (titleFieldFound == false && list_BaseTemplate != (int)SPListTemplateType.Links)
                                            {
                                                // Links lists are exempt from the missing-column
                                                // message.
                                                lit += "<br>Title (" + _TitleColumn + ") column not found";
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            if (showDMP)
                                            {
                                                dmp += "<li>Title (" + _TitleColumn + ") cannot be accessed:" + e.Message;

                                            }
                                        }
                                        #endregion list items
                                    }





                                    if (showSubsites == true)
                                    {
                                        #region sub sites
                                        // Any configured description column name turns on the
                                        // web's own description for subsites.
                                        if (!string.IsNullOrEmpty(_DescriptionColumn))
                                        {
                                            curDescription = subWeb.Description;
                                        }
                                        #endregion sub sites
                                    }
                                    else
                                    {
                                        #region list items
                                        try
                                        {
                                            if ((descriptionFound == true) && (item[_DescriptionColumn] != null))
                                            {
                                                curDescription = item[_DescriptionColumn].ToString();
                                                if (item.Fields[_DescriptionColumn].Type == SPFieldType.Calculated)
                                                {
                                                    curDescription = curDescription.Remove(0, curDescription.IndexOf("#") + 1);
                                                }
                                                if (curDescription.Contains(";#"))
                                                {
                                                    int p1 = curDescription.IndexOf(";#");
                                                    curDescription = curDescription.Substring(p1 + 2);
                                                }
                                                // When the URL column also serves as the
                                                // description, "/a.aspx, Home page" shows " Home
                                                // page", leading space included.
                                                if (_URLColumn == _DescriptionColumn)
                                                {
                                                    int p1 = curDescription.IndexOf(",");
                                                    if (p1 >= 0)
                                                    {
                                                        curDescription = curDescription.Substring(p1 + 1);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            if (showDMP)
                                            {
                                                dmp += "<li>Description cannot be accessed:" + e.Message;

                                            }
                                        }
                                        #endregion list items
                                    }
                                    // Encoded once here, after all parsing, because both values go
                                    // straight into markup.
                                    curTitle = HttpUtility.HtmlEncode(curTitle);
                                    curDescription = HttpUtility.HtmlEncode(curDescription);
                                    string myCSSstyle = _ItemCSSstyle;
                                    string itemColor = "";
                                    try
                                    {
                                        // A "Color" column adds a per-item background to the item
                                        // style; the value is attribute-encoded first.
                                        if ((colorFound == true) && (item["Color"] != null))
                                        {
                                            itemColor = HttpUtility.HtmlAttributeEncode(item["Color"].ToString());
                                            myCSSstyle += ";background-color:" + itemColor;
                                            if (showDMP)
                                            {
                                                dmp += "<li>Color=" + itemColor;
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        lit += "<br>'Color' column cannot be accessed:" + e.Message;
                                    }

                                    // With a width of zero or less, no image is looked up, so list
                                    // items get no icon section at all.
                                    if (iThumbnailWidth > 0)
                                    {
                                        if (showSubsites == true)
                                        {
                                            #region sub sites
                                            if (!string.IsNullOrEmpty(icon))
                                            {
                                                // "siteicon" uses each subsite's logo; any other
                                                // icon value is used as a fixed image for every
                                                // subsite.
                                                if (icon == "siteicon")
                                                {
                                                    curImageURL = subWeb.SiteLogoUrl;
                                                }
                                                else
                                                {
                                                    curImageURL = icon;
                                                }
                                            }
                                            #endregion sub sites
                                        }
                                        else
                                        {
                                            #region list items
                                            try
                                            {
                                                if (!string.IsNullOrEmpty(_PictureColumn))
                                                {
                                                    // An empty column value throws here; the catch
                                                    // leaves the image empty, and the icon option below
                                                    // can still fill it.
                                                    curImageURL = item[_PictureColumn].ToString();
                                                    if (showDMP)
                                                    {
                                                        dmp += "<li>PictureColumn=" + HttpUtility.HtmlEncode(curImageURL);
                                                        if (_PictureColumn != "FileRef")
                                                        {
                                                            dmp += "|" + item.Fields[_PictureColumn].Type;
                                                        }
                                                    }
                                                    // URL-type picture fields store "url, description";
                                                    // only the URL part is kept.
                                                    if ((_PictureColumn != "FileRef") && (item.Fields[_PictureColumn].Type == SPFieldType.URL))
                                                    {
                                                        int p1 = curImageURL.IndexOf(",");
                                                        if (p1 >= 0)
                                                        {
                                                            curImageURL = curImageURL.Substring(0, p1);
                                                        }
                                                    }

                                                }
                                                else
                                                {
                                                    // Each attachment overwrites the last, so the final
                                                    // attachment is used.
                                                    foreach (string attachment in item.Attachments)
                                                    {
                                                        curImageURL = item.Attachments.UrlPrefix + attachment;
                                                    }
                                                }

                                            }
                                            catch (Exception e)
                                            {
                                                if (showDMP)
                                                {
                                                    dmp += "<li>Neither Picture Column nor Attachment can be accessed:" + e.Message;
                                                }
                                            }
                                            #endregion list items
                                        }
                                        // The icon option acts as the default image for items that
                                        // have none.
                                        if (string.IsNullOrEmpty(curImageURL) && !string.IsNullOrEmpty(icon))
                                        {
                                            curImageURL = icon;
                                        }
                                    }

                                    //--- double image Size
                                    bool doubleItemSize = false;
                                    // Needs both the ImageWidth and ImageHeight columns. With
                                    // squaresize, a 100-pixel-wide picture and a thumbnail width
                                    // of 48 doubles, since 100 >= 96. Otherwise 200x100 doubles
                                    // (200 >= 190) and 180x100 does not; a stored value that is
                                    // not an int makes the cast throw, so the item stays single.
                                    if (doubleSize == true)
                                    {
                                        if ((imageSizeFound == true) && (imageHeightFound == true))
                                        {
                                            int pictureWidth = 0, pictureHeight = 0;
                                            try
                                            {
                                                if (showDMP)
                                                {
                                                    dmp += "<li>Using ImageWidth and ImageHeight";
                                                }
                                                pictureWidth = (int)item["ImageWidth"];
                                                pictureHeight = (int)item["ImageHeight"];
                                                if (squareSize == true)
                                                {
                                                    if (pictureWidth >=  2 *iThumbnailWidth)
                                                    {
                                                        doubleItemSize = true;
                                                    }
                                                }
                                                else
                                                {
                                                    if (pictureWidth >= 2*(pictureHeight-5))
                                                    {
                                                        doubleItemSize = true;
                                                    }
                                                }

                                            }
                                            catch
                                            {
                                                if (showDMP)
                                                {
                                                    dmp += "<li>Picture Height' and/or 'Picture Width' not found or empty!";
                                                }
                                            }
                                            if (showDMP)
                                            {
                                                dmp += "<li>Picture Size = " + pictureWidth + "x" + pictureHeight + "|double=" + doubleItemSize;

                                            }
                                        }
                                    }
                                    if (showDMP)
                                    {
                                        dmp += "<li>A:count/mod=" + count + "|" + (count % _NbrColumns) + "|" + itemsInRow;
                                    }
                                    // Grid layouts open a new row whenever the column counter is
                                    // back at zero.
                                    if ((horizontalLayout == false) && (count == 0))
                                    {
                                        if (showDMP)
                                        {
                                            dmp += " -> new row";
                                        }
                                        lit += "<tr>";
                                        itemsInRow = 0;
                                    }
                                    // count tracks occupied grid columns and decides when rows
                                    // close; itemsInRow is used only in trace lines.
                                    count++;
                                    itemsInRow++;



                                    string theHotLinkedIconSection = "", theHotLink = "", theTarget = "";





                                    // Set by a "popup" value in the Target column and combined
                                    // with the popup option below.
                                    bool popupWindow = false;

                                    //---Each time there is a picture URL, or when listing sub sites,
                                    //---an icon (with optional text) is rendered to click on.
                                    if ((!string.IsNullOrEmpty(curImageURL)) || showSubsites == true)
                                    {

                                        // Example: an image field holding <img src="/x.png"
                                        // alt=""> becomes "/x.png"; skipping five characters
                                        // passes "src=" and the opening quote, so only
                                        // double-quoted src values are handled.
                                        if (curImageURL.StartsWith("<img"))
                                        {
                                            int p1 = curImageURL.IndexOf("src=");
                                            if (p1 > 0)
                                            {
                                                curImageURL = curImageURL.Substring(p1 + 5);
                                                p1 = curImageURL.IndexOf("\"");
                                                if (p1 > 0)
                                                {
                                                    curImageURL = curImageURL.Remove(p1);
                                                }
                                            }
                                        }

                                        // Apostrophes are removed because alt and title are
                                        // written inside single quotes. Icon-only layouts prefer
                                        // the description, and other layouts use a non-empty
                                        // "Tooltip" column.
                                        string imageAlt = curTitle.Replace("'", "");
                                        if ((_Layout == layouts.vertical_Icons_only) && !string.IsNullOrEmpty(curDescription))
                                        {
                                            imageAlt = curDescription.Replace("'", "");
                                        }
                                        else if (tooltipFound == true)
                                        {
                                            try
                                            {
                                                string tooltip = item["Tooltip"].ToString();
                                                if (!string.IsNullOrEmpty(tooltip))
                                                {
                                                    imageAlt = tooltip.Replace("'", "");
                                                }
                                            }
                                            catch
                                            {
                                                if (showDMP)
                                                {
                                                    dmp += "<li>'Tooltip' column not found or empty!";
                                                }
                                            }

                                        }

                                        //--- get Link Target
                                        if (targetFound == true)
                                        {
                                            try
                                            {
                                                if (item["Target"] != null)
                                                {
                                                    string linkType = item["Target"].ToString().ToLower();
                                                    // Compared in lowercase; any value other than "new
                                                    // window" or "popup" keeps the link in the same
                                                    // window.
                                                    if (linkType == "new window")
                                                    {
                                                        theTarget = " target='_blank'";
                                                    }
                                                    else if (linkType == "popup")
                                                    {
                                                        popupWindow = true;
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                                if (showDMP)
                                                {
                                                    dmp += "<li>'Target' column not found or empty!";
                                                }
                                            }
                                        }
                                        else if (linkTargetFound == true)
                                        {
                                            try
                                            {
                                                if ((item["Open in new window"] != null) && (bool)item["Open in new window"])
                                                {
                                                    theTarget = " target='_blank'";
                                                }
                                            }
                                            catch
                                            {
                                                // Writes directly and ends rendering, so none of the
                                                // menu built in lit is written.
                                                writer.Write("<br>'Open in new Window' column not found!");
                                                return;
                                            }
                                        }
                                        else if (_LinkTarget)
                                        {
                                            theTarget = " target='_blank'";
                                        }

                                        //--- Menu icon
                                        theHotLink = " href='" + HttpUtility.HtmlAttributeEncode(curURL_String) + "'" + theTarget;

                                        // Modal links replace href with an onclick that opens a
                                        // SharePoint modal dialog. The URL is JavaScript-encoded
                                        // for the string literal and then attribute-encoded for
                                        // the onclick attribute; mailto links keep their normal
                                        // href.
                                        if (modalPopup || popupWindow)
                                        {
                                            if (!curURL_String.StartsWith("mailto:"))
                                            {
                                                theHotLink = " onclick=\"javascript:function openDetails(){SP.UI.ModalDialog.showModalDialog({url:'" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(curURL_String)) + "', title:'Details'})}openDetails();\" href=\"#\"";
                                            }
                                        }

                                        if (_Layout == layouts.horizontal)
                                        {
                                            // Relative wrapper so the text overlay of the
                                            // horizontal layout can be positioned over the image.
                                            theHotLinkedIconSection += "<div style='position:relative'>";
                                        }
                                        // Items without a URL get the image without an anchor.
                                        if (hasURL == true)
                                        {
                                            theHotLinkedIconSection += "<a class=AEMWpiclink" + theHotLink + ">";
                                        }

                                        //--- Center icon
                                        string itemAlign = "";
                                        // The word "center" anywhere in IconStyle centers the
                                        // image.
                                        if (myIconStyle.Contains("center"))
                                        {
                                            itemAlign = "align=center ";
                                        }
                                        // Example: a width of 48 and padding "4" give 96 + 8 = 104
                                        // pixels for a double-size item.
                                        int iIconWidth = iThumbnailWidth;
                                        if (doubleItemSize)
                                        {
                                            iIconWidth *= 2;
                                            int paddingValue = 0;
                                            if (int.TryParse(padding, out paddingValue))
                                            {
                                                iIconWidth += paddingValue * 2;
                                            }
                                        }
                                        //--- image height
                                        string imgHeight = "";
                                        // Everything after the key becomes the height, so
                                        // "image-height:32px" gives " height=32"; the key has to
                                        // be the last thing in IconStyle.
                                        if (myIconStyle.Contains("image-height:"))
                                        {
                                            int p1 = myIconStyle.IndexOf("image-height:");
                                            imgHeight = " height=" + myIconStyle.Substring(p1 + 13);
                                            imgHeight = imgHeight.Replace("px", "");
                                        }
                                        // Font Awesome names render as an <i> tag; for example
                                        // "fa-home" gives class 'fa fa-home' at the faiconsize
                                        // point size.
                                        if (curImageURL.StartsWith("fa-"))
                                        {
                                            theHotLinkedIconSection += "<i style='font-size:" + faIconSize + "pt' class='fa " + HttpUtility.HtmlAttributeEncode(curImageURL) + "'></i>";
                                        }
                                        else
                                        {
                                            theHotLinkedIconSection += "<img class=BeldeLinIcon " + itemAlign + hoverScript + "style='display:block; margin:0px; border:none;' src='" + HttpUtility.HtmlAttributeEncode(curImageURL) + "' width='" + iIconWidth + "'" + imgHeight + " alt='" + imageAlt + "' title='" + imageAlt + "'/>";
                                        }
                                        if (_Layout == layouts.horizontal)
                                        {
                                            // The overlay is 10 pixels narrower than the thumbnail
                                            // (48 gives 38px) to leave room for its 5px side
                                            // padding.
                                            theHotLinkedIconSection += "<div class=AEMWitem style='position:absolute;left:0px;width:" + (iThumbnailWidth - 10) + "px;top:0px;height:32px;padding:5px;padding-top:1px;" + myCSSstyle + "'>";
                                            theHotLinkedIconSection += "<span class=AEMWtitle style='" + _TitleStyle + "'>" + curTitle + "</span>";
                                            if (!string.IsNullOrEmpty(curDescription))
                                            {
                                                theHotLinkedIconSection += "<br/>" + curDescription;
                                            }
                                            theHotLinkedIconSection += "</div>";
                                        }
                                        if (hasURL == true)
                                        {
                                            theHotLinkedIconSection += "</a>";
                                        }

                                        if (_Layout == layouts.horizontal)
                                        {
                                            theHotLinkedIconSection += "</div>";
                                        }
                                        else if (_Layout == layouts.vertical_Icon_above_Text)
                                        {
                                            // Title and description are placed below the image
                                            // inside the same cell.
                                            theHotLinkedIconSection += "<div class=AEMWitem style='" + myCSSstyle + "'>";
                                            if (hasURL == true)
                                            {
                                                theHotLinkedIconSection += "<a class=AEMWtitle style='" + _TitleStyle + "'" + theHotLink + ">" + curTitle + "</a>";
                                            }
                                            else
                                            {
                                                theHotLinkedIconSection += "<span class=AEMWtitle style='" + _TitleStyle + "'>" + curTitle + "</span>";
                                            }
                                            if (!string.IsNullOrEmpty(curDescription))
                                            {
                                                theHotLinkedIconSection += "<br/>" + curDescription;
                                            }
                                            theHotLinkedIconSection += "</div>";
                                        }
                                    }

                                    if (_Layout == layouts.vertical_Icon_above_Text)
                                    {
                                        // This layout's cell takes the icon style plus the item
                                        // color.
                                        string mytdstyle = myIconStyle;
                                        if (!string.IsNullOrEmpty(itemColor))
                                        {
                                            mytdstyle += ";background-color:" + itemColor;
                                        }
                                        lit += "<td class=AEMWicon style='" + mytdstyle + "'>";
                                    }
                                    else
                                    {
                                        string myDoubleSizeString = "";
                                        if (doubleItemSize == true)
                                        {
                                            // A double-size item spans two cells and advances
                                            // count once more, so it takes two grid columns.
                                            myDoubleSizeString = " colspan=2";
                                            count++;
                                        }
                                        if (!string.IsNullOrEmpty(itemColor) && _Layout == layouts.vertical_Icons_only)
                                        {
                                            myIconStyle += ";background-color:" + itemColor;
                                        }
                                        // "{color}" in IconStyle becomes the item's color, e.g.
                                        // "border-bottom:3px solid {color}".
                                        string coloredIconStyle = myIconStyle.Replace("{color}", itemColor);
                                        // The cell width uses the configured thumbnail width even
                                        // for double-size items.
                                        lit += "<td" + myDoubleSizeString + " width=" + _ThumbnailWidth + " class=AEMWicon style='" + coloredIconStyle + "'>";
                                    }
                                    lit += theHotLinkedIconSection;
                                    lit += "</td>";
                                    // Only the plain vertical layout adds a second cell for title,
                                    // description and arrow.
                                    if (_Layout == layouts.vertical)
                                    {
                                        //--- column body
                                        lit += "<td class=AEMWitem style='" + myCSSstyle + "'>";
                                        if (hasURL == true)
                                        {
                                            lit += "<a class=AEMWtitle style='" + _TitleStyle + "'" + theHotLink + ">" + curTitle + "</a>";
                                        }
                                        else
                                        {
                                            lit += "<span class=AEMWtitle style='" + _TitleStyle + "'>" + curTitle + "</span>";
                                        }
                                        if (!string.IsNullOrEmpty(curDescription))
                                        {
                                            lit += "<br/>" + curDescription;
                                        }

                                        if (!string.IsNullOrEmpty(arrow))
                                        {
                                            if (hasURL == true)
                                            {
                                                lit += "<a" + theHotLink + ">";
                                            }
                                            // The arrow is floated to the right of the text and
                                            // linked like the title when there is a URL.
                                            lit += "<img src='" + arrow + "'align=right hspace=5 vspace=5 border=0>";
                                            if (hasURL == true)
                                            {
                                                lit += "</a>";
                                            }
                                        }
                                        lit += "</td>";
                                    }

                                    if (horizontalLayout == false)
                                    {

                                        if (showDMP)
                                        {
                                            dmp += "<li>B:count/mod=" + count + "|" + (count % _NbrColumns) + "|" + itemsInRow;
                                        }
                                        // Uses >= because a double-size item can push count past
                                        // the column count; with 3 columns and count 2, a double
                                        // item makes it 4 and the row closes.
                                        if (count >= _NbrColumns)
                                        {
                                            lit += "</tr>";
                                            if (showDMP)
                                            {
                                                dmp += " -> close row";
                                            }
                                            count = 0;
                                        }

                                    }
                                }
                                // Webs taken from a Webs collection are disposed by the caller,
                                // once per pass.
                                if (subWeb != null)
                                {
                                    subWeb.Dispose();
                                }
                            }
                            if (showDMP)
                            {
                                dmp += "<li>last count/mod=" + count + "|" + (count % _NbrColumns);
                            }

                            // Pads the last grid row; for example count 1 with 3 columns adds two
                            // empty cells, or two pairs in the vertical layout.
                            if ((horizontalLayout == false) && (count > 0))
                            {

                                for (int column = count; column < _NbrColumns; column++)
                                {
                                    lit += "<td></td>";
                                    if (_Layout == layouts.vertical)
                                    {
                                        lit += "<td></td>";
                                    }
                                }
                                lit += "</tr>";
                            }

                            // Closes the single row opened for horizontal layouts.
                            if (horizontalLayout)
                            {
                                lit += "</tr>";
                            }
                            if (!string.IsNullOrEmpty(footerText))
                            {
                                if (string.IsNullOrEmpty(footerStyle))
                                {
                                    footerStyle = _ItemCSSstyle;
                                }
                                // Footer text is inserted without encoding.
                                lit += "<tr><td " + colSpanString + " class=AEMWfooter style='" + footerStyle + "'>" + footerText + "</td></tr>";
                            }

                            lit += "</table>"; //--- container
                        }
                        else if (noEmptyError == false)
                        {
                            // Shown unless the footer ends with "/suppressempty".
                            lit += "<br>The specified Sharepoint List is empty!";
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception in the list block, not only a missing list, is reported
                        // with this message.
                        lit += "<br>" + HttpUtility.HtmlEncode(listName) + ": Sharepoint List not found!";
                        if (tableOpened == true)
                        {
                            // Keeps the markup balanced when the failure happens after the table
                            // was opened.
                            lit += "</table>";
                        }
                        if (showDMP)
                        {
                            dmp += "<li>" + e.Message + "<br>" + e.StackTrace;
                        }

                    }
                }
                else
                {
                    lit += "<br>No Sharepoint List defined!";
                }

                // Disposal happens only when a site name was given; the SPSite is disposed only
                // when it was created here, and the web opened by OpenWeb is disposed in both of
                // those cases.
                if (!string.IsNullOrEmpty(site))
                {
                    if (useRemoteSite == true)
                    {
                        myWebSite.Dispose();
                    }
                    web.Dispose();
                }
            }
            catch
            {
                // Reached by any exception from the site block, such as an unknown web or a
                // missing query-string parameter.
                lit += "<br>Site not found:" + HttpUtility.HtmlEncode(site);
            }
            //--- load the dialog script
            lit += "<script type=\"text/javascript\">\n";
            // Loads the SharePoint dialog script on demand so that the modal links can call
            // showModalDialog; it is emitted on every render.
            lit += "SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n";
            lit += "</script>\n";

            // The menu, or the error notes gathered in lit, is written in one piece.
            writer.Write(lit);

            // License status text follows the menu; with an invalid key it appears both here and
            // in the notice above.
            if (debugText != "")
            {
                writer.Write("<br>" + debugText);
            }

            if (_HoverEffect == true)
            {
                // Appended to any css option value so that both end up in one style block.
                css += ".BeldeLinIcon {opacity: 1.0;filter: alpha(opacity=100)} .BeldeLinIcon:hover {opacity: 0.5;filter: alpha(opacity=50)}";
            }
            if (!string.IsNullOrEmpty(css))
            {
                // The css option text is written without encoding.
                writer.Write("<style>" + css + "</style>");
            }

            if (showDMP == true)
            {
                // Trace output as a yellow list below the part, with every parsed option and each
                // trace entry gathered above.
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + dmp + "</ul>");
            }
        } // RenderContents
    }
}
