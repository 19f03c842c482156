namespace MagSite2
{
    public partial class AdminRemoveBook
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.DropDownList DropDownListSelectYear;

        protected global::System.Web.UI.WebControls.ListBox ListBoxItems;

        protected global::System.Web.UI.WebControls.Button ButtonRemove;

        protected global::System.Web.UI.WebControls.Button ButtonCancel;

        protected global::System.Web.UI.WebControls.Label LabelMessage;
    }
}
