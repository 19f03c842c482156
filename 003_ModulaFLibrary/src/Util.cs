/*
 * Holds the XML namespace URIs shared with the selector parser, plus string helpers. PathExtractor
 * splits the semicolon lists that TransfomationSelector.Reset receives, and
 * BuildUriBaseForTranslation uses RemoveUriParam to prepare a URI for another parameter.
 */
using System;
using System.Text;
using System.Collections;

namespace ModulaFLibrary
{
	/// <summary>
	/// Util の概要の説明です。
	/// </summary>
	public class Util
	{
		public const string XmlnsInterim
			= "http://www.vendor.example/xmlns/modulaf/interim";
		
		public const string XmlnsUserAgents
			= "http://http://www.vendor.example/xmlns/modulaf/useragents";

		public const string XmlnsXhtml
			= "http://www.w3.org/1999/xhtml";


		//
		// ダブルクオートを避けて;で区切る。
		// スペース・ダブルクオートの前後を除去。
		//
		public static string[] PathExtractor(string src)
		{
			ArrayList list = new ArrayList();
			StringBuilder buffer = new StringBuilder();

			bool doubleQuoteMode = false;

			src = src.Trim();
			for (int i = 0; i < src.Length; i++)
			{
				char c = src[i];
				// Quotes toggle a mode in which ';' is kept as text, so a quoted part can contain
				// semicolons.
				if (!doubleQuoteMode && c == ';')
				{
					list.Add(buffer.ToString());
					buffer.Length = 0;
				}
				else
				{
					if (c == '"')
					{
						doubleQuoteMode = !doubleQuoteMode;
					}
					buffer.Append(c);
				}
			}
			// A trailing ';' adds no empty item, but "a;;b" keeps an empty middle one.
			if (buffer.Length > 0)
			{
				list.Add(buffer.ToString());
			}

			string[] result = new string[list.Count];
			// Example: ` a;"b;c" ; d ` gives "a", "b;c", "d", since each part is trimmed and all
			// quotes dropped.
			for (int i = 0; i < list.Count; i++)
			{
				StringBuilder unquoted = new StringBuilder();
                                string element = ((string)list[i]).Trim();
				for (int j = 0; j < element.Length; j++)
				{
					char c = element[j];
					if (c != '"')
					{
						unquoted.Append(c);
					}
				}
				result[i] = unquoted.ToString();
			}

			return result;
		}

		/// <summary>
		/// Removes from the first match that starts a parameter up to and including the next
		/// '&amp;'; example: "p?a=1&amp;b=2" with "a=" gives "p?b=2".
		/// </summary>
		public static string RemoveUriParam(string uri, string paramNameWithEqual)
		{
			int pos = uri.IndexOf(paramNameWithEqual);
			// A match at index 0 is accepted as is; others need a preceding '?' or '&', so "xa=1"
			// is skipped for "a=".
			while (pos > 0 && uri[pos - 1] != '?' && uri[pos - 1] != '&')
			{
				pos = uri.IndexOf(paramNameWithEqual, pos + 1);
			}
			if (pos >= 0)
			{
			 	int endPos = pos;
				for (;endPos < uri.Length;endPos++)
				{
					if (uri[endPos] == '&')
					{
						endPos++;
						break;
					}
				}
				uri = uri.Substring(0, pos) + uri.Substring(endPos);

				// Removing the last parameter leaves a separator: "p?b=2&a=1" becomes "p?b=2&",
				// then "p?b=2".
				if (uri.EndsWith("?") || uri.EndsWith("&"))
				{
					uri = uri.Substring(0, uri.Length - 1);
				}
			}

			return uri;
		}

		/// <summary>
		/// Appends '?' or '&amp;' so a parameter can be concatenated directly: "p?a=1&amp;b=2" with
		/// "a=" gives "p?b=2&amp;", and "p?a=1" gives "p?".
		/// </summary>
		public static string BuildUriBaseForTranslation(string uri, string paramNameWithEqual)
		{
			uri = RemoveUriParam(uri, paramNameWithEqual);

			if (uri.ToString().IndexOf('?') >= 0)
			{
				return uri.ToString() + "&";
			}

			return uri.ToString() + "?";
		}
	}
}
