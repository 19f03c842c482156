/*
 * Admin page for adding a book entry to a keyword section. The section comes from the request,
 * with the root keyword as the default, and its definition supplies both the stylesheet and the
 * associate ID. Confirm renders the item's details, and Add saves a BookInfo stamped with the
 * current time before returning to the admin page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MagSite2
{
    public partial class AdminAddBook : System.Web.UI.Page
    {
        /// <summary>
        /// Fallback stylesheet URI; Page_Load overwrites it with the section definition's value on
        /// every request.
        /// </summary>
        public string CssUrl = "default.css";

        protected void Page_Load(object sender, EventArgs e)
        {
            MagSiteLib.FullKeyword fkey = MagSiteLib.URIQueryParser.ParseKeyword(Request.Params, MagSiteLib.FullKeyword.RootKeyword);
            CssUrl = MagSiteLib.SectionDefManager.GetSectionDef(fkey).StyleSheetURI;
        }

        protected void ButtonConfirm_Click(object sender, EventArgs e)
        {
            MagSiteLib.FullKeyword root = MagSiteLib.URIQueryParser.ParseKeyword(Request.Params, MagSiteLib.FullKeyword.RootKeyword);
            MagSiteLib.SectionDef sectionDef = MagSiteLib.SectionDefManager.GetSectionDef(root);
            string associateID = sectionDef.PeruAssociateID;
            // Without an associate ID for the section, no item lookup is attempted: the message
            // goes into the data label and nothing is rendered.
            if (String.IsNullOrWhiteSpace(associateID))
            {
                LabelData.Text = "AssociateIDが最上位キーワードにセットされていないので、確認できません。";
                return;
            }
            System.IO.StringWriter sw = new System.IO.StringWriter();
            using (NestedHtmlWriter.NhTable table = new NestedHtmlWriter.NhTable(sw, null))
            {
                // The table writes into sw, and sw is read only after the using block has disposed
                // the table.
                MagSiteLib.WriteLib.WritePeruAsinInformation(table, TextBoxAsin.Text.Trim(), associateID.Trim(), sectionDef);
            }
            LabelData.Text = sw.ToString();
        }

        protected void ButtonAdd_Click(object sender, EventArgs e)
        {
            MagSiteLib.FullKeyword root = MagSiteLib.URIQueryParser.ParseKeyword(Request.Params, MagSiteLib.FullKeyword.RootKeyword);
            string associateID = MagSiteLib.SectionDefManager.GetSectionDef(root).PeruAssociateID;
            if (String.IsNullOrWhiteSpace(associateID))
            {
                LabelData.Text = "AssociateIDが最上位キーワードにセットされていないので、確認できません。";
                return;
            }
            // ASIN and associate ID are trimmed exactly as in ButtonConfirm_Click, so the cache is
            // checked under the same pair the confirm step looked up. An ASIN not yet in the cache
            // is refused and nothing is saved.
            if (!MagSiteLib.WriteLib.peruAsinItemCache.IsItemInCache(TextBoxAsin.Text.Trim(), associateID.Trim()))
            {
                LabelData.Text = "まだアイテムが確認されていません。";
                return;
            }

            MagSiteLib.BookInfo bookInfo = new MagSiteLib.BookInfo(TextBoxAsin.Text.Trim(), TextBoxComment.Text.Trim());
            // The current time becomes the entry's date, which AdminRemoveBook later lists and
            // removes entries by.
            bookInfo.Save(root, DateTime.Now);
            Response.Redirect("Admin.aspx?s=" + MagSiteLib.SectionDefManager.GetSectionDef(root).ShortKeyword);
        }
    }
}
