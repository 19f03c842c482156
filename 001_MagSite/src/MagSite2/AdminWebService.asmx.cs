/*
 * Exposes one SOAP web method that adds an item to a keyword section. It wraps the raw keyword and
 * item ID strings in the library's types and returns MagSiteLib.General's result string unchanged.
 */
using System.ComponentModel;
using System.Web;
using System.Web.Services;

namespace MagSite2
{
    [WebService(Namespace = "http://www.publisher.example/ms/magsite2/admin/ws/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class AdminWebService : System.Web.Services.WebService
    {
        [WebMethod]
        public string AddContents(string keyword, string itemID, string rootShortKeyword, string xmlcol, int accessCount)
        {
            return MagSiteLib.General.AddItemFromWebService(new MagSiteLib.FullKeyword(keyword), new MagSiteLib.ItemID(itemID), rootShortKeyword, xmlcol, accessCount);
        }
    }
}
