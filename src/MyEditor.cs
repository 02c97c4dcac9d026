/*
 * Shows a read-only credit, version and licence panel in the web part editor; with no editable
 * fields, SyncChanges does nothing and ApplyChanges always reports success.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
namespace AEGeoMapperWebpart
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("ALTEVEL Geo Mapper Web Part<br>&copy; 2021 <a href='http://www.vendor.example/sharepoint' title='Vendor Sharepoint Homepage'>VENDOR LTD</a>");
            writer.Write("<br><span style='color:gray'>Version 1.2.72</span>");
            writer.Write("&nbsp;<a href='http://www.vendor.example/apps/page.asp?Q=5775' target=_blank>(Details..)</a>");
            // The green line is written only when the static licence text shared on AEGeoMapper is
            // not an empty string.
            if (AEGeoMapper.licenseInfo != "") writer.Write("<br/><font color=green>"+AEGeoMapper.licenseInfo+"</font>");
        }
        public override void SyncChanges()
        {

        }
        public override bool ApplyChanges()
        {
            // Returning true reports success, since there is no input to check or copy.
            return true;
        }
    }
}
