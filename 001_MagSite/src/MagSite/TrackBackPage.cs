/*
 * Receives TrackBack pings posted to tb.aspx/<item id> and answers with a TrackBack XML response.
 * Page_Load takes the item ID from the path info and rejects non-POST requests and non-UTF-8
 * charsets. It then requires title, excerpt, url and blog_name, checks that the item exists, and
 * fetches the sender's page to confirm that it mentions the item ID. An accepted ping is stored as
 * a TrackBackRecord, acknowledged with error 0, and then reported by mail to the section
 * administrator. Each rejection path writes one error response and returns.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Xml;
using MagSiteLib;

namespace MagSite
{
	/// <summary>
	/// TrackBackPage の概要の説明です。
	/// </summary>
	public class TrackBackPage : System.Web.UI.Page
	{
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
		/// Replaces everything from the last "tb.aspx/" onward with "Content.modf?id=" plus the
		/// remaining text, so .../tb.aspx/ABC becomes .../Content.modf?id=ABC. Without that marker
		/// it returns "unknown".
		/// </summary>
		private string getContentUrl()
		{
			string url = Request.Url.AbsoluteUri;
			int index = url.LastIndexOf("tb.aspx/");
			if(index < 0)
				return("unknown");

			string result = url.Substring(0, index) +
				"Content.modf?id=" + url.Substring(index + "tb.aspx/".Length);
			return(result);
		}


		private const string spamRejectMessage =
			"Trackback Spam Rejection: Your trackback may not include URL for our contents, so your request was rejected. "
			+ "送信されたトラックバックには、対象となったコンテンツへのURLを検出できませんでした。"
			+ "そのため、リクエストはリジェクトされました。"
			+ "対象となったコンテンツへの参照(URL)を持たないURLからのリクエストはトラックバック スパムと見なし、受け付けない運用を行っています。";


		/// <summary>
		/// Builds a plain-text report of the target item and the ping fields. It mails the report
		/// with the section administrator address as both sender and recipient.
		/// </summary>
		private void sendAdministrator(ItemID itemID, TrackBackRecord record)
		{
			Item item = ContentFileAccessLayer.GetItem(itemID);
			SectionDef section = SectionDefManager.GetSectionDef(item.Keyword);

			//作成者への通知
			StringBuilder body_sb = new StringBuilder();

			body_sb.Append(section.Title);
			body_sb.Append("のコンテンツへのトラックバックを受信しました。\r\n");
			body_sb.Append("\r\n");
			body_sb.Append("●受信対象となったコンテンツ\r\n");
			body_sb.Append("ID: ");
			body_sb.Append(itemID.ToString());
			body_sb.Append("\r\n");
			body_sb.Append("URL: ");
			body_sb.Append(getContentUrl());
			body_sb.Append("\r\n");
			body_sb.Append("Subject: ");
			body_sb.Append(item.SubjectFull);
			body_sb.Append("\r\n");
			body_sb.Append("Keyword: ");
			body_sb.Append(WriteLib.KeywordToHumanReadableString(item.Keyword));
			body_sb.Append("\r\n");
			body_sb.Append("\r\n");
			body_sb.Append("●受信されたトラックバック内容\r\n");
			body_sb.Append("タイトル: ");
			body_sb.Append(record.Title);
			body_sb.Append("\r\n");
			body_sb.Append("サイト名: ");
			body_sb.Append(record.SiteName);
			body_sb.Append("\r\n");
			body_sb.Append("URL: ");
			body_sb.Append(record.Url);
			body_sb.Append("\r\n");
			body_sb.Append("IPアドレス: ");
			body_sb.Append(record.IpAddress.ToString());
			body_sb.Append("\r\n");
			body_sb.Append("概要: ");
			// Splits the excerpt into lines of at most 36 characters. A 90-character excerpt gives
			// lines of 36, 36 and 18.
			for(int i = 0; i < record.Excerpt.Length; )
			{
				int count = Math.Min(36, record.Excerpt.Length - i);
				body_sb.Append(record.Excerpt.Substring(i, count));
				body_sb.Append("\r\n");
				i += count;
			}
			body_sb.Append("\r\n");
			body_sb.Append(MagSiteLib.Version.PoweredByFullName);
			body_sb.Append("\r\n");
			
			//メール送信
						MailSender.Send(section.AdminstratorMailAddress, section.AdminstratorMailAddress,
				section.Title + " トラックバック受信レポート", body_sb.ToString(), new string[]{}, section);
		}


		/// <summary>
		/// TrackBack Response を標準出力に書き込みます。
		/// TrackBack Response中には、エラーの有無やメッセージを含めることが出来ます。
		/// </summary>
		/// <param name="errorState">エラーが起きたか</param>
		/// <param name="message">エラー時のメッセージ文字列</param>
		private void writeTrackBackResponse(bool errorState, string message)
		{
			Response.ContentType = "application/xml";
			Response.ContentEncoding = System.Text.Encoding.UTF8;
			XmlTextWriter writer = new XmlTextWriter(Response.OutputStream,System.Text.Encoding.UTF8);
			try
			{
				// ドキュメント開始
				writer.WriteStartDocument();
				writer.Formatting = Formatting.Indented;
          
				// response要素開始
				writer.WriteStartElement("response");

				// error要素
				writer.WriteElementString("error",
					errorState ? "1" : "0");

				// The message element appears only on error, so the empty string passed on success
				// is never written.
				if(errorState)
				{
					writer.WriteElementString("message",message);
				}

				writer.WriteEndElement();
				writer.WriteEndDocument();
			}finally
			{
				writer.Flush();
			}
		}


		/// <summary>
		/// 指定された要求パラメータ(HTTP POST)をチェックします。
		/// 存在若しくはパラメータ指定が不正な場合は、
		/// このメソッドはエラーをプロトコルに従って報告します。
		/// このメソッドは、チェックを通過したパラメータ値を返し、正常に通過したという意味で
		/// 空文字列以外を返します。
		/// このメソッドから空文字列が返された場合、クライアントに対して直ちに処理を中断し、
		/// レスポンスを破棄する必要があります。
		/// </summary>
		/// <param name="name">要求パラメータ名</param>
		/// <returns>正常に通過した場合は指定内容、不正が検出された場合は空文字列</returns>
		private string simpleCheck(string name)
		{
			// Request[name] searches query string, form, cookies and server variables, and a
			// missing or whitespace-only value counts as absent. The error response is already
			// written when the empty string comes back, so callers must stop.
			if(Request[name] != null &&
				Request[name].Trim().Length > 0)
			{
				return(Request[name].Trim());
			}else
			{
				writeTrackBackResponse(true,
					"パラメータ [" + name + "]が指定されていません。TrackBack pingは受け付けられませんでした。");
				return(string.Empty);
			}
		}


		private bool isSpam(ItemID itemID, string url)
		{
			WebClient wc = new WebClient();
			wc.Headers.Add("user-agent",MagSiteLib.Version.FullName);
			bool spam_detected = false;
			Uri target;
			// Only absolute http or https URLs are fetched. Anything else is reported as a
			// communication failure and counts as rejected.
			if(!Uri.TryCreate(url, UriKind.Absolute, out target) ||
				(target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
			{
				writeTrackBackResponse(true,
					url + "への通信に失敗しました。TrackBack pingは受け付けられませんでした。");
				return(true);
			}
			try
			{
				// ISO-8859-1 maps every byte to one character, so any page decodes without error
				// and ASCII text inside it stays searchable.
				using(StreamReader reader = new StreamReader(wc.OpenRead(target),
					Encoding.GetEncoding("ISO-8859-1")))
				{
					string contents = reader.ReadToEnd();
					// The ping counts as spam when the fetched page does not contain the item's ID
					// string anywhere.
					spam_detected = contents.IndexOf(itemID.ID) < 0;
				}
			}catch(IOException)
			{
				// Read and network failures get the same answer as an unusable URL, and the ping
				// is rejected.
				writeTrackBackResponse(true,
					url + "への通信に失敗しました。TrackBack pingは受け付けられませんでした。");
				return(true);
			}catch(WebException)
			{
				writeTrackBackResponse(true,
					url + "への通信に失敗しました。TrackBack pingは受け付けられませんでした。");
				return(true);
			}
			if(spam_detected)
			{
				writeTrackBackResponse(true, spamRejectMessage);
				// In every true return an error response has already been written, so the caller
				// only needs to return.
				return(/* rejected as spam. */true);
			}
			return(/*通常ping */ false);
		}




	
		protected void Page_Load(object sender, System.EventArgs e)
		{
			//URL中の固有コンテンツIDを取得
			string idStr = Request.PathInfo;
			// For tb.aspx/ABC the PathInfo is "/ABC", and stripping the slash leaves "ABC".
			if(idStr.StartsWith("/"))
			{
				idStr = idStr.Substring(1);
			}
			ItemID itemID = new ItemID(idStr);

			//処理開始。GET / POSTのメソッド判定
			if(Request.HttpMethod.ToUpper() != "POST")
			{
				//拒否
				writeTrackBackResponse(true,
					"[" + Request.HttpMethod + "]リクエストを受信しました。POSTリクエストのみを受け付けます。TrackBack pingは受け付けられませんでした。");
				return;
			}
			//POSTリクエスト伴うトラックバック。

			//Charset属性の判定
			//文字コード：utf-8以外を拒否する
			if(Request["charset"] != null &&
				Request["charset"].Trim().Length > 0)
			{
				// The charset parameter is optional. The ping is refused only when charset is
				// given and is not UTF-8, compared case-insensitively.
				string charset = Request["charset"].Trim();
				if(charset.ToUpper() != "UTF-8")
				{
					//拒否
					writeTrackBackResponse(true,
						"charset=[" + charset + "]のリクエストを受信しました。UTF-8のみを受け付けます。TrackBack pingは受け付けられませんでした。");
					return;
				}
			}

			//無変換で取得する
			string title = simpleCheck("title");
			// Fields are checked in the order title, excerpt, url, blog_name, and the first
			// missing one ends the request with its own error.
			if(title == string.Empty) return;
			string excerpt = simpleCheck("excerpt");
			if(excerpt == string.Empty) return;
			string url = simpleCheck("url");
			if(url == string.Empty) return;
			string blogName = simpleCheck("blog_name");
			if(blogName == string.Empty) return;

			//itemIDが無ければ拒否 - スパム対策
			if(!ContentFileAccessLayer.IsExist(itemID))
			{
				// This check runs before the remote fetch, so a ping for an unknown ID never
				// triggers an outgoing request.
				writeTrackBackResponse(true,
					"ID: [" + idStr + "]は存在しません。TrackBack pingは受け付けられませんでした。");
				return;
			}

			if(isSpam(itemID, url))
			{
				return;
			}


			// IPAddress.Parse throws if UserHostAddress cannot be parsed. The timestamp is local
			// server time.
			TrackBackRecord record =
				new TrackBackRecord(itemID, 
					title, excerpt, url, blogName,
					IPAddress.Parse(Request.UserHostAddress), DateTime.Now);
			TrackBackRecordManager.AddRecord(itemID, record);


			//受領報告
			writeTrackBackResponse(false, "");



			// The mail is sent only after the record is stored and the acknowledgement is written.
			sendAdministrator(itemID, record);
		}
	}
}
