/*
 * Lets an administrator edit one content item, always through a draft copy. Page_Load resolves the
 * request id: with no id it reserves a new draft, with a published id it copies the item into a
 * duplicated draft, and both cases redirect back with the draft id; with a draft id it loads the
 * form. The form is written into the draft by updateItemWithoutAttachedFiles at the start of each
 * validation and again in Page_Unload. ButtonWrite_Click validates, promotes the draft to a
 * published item, mails two reports and redirects. The other handlers manage attached files and
 * trackback lists, convert the body to XHTML, and render product searches into LabelPreview. They
 * depend on handlingItemID and keyword, which Page_Load sets again on every request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using MagSiteLib;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using NestedHtmlWriter;
using System.Xml.Linq;

namespace MagSite
{
	public partial class AdminWrite : System.Web.UI.Page
	{
		/// <summary>
		/// Replaced by the section's style sheet URI in Page_Load, and only on the branch that
		/// edits a draft; the redirecting branches keep this default.
		/// </summary>
		public string CssUrl = "default.css";
		/// <summary>
		/// Replaced by the section's key alongside CssUrl; it stays empty on the redirecting
		/// branches.
		/// </summary>
		public string GoogleMapsKey = "";

		/// <summary>
		/// Set from the draft's item on the editing branch of Page_Load, and again by the search
		/// handlers. redirectToAdminMainPage, sendAutoReport and the fatal-error redirect read it,
		/// so it must be set before they run.
		/// </summary>
		private FullKeyword keyword = FullKeyword.NoKeyword;
		/// <summary>
		/// Parsed from the request on every request. After a publish or discard it is reset to
		/// NoItem, which stops the unload save and sends a later write failure to the fatal-error
		/// redirect.
		/// </summary>
		private ItemID handlingItemID = ItemID.NoItem;
		/// <summary>
		/// Only ButtonWrite_Click clears this, and only for a duplicated draft. If the replace step
		/// then throws, the flag stays false and the draft is not saved on unload either.
		/// </summary>
		private bool requiedSaveOnUnload = true; // ページ遷移時に作成中コンテンツに保存する場合、真

		/// <summary>
		/// Placeholder put into TextBoxFileTitle. ButtonSendFile_Click treats a box that still
		/// holds exactly this text, after trimming, the same as an empty description.
		/// </summary>
		const string fileTitleRequestMessage = "(これからアップロードするファイルの説明を入力して下さい [必須])";

		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: この呼び出しは、ASP.NET Web フォーム デザイナで必要です。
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

		/// <summary>
		/// Builds a new array on each call, always with the same sixteen boxes in the same order.
		/// Box i pairs with item.ChileDirectIDs[i] in onFirstPageLoaded, and the order decides
		/// which empty box ButtonToXhtml_Click fills first.
		/// </summary>
		private TextBox[] peruAsins()
		{
			return new TextBox[] { PeruAsin1,PeruAsin2, PeruAsin3, PeruAsin4, PeruAsin5, PeruAsin6, PeruAsin7, PeruAsin8, PeruAsin9,
				PeruAsin10, PeruAsin11,PeruAsin12, PeruAsin13, PeruAsin14, PeruAsin15, PeruAsin16 };
		}

		/// <summary>
		/// This is true only while editing a copy of a published item. It reads the ID of the
		/// request, since the mail reports run after handlingItemID has been reset to NoItem in
		/// ButtonWrite_Click.
		/// </summary>
		bool editMode
		{
			get {
				return URIQueryParser.ParseID(Request.Params).IsDuplicatedDraftItemID();
			}
		}

		#region 行別画面表示


		/// <summary>
		/// Replaces LabelPreview with one p element per line of the message. Each line is
		/// HTML-encoded, and partialTag is inserted unencoded as attribute text. For example
		/// "a\r\nb" with the error tag gives two p elements with class "error". An empty message
		/// leaves the label empty. Each call overwrites the previous message, so when two messages
		/// are set during one request, the later one is shown.
		/// </summary>
		void setMessage(string partialTag, string message)
		{
			StringBuilder sb = new StringBuilder();

			using (StringReader r = new StringReader(message))
			{
				for (; ; )
				{
					string line = r.ReadLine();
					if (line == null) break;
					sb.Append("<p");
					sb.Append(partialTag);
					sb.Append(">");
					sb.Append(HttpUtility.HtmlEncode(line));
					sb.Append("</p>\r\n");
				}
			}

			LabelPreview.Text = sb.ToString();
		}

		void setErrorMessage(string s)
		{
			setMessage(" class=\"error\"", s);
		}

		void setNormalMessage(string s)
		{
			setMessage("", s);
		}

		#endregion

		#region ユーザーインターフェースの状態取得

		/// <summary>
		/// "XHTML" maps to EBodyType.XML. Any other unrecognized value throws ApplicationException,
		/// which no caller here catches.
		/// </summary>
		EBodyType getBodyType()
		{
			switch (DropDownListBodyType.SelectedValue)
			{
				case "PlaneText":
					return EBodyType.PLANE_TEXT;

				case "MagML":
					return EBodyType.MAG_ML;

				case "XHTML":
					return EBodyType.XML;

				default:
					throw new ApplicationException(DropDownListBodyType.SelectedValue + "は解釈できない本文型です。");
			}
		}

		/// <summary>
		/// Both a text that int.Parse cannot read and an out-of-range number raise FormatException
		/// with the same message. The first case wraps the parse error. For example, "13" with a
		/// range of 1 to 12 throws from the range check. validation catches FormatException and
		/// shows its message.
		/// </summary>
		int getIntegerValue(string s, int min, int max, string label)
		{
			int value;

			try
			{
				value = int.Parse(s);
			}
			catch (FormatException e)
			{
				throw new FormatException(label + "は" + min.ToString() + "以上、" + max.ToString() + "以下の整数でなければなりません。", e);
			}

			if (value < min || value > max)
			{
				throw new FormatException(label + "は" + min.ToString() + "以上、" + max.ToString() + "以下の整数でなければなりません。");
			}

			return value;
		}

		/// <summary>
		/// Depends on keyword having been set for this request.
		/// </summary>
		void redirectToAdminMainPage()
		{
			Response.Redirect(WriteLib.BuildUrlToAdminMainPage(keyword));
		}

		/// <summary>
		/// Hands the published item's id to AdminFn.aspx with fn=tbwait.
		/// </summary>
		void redirectToSendingTrackBackProcedure(ItemID targetItemID)
		{
			Response.Redirect("AdminFn.aspx?fn=tbwait&id=" + targetItemID.ID);
		}

		/// <summary>
		/// The year and month are parsed first because the upper bound for the day depends on them.
		/// For year 2024 and month 2, the day must be between 1 and 29. The first field that fails
		/// raises FormatException with its own label.
		/// </summary>
		DateTime getDateTime()
		{
			int year = getIntegerValue(TextBoxYear.Text, 2, 9999, "年");
			int month = getIntegerValue(TextBoxMonth.Text, 1, 12, "月");
			int day = getIntegerValue(TextBoxDay.Text, 1, DateTime.DaysInMonth(year, month), "日");
			int hour = getIntegerValue(TextBoxHour.Text, 0, 23, "時");
			int minute = getIntegerValue(TextBoxMinute.Text, 0, 59, "分");
			int second = getIntegerValue(TextBoxSecond.Text, 0, 59, "秒");

			return new DateTime(year, month, day, hour, minute, second);
		}

		/// <summary>
		/// Fills the six boxes from DateTime.Now, the server's local time.
		/// </summary>
		void setDateTimeFields()
		{
			DateTime now = DateTime.Now;
			TextBoxYear.Text = now.Year.ToString();
			TextBoxMonth.Text = now.Month.ToString();
			TextBoxDay.Text = now.Day.ToString();
			TextBoxHour.Text = now.Hour.ToString();
			TextBoxMinute.Text = now.Minute.ToString();
			TextBoxSecond.Text = now.Second.ToString();
		}

		/// <summary>
		/// Reads the list box text, not the item's file list. Entries for which ParseNumber throws
		/// InvalidOperationException are skipped. With entries numbered 1 and 3 the result is 4,
		/// and with an empty list it is 1.
		/// </summary>
		int allocateNewFileNumber()
		{
			int maxNo = 0;
			foreach (ListItem li in ListBoxFiles.Items)
			{
				try
				{
					if (maxNo < Item.AttachedFile.ParseNumber(li.Text))
					{
						maxNo = Item.AttachedFile.ParseNumber(li.Text);
					}
				}
				catch (InvalidOperationException)
				{
				}
			}

			return maxNo + 1;
		}

		#endregion

		#region Validation関連

		// このサイトで出力することの出来る文字形式かどうかを判定する
		bool isInvalidChar(char ch)
		{
			// 改行、タブ以外の制御文字
			if (ch == '\r' || ch == '\n' || ch == '\t') return false;
			// Every other code below U+0020 is invalid, for example U+0000 or U+001B.
			if (ch < ' ')
			{
				return true;
			}

			// The range covers exactly three values: U+FFFD, U+FFFE and U+FFFF.
			if (ch >= 0xFFFD && ch <= 0xFFFF) // 置換文字U+FFFD、非文字
			{
				return true;
			}

			return false;
		}

		// テキストボックスの内容を検査し、無効な文字を見つけると警告を出し、置き換える
		// 置き換えを行った場合に真
		bool fixControlCode(TextBox textbox, string title)
		{
			string text = textbox.Text;
			bool foundInvalidChars = false;
			foreach (char ch in text)
			{
				if (isInvalidChar(ch))
				{
					foundInvalidChars = true;
					break;
				}
			}

			if (!foundInvalidChars) return false;

			StringBuilder errors = new StringBuilder();
			errors.AppendFormat("{0}の制御文字を空白文字に置き換えました。(注: 以下の文字数の表記は目安です)\r\n", title);
			StringBuilder sb = new StringBuilder();

			foreach (char ch in text)
			{
				if (isInvalidChar(ch))
				{
					// The position counts line breaks as characters, which is why the heading calls
					// the counts approximate.
					errors.AppendFormat("{0}文字目の{1,8:x4}を半角空白文字に置き換えました。\r\n", sb.Length + 1, (int)ch);
					sb.Append(' ');
				}
				else
				{
					sb.Append(ch);
				}
			}

			textbox.Text = sb.ToString();
			setErrorMessage(errors.ToString());
			return true;
		}


		/// <summary>
		/// Looks up the section by the item's own keyword and asks WriteLib for the additional
		/// title, passing the section's PeruAssociateID. Only the MagML path of
		/// updateItemWithoutAttachedFiles calls it.
		/// </summary>
		void updateAdditionalTitle(Item item)
		{
			SectionDef sectionDef = SectionDefManager.GetSectionDef(item.Keyword);
			item.AdditionalTitle = WriteLib.GetAdditionalTitle(item, sectionDef.PeruAssociateID, sectionDef);
		}

		/// <summary>
		/// Starts by saving the form into the draft, so the preview's AdditionalTitle and
		/// attachments match the current input. The checks then run in order: an XHTML title, a
		/// non-blank body, invalid characters in the title, the body, the trackback box and each
		/// ASIN box, and finally XHTML well-formedness. The first check that fails sets its message
		/// and returns false. Otherwise a preview is rendered, and the result is false only if
		/// MagML reported an error.
		/// </summary>
		bool validation()
		{
			updateItemWithoutAttachedFiles(handlingItemID);

			if (getBodyType() == EBodyType.XML && TextBoxTitle.Text.Trim().Length == 0)
			{
				setErrorMessage("タイトルが入力されていません。");
				return false;
			}

			if (TextBoxBody.Text.Trim().Length == 0)
			{
				setErrorMessage("本文が入力されていません。");
				return false;
			}

			// 有効でない文字を検査
			if (fixControlCode(TextBoxTitle, "タイトル")) return false;
			if (fixControlCode(TextBoxBody, "本文")) return false;
			if (fixControlCode(TextBoxWaitingTrackBacks, "トラックバック送信対象となるトラックバックURL")) return false;
			foreach (var asin in peruAsins()) if (fixControlCode(asin, "ASINコード")) return false;

			if (getBodyType() == EBodyType.XML)
			{
				try
				{
					// Wraps the body in a div when it lacks either end, so "<p>x</p>" becomes
					// "<div><p>x</p></div>". The change stays in the text box, and the draft
					// receives it at the next save, such as the one in Page_Unload.
					if (!TextBoxBody.Text.Trim().StartsWith("<div>"))
					{
						TextBoxBody.Text = "<div>" + TextBoxBody.Text;
					}
					if (!TextBoxBody.Text.Trim().EndsWith("</div>"))
					{
						TextBoxBody.Text = TextBoxBody.Text + "</div>";
					}

					// The document is parsed only to check that the body is well-formed; it is
					// then discarded, and an XmlException message is shown as the error.
					var doc = new System.Xml.XmlDocument();  //一時的にコンパイルして検査
					doc.LoadXml(TextBoxBody.Text);
				}
				catch (System.Xml.XmlException e)
				{
					setErrorMessage(e.Message);
					return false;
				}
			}

			// Becomes false only when MagML compilation reports an error. The preview is still
			// appended after the error message in that case.
			bool noErrorYet = true;
			try
			{
				// Cleared here because the preview is appended with += below, after any MagML
				// error message.
				LabelPreview.Text = "";

				var item = DraftManager.GetItem(handlingItemID);
				var body = TextBoxBody.Text;
				var subject = TextBoxTitle.Text;
				var bodyType = getBodyType();

				// Same rule as updateItemWithoutAttachedFiles, but applied to local copies only.
				// With an empty title, a body type other than MagML and a body that does not start
				// with "$$asinr", the body "Hello\r\nWorld" previews with the subject "Hello" and
				// the body "World". The text boxes are left unchanged.
				if (subject.Trim().Length == 0 && bodyType != EBodyType.MAG_ML && !body.StartsWith("$$asinr"))
				{
					// タイトルを本文の最初の行から取る
					var sr = new StringReader(body);
					subject = sr.ReadLine(); // 日付が先頭にある場合は除かなければならないが、ここでは想定しない
					body = sr.ReadToEnd();
				}

				if (bodyType == EBodyType.MAG_ML)
				{
					// Compiles with the draft's attached files so that file references can be
					// resolved. The rendered output is then previewed as XML.
					var fileInfos = new MagAttachedFileInformations(handlingItemID, item.AttachedFiles);
					var mag = new MagML();
					mag.Compile(body, fileInfos, false, true);
					body = mag.RenderedBody;
					bodyType = EBodyType.XML;
					noErrorYet = !mag.EncountedError;

					if (mag.EncountedError)
					{
						setErrorMessage("MagMLの記述エラーが検出されました。このコンテンツを書き込むことはできません。");
					}
				}

				// getDateTime can throw FormatException here, and the catch below turns it into an
				// error message. The subject combines the input with the AdditionalTitle the draft
				// was just given.
				LabelPreview.Text += WriteLib.BuildPreviewXhtmlFragment(handlingItemID,
					WriteLib.BuildSubject(subject, item.AdditionalTitle),
					getDateTime(), keyword, body, item.AttachedFiles, item.AllChileIDs, bodyType == EBodyType.XML);
            }
			catch (FormatException e)
			{
				setErrorMessage(e.Message);
				return false;
			}

			return noErrorYet;
		}

		#endregion


		/// <summary>
		/// Replaces the item's waiting list with one trimmed URL per non-blank line of the text
		/// box. Both callers hold the item's lock.
		/// </summary>
		void textboxWaitingTrackBacksIntoItem(Item item)
		{
			StringReader sr = new StringReader(TextBoxWaitingTrackBacks.Text);
			item.ClearWaitingTrackBackUrls();
			for (; ; )
			{
				string line = sr.ReadLine();
				if (line == null) break;
				if (line.Trim().Length > 0)
				{
					item.AddWaitingTrackBackUrl(line.Trim());
				}
			}
		}

		#region テーブル更新関連
		/// <summary>
		/// Always updates the draft named by handlingItemID. targetNewItemID only feeds the MagML
		/// file information, so that rendered file links use the id the item will be published
		/// under. The attached-file list is not touched. All changes are made under the item's
		/// lock, like the other handlers, and are stored by Update.
		/// </summary>
		void updateItemWithoutAttachedFiles(ItemID targetNewItemID)
		{
			var item = DraftManager.GetItem(handlingItemID);
			lock (item)
			{
				item.BodyType = getBodyType();
				item.Body = TextBoxBody.Text;
				item.Subject = TextBoxTitle.Text;
				// Unlike the preview, this stores the split. A plain body without a title loses
				// its first line to the subject, and the form shows that line as the title the
				// next time the draft is loaded.
				if (item.Subject.Trim().Length == 0 && item.BodyType != EBodyType.MAG_ML && !item.Body.StartsWith("$$asinr"))
				{
					var sr = new StringReader(item.Body);
					item.Subject = sr.ReadLine(); // 日付が先頭にある場合は除かなければならないが、ここでは想定しない
					item.Body = sr.ReadToEnd();
				}

				// Rebuilt from the non-blank ASIN boxes in box order, each converted by
				// Isbn.ConvertTo10.
				item.ChileDirectIDs.Clear();

				foreach (var asin in peruAsins())
				{
					if (asin.Text.Trim().Length > 0)
					{
						item.ChileDirectIDs.Add(MagSiteLib.Isbn.ConvertTo10(asin.Text.Trim()));
					}
				}

				// For MagML, the render result is cached with its time and renderer name. The
				// embedded and represent id lists are replaced by those of the compile, categories
				// come from the MagML, and the additional title is recomputed. Other body types
				// clear these fields and build categories from an empty list.
				if (item.BodyType == EBodyType.MAG_ML)
				{
					MagAttachedFileInformations fileInfos = new MagAttachedFileInformations(targetNewItemID, item.AttachedFiles);
					MagML mag = new MagML();
					mag.Compile(item.Body, fileInfos, false);
					item.RenderedBody = mag.RenderedBody;
					item.RenderedDate = DateTime.Now;
					item.RendererName = MagML.RendererName;
					item.ChileEmbeddedIDs.Clear();
					item.ChileRepresentIDs.Clear();

					foreach (string s in mag.EmbeddedAsins) item.ChileEmbeddedIDs.Add(MagSiteLib.Isbn.ConvertTo10(s));
					foreach (string s in mag.RepresentAsins) item.ChileRepresentIDs.Add(MagSiteLib.Isbn.ConvertTo10(s));
					item.SetCategoryNames(WriteLib.CreateCategoryFullList(item, mag.Categories));

					updateAdditionalTitle(item);
				}
				else
				{
					// MagMLフォーマットでないときは、レンダリング結果を記憶しない
					item.RenderedBody = "";
					item.RenderedDate = DateTime.MinValue;
					item.RendererName = "";
					item.ChileEmbeddedIDs.Clear();
					item.ChileRepresentIDs.Clear();
					item.SetCategoryNames(WriteLib.CreateCategoryFullList(item, new ArrayList()));
				}
				textboxWaitingTrackBacksIntoItem(item);
				item.Update();
			}
		}

		#endregion

		#region ファイルアップ関連

		/// <summary>
		/// Resets the description box to the placeholder that ButtonSendFile_Click rejects.
		/// </summary>
		void initializeUpload()
		{
			TextBoxFileTitle.Text = fileTitleRequestMessage;
		}


		/// <summary>
		/// Each entry is the attached file's ToString text. allocateNewFileNumber,
		/// ButtonFileDelete_Click and ButtonChangeNameOfFile_Click parse that same text with
		/// Item.AttachedFile.ParseNumber.
		/// </summary>
		void updateListBoxFiles()
		{
			var item = DraftManager.GetItem(handlingItemID);
			lock (item)
			{
				ListBoxFiles.Items.Clear();

				foreach (var f in item.AttachedFiles)
				{
					ListBoxFiles.Items.Add(f.ToString());
				}
			}
		}

		/// <summary>
		/// Rebuilds the pending list from the draft so that it matches after a delete or resend.
		/// </summary>
		void updateListboxPendingTrackBacks()
		{
			var item = DraftManager.GetItem(handlingItemID);
			lock (item)
			{
				ListboxPendingTrackBacks.Items.Clear();
				foreach (string url in item.GetPendingTrackBackUrls())
				{
					ListboxPendingTrackBacks.Items.Add(url);
				}
			}
		}

		/// <summary>
		/// Fills the list of already-sent URLs from the draft. Nothing on this page changes that
		/// list.
		/// </summary>
		void updateListboxAlreadySentTrackBacks()
		{
			var item = DraftManager.GetItem(handlingItemID);
			lock (item)
			{
				ListboxAlreadySentTrackBacks.Items.Clear();
				foreach (string url in item.GetAlreadySentTrackBackUrls())
				{
					ListboxAlreadySentTrackBacks.Items.Add(url);
				}
			}
		}

		/// <summary>
		/// Writes one URL per line, each ending in CRLF. textboxWaitingTrackBacksIntoItem reads the
		/// box back and drops the blank final line.
		/// </summary>
		void updateTextBoxWaitingTrackBacks(Item item)
		{
			var sb = new StringBuilder();
			foreach (string url in item.GetWaitingTrackBackUrls())
			{
				sb.Append(url);
				sb.Append("\r\n");
			}

			TextBoxWaitingTrackBacks.Text = sb.ToString();
		}

		/// <summary>
		/// Called only on the first load; the list is trimmed, one entry per name.
		/// </summary>
		void updatePeruSearchIndex()
		{
			DropDownListPeruSearchIndex.Items.Clear();
			DropDownListPeruSearchIndex.Items.AddRange(MagSiteLib.SearchUtil.EnumPeruSearchIndexes().Select(c => new ListItem(c.Trim())).ToArray());
		}

		/// <summary>
		/// Same as updatePeruSearchIndex, for the category list.
		/// </summary>
		void updateValueCommerceSearchIndex()
		{
			DropDownListValueCommerce.Items.Clear();
			DropDownListValueCommerce.Items.AddRange(MagSiteLib.SearchUtil.EnumValueCommerceSearchCategorys().
						Select(c => new ListItem(c.Trim())).ToArray());
		}
		#endregion

		/// <summary>
		/// ファイル ページ上で最初に表示される時に呼ばれる。
		/// </summary>
		void onFirstPageLoaded()
		{
			// Page_Load calls this only on its draft branch, after handlingItemID has been parsed.
			Debug.Assert(handlingItemID.IsNoItem() == false);

			Item item;
			// Draft ids are read from DraftManager. Any other id is read from
			// ContentFileAccessLayer, and the page's message changes accordingly.
			if (handlingItemID.IsDraftItemID()) // 更新または新規作成
			{
				LabelSupplyMessage.Text = HttpUtility.HtmlEncode("このページ上のボタンを使わず他のページに移動すると、最後にこのページが読み込まれた時点の内容が、作成中コンテンツとして保管されます。保管したくない場合は、「破棄して終了」ボタンを押して下さい。");
				item = DraftManager.GetItem(handlingItemID);
			}
			else // 書き換えのために開かれた
			{
				LabelSupplyMessage.Text = HttpUtility.HtmlEncode("既存のコンテンツの内容を修正できます。修正せずに終了する場合は、「破棄して終了」ボタンを押して下さい。");
				item = ContentFileAccessLayer.GetItem(handlingItemID);
			}

			lock (item)
			{
				TextBoxBody.Text = item.Body;
				TextBoxTitle.Text = item.Subject;

				// NOTSPECIFIED is shown as XHTML. A type not listed leaves the dropdown's current
				// selection.
				switch (item.BodyType)
				{
					case EBodyType.PLANE_TEXT:
						DropDownListBodyType.SelectedValue = "PlaneText";
						break;
					case EBodyType.NOTSPECIFIED:
						DropDownListBodyType.SelectedValue = "XHTML";
						break;
					case EBodyType.XML:
						DropDownListBodyType.SelectedValue = "XHTML";
						break;
					case EBodyType.MAG_ML:
						DropDownListBodyType.SelectedValue = "MagML";
						break;
				}

				// The boxes are cleared first, then the first min(16, count) ids fill them by
				// index. A blank id leaves its box empty. Ids past the sixteenth are not shown,
				// and the next save rebuilds the list from the boxes alone.
				var idBoxen = peruAsins();
				foreach (var asin in idBoxen)
				{
					asin.Text = "";
				}

				for (int i = 0; i < Math.Min(idBoxen.Length, item.ChileDirectIDs.Count); ++i)
				{
					if (item.ChileDirectIDs[i].Trim().Length > 0)
					{
						idBoxen[i].Text = item.ChileDirectIDs[i].Trim();
					}
				}

				// A new draft gets the current time. Any other draft shows the item's own date,
				// and the date boxes are disabled.
				if (handlingItemID.IsUnderConstructionDraftItemID()) // 新規作成
				{
					// 日時設定を現在時刻にする
					setDateTimeFields();
				}
				else // 書き換え
				{
					// 日時設定を更新しない
					TextBoxYear.Text = (item.Date.Year % 5000).ToString();
					TextBoxMonth.Text = item.Date.Month.ToString();
					TextBoxDay.Text = item.Date.Day.ToString();
					TextBoxHour.Text = item.Date.Hour.ToString();
					TextBoxMinute.Text = item.Date.Minute.ToString();
					TextBoxSecond.Text = item.Date.Second.ToString();

					// 日付の書き換えができないように制限した
					TextBoxYear.Enabled = false;
					TextBoxMonth.Enabled = false;
					TextBoxDay.Enabled = false;
					TextBoxHour.Enabled = false;
					TextBoxMinute.Enabled = false;
					TextBoxSecond.Enabled = false;
				}

				updateTextBoxWaitingTrackBacks(item);
			}

			LabelKeyword.Text = WriteLib.KeywordToHumanReadableString(keyword);

			LabelPreview.Text = HttpUtility.HtmlEncode("確認ボタンを押して確認してください。");

			// The save button is shown only for draft ids; saving itself happens in Page_Unload.
			ButtonSaveDraft.Visible = handlingItemID.IsDraftItemID();

			initializeUpload();
		}


		protected void Page_Load(object sender, EventArgs e)
		{
			// These labels and the menu text are reassigned on every request, postbacks included.
			var labelPeruCode = new Label[]{ LabelPeruCode1, LabelPeruCode2, LabelPeruCode3, LabelPeruCode4, LabelPeruCode5, LabelPeruCode6, LabelPeruCode7, LabelPeruCode8, LabelPeruCode9,
				LabelPeruCode10, LabelPeruCode11, LabelPeruCode12, LabelPeruCode13, LabelPeruCode14, LabelPeruCode15, LabelPeruCode16 };

			LabelPeruMenu.Text = @"<h2>Amazon.co.jpのASINコード</h2>
<p><a href=""http://www.amazon.co.jp/"">Amazon.co.jp</a>より書籍、CD、DVD、ゲームなどの情報を取得して表示させることができます。<a href=""http://www.amazon.co.jp/"">Amazon.co.jp</a>の製品情報ページよりASINコードを調べて入力してください。書籍の場合はISBNコードです。</p>";

			foreach (var l in labelPeruCode)
			{
				l.Text = "ASINコード";
			}

			// The id decides among three paths: reserving a new draft, copying a published item
			// into a draft, or editing an existing draft.
			handlingItemID = URIQueryParser.ParseID(Request.Params);


			if (handlingItemID.IsNoItem()) // 新規作成
			{
				// Reserves a draft under the keyword from the query and redirects to this page
				// with ?id=, so the next request takes the draft branch.
				var itemID = DraftManager.ReserveDraftID(URIQueryParser.ParseKeyword(Request.Params));

				var url = Request.FilePath;
				url += "?id=" + itemID.ID;
				Response.Redirect(url);
			}
			else if (handlingItemID.IsNormalItemID() || handlingItemID.IsAboutKeywordItemID() || handlingItemID.IsCommonNoticeItemID())
			{
				// 通常記事の書き換え。一旦ドラフト領域にコピーする

				ItemID draftItemID = handlingItemID.ToDuplicatedDraftItemID();
				// Permission is checked against the published item's keyword before anything is
				// copied.
				Item item = ContentFileAccessLayer.GetItem(handlingItemID);
				Authorization.ConfirmAccessPermission(User.Identity.Name, item.Keyword);
				// A duplicated draft left from an earlier open is discarded and replaced by a
				// fresh copy of the published item.
				if (DraftManager.IsExist(draftItemID)) // 二重にドラフトを開いて書き換えようとした
				{
					// 新たに開かれたほうを採用する
					DraftManager.Remove(draftItemID);
				}
				DraftManager.AddDuplicatedDraftItem(item, draftItemID);

				string url = Request.FilePath;
				url += "?id=" + draftItemID.ID;
				Response.Redirect(url);
			}
			else
			{
				// The keyword comes from the draft's item; CSS, the maps key, the permission check
				// and later redirects all depend on it.
				keyword = GeneralContentsHandler.GetItem(handlingItemID).Keyword;


				var sectionDef = SectionDefManager.GetSectionDef(keyword);
				CssUrl = sectionDef.StyleSheetURI;
				GoogleMapsKey = sectionDef.GoogleMapsKey;

				Authorization.ConfirmAccessPermission(User.Identity.Name, keyword);

				Debug.Assert(handlingItemID.IsNoItem() == false);
				Debug.Assert(handlingItemID.IsNormalItemID() == false);
				Debug.Assert(handlingItemID.IsAboutKeywordItemID() == false);
				Debug.Assert(handlingItemID.IsCommonNoticeItemID() == false);

				// Each search panel is hidden when its credential is blank or exactly "*".
				if (string.IsNullOrWhiteSpace(sectionDef.PeruAssociateID) || sectionDef.PeruAssociateID == "*")
					PanelPeruMenu.Visible = false;
				if (string.IsNullOrWhiteSpace(sectionDef.ValueCommerceToken) || sectionDef.ValueCommerceToken == "*")
					PanelValueCommerceSeach.Visible = false;

				// Controls are filled only on the first request. On postbacks, ASP.NET restores
				// them from the posted form and view state.
				if (!IsPostBack)
				{
					// ページがアップロードされるのは最初と、ボタンが押された時
					onFirstPageLoaded();
					updateListBoxFiles();
					updateListboxPendingTrackBacks();
					updateListboxAlreadySentTrackBacks();
					updatePeruSearchIndex();
					updateValueCommerceSearchIndex();
				}
			}
		}

		/// <summary>
		/// Runs at the end of every request. Once a publish or discard has reset handlingItemID to
		/// NoItem, no save happens.
		/// </summary>
		protected void Page_Unload(object sender, EventArgs e)
		{
			// 編集中のコンテンツがある場合は、暗黙のうちに保存する
			// 保存機能はボタンで開放してあるが、ボタンが押されなければ、ここで保存が実行される
			if (handlingItemID.IsDraftItemID() && requiedSaveOnUnload)
			{
				updateItemWithoutAttachedFiles(handlingItemID);
			}
        }

        /// <summary>
        /// Both preview buttons run the same validation, which also saves the form into the draft.
        /// </summary>
        protected void ButtonPreview_Click(object sender, EventArgs e)
		{
			validation();
		}

		protected void ButtonPreview2_Click(object sender, EventArgs e)
		{
			validation();
		}

		/// <summary>
		/// Only redirects; the unload save stores the form.
		/// </summary>
		protected void ButtonSaveDraft_Click(object sender, EventArgs e)
		{
			// ボタンを押さなくても保存がかかるのでここでは保存しない
			redirectToAdminMainPage();
		}

		/// <summary>
		/// Removes the draft. The reset id then stops Page_Unload from saving it again.
		/// </summary>
		protected void ButtonDispose_Click(object sender, EventArgs e)
		{
			DraftManager.Remove(handlingItemID);

			handlingItemID = ItemID.NoItem;

			redirectToAdminMainPage();
		}

		protected void ButtonWrite_Click(object sender, EventArgs e)
		{
			// validation has already written the form into the draft and rendered a preview; a
			// failure leaves its message shown.
			bool valid = validation();
			if (!valid) return;

			ItemID newItemID = ItemID.NoItem;

			try
			{
				if (handlingItemID.IsUnderConstructionDraftItemID())
				{
					// The new id is built from the form's date. The draft is saved again with that
					// id so that MagML file links point at the published location.
					newItemID = new ItemID(getDateTime());
					updateItemWithoutAttachedFiles(newItemID);

					General.AddItemFromUnderConstructionDraftItem(handlingItemID, newItemID);

					// Reset before the mails, so a mail failure is treated as fatal and redirects
					// instead of being shown on this page.
					handlingItemID = ItemID.NoItem;

					sendAdministrator(newItemID);
					sendAutoReport(newItemID);

					setNormalMessage("コンテンツ追加完了");
				}
				else if (handlingItemID.IsDuplicatedDraftItemID())
				{
					// Publishing keeps the published item's id. If that item no longer exists, the
					// draft is kept and an error is shown.
					newItemID = handlingItemID.ToNormalItemID();
					if (ContentFileAccessLayer.IsExist(newItemID) == false)
					{
						setErrorMessage("存在しないコンテンツのIDが指定されています。書き換えることはできません。");
						return;// ドラフトに記憶しているデータはボタンを押さなくても自動保存されているので、ここで返しても良い
					}

					updateItemWithoutAttachedFiles(newItemID);
					requiedSaveOnUnload = false; // この後にdraftをremoveしてしまうので、ページ遷移時のitemの作成中コンテンツへの保存を禁止する
					General.ReplaceItemWithDuplicatedDraftItem(handlingItemID, newItemID);

					handlingItemID = ItemID.NoItem;

					sendAdministrator(newItemID);
					sendAutoReport(newItemID);

					setNormalMessage("コンテンツ更新完了");
				}
				else
				{
					throw new ApplicationException("無効なコンテンツのIDが指定されています。書き込むことはできません。");
				}
			}
			catch (Exception exception)
			{
				// Joins the message of the exception and of each inner exception, outermost first,
				// one per line.
				var sb = new StringBuilder();
				for (Exception e2 = exception; e2 != null; e2 = e2.InnerException)
				{
					sb.Append(e2.Message);
					sb.Append("\r\n");
				}

				// After the draft has been promoted there is no draft to return to, so the error
				// is passed to AdminFn.aspx along with the keyword.
				if (handlingItemID.IsNoItem()) // ドラフトの状態で無い = 致命的なエラー
				{
					Response.Redirect("AdminFn.aspx?msg=" + HttpUtility.UrlEncode("致命的なエラー: " + sb.ToString()) +
						"&" + WriteLib.BuildKeywordParameter(keyword));
				}
				else
				{
					setErrorMessage(sb.ToString());
				}
				return;
			}

			// Re-reads the published item. If it has waiting trackback URLs, control goes to the
			// sending step; otherwise it returns to the admin main page.
			Item item = GeneralContentsHandler.GetItem(newItemID);
			if (item.GetWaitingTrackBackUrls().Count == 0)
			{
				redirectToAdminMainPage();
			}
			else
			{
				redirectToSendingTrackBackProcedure(newItemID);
			}
		}


		protected void ButtonToXhtml_Click(object sender, EventArgs e)
		{
			// Converts the body in place and switches the type to XHTML; nothing is saved here
			// beyond the later unload save.
			if (DropDownListBodyType.SelectedValue == "XHTML")
			{
				setErrorMessage("既にXHTMLになっています。処理は行われませんでした。");
				return;
			}

			if (DropDownListBodyType.SelectedValue == "MagML")
			{
				// A MagML body that fails to compile is left as it is. Otherwise the rendered
				// output replaces it.
				var fileInfos = new MagAttachedFileInformations(handlingItemID, DraftManager.GetItem(handlingItemID).AttachedFiles);
				var mag = new MagML();
				mag.Compile(TextBoxBody.Text, fileInfos, false);
				if (mag.EncountedError)
				{
					setErrorMessage("MagMLにエラーが含まれます。処理は行われませんでした。確認ボタンをクリックして、エラー内容を確認して下さい。");
					return;
				}
				TextBoxBody.Text = mag.RenderedBody;
				DropDownListBodyType.SelectedValue = "XHTML";

				// Each embedded ASIN, and then each represent ASIN, goes into the first empty box
				// in box order. With empty boxes, embedded [A, B] and represent [C] fill boxes 1
				// to 3. Ids already present are not checked for, and once all sixteen boxes are
				// filled, further ids are not placed.
				foreach (var s in mag.EmbeddedAsins)
				{
					var peruAsinBoxen = peruAsins();
					foreach (var asin in peruAsinBoxen)
					{
						if (asin.Text.Trim().Length == 0)
						{
							asin.Text = s;
							break;
						}
					}
				}

				foreach (var s in mag.RepresentAsins)
				{
					var peruAsinBoxen = peruAsins();
					foreach (var asin in peruAsinBoxen)
					{
						if (asin.Text.Trim().Length == 0)
						{
							asin.Text = s;
							break;
						}
					}
				}
			}
			else // プレーンテキストの各行を段落としてXHTMLに変換する
			{
				// Plain text: each line, empty ones included, is written through NhDiv.WritePText
				// inside a single div writer.
				using (var sw = new StringWriter())
				{
					using (var sr = new StringReader(TextBoxBody.Text))
					{
						using (var div = new NhDiv(sw, null))
						{
							for (; ; )
							{
								string line = sr.ReadLine();
								if (line == null) break; //EOF

								div.WritePText(line);
							}
						}
					}

					TextBoxBody.Text = sw.ToString();
				}

				DropDownListBodyType.SelectedValue = "XHTML";
			}
		}


		/// <summary>
		/// 管理者へ向けて、書き込まれたコンテンツのレポートを、内容ファイルと添付ファイルを添えて送信する
		/// </summary>
		void sendAdministrator(ItemID itemID)
		{
			// Reads the published item by its new id. The section comes from the item's keyword,
			// not from the page's keyword field.
			Item item = ContentFileAccessLayer.GetItem(itemID);
			SectionDef sectionDef = SectionDefManager.GetSectionDef(item.Keyword);

			StringBuilder body = new StringBuilder();
			body.Append(sectionDef.Title);
			// editMode checks the request id, so a duplicated draft produces the "updated"
			// wording.
			if (editMode)
			{
				body.Append("のコンテンツが更新されました。\r\n");
			}
			else
			{
				body.Append("にコンテンツが書き込まれました。\r\n");				
			}
			body.Append("\r\n");
			body.Append("ID: ");
			body.Append(itemID.ToString());
			body.Append("\r\n");
			body.Append("Subject: ");
			body.Append(item.SubjectFull);
			body.Append("\r\n");
			body.Append("Keyword: ");
			body.Append(WriteLib.KeywordToHumanReadableString(item.Keyword));
			body.Append("\r\n");
			body.Append("\r\n");
			body.Append("完全な内容は添付ファイルの通りです。\r\n");
			body.Append("\r\n");
			body.Append(MagSiteLib.Version.PoweredByFullName);
			body.Append("\r\n");

			// Attaches the content file and then each attached file, by their paths in the
			// published item's location.
			ArrayList filenames = new ArrayList();
			filenames.Add(FileLayout.GetContentFileName(itemID, item.Keyword));
			foreach (Item.AttachedFile f in item.AttachedFiles)
			{
				filenames.Add(FileLayout.GetAttachedFileName(itemID, f.FileName));
			}

			// Passes the section's administrator address in both address arguments.
			MailSender.Send(sectionDef.AdminstratorMailAddress, sectionDef.AdminstratorMailAddress,
				"管理者向け、" + sectionDef.Title + "コンテンツ書き込みレポート", body.ToString(),  (string[])filenames.ToArray(typeof(string)),sectionDef);
		}


        /// <summary>
        /// 自動通知用のアドレスへ、書き込まれたコンテンツの概要を送信する
        /// </summary>
        void sendAutoReport(ItemID itemID)
		{
            // Uses the page's keyword field, which Page_Load set from the draft.
            SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);
            // Builds the link to the published item from this request's URL, "Content.modf" and
            // the new id.
            string myUri = WriteLib.CreateMyUri(Request.Url,"Content.modf", "id=" + itemID.ID);

			Item item = ContentFileAccessLayer.GetItem(itemID);
			StringBuilder body = new StringBuilder();
			body.Append("これは");
			body.Append("MagSite2");
			body.Append("より自動送信されるレポートです。\r\n");
			body.Append(sectionDef.Title);
			if (editMode)
			{
				body.Append("のコンテンツが更新されました。\r\n");
			}
			else
			{
				body.Append("にコンテンツが書き込まれました。\r\n");
			}
			body.Append("\r\n");
			body.Append("★キーワード: \r\n");
			body.Append(WriteLib.KeywordToHumanReadableString(keyword));
			body.Append("\r\n");
			body.Append("\r\n");
			body.Append("★タイトル: \r\n");
			// Uses the raw title box, so a subject that was taken from the body's first line does
			// not appear here.
			body.Append(TextBoxTitle.Text);
			body.Append("\r\n");
			body.Append("\r\n");
			var z = item.GetDigestText();
			body.Append("★本文の先頭:\r\n");
			// Splits the digest into lines of at most 36 characters; an 80-character digest gives
			// lines of 36, 36 and 8, and an empty digest gives none.
			for (int i = 0; i < z.Length;)
			{
				int next = Math.Min(i + 36, z.Length);
				body.Append(z.Substring(i, next - i));
				body.Append("\r\n");
				i = next;
			}
			body.Append("\r\n");
			body.Append("★URL: \r\n");
			body.Append(myUri);
			body.Append("\r\n");
			body.Append("\r\n");
			body.Append("-- \r\n");
			body.Append(MagSiteLib.Version.PoweredByFullName);
			body.Append("\r\n");

			// The section's administrator address is passed as the second address argument; no
			// files are attached.
			MailSender.Send(sectionDef.AutoReportMailAddress, sectionDef.AdminstratorMailAddress, "自動通知『" + TextBoxTitle.Text + "』", body.ToString(), new string[0],sectionDef);
		}


		protected void ButtonSendFile_Click(object sender, EventArgs e)
		{
            // The description is checked for invalid characters before anything else, so a fix
            // there stops the upload.
            if (fixControlCode(TextBoxFileTitle, "ファイルの説明")) return;

            if (FileUpload.PostedFile == null || FileUpload.PostedFile.FileName.Trim().Length == 0)
			{
				setErrorMessage("ファイルが指定されていません。");
				return;
			}

			// The extension is compared in lower case. Only ".bmp" is converted, and only ".jpg"
			// gets its orientation fixed.
			bool pngConvertRequired = false; // BMP形式はPNG形式に変換して保存する
			bool orientationFixRequired = false; // JPEGファイルには画像向きを表す情報が含まれるため、向きを補正する
			var fileName = Path.GetFileName(FileUpload.PostedFile.FileName);
			if (Path.GetExtension(fileName).ToLower() == ".bmp")
			{
				fileName = Path.ChangeExtension(fileName, ".png");
				pngConvertRequired = true;
			}
			else if (Path.GetExtension(fileName).ToLower() == ".jpg")
			{
				orientationFixRequired = true;
			}
            // The file name is made safe after the BMP rename, so the existence check below sees
            // the final name.
            fileName = MagSiteLibUtil.FixUnsafeFileName(fileName);

            // pngConvertRequiredによるファイル名変換を行ってから存在検査し、警告する
            string fullFileName = FileLayout.GetAttachedFileName(handlingItemID, fileName);
			// An existing file is overwritten, and its entry takes the new description and size.
			// The warning is set before the description check, which may replace it.
			bool overwritten = File.Exists(fullFileName);
			if (overwritten)
			{
				setErrorMessage(fileName + "は既に存在します。ファイルは上書きされました。");
			}

			// Returning here leaves nothing written, because the file has not been saved yet.
			if (TextBoxFileTitle.Text.Trim().Length == 0 || TextBoxFileTitle.Text.Trim() == fileTitleRequestMessage)
			{
				setErrorMessage("ファイルの説明が入力されていません。");
				return;
			}

			// Stays Size.Empty, with width 0, for files that are not images.
			Size imageSize = Size.Empty;

			if (pngConvertRequired)
			{
				// A BMP is decoded from the upload stream and saved again as PNG, and its size is
				// taken from the decoded image.
				using (var img = System.Drawing.Image.FromStream(FileUpload.PostedFile.InputStream))
				{
					imageSize = img.Size;
					img.Save(fullFileName, System.Drawing.Imaging.ImageFormat.Png);
				}
			}
			else
			{
				FileUpload.PostedFile.SaveAs(fullFileName);

				if (orientationFixRequired)
				{
					ResizeManager.FixOrientation(fullFileName);
				}

				// After the plain save, the size is read back from disk only for files that
				// FileExtentionManager.IsBitmap accepts.
				if (FileExtentionManager.IsBitmap(fullFileName))
				{
					using (var img = System.Drawing.Image.FromFile(fullFileName))
					{
						imageSize = img.Size;
					}
				}
			}

			// The number comes from the list box as posted, and is replaced below if the name
			// already has an entry.
			int newNum = allocateNewFileNumber();


			var item = DraftManager.GetItem(handlingItemID);
			lock(item)
			{
				// Resized versions are generated from the saved file, using the width measured
				// above.
				ResizeManager.GenerateResizedPictures(item.ItemID, fileName, imageSize.Width);

				// An entry with the same file name gives up its number to the new entry, so an
				// overwritten file keeps its number.
				foreach (Item.AttachedFile f in item.AttachedFiles)
				{
					if (f.FileName == fileName)
					{
						newNum = f.Number;
						item.RemoveAttahedFile(newNum);
					}
				}
				item.AddAttahedFile(newNum, fileName, TextBoxFileTitle.Text.Trim(), imageSize, false);
				item.Update();
			}

			// On an overwrite, the warning set earlier stays as the message.
			if (!overwritten) setNormalMessage("アップロード完了");

			initializeUpload();
			updateListBoxFiles();
		}

		protected void ButtonFileDelete_Click(object sender, EventArgs e)
		{
			// ListBox.SelectedValue is empty when nothing is selected.
			string deletingFile = ListBoxFiles.SelectedValue;
			if (deletingFile.Trim().Length == 0)
			{
				setErrorMessage("削除する項目が選択されていません。削除は行われません。");
				return;
			}

			int deltingFileNo = Item.AttachedFile.ParseNumber(deletingFile);

			var item = DraftManager.GetItem(handlingItemID);
			lock(item)
			{
				string deletingFileName = "";
				// Finds the file name by the number parsed from the list text; if several entries
				// share the number, the last one wins.
				foreach (Item.AttachedFile f in item.AttachedFiles)
				{
					if (f.Number == deltingFileNo)
					{
						deletingFileName = f.FileName;
					}
				}

				if (deletingFileName.Length == 0)
				{
					setErrorMessage("指定されたファイルが見つかりません。削除は行われません。");
					return;
				}

				// The entry is removed and stored before the file on disk is deleted.
				item.RemoveAttahedFile(deltingFileNo);
				item.Update();

				string currentFilePath = FileLayout.GetAttachedFileName(handlingItemID, deletingFileName);
				File.Delete(currentFilePath);
			}

			setNormalMessage("[" + deletingFile + "]を削除しました。");

			updateListBoxFiles();
		}


		protected void ButtonChangeNameOfFile_Click(object sender, EventArgs e)
		{
            // The new name is checked for invalid characters before the selection is checked.
            if (fixControlCode(TextBoxFileNewName, "新しい名前")) return;


			string orginalFile = ListBoxFiles.SelectedValue;
			if (orginalFile.Trim().Length == 0)
			{
				setErrorMessage("名前を変更する項目が選択されていません。名前の変更は行われません。");
				return;
			}

			int orginalFileNo = Item.AttachedFile.ParseNumber(orginalFile);

			var item = DraftManager.GetItem(handlingItemID);
			lock(item)
			{
				string originalName = "";
				foreach (Item.AttachedFile f in item.AttachedFiles)
				{
					if (f.Number == orginalFileNo)
					{
						originalName = f.FileName;
					}
				}

				if (originalName.Length == 0)
				{
					setErrorMessage("指定されたファイルが見つかりません。名前の変更は行われません。");
					return;
				}

				// The untrimmed text of the box is passed as the new name.
				item.RenameNameOfAttahedFile(orginalFileNo, TextBoxFileNewName.Text);
				item.Update();
			}

			setNormalMessage("[" + orginalFile + "]の名前を[" + TextBoxFileNewName.Text + "]に変更しました。");

			updateListBoxFiles();
		}

		protected void ButtonDeletePendingTrackBack_Click(object sender, EventArgs e)
		{
			var url = ListboxPendingTrackBacks.SelectedValue;
			if (url.Trim().Length == 0)
			{
				setErrorMessage("削除するペンディングURLが選択されていません。削除は行われません。");
				return;
			}

			var item = DraftManager.GetItem(handlingItemID);
			lock(item)
			{
				// Only the draft's pending list changes; the list box is then rebuilt from the
				// draft.
				item.RemovePendingTrackBackUrl(url);
				item.Update();
			}

			setNormalMessage("[" + url + "]をペンディングURLのリストから削除しました。");

			updateListboxPendingTrackBacks();
		}

		protected void ButtonResendPendingTrackBack_Click(object sender, EventArgs e)
		{
			var url = ListboxPendingTrackBacks.SelectedValue;
			if (url.Trim().Length == 0)
			{
				setErrorMessage("送信対象に戻すペンディングURLが選択されていません。送信対象化は行われません。");
				return;
			}

			var item = DraftManager.GetItem(handlingItemID);
			lock (item)
			{
				// Saves the waiting box into the item first, so URLs typed but not yet saved
				// survive the move. The box is refreshed from the item afterwards.
				textboxWaitingTrackBacksIntoItem(item);
				item.MovePendingTrackBackUrlToWaiting(url);
				item.Update();
			}

			setNormalMessage("[" + url + "]をペンディングURLのリストから、トラックバック送信対象に移動しました。");

			updateListboxPendingTrackBacks();
			updateTextBoxWaitingTrackBacks(item);
		}

		/// <summary>
		/// Emits a link that calls the page script's searchNav with the page number and the search
		/// id.
		/// </summary>
		void buildSearchNavigationSub(StringBuilder sb, int page,string id)
		{
			sb.AppendFormat("[<a href='javascript:searchNav({0},\"{1}\")'>{0}</a>]", page,id);
		}

		//ページ移動ボタンを追加する。
		void buildSearchNavigation(StringBuilder sb, int totalPages, int currentPage,string id)
		{
			// A single page gets no navigation. Otherwise the links cover currentPage ± 5, clipped
			// to 1..totalPages. A link to page 1 is added when the window starts later, the
			// current page is framed by arrows, and a trailing arrow is added when pages exist
			// past the window. With 20 pages and page 8, this gives [1], then [3] to [13] with
			// ←[8]→, then →.
			if (totalPages == 1) return;
			sb.Append("<p>");

			int startPage = Math.Max(1, currentPage - 5);
			int stopPage = Math.Min(totalPages, currentPage + 5);
			if (startPage != 1) buildSearchNavigationSub(sb, 1,id);
			for (int i = startPage; i <= stopPage; ++i)
			{
				if (i == currentPage) sb.Append("←");
				buildSearchNavigationSub(sb, i,id);
				if (i == currentPage) sb.Append("→");
			}
			if (stopPage < totalPages) sb.Append("→");

			sb.Append("</p>");
		}

        //バリューコマースを検索
        void valueCommerceSearch(string keywords, string title, string associateId, string category = null, string ec_code = null)
        {
            int page;
            // An unreadable page box falls back to page 1 for the search.
            if (!int.TryParse(TextBoxValueCommerceSeachPage.Text, out page)) page = 1;
    		IEnumerable<ValueCommerceSerachResultRecord> result;
            try
            {
                // Exceptions from the search are shown in full in the preview, and nothing else is
                // rendered.
                result = ValueCommerceLib.ValueCommerceSearch(keywords, page, title, associateId, category, ec_code, null);
            }
            catch(Exception e)
            {
                setMessage("", e.ToString());
                return;
            }

			var sb = new StringBuilder();
			int currentPage=1;
			// When this box cannot be parsed, TryParse leaves currentPage at 0, not 1.
			int.TryParse(TextBoxValueCommerceSeachPage.Text, out currentPage); // ページ移動はjavascriptに移譲する式にした
			// Navigation and the totals below are read from ValueCommerceLib after the call, not
			// from the result.
			buildSearchNavigation(sb, ValueCommerceLib.totalPages, currentPage,"ValueCommerce");

			if(ValueCommerceLib.ErrorMessage!=null)
				sb.Append("<p>"+HttpUtility.HtmlEncode(ValueCommerceLib.ErrorMessage)+"</p>");
			
			sb.Append("<table style='width: 95%'><tr><th>CODE</th><th>ISBN</th><th>title</th><th>description</th><th>MagML</th><th>picture</th></tr>");

			// A failed search returns null, with its error in ErrorMessage above.
			foreach (var i in result ?? new ValueCommerceSerachResultRecord[0])
			{
				sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td><a href='{2}' target='_blank' >{3}</a></td><td>{4}</td>",
					i.productCode, i.isbn, HttpUtility.HtmlEncode(i.url), 
					HttpUtility.HtmlEncode(i.title),HttpUtility.HtmlEncode(i.description));
				// A record without an ISBN gets only the vc button. One with an ISBN gets both
				// buttons. The vc button carries "ecCode,productCode".
				if(string.IsNullOrWhiteSpace(i.isbn))
				{
					sb.AppendFormat("<td><input type='button' value='vc追加' onclick='javascript:insertAsin(\"vc\",\"{0}\");'></td>",i.ecCode+","+i.productCode);
				}
				else
				{
					sb.AppendFormat("<td><input type='button' value='isbn追加' onclick='javascript:insertAsin(\"isbn\",\"{0}\");'><br>"
						,i.isbn);
					sb.AppendFormat("<input type='button' id='addasin' value='vc追加' onclick='javascript:insertAsin(\"vc\",\"{0}\");'></td>",
						 i.ecCode+","+i.productCode);
				}
				
				// The picture cell is written only when an image URL is present.
				if(!string.IsNullOrWhiteSpace(i.pictureImage))
					sb.AppendFormat("<td><img src='{0}' style='max-width: 56px;max-height: 75px;'></td>",HttpUtility.HtmlEncode(i.pictureImage));
				sb.AppendFormat("</tr>");
			}

			sb.Append("</table>");
			buildSearchNavigation(sb, ValueCommerceLib.totalPages, currentPage,"ValueCommerce");

			sb.AppendFormat("<p>TotalResults: {0} TotalPages: {1}</p>", ValueCommerceLib.totalResults, ValueCommerceLib.totalPages);

			LabelPreview.Text = sb.ToString();
		}

		protected void ButtonPeruSearchKW_Click(object sender, EventArgs e)
		{
			// A new keyword search always starts at page 1; the Continue button reuses whatever
			// page the box holds.
			TextBoxCurrentSearchPage.Text = "1";
			keyword = GeneralContentsHandler.GetItem(handlingItemID).Keyword;
			var sectionDef = SectionDefManager.GetSectionDef(keyword);
			peruSearch(TextBoxPeruSearchKeyword.Text, null, sectionDef.PeruAssociateID);
		}

		protected void ButtonPeruSearchContinue_Click(object sender, EventArgs e)
		{
			keyword = GeneralContentsHandler.GetItem(handlingItemID).Keyword;
			var sectionDef = SectionDefManager.GetSectionDef(keyword);
			peruSearch(TextBoxPeruSearchKeyword.Text, null, sectionDef.PeruAssociateID);
		}

		void peruSearch(string keywords, string title, string associateId)
		{
			int page;
			// An unreadable page box falls back to page 1.
			if (!int.TryParse(TextBoxCurrentSearchPage.Text, out page)) page = 1;
			XElement doc;
			try
			{
				doc = ValueCommerceLib.loadXmlCommon(QueryPeruAsin.CreateUriOfItemSearch(DropDownListPeruSearchIndex.Text, keywords, title, page, associateId));
				// A null document returns without touching the preview.
				if (doc == null) return;
			}
			catch (Exception e)
			{
				setMessage("",e.ToString());
				return;
			}


			XNamespace peru = XNamespace.Get("http://webservices.amazon.com/AWSECommerceService/2011-08-01");

			// The query is lazy, so these elements are read only when the loop below runs.
			var items = from item in doc.Descendants(peru + "Item")
						select new { asin = item.Element(peru + "ASIN").Value,
							detailPageURL = item.Element(peru + "DetailPageURL").Value, 
							productGroup = item.Element(peru + "ItemAttributes").Element(peru + "ProductGroup").Value, 
							title = item.Element(peru + "ItemAttributes").Element(peru + "Title").Value,
							pictureURL = item.Element(peru + "SmallImage") != null ? item.Element(peru + "SmallImage").Element(peru + "URL").Value : null };

			var sb = new StringBuilder();
			// エラー処理
			if(doc.Descendants(peru + "Error").Count() > 0)
	    	{
	    		// Only the first Message element is shown.
	    		sb.AppendFormat("<p>Error: {0}</p>", HttpUtility.HtmlEncode(doc.Descendants(peru + "Message").ToArray()[0].Value));
	    	}

			// If several TotalResults or TotalPages elements exist, the last one wins. Without
			// any, the totals stay at 0 results and 1 page.
			var totalResultsValues = from item in doc.Descendants(peru + "TotalResults")
										 select int.Parse(item.Value);
			var totalResults = 0;
			foreach (int each in totalResultsValues) totalResults = each;

			var totalPagesValues = from item in doc.Descendants(peru + "TotalPages")
									   select int.Parse(item.Value);
			var totalPages = 1;
			foreach (int each in totalPagesValues) totalPages = each;
					
			
			buildSearchNavigation(sb, totalPages, page,"Peru" );
			sb.Append("<table style='width: 95%'><tr><th>GRP</th><th>asin</th><th>title</th><th>MagML</th><th>picture</th></tr>");
			foreach (var i in items)
			{
				sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td><a href='{2}' target='_blank' >{3}</a></td>",
					i.productGroup, i.asin, HttpUtility.HtmlEncode(i.detailPageURL), HttpUtility.HtmlEncode(i.title));
				sb.AppendFormat("<td><input type='button' id='addasin' value='asin追加' onclick='javascript:insertAsin(\"asin\",\"{0}\");'><br>",
					 i.asin);
				sb.AppendFormat("<input type='button' id='addasinr' value='asinr追加' onclick='javascript:insertAsin(\"asinr\",\"{0}\");'></td>",
					 i.asin);
				if (i.pictureURL != null)
					sb.AppendFormat("<td><img src='{0}'></td>", HttpUtility.HtmlEncode(i.pictureURL));
				sb.AppendFormat("</tr>");
			}

			sb.Append("</table>");
			buildSearchNavigation(sb, totalPages, page,"Peru" );

			sb.AppendFormat("<p>TotalResults: {0} TotalPages: {1}</p>", totalResults, totalPages);

			LabelPreview.Text = sb.ToString();
		}

		protected void ButtonValueCommerceSeach_Click(object sender, EventArgs e)
		{
			TextBoxValueCommerceSeachPage.Text = "1";
			keyword = GeneralContentsHandler.GetItem(handlingItemID).Keyword;
			var sectionDef = SectionDefManager.GetSectionDef(keyword);
			valueCommerceSearch(TextBoxValueCommerceSeach.Text, null,
                                sectionDef.ValueCommerceToken, 	DropDownListValueCommerce.SelectedValue,null);
		}

		protected void ButtonValueCommerceSearchContinue_Click(object sender, EventArgs e)
		{
			keyword = GeneralContentsHandler.GetItem(handlingItemID).Keyword;
			var sectionDef = SectionDefManager.GetSectionDef(keyword);
			valueCommerceSearch(TextBoxValueCommerceSeach.Text, null,
				sectionDef.ValueCommerceToken, DropDownListValueCommerce.SelectedValue, null);
		}


		/// <summary>
		/// Rewrites each line of the body. Lines are rejoined with AppendLine, so the result ends
		/// with a line break.
		/// </summary>
		protected void ButtonFixParams_Click(object sender, EventArgs e)
		{
			StringBuilder sb = new StringBuilder();

			using (StringReader r = new StringReader(TextBoxBody.Text))
			{
				for (; ; )
				{
					string line = r.ReadLine();
					if (line == null) break;

					// "$$ref item 12345678901234 end" becomes "$$ref 12345678901234 end". A line
					// already in the form "$$ref 12345678901234" does not match, because .+? needs
					// at least one character before the digits, so it is left as it is.
					line = Regex.Replace(line, @"(?<ref>\$\$ref)[ \t]+.+?(?<id>\d{14})", "${ref} ${id}");
					// Keeps the first run of 10 to 13 letters or digits after the keyword and
					// drops the rest of the line, so "$$asin code: 4123456789 new" becomes "$$asin
					// 4123456789".
					line = Regex.Replace(line, @"(?<asin>\$\$asinr?)[ \t]+.*?(?<id>[0-9a-zA-Z]{10,13}).*", "${asin} ${id}");
					sb.AppendLine(line);
				}
			}
			TextBoxBody.Text = sb.ToString();
		}
	}
}
