namespace MagSite2
{
    public partial class AdminEditPeru
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Literal LiteralStatus;

        protected global::System.Web.UI.WebControls.TextBox TextBoxEdit;

        protected global::System.Web.UI.WebControls.Button ButtonValidate;

        protected global::System.Web.UI.WebControls.Button ButtonUpdate;
    }
}
