namespace MagSite2
{
    public partial class AdminAddBook
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.TextBox TextBoxAsin;

        protected global::System.Web.UI.WebControls.TextBox TextBoxComment;

        protected global::System.Web.UI.WebControls.Button ButtonConfirm;

        protected global::System.Web.UI.WebControls.Button ButtonAdd;

        protected global::System.Web.UI.WebControls.Label LabelData;
    }
}
