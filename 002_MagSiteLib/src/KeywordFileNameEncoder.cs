/*
 * Escapes text per UTF-8 byte, keeping ASCII letters, digits, '-', '_' and '.', and writing every
 * other byte as '%' plus two uppercase hex digits; Decode reverses this.
 */
using System;
using System.Text;

namespace MagSiteLib
{
	/// <summary>
	/// キーワードや添付ファイル名を、ファイル名とワイルドカードの中でも安全な文字列にする。
	/// 英数字と - _ . 以外はUTF-8の各バイトを%XXで表す。
	/// </summary>
	public static class KeywordFileNameEncoder
	{
		public static string Encode(string s)
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(s))
			{
				// Each byte is tested as a char, so bytes of multi-byte characters never match:
				// 'あ' becomes %E3%81%82.
				char c = (char)b;
				if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.')
					sb.Append(c);
				else
					sb.Append('%').Append(b.ToString("X2"));
			}
			return sb.ToString();
		}

		public static string Decode(string s)
		{
			byte[] bytes = new byte[s.Length];
			int n = 0;
			for (int i = 0; i < s.Length; i++)
			{
				// A '%' needs two characters after it; a trailing "%" or "%X" is copied unchanged.
				if (s[i] == '%' && i + 2 < s.Length)
				{
					bytes[n++] = Convert.ToByte(s.Substring(i + 1, 2), 16);
					i += 2;
				}
				else
				{
					bytes[n++] = (byte)s[i];
				}
			}
			return Encoding.UTF8.GetString(bytes, 0, n);
		}
	}
}
