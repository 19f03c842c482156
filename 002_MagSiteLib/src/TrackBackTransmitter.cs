/*
 * Sends a TrackBack ping as a form-encoded UTF-8 POST and reads the XML reply, all inside the
 * constructor, so a network or XML failure surfaces as an exception from new. Success needs a
 * /response/error element whose trimmed text is "0".
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace MagSiteLib
{
	/// <summary>
	/// TrackBack pingを送る。送信はコンストラクタで行い、結果をSucceededとMessageに残す。
	/// </summary>
	public class TrackBackTransmitter
	{
		public readonly bool Succeeded;
		public readonly string Message;

		public TrackBackTransmitter(string contentUrl, string pingUrl, string title, string excerpt, string blogName)
		{
			string body = "title=" + Uri.EscapeDataString(title) + "&excerpt=" + Uri.EscapeDataString(excerpt)
				+ "&url=" + Uri.EscapeDataString(contentUrl) + "&blog_name=" + Uri.EscapeDataString(blogName);
			using (WebClient wc = new WebClient())
			{
				wc.Headers.Add("user-agent", Version.FullName);
				wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded; charset=utf-8");
				XmlDocument response = new XmlDocument();
				response.Load(new MemoryStream(wc.UploadData(pingUrl, "POST", Encoding.UTF8.GetBytes(body))));
				XmlNode error = response.SelectSingleNode("/response/error");
				XmlNode message = response.SelectSingleNode("/response/message");
				Succeeded = error != null && error.InnerText.Trim() == "0";
				// The reply's message is used when present. Otherwise success gives an empty
				// string and failure a fixed notice.
				Message = message != null ? message.InnerText : (Succeeded ? "" : "TrackBack pingは受け付けられませんでした。");
			}
		}
	}
}
