using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Web;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace MagSiteLib {
	/// <summary>
	/// ペルー検索クエリシステム
	/// </summary>
	public class QueryPeruAsin {
		/// <summary>
		/// Held in a class of its own, so that it is built at the first signing, not at the first
		/// call of any method of this class, as Mono would; GetGirdle runs then. Any exception it
		/// throws surfaces as TypeInitializationException.
		/// </summary>
		private static class signer {
			public static readonly AmazonProductAdvtApi.SignedRequestHelper helper =
				new AmazonProductAdvtApi.SignedRequestHelper(
				 "YOUR_AWS_ACCESS_KEY_ID",
					GetGirdle(),
					"ecs.amazonaws.jp");
		}

		#region 暗号処理
		public static string GetGirdle() {
			TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
			MemoryStream buffer = new MemoryStream();
			CryptoStream stream = new CryptoStream(buffer, tripleDES.CreateDecryptor(PeruWebService.Key, PeruWebService.IV), CryptoStreamMode.Write);
			stream.Write(PeruWebService.Girdle, 0, PeruWebService.Girdle.Length);
			// Closing the CryptoStream writes the final block before the buffer is read. Reading
			// earlier would lose the last bytes.
			stream.Close();
			byte[] answer = buffer.ToArray();
			buffer.Close();

			// The decrypted bytes are read as ASCII text.
			return Encoding.ASCII.GetString(answer);
		}
		#endregion
		/// <summary>
		/// 通信（ペルー文書を取得する処理）メソッド
		/// </summary>
		/// <param name="uri">URI</param>
		/// <returns>接続結果の XML 文書</returns>
		public static XmlDocument GetByHttp(string uri) {
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);

			req.KeepAlive = false;

			using (HttpWebResponse	res = (HttpWebResponse)req.GetResponse()) {
				XmlDocument	targetDoc = new XmlDocument();

				// With no resolver, Load does not fetch external DTDs or entities named in the
				// response.
				targetDoc.XmlResolver = null;
				targetDoc.Load(res.GetResponseStream());
				return targetDoc;
			}
		}

		internal static XmlDocument GetByHttpWithoutAuth(string peruAsinCode) {
			// A code longer than ten characters is replaced by its ISBN-10 where it has one.
			if (peruAsinCode.Length > 10) {
				string asin10;

				if (Isbn.TryConvertTo10(peruAsinCode, out asin10))
					peruAsinCode = asin10;
			}

			HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create((ConfigurationManager.AppSettings["peruBaseAddress"] ?? "https://www.amazon.co.jp/") + "dp/" + peruAsinCode);

			req.KeepAlive = false;

			using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) {
				using (StreamReader sr = new StreamReader(res.GetResponseStream())) {
					string body = sr.ReadToEnd();

					//	タイトルタグ讀み取り
					string bodyUpper = body.ToUpper();

					// The upper-case copy is used only to find the tags regardless of case. The
					// text itself is cut from the original body.
					int firstIndex = bodyUpper.IndexOf("<TITLE>");
					int lastIndex = bodyUpper.IndexOf("</TITLE>");

					// A missing title, or a closing tag before the opening one, gives null instead
					// of a document.
					if (firstIndex < 0 || lastIndex < firstIndex) return null; // 解析不能。

					// 7 is the length of "<TITLE>". For example, "<title>Book</title>" at index 0
					// gives Substring(7, 11 - 0 - 7) = "Book".
					string item = body.Substring(firstIndex + 7, lastIndex - firstIndex - 7);

					XmlDocument document = new XmlDocument();
					XmlElement root = document.CreateElement("root");

					document.AppendChild(root);

					// Title is placed in the web service namespace so readers using that namespace
					// find it. With no Errors element, IsError is false for this document.
					XmlElement titleTag = document.CreateElement("Title", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");

					titleTag.InnerText = item;
					root.AppendChild(titleTag);

					return document;
				}
			}
		}

		/// <summary>
		/// ペルー ASIN 文書の URI を生成する。
		/// </summary>
		/// <param name="peruAsinCode">ASIN</param>
		/// <param name="associateID">アソシエイトID</param>
		public static  string CreateUriOfQueryingPeruAsin(string peruAsinCode, string associateID) {
			Dictionary<string, string> dic	= new	Dictionary<string,string>();

			dic["Service"] =	"AWSECommerceService";
			dic["Version"]	=	"2011-08-01";
			dic["Operation"]		=	"ItemLookup";
			dic["ItemId"]	=	peruAsinCode;
			dic["ResponseGroup"]	=	"ItemAttributes,Images,OfferSummary";

			// An empty ID or "*" means no AssociateTag is sent.
			if (associateID.Length > 0 && associateID != "*") {
				dic["AssociateTag"] = associateID;
			}

			return signer.helper.Sign(dic);
		}

		/// <summary>
		/// ペルーウェブサービスの ItemSearch 命令 URI を生成する。
		/// </summary>
		/// <param name="searchIndex">作動対象インデックス名</param>
		/// <param name="keywords">キーワード語句</param>
		/// <param name="title">タイトル</param>
		/// <param name="itemPage">ページ番号</param>
		/// <param name="associateID">アソシエイトID</param>
		/// <returns>署名付きの URI</returns>
		public static string CreateUriOfItemSearch(string searchIndex, string keywords, string title, int itemPage, string associateID) {
			Dictionary<string, string> dic = new Dictionary<string, string>();

			dic["Service"] = "AWSECommerceService";
			dic["Version"] = "2011-08-01";
			dic["Operation"] = "ItemSearch";

			dic["SearchIndex"] = searchIndex;
			dic["ItemPage"] = itemPage.ToString();

			// A null keywords or title leaves that parameter out; an empty string is still sent.
			if (keywords != null) {
				dic["Keywords"] = keywords;
			}
			if (title != null) {
				dic["Title"] = title;
			}

			dic["ResponseGroup"] = "ItemAttributes,Images";

			if (associateID.Length > 0 && associateID != "*") {
				dic["AssociateTag"] = associateID;
			}

			return signer.helper.Sign(dic);
		}
	}
}
