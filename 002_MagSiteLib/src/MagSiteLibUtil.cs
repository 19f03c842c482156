/*
 * Holds stateless helpers for sub-keyword listing, rebuilding the current request URL, and
 * cleaning uploaded file names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

namespace MagSiteLib
{
	public static class MagSiteLibUtil
	{
		public static IEnumerable<FullKeyword> GetOneLevelSubKeywordList(FullKeyword keyword)
		{
			return General.EnumerateOneLevelSubKeywordList(keyword);
		}

		/// <summary>
		/// リクエストのサーバー変数から、今のページの絶対URLを組み立てる
		/// </summary>
		public static string MyGetUrl(NameValueCollection requestParams)
		{
			// Only the exact value "on" selects https, and a missing HTTPS variable gives http.
			// The query part, with its '?', is added only when QUERY_STRING is non-empty.
			string scheme = requestParams["HTTPS"] == "on" ? "https://" : "http://";
			string query = requestParams["QUERY_STRING"];
			return scheme + requestParams["HTTP_HOST"] + requestParams["URL"]
				+ (String.IsNullOrEmpty(query) ? "" : "?" + query);
		}

		/// <summary>
		/// アップロードされたファイル名から、パスに使えない文字と制御文字を'_'にする
		/// </summary>
		public static string FixUnsafeFileName(string fileName)
		{
			char[] bad = Path.GetInvalidFileNameChars().Concat(new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
			// Every character below space and every character in the combined set becomes '_', so
			// the length never changes; a null fileName throws ArgumentNullException from Select.
			return new string(fileName.Select(c => (c < ' ' || bad.Contains(c)) ? '_' : c).ToArray());
		}
	}
}
