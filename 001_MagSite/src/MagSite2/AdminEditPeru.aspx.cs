/*
 * Lets an admin view, check and save a text file of ASIN and name lines. On the first load the
 * file is read into the text box, and a missing file shows an empty box. Validation checks each
 * non-blank line and reports the first problem in the status literal. Update saves only if
 * validation passes, clears two caches, and then redirects to the admin main page.
 */
using MagSiteLib;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;

namespace MagSite2
{
    public partial class AdminEditPeru : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Postbacks skip the reload so the user's edits in the box are kept.
            if (IsPostBack)
                return;
            string fn = FileLayout.GetPeruAsinDatabaseFileName();
            string text = "";
            if (File.Exists(fn))
                text = File.ReadAllText(fn);
            TextBoxEdit.Text = text;
        }

        private bool validate()
        {
            using (StringReader rdr = new StringReader(TextBoxEdit.Text))
            {
                for (; ; )
                {
                    string text = rdr.ReadLine();
                    if (text == null)
                        break;
                    if (string.IsNullOrWhiteSpace(text))
                        continue;
                    int commaPos = text.IndexOf(',');
                    if (commaPos<0)
                    {
                        LiteralStatus.Text = "Missing ','";
                        return false;
                    }
                    // The comma must sit at index 10, so exactly ten characters come before it;
                    // "B000000001,Name" passes.
                    if (commaPos!=10)
                    {
                        LiteralStatus.Text = "ASIN must be 10 char";
                        return false;
                    }
                    // With the comma at index 10, a length under 12 means nothing follows the
                    // comma.
                    if (text.Length<12)
                    {
                        LiteralStatus.Text = "Name field is required";
                        return false;
                    }
                }
            }
            LiteralStatus.Text = "Validate OK";
            return true;
        }

        protected void ButtonValidate_Click(object sender, EventArgs e)
        {
            validate();
        }

        protected void ButtonUpdate_Click(object sender, EventArgs e)
        {
            if (!validate())
                return;
            string fn = FileLayout.GetPeruAsinDatabaseFileName();
            // Trim affects only the start and end of the whole text, not each line.
            File.WriteAllText(fn, TextBoxEdit.Text.Trim());
            // Both caches are cleared after writing so later lookups read the new file.
            PeruAsinLocalDatabase.ClearCache();
            WriteLib.peruAsinItemCache.ClearCache();
            Response.Redirect(WriteLib.BuildUrlToAdminMainPage(FullKeyword.RootKeyword));
        }
    }
}
