using System;
using System.Collections.Specialized;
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
			NameValueCollection form = new NameValueCollection();
			form["title"] = title;
			form["excerpt"] = excerpt;
			form["url"] = contentUrl;
			form["blog_name"] = blogName;
			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				wc.Headers.Add("user-agent", "MagSite2 Version 0.31 (Alpha-Test)");
				wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded; charset=utf-8");
				StringBuilder body = new StringBuilder();
				foreach (string key in form.AllKeys)
				{
					if (body.Length > 0) body.Append('&');
					body.Append(key).Append('=').Append(Uri.EscapeDataString(form[key] ?? ""));
				}
				XmlDocument response = new XmlDocument();
				response.LoadXml(wc.UploadString(pingUrl, "POST", body.ToString()));
				XmlNode error = response.SelectSingleNode("/response/error");
				XmlNode message = response.SelectSingleNode("/response/message");
				Succeeded = error != null && error.InnerText.Trim() == "0";
				Message = message != null ? message.InnerText : (Succeeded ? "" : "TrackBack pingは受け付けられませんでした。");
			}
		}
	}
}
