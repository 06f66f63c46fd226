using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint;

namespace DorroRex
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("&nbsp;&copy; 2015 <a href='http://www.menuvendor.example/sharepoint' title='Menu Vendor Sharepoint Homepage'>MENU VENDOR AG</a>");
            writer.Write("<br><span style='color:gray'>&nbsp;&nbsp;Version 1.1.5</span>");
            writer.Write("&nbsp;&nbsp;<a href='http://www.menuvendor.example/apps/page.asp?Q=5822' target=_blank>(Details..)</a>");
            // Licence text is appended on its own green line only when BeldeLin.licenseInfo is
            // non-empty; a null value also passes this test and writes an empty green line.
            if (BeldeLin.licenseInfo != "") {
                writer.Write("<br/>&nbsp;<font color=green>" + BeldeLin.licenseInfo + "</font>");
            }
        }

        /// <summary>
        /// Intentionally empty: the part has no fields to load from the web part.
        /// </summary>
        public override void SyncChanges()
        {
            
        }

        public override bool ApplyChanges()
        {
            // Always reports success, so saving never fails on this part.
            return true;
        }

    }
}
