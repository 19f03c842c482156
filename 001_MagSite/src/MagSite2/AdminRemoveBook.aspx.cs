/*
 * Admin page for removing book entries. It fills a year selector, then lists that year's entries
 * newest first with their ASIN and title. It deletes the selected entry by the timestamp encoded
 * at the start of its list text, then returns to the admin page. The timestamp format written by
 * updateList is the one ButtonRemove_Click parses back, so the two must stay in step.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Xml;

namespace MagSite2
{
    public partial class AdminRemoveBook : System.Web.UI.Page
    {
        public string CssUrl = "default.css";

        protected void Page_Load(object sender, EventArgs e)
        {
            // Unlike the handlers, the stylesheet here comes from the root keyword rather than
            // from the request's keyword.
            CssUrl = MagSiteLib.SectionDefManager.GetSectionDef(MagSiteLib.FullKeyword.RootKeyword).StyleSheetURI;
            // The year list is filled only on the first request, so postbacks neither add the
            // years again nor reset the selection.
            if (!IsPostBack)
            {
                int year = DateTime.Now.Year;
                // Years run from the current year down to 2000 inclusive, newest first. With a
                // current year of 2024 that gives 25 entries, and index 0 is 2024.
                for (; ; )
                {
                    DropDownListSelectYear.Items.Add(year.ToString());
                    year--;
                    if (year < 2000) break;
                }
                DropDownListSelectYear.SelectedIndex = 0;
                updateList(DateTime.Now.Year);
            }
        }

        protected void ButtonRemove_Click(object sender, EventArgs e)
        {
            MagSiteLib.FullKeyword root = MagSiteLib.URIQueryParser.ParseKeyword(Request.Params, MagSiteLib.FullKeyword.RootKeyword);
            // With nothing selected, the click does nothing and the page stays as it is.
            if (ListBoxItems.SelectedIndex < 0) return;
            string selectedItem = ListBoxItems.Items[ListBoxItems.SelectedIndex].Value;
            // The first 14 characters are the yyyyMMddHHmmss stamp written by updateList, and the
            // parsed DateTime is the key the entry is removed by.
            DateTime accessDate = DateTime.ParseExact(selectedItem.Substring(0, 14), "yyyyMMddHHmmss", null);
            MagSiteLib.BookInfo.Remove(root, accessDate);
            MagSiteLib.SectionDef sectionDef = MagSiteLib.SectionDefManager.GetSectionDef(root);
            Response.Redirect("Admin.aspx?s=" + sectionDef.ShortKeyword);
        }

        protected void ButtonCancel_Click(object sender, EventArgs e)
        {
            MagSiteLib.FullKeyword root = MagSiteLib.URIQueryParser.ParseKeyword(Request.Params, MagSiteLib.FullKeyword.RootKeyword);
            MagSiteLib.SectionDef sectionDef = MagSiteLib.SectionDefManager.GetSectionDef(root);
            Response.Redirect("Admin.aspx?s=" + sectionDef.ShortKeyword);
        }

        private void updateList(int year)
        {
            MagSiteLib.FullKeyword root = MagSiteLib.URIQueryParser.ParseKeyword(Request.Params, MagSiteLib.FullKeyword.RootKeyword);
            MagSiteLib.SectionDef sectionDef = MagSiteLib.SectionDefManager.GetSectionDef(root);
            // Results are filtered to the requested year again and sorted by date descending, so
            // the newest entry comes first.
            var bookDates
                = from c in MagSiteLib.BookInfo.GetInfos(root, year)
                  where c.Year == year
                  orderby c descending
                  select c;

            ListBoxItems.Items.Clear();
            foreach (DateTime itm in bookDates)
            {
                string asin = MagSiteLib.BookInfo.Load(root, itm).Asin;
                // Each entry's title comes from the cached item document for its ASIN, fetched
                // with the section's associate ID. The first Title element in the document's
                // namespace is used.
                XmlDocument doc = MagSiteLib.WriteLib.peruAsinItemCache.GetAsinItem(asin, DateTime.Now, sectionDef, sectionDef.PeruAssociateID).PeruDocument;
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("peru", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");
                XmlNode titleNode = doc.SelectSingleNode("//peru:Title", ns);
                // Text and value are the same string: 14-digit timestamp, underscore, ASIN, space,
                // title.
                ListBoxItems.Items.Add(itm.ToString("yyyyMMddHHmmss") + "_" + asin + " " + titleNode.InnerText);
            }
        }

        protected void DropDownListSelectYear_SelectedIndexChanged(object sender, EventArgs e)
        {
            string year = DropDownListSelectYear.Items[DropDownListSelectYear.SelectedIndex].Value;
            int iYear = 0;
            if (int.TryParse(year, out iYear))
            {
                updateList(iYear);
            }
            else
            {
                // A non-numeric year gives 0. Since no DateTime has year 0, the where clause
                // matches nothing and the list ends up empty.
                updateList(0);
            }
        }
    }
}
