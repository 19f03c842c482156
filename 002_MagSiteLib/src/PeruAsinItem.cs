using System;
using System.Xml;

namespace MagSiteLib {
	/// <summary>
	/// ペルー ASIN 文書とその受信日時
	/// </summary>
	public class PeruAsinItem {
		/// <summary>
		/// ペルー文書
		/// </summary>
		public readonly XmlDocument PeruDocument;

		/// <summary>
		/// 受信日時
		/// </summary>
		public readonly DateTime RecievedDateTime;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="peruDocument">ペルー文書</param>
		/// <param name="recievedDateTime">受信日時</param>
		public PeruAsinItem(XmlDocument peruDocument, DateTime recievedDateTime) {
			PeruDocument = peruDocument;
			RecievedDateTime = recievedDateTime;
		}

		/// <summary>
		/// 文書がエラーを含んでいるか（文書が無い場合もエラー）
		/// </summary>
		public bool IsError {
			get {
				// A missing document, or the empty one left by a failed request, counts as an error,
				// so it is never cached.
				if (PeruDocument == null || PeruDocument.DocumentElement == null) return true;

				// Only Errors elements in this namespace count. A document with no Errors element
				// yields an empty list and is not an error.
				XmlNodeList errors = PeruDocument.GetElementsByTagName("Errors", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");

				if (errors == null) return true;

				return errors.Count > 0;
			}
		}

		/// <summary>
		/// エラーメッセージ（無ければ空文字列）
		/// </summary>
		public string ErrorMessage {
			get {
				if (PeruDocument == null) return "";

				XmlNodeList messages = PeruDocument.GetElementsByTagName("Message", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");

				if (messages.Count <= 0) return "";

				// Only the first Message in the namespace is returned.
				return messages[0].InnerText;
			}
		}
	}
}
