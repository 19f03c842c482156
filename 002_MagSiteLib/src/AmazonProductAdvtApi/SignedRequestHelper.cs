/*
 * Builds a signed GET URL for the product API. The caller's parameters, plus the access key ID and
 * a UTC timestamp, are sorted and percent-encoded into a query. That query is signed with
 * HMAC-SHA256 over the method, host, path and query, and the Base64 signature is appended as the
 * last parameter.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace AmazonProductAdvtApi {
	/// <summary>
	/// 商品APIのREST要求に、アクセスキーと時刻を加え、HMAC-SHA256で署名したURLを作る
	/// </summary>
	public class SignedRequestHelper {
		private readonly string accessKeyId;
		private readonly string secret;
		private readonly string endpoint;
		private const string requestPath = "/onca/xml";

		public SignedRequestHelper(string accessKeyId, string secret, string endpoint) {
			this.accessKeyId = accessKeyId;
			this.secret = secret;
			// The host is lowercased once, so the signed string and the URL use the same form.
			this.endpoint = endpoint.ToLower();
		}

		public string Sign(IDictionary<string, string> request) {
			SortedDictionary<string, string> sorted = new SortedDictionary<string, string>(request, new ParamComparer());
			// These two entries overwrite any caller values with the same names.
			sorted["AWSAccessKeyId"] = accessKeyId;
			sorted["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd\\THH:mm:ss\\Z");

			StringBuilder query = new StringBuilder();
			foreach (KeyValuePair<string, string> p in sorted) {
				if (query.Length > 0) query.Append('&');
				query.Append(percentEncode(p.Key)).Append('=').Append(percentEncode(p.Value));
			}
			string toSign = "GET\n" + endpoint + "\n" + requestPath + "\n" + query.ToString();
			using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret))) {
				// Base64 can contain '+', '/' and '=', which percentEncode turns into %2B, %2F and
				// %3D.
				string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
				return "http://" + endpoint + requestPath + "?" + query.ToString() + "&Signature=" + percentEncode(signature);
			}
		}

		/// <summary>
		/// RFC 3986の方式で%XX(大文字)にする。英数字と -_.~ はそのまま。
		/// </summary>
		private static string percentEncode(string s) {
			StringBuilder sb = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(s)) {
				// Each UTF-8 byte is tested as a char. Bytes above 0x7F never match the ranges, so
				// a space becomes %20 and "é" becomes %C3%A9.
				char c = (char)b;
				if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
					sb.Append(c);
				else
					sb.Append('%').Append(b.ToString("X2"));
			}
			return sb.ToString();
		}
	}
}
