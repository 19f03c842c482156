/*
 * Lets an administrator view and save the stored section settings for the keyword named in the
 * request. During Init, AdminEditDef_Init fills each text box and check box from the section's raw
 * definition, and fills a hint label beside it from the section looked up for the parent keyword.
 * Page_Load then parses the same keyword again, passes it to the access check, and takes the style
 * sheet from the section. On a submit, ButtonSubmit_Click copies every control back into a freshly
 * fetched raw definition, checks the short keyword, calls Update, and hands a message to
 * RedirectResult.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using MagSiteLib;
using System.IO;

namespace MagSite
{
    public partial class AdminEditDef : System.Web.UI.Page
    {
        /// <summary>
        /// Starts as "default.css", and Page_Load replaces it on every request with the
        /// StyleSheetURI of the section for the requested keyword.
        /// </summary>
        public string CssUrl = "default.css";

        /// <summary>
        /// InitializeComponent must run before base.OnInit, because base.OnInit raises Init and the
        /// AdminEditDef_Init handler has to be attached by then.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();

            base.OnInit(e);
        }

        /// <summary>
        /// デザイナで必要なメソッドです。
        /// コード エディタを使って変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.Init += new System.EventHandler(this.AdminEditDef_Init);
        }

        /// <summary>
        /// タグの空欄文字列の注釈用文字列の生成
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private string createAlterText(string text)
        {
            // The value is HTML-encoded because the result goes into a label's Text as markup, and
            // only the fixed prefix and tags are meant to render as HTML.
            return "<br>空欄にした場合: <strong>" + Server.HtmlEncode(text) + "</strong>";
        }

        /// <summary>
        /// Builds the same hint as createAlterText but puts each line of a multi-line value on its
        /// own line. For "a\nb" it returns the prefix followed by
        /// "&lt;br&gt;&lt;strong&gt;a&lt;/strong&gt;&lt;br&gt;&lt;strong&gt;b&lt;/strong&gt;". For
        /// an empty string, ReadLine returns null at once and only the prefix is returned.
        /// </summary>
        private string createAlterMultiLineText(string text)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<br>空欄にした場合: ");

            StringReader sr = new StringReader(text);

            while (true)
            {
                // ReadLine handles "\n", "\r\n" and "\r" alike and drops the terminator, so no raw
                // line break reaches the markup.
                string line = sr.ReadLine();

                if (line == null)
                {
                    break;
                }

                sb.Append("<br><strong>" + Server.HtmlEncode(line) + "</strong>");
            }

            return sb.ToString();
        }

        //----------------------------------------------------------------------
        //	ページ プロパティ:	Page_Load
        //
        //	機能: ロード時の初期値の書き込み
        //----------------------------------------------------------------------
        protected void Page_Load(object sender, EventArgs e)
        {
            // Page_Load runs before control events such as the submit click, so on a postback this
            // access check comes before anything is saved.
            string thisUserName = User.Identity.Name;

            // 文章の管理権限のチェック
            Authorization.ConfirmAccessPermission(thisUserName, URIQueryParser.ParseKeyword(Request.Params));

            // The keyword is parsed again from Request.Params rather than reused from the argument
            // above, and both calls read the same query.
            FullKeyword fKeyword = URIQueryParser.ParseKeyword(Request.Params);

            SectionDef thisSection = SectionDefManager.GetSectionDef(fKeyword);

            // スタイルシートの変更
            CssUrl = thisSection.StyleSheetURI;
        }

        //----------------------------------------------------------------------
        //	コントロール プロパティ:	ページ初期化イベント
        //
        //	機能: HTML生成本体
        //----------------------------------------------------------------------
        protected void AdminEditDef_Init(Object sender, EventArgs e)
        {
            // Sets the caption shown next to the PeruAssociateID text box below.
            LabelPeruName.Text = "Amazon アソシエイトID";

            // Because these fields are filled during Init, the posted form values that ASP.NET
            // loads after Init replace them on a postback. The submit handler therefore reads what
            // the user typed and not these stored values.
            FullKeyword fKeyword = URIQueryParser.ParseKeyword(Request.Params);

            // The raw definition supplies the text boxes, so a setting that is stored blank shows
            // as blank and the user can leave it that way.
            RawSectionDef rSection = SectionDefManager.GetSectionDef(fKeyword).GetRawSectionDef();	// 生の
            // The hint labels take their values from the section for the parent keyword, which
            // shows the user what the field gives when left blank.
            SectionDef thisSection = SectionDefManager.GetSectionDef(fKeyword.GetParentKeyword());

            // 見出し
            LabelKeyword.Text = Server.HtmlEncode(WriteLib.KeywordToHumanReadableString(fKeyword));

            TextBoxTitle.Text = rSection.Title;
            LabelAlterTitle.Text = createAlterText(thisSection.Title);

            // ヘッドテキストのタイプ(On/Off)
            CheckBoxHeaderTextType.Checked = (rSection.HeadTextType == EBodyType.Stx);
            // ヘッドテキスト
            TextBoxHeadText.Text = rSection.HeadText;
            // Head text can span several lines, so its hint uses the multi-line form that prints
            // one line per row.
            LabelAlterHeadText.Text = createAlterMultiLineText(thisSection.HeadText);
            // フットテキストのタイプ(On/Off)
            CheckboxFootTextType.Checked = (rSection.FootTextType == EBodyType.Stx);
            // フットテキスト
            TextBoxFootText.Text = rSection.FootText;
            LabelAlterFootText.Text = createAlterText(thisSection.FootText);

            TextBoxFootText.Text = rSection.FootText;
            // This second pair of assignments repeats the text box value and sets the footer hint
            // in the multi-line form. This later label value is the one the page renders.
            LabelAlterFootText.Text = createAlterMultiLineText(thisSection.FootText);

            // システムメッセージのテキスト
            TextBoxSystemMessageTitle.Text = rSection.SystemMessageTitle;
            LabelAlterSystemMessageTitle.Text = createAlterText(thisSection.SystemMessageTitle);
            // ニューコンテンツ見出し
            TextBoxNewContentsTitle.Text = rSection.NewContentsTitle;
            LabelAlterNewContentsTitle.Text = createAlterText(thisSection.NewContentsTitle);
            // トップコンテンツ見出し
            TextBoxTopContentsTitle.Text = rSection.TopContentsTitle;
            LabelAlterTopContentsTitle.Text = createAlterText(thisSection.TopContentsTitle);
            // トップキーワード見出し
            TextBoxTopKeywordsTitle.Text = rSection.TopKeywordsTitle;
            LabelAlterTopKeywordsTitle.Text = createAlterText(thisSection.TopKeywordsTitle);
            // チャイルドキーワード見出し
            TextBoxChildKeywordsTitle.Text = rSection.ChildKeywordsTitle;
            LabelAlterChildKeywordsTitle.Text = createAlterText(thisSection.ChildKeywordsTitle);
            // リスト見出し
            TextBoxContentsListTitle.Text = rSection.ContentsListTitle;
            LabelAlterContentsListTitle.Text = createAlterText(thisSection.ContentsListTitle);
            // リンクファイル見出し
            TextBoxLinkTitle.Text = rSection.LinkTitle;
            LabelAlterLinkTitle.Text = createAlterText(thisSection.LinkTitle);
            // コンテンツ管理者メールアドレス
            TextBoxAdminstratorMailAddress.Text = rSection.AdminstratorMailAddress;
            LabelAlterAdminstratorMailAddress.Text = createAlterText(thisSection.AdminstratorMailAddress);
            // タイトル上画像URI
            TextBoxTitlePictureURI.Text = rSection.TitlePictureURI;
            LabelAlterTitlePictureURI.Text = createAlterText(thisSection.TitlePictureURI);
            // スタイルシートURI
            TextBoxStyleSheetURI.Text = rSection.StyleSheetURI;
            LabelAlterStyleSheetURI.Text = createAlterText(thisSection.StyleSheetURI);
            // コンテンツ管理者名
            TextBoxAdminstratorName.Text = rSection.AdminstratorName;
            LabelAlterAdminstratorName.Text = createAlterText(thisSection.AdminstratorName);

            // 自動送信メールアドレス
            TextBoxAutoReportMailAddress.Text = rSection.AutoReportMailAddress;
            LabelAlterAutoReportMailAddress.Text = createAlterText(thisSection.AutoReportMailAddress);

            // SMTPサーバーホスト名
            TextBoxSmtpServerHostName.Text = rSection.SmtpServerHostName;
            LabelAlterSmtpServerHostName.Text = createAlterText(thisSection.SmtpServerHostName);
            // SMTPサーバーポート番号
            TextBoxSmtpServerPortNumber.Text = rSection.SmtpServerPortNumber;
            // The resolved port is converted with ToString for display. The raw port above is
            // assigned straight to the text box as its Text.
            LabelAlterSmtpServerPortNumber.Text = createAlterText(thisSection.SmtpServerPortNumber.ToString());
            // SMTPサーバーユーザーID
            TextBoxSmtpServerUserId.Text = rSection.SmtpServerUserId;
            LabelAlterSmtpServerUserId.Text = createAlterText(thisSection.SmtpServerUserId);
            // SMTPサーバーユーザーパスワード
            TextBoxSmtpServerUserPassword.Text = rSection.SmtpServerUserPassword;
            LabelAlterSmtpServerUserPassword.Text = createAlterText(thisSection.SmtpServerUserPassword);

            // POPサーバーホスト名
            TextBoxPopServerHostName.Text = rSection.PopServerHostName;
            LabelAlterPopServerHostName.Text = createAlterText(thisSection.PopServerHostName);
            // POPサーバーポート番号
            TextBoxPopServerPortNumber.Text = rSection.PopServerPortNumber;
            LabelAlterPopServerPortNumber.Text = createAlterText(thisSection.PopServerPortNumber.ToString());
            // POPサーバーユーザーID
            TextBoxPopServerUserId.Text = rSection.PopServerUserId;
            LabelAlterPopServerUserId.Text = createAlterText(thisSection.PopServerUserId);
            // POPサーバーユーザーパスワード
            TextBoxPopServerUserPassword.Text = rSection.PopServerUserPassword;
            LabelAlterPopServerUserPassword.Text = createAlterText(thisSection.PopServerUserPassword);

            // ぺルーアソシID
            TextBoxPeruAssociateID.Text = rSection.PeruAssociateID;
            LabelAlterPeruAssociateID.Text = createAlterText(thisSection.PeruAssociateID);

            TextBoxValueCommerceSiteId.Text = rSection.ValueCommerceSiteId;
            LabelValueCommerceSiteId.Text = createAlterText(thisSection.ValueCommerceSiteId);
            TextBoxValueCommerceToken.Text = rSection.ValueCommerceToken;
            LabelValueCommerceToken.Text = createAlterText(thisSection.ValueCommerceToken);

            TextBoxGoogleAdSenseID.Text = rSection.GoogleAdSenseID;
            LabelGoogleAdSenseID.Text = createAlterText(thisSection.GoogleAdSenseID);
            TextBoxGoogleAdSenseSlot.Text = rSection.GoogleAdSenseSlot;
            LabelGoogleAdSenseSlot.Text = createAlterText(thisSection.GoogleAdSenseSlot);

            TextBoxGamerTag.Text = rSection.GamerTag;
            LabelGamerTag.Text = createAlterText(thisSection.GamerTag);

            TextBoxGoogleMapsKey.Text = rSection.GoogleMapsKey;
            LabelGoogleMapsKey.Text = createAlterText(thisSection.GoogleMapsKey);
            
            // 兵庫県指定「要注意情報」情報の非表示
            CheckBoxHideHyosi.Checked = rSection.HideHyosi;

            // ShortKeyword gets no hint label, so only its stored raw value is shown.
            TextBoxShortKeyword.Text = rSection.ShortKeyword;
        }

        /// <summary>
        /// 結果画面にリダイレクトする
        /// </summary>
        /// <param name="message"></param>
        /// <param name="keyword"></param>
        private void RedirectResult(string message, FullKeyword keyword)
        {
            // Builds "AdminFn.aspx?msg=…&kw=…". Both values are URL-encoded so that Japanese text,
            // spaces, "&" or "=" in the message or keyword cannot break the query string.
            StringBuilder sb = new StringBuilder();

            sb.Append("AdminFn.aspx");
            sb.Append("?msg=");
            sb.Append(Server.UrlEncode(message));
            sb.Append("&kw=");
            sb.Append(Server.UrlEncode(keyword.EncodedKeyword));

            // Response.Redirect with only a URL ends the current response, so nothing after a call
            // to RedirectResult produces output.
            Response.Redirect(sb.ToString());
        }

        //----------------------------------------------------------------------
        //	コントロール プロパティ:	送信ボタンクリックイベント
        //
        //	機能:	指定したキーワードのセクション情報を変更して保存する
        //----------------------------------------------------------------------
        protected void ButtonSubmit_Click(object sender, EventArgs e)
        {
            // フルキーワードの解析
            FullKeyword fKeyword = URIQueryParser.ParseKeyword(Request.Params);

            // A fresh raw definition is fetched for each submit and changed field by field.
            // Settings that have no control on this page keep their stored values.
            RawSectionDef rSection = SectionDefManager.GetSectionDef(fKeyword).GetRawSectionDef();	// 生の

            // 文章の基本情報
            rSection.Title = TextBoxTitle.Text;
            // A ticked box stores the Stx body type and an unticked one stores Pln, the reverse of
            // the mapping used when the box is filled during Init.
            rSection.HeadTextType = CheckBoxHeaderTextType.Checked ? EBodyType.Stx : EBodyType.Pln;
            rSection.HeadText = TextBoxHeadText.Text;
            rSection.FootTextType = CheckboxFootTextType.Checked ? EBodyType.Stx : EBodyType.Pln;
            rSection.FootText = TextBoxFootText.Text;

            rSection.SystemMessageTitle = TextBoxSystemMessageTitle.Text;
            rSection.NewContentsTitle = TextBoxNewContentsTitle.Text;
            rSection.TopContentsTitle = TextBoxTopContentsTitle.Text;
            rSection.TopKeywordsTitle = TextBoxTopKeywordsTitle.Text;
            rSection.ChildKeywordsTitle = TextBoxChildKeywordsTitle.Text;
            rSection.ContentsListTitle = TextBoxContentsListTitle.Text;
            rSection.LinkTitle = TextBoxLinkTitle.Text;
            rSection.AdminstratorMailAddress = TextBoxAdminstratorMailAddress.Text;
            rSection.TitlePictureURI = TextBoxTitlePictureURI.Text;
            rSection.StyleSheetURI = TextBoxStyleSheetURI.Text;
            rSection.AdminstratorName = TextBoxAdminstratorName.Text;

            rSection.SmtpServerHostName = TextBoxSmtpServerHostName.Text;
            // Port numbers are stored exactly as typed. No numeric parsing happens on this page.
            rSection.SmtpServerPortNumber = TextBoxSmtpServerPortNumber.Text;
            rSection.SmtpServerUserId = TextBoxSmtpServerUserId.Text;
            rSection.SmtpServerUserPassword = TextBoxSmtpServerUserPassword.Text;

            rSection.PopServerHostName = TextBoxPopServerHostName.Text;
            rSection.PopServerPortNumber = TextBoxPopServerPortNumber.Text;
            rSection.PopServerUserId = TextBoxPopServerUserId.Text;
            rSection.PopServerUserPassword = TextBoxPopServerUserPassword.Text;

            rSection.AutoReportMailAddress = TextBoxAutoReportMailAddress.Text;

            rSection.PeruAssociateID = TextBoxPeruAssociateID.Text;

            rSection.ValueCommerceSiteId = TextBoxValueCommerceSiteId.Text;
            rSection.ValueCommerceToken = TextBoxValueCommerceToken.Text;

            rSection.GoogleAdSenseID = TextBoxGoogleAdSenseID.Text;
            rSection.GoogleAdSenseSlot = TextBoxGoogleAdSenseSlot.Text;

            rSection.GamerTag = TextBoxGamerTag.Text;

            rSection.GoogleMapsKey = TextBoxGoogleMapsKey.Text;
            
            rSection.HideHyosi = CheckBoxHideHyosi.Checked;
            // The uniqueness check runs only when the short keyword has changed. Without this
            // guard a section resubmitting its own unchanged short keyword would find it already
            // in use and be rejected. For example, if "abc" is stored and "abc" is submitted, the
            // check is skipped.
            if (rSection.ShortKeyword != TextBoxShortKeyword.Text)
            {
                // An empty short keyword is always accepted, because the lookup is only made for
                // non-empty text.
                if (TextBoxShortKeyword.Text != "" && ShortKeywordFinder.IsShortKeyword(TextBoxShortKeyword.Text))
                {
                    // The redirect comes before Update, so on a clash none of the edited fields
                    // are written, even though rSection has already been changed in memory.
                    RedirectResult("短い名前 [" + TextBoxShortKeyword.Text + "] は既に使用されています。Webブラウザの「戻る」ボタンで戻って変更して下さい。", fKeyword);
                    return;
                }
            }
            // Reached both when the value is unchanged and when the new value passed the check.
            rSection.ShortKeyword = TextBoxShortKeyword.Text;

            // ファイルに書き戻し
            rSection.Update();

            // Redirects to the same result page used for errors, carrying the edited keyword so
            // that page can return to this section.
            RedirectResult("変更しました。", fKeyword);
        }
    }
}
