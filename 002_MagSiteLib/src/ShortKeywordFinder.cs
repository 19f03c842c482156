/*
 * Maps short keyword strings to FullKeyword values in one static dictionary, and every method
 * except GetNewShortKeyword locks on the ShortKeywordFinder type. An empty short keyword is never
 * stored: Append and Replace report success for it without adding anything.
 */
using System;
using System.Collections.Generic;

namespace MagSiteLib
{
	/// <summary>
	/// ショートキーワードとフルキーワードの対応を管理するクラスです。
	/// </summary>
	public class ShortKeywordFinder
	{
		private static Dictionary<string, FullKeyword> table = new Dictionary<string, FullKeyword>();

		/// <summary>
		/// 管理テーブルをクリアします。
		/// </summary>
		public static void Reset()
		{
			lock (typeof(ShortKeywordFinder))
			{
				table.Clear();
			}
		}


		/// <summary>
		/// 引数で指定された文字列がキーワード名ならtrueを返します。
		/// </summary>
		/// <param name="shortKeyword">キーワード名であるか調べる文字列</param>
		/// <returns>キーワード名であったらtrue</returns>
		public static bool IsShortKeyword(string shortKeyword)
		{
			lock (typeof(ShortKeywordFinder))
			{
				return table.ContainsKey(shortKeyword);
			}
		}

		/// <summary>
		/// 短キーワードからフルキーワードを得る
		/// </summary>
		/// <param name="shortKeyword"></param>
		/// <returns></returns>
		public static FullKeyword GetFullKeyword(string shortKeyword)
		{
			lock (typeof(ShortKeywordFinder))
			{
				// Unknown short keywords resolve to RootKeyword rather than throwing.
				if (!table.ContainsKey(shortKeyword)) return FullKeyword.RootKeyword;
				return table[shortKeyword];
			}
		}

		/// <summary>
		/// 新規キーワードとして追加します。登録完了の場合はtrueを、既にキーワードが登録されている場合はfalseを返します。
		/// </summary>
		/// <param name="shortKeyword">新しいキーワード</param>
		/// <returns>登録完了の場合はtrueを、既にキーワードが登録されている場合はfalseを返します。</returns>
		public static bool Append(string shortKeyword, FullKeyword fullkeyword)
		{
			lock (typeof(ShortKeywordFinder))
			{
				if (shortKeyword == "") return true;
				// An existing entry is kept unchanged, even when it maps to the same full keyword.
				if (table.ContainsKey(shortKeyword)) return false;
				table.Add(shortKeyword, fullkeyword);
				return true;
			}
		}

		/// <summary>
		/// 指定されたフルキーワードを削除します。無かったら例外を投げます
		/// </summary>
		/// <param name="fullkeyword"></param>
		public static void RemoveByKeyword(FullKeyword fullkeyword)
		{
			lock (typeof(ShortKeywordFinder))
			{
				foreach (string k in table.Keys)
				{
					// Only the first entry found for the full keyword is removed; returning right
					// after Remove ends the loop before the enumerator sees the changed
					// dictionary.
					if (table[k] == fullkeyword)
					{
						table.Remove(k);
						return;
					}
				}
			}
			// Reached only when no entry matched, after the lock is released.
			throw new ApplicationException("ShortKeywordFinderに存在しないキーワードの削除がリクエストされ巻いた。");
		}

		/// <summary>
		/// 既存キーワードを置き換えます。成功したらtrue
		/// </summary>
		/// <param name="shortKeyword"></param>
		/// <param name="fullkeyword"></param>
		/// <returns></returns>
		public static bool Replace(string shortKeyword, FullKeyword fullkeyword)
		{
			lock (typeof(ShortKeywordFinder))
			{
				// A short keyword already in the table fails the call before anything is removed,
				// even if it belongs to fullkeyword. Otherwise the old short keyword of
				// fullkeyword is dropped, so passing an empty string just clears its mapping.
				if (shortKeyword != "" && table.ContainsKey(shortKeyword))
					return false;
				foreach (string k in table.Keys)
				{
					if (table[k] == fullkeyword)
					{
						table.Remove(k);
						break;
					}
				}

				if (shortKeyword == "") return true;
				table.Add(shortKeyword, fullkeyword);
				return true;
			}
		}

		/// <summary>
		/// 新しいショートキーワードを返します
		/// </summary>
		/// <returns></returns>
		public static string GetNewShortKeyword()
		{
			// Counts s1, s2, s3 and so on; with s1 and s2 taken, s3 is returned. Each check locks
			// separately, and the name stays unreserved until Append is called.
			for (int i = 1; ; i++)
			{
				var c = "s" + i.ToString();
				if (!IsShortKeyword(c)) return c;
			}
		}
	}
}
