/*
 * A web form that lets a visitor send a message about one content item; the mail goes to the
 * section administrator. Page_Load copies the id query parameter into TextBoxID when the box is
 * empty and serves the form only when the Referer contains that ID; any other request gets a fixed
 * explanation page. For a valid item, the form shows the subject and administrator name and takes
 * the section's style sheet. ButtonSend_Click mails the name, address and body when the body is
 * not blank.
 */
using System;
using System.Text;
using MagSiteLib;

namespace MagSite
{
	/// <summary>
	/// toauthor の概要の説明です。
	/// </summary>
	public class toauthor : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected System.Web.UI.WebControls.Label LabelMessage;
		protected System.Web.UI.WebControls.Label LabelAbout;
		protected System.Web.UI.WebControls.Label LabelAuthorName;
		protected System.Web.UI.WebControls.TextBox TextBoxA01;
		protected System.Web.UI.WebControls.TextBox TextBoxA02;
		protected System.Web.UI.WebControls.TextBox TextBoxA03;
		protected System.Web.UI.WebControls.Button ButtonB01;
		protected System.Web.UI.WebControls.TextBox TextBoxID;
		/// <summary>
		/// Stays "default.css" unless Page_Load finds a valid item, in which case it becomes the
		/// section's StyleSheetURI.
		/// </summary>
		public string CssUrl = "default.css";

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// The box is filled only when empty, so on postback the ID already held in TextBoxID
			// is kept rather than re-read from the query.
			if(TextBoxID.Text.Trim().Length == 0)
			{
				TextBoxID.Text = Request["id"];
			}

			// A request with no Referer, or a Referer that does not contain the ID text, gets the
			// explanation page instead of the form.
			if(Request.UrlReferrer == null || !Request.UrlReferrer.ToString().Contains(TextBoxID.Text))
			{
				Response.Clear();
				// For an existing ID, the explanation links to that content page by replacing the
				// ※ placeholder with the ID. Otherwise the link is left out.
				if(ContentFileAccessLayer.IsExist(new ItemID(TextBoxID.Text)))
					Response.Write(@"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
<html xmlns=""http://www.w3.org/1999/xhtml"">
<head>
    <title>このページの使用方法について</title>
</head>
<body>
<p>このページは特定コンテンツのページの著者に対してメッセージを送るためのものです。</p>
<p>そのため、このページは<a href=""Content.modf?id=※"">コンテンツ本体のページ</a>から来た場合のみ使用できます。</p>
</body>
</html>".Replace("※", TextBoxID.Text));
				else
					Response.Write(@"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
<html xmlns=""http://www.w3.org/1999/xhtml"">
<head>
    <title>このページの使用方法について</title>
</head>
<body>
<p>このページは特定コンテンツのページの著者に対してメッセージを送るためのものです。</p>
<p>そのため、このページはコンテンツ本体のページから来た場合のみ使用できます。</p>
</body>
</html>");
				// Response.End ends the request, so the form markup is not appended after the
				// explanation.
				Response.End();
				return;
			}

			Item item = ContentFileAccessLayer.GetItem(new ItemID(TextBoxID.Text));
			// A dummy item leaves the form showing an error with empty labels and the send button
			// disabled.
			if(item.IsDummyItem())
			{
				LabelMessage.Text = "適切なIDが指定されていません。送信できません。";
				LabelAuthorName.Text = "";
				LabelAbout.Text = "";
				ButtonB01.Enabled = false;
				return;
			}

			SectionDef section = SectionDefManager.GetSectionDef(item.Keyword);
			CssUrl = section.StyleSheetURI;
			// The subject and administrator name are HTML-encoded before they go into the labels.
			LabelAbout.Text = Server.HtmlEncode(item.SubjectFull);
			LabelAuthorName.Text = Server.HtmlEncode(section.AdminstratorName);
			LabelMessage.Text = "";
		}

		#region Web フォーム デザイナで生成されたコード
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: この呼び出しは ASP.NET Web フォーム デザイナで必要です。
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion

		/// <summary>
		/// Keeps everything before the last "toauthor.aspx" and appends "Content.modf?id=" plus the
		/// ID, dropping the original query. Returns "unknown" when the marker is absent.
		/// </summary>
		private string getContentUrl(ItemID itemID)
		{
			string url = Request.Url.AbsoluteUri;
			int index = url.LastIndexOf("toauthor.aspx");
			if(index < 0)
				return("unknown");

			string result = url.Substring(0, index) +
				"Content.modf?id=" + itemID.ID;
			return(result);
		}


		private void sendAdministrator(ItemID itemID)
		{


			Item item = ContentFileAccessLayer.GetItem(itemID);
			SectionDef section = SectionDefManager.GetSectionDef(item.Keyword);

			//作成者への通知
			StringBuilder body_sb = new StringBuilder();

			body_sb.Append(section.Title);
			body_sb.Append("のコンテンツにコメントが送信されました。\r\n");
			body_sb.Append("\r\n");
			body_sb.Append("ID: ");
			body_sb.Append(itemID.ToString());
			body_sb.Append("\r\n");
			body_sb.Append("Subject: ");
			body_sb.Append(item.SubjectFull);
			body_sb.Append("\r\n");
			body_sb.Append("Keyword: ");
			body_sb.Append(WriteLib.KeywordToHumanReadableString(item.Keyword));
			body_sb.Append("\r\n");
			body_sb.Append("URL: ");
			body_sb.Append(getContentUrl(itemID));
			body_sb.Append("\r\n");
			body_sb.Append("\r\n");
			body_sb.Append("名前: ");
			body_sb.Append(TextBoxA01.Text);
			body_sb.Append("\r\n");
			body_sb.Append("メールアドレス: ");
			body_sb.Append(TextBoxA02.Text);
			body_sb.Append("\r\n");
			body_sb.Append("本文:\r\n");
			// Splits the body into lines of at most 40 characters. A 100-character body gives
			// lines of 40, 40 and 20.
			for(int i = 0; i < TextBoxA03.Text.Length; )
			{
				int count = Math.Min(40, TextBoxA03.Text.Length - i);
				body_sb.Append(TextBoxA03.Text.Substring(i, count));
				body_sb.Append("\r\n");
				i += count;
			}
			body_sb.Append("\r\n");
			
			//メール送信
			MailSender.Send(section.AdminstratorMailAddress, section.AdminstratorMailAddress,
				"著者向け、" + section.Title + "メッセージ送信通知", body_sb.ToString(), new string[]{}, section);
		}






		/// <summary>
		/// A whitespace-only body is refused with a message. On success only the body box is
		/// cleared, so the name and address stay filled.
		/// </summary>
		protected void ButtonSend_Click(object sender, System.EventArgs e)
		{
			if(TextBoxA03.Text.Trim().Length == 0)
			{
				LabelMessage.Text = "本文に何も入力されていません。少なくとも本文に入力してください。";
			}else
			{
				sendAdministrator(new ItemID(TextBoxID.Text));
				LabelMessage.Text = "メッセージの送信を完了しました。";
				TextBoxA03.Text = "";
			}
		}
	}
}
