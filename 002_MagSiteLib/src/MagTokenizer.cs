/*
 * Splits MAG markup text into tokens one call at a time. GetNextToken reads from position p in
 * src, picks one token kind, advances p past it, and returns EOF once p reaches the end. The
 * checks run in a fixed order: raw $$xhtml blocks, the three-character escapes, the $$! end mark,
 * other $$ markup starts, line breaks, and finally plain text.
 */
using System.Linq;
using System.Text;
using System;

namespace MagSiteLib
{
	/// <summary>
	/// MagTokenizer の概要の説明
	/// </summary>
	public class MagTokenizer
	{
		#region パブリック メソッド

		/// <summary>
		/// 空文字かどうか判定する
		/// </summary>
		public static bool IsSpaceCharacter(Char ch)
		{
			// Line breaks are not counted as space, so CR and LF remain separate Newline tokens.
			switch (ch)
			{
				case ' '	: 	// 半角スペース
				case '\u3000'	:	// 全角スペース
				case '\t'		:	// タブ
					return true;
			}
			
			return false;
		}
		#endregion

		#region プライベート変数
		private const string dollerDoller = "$$";

		private	string	src;		// ソース文字列
		private	int		p;			// 読み込み位置

		/// <summary>
		/// マークアップと置換文字の対を格納する構造体
		/// </summary>
		private	struct pair
		{
			public string	Markup;
			public char		Target;

			public pair(string markup, char target)
			{
				this.Markup	= markup;
				this.Target = target;
			}
		}

		/// <summary>
		/// 特殊文字担当テーブル
		/// </summary>
		private pair[]	specialCharcters = new pair[] {
			new pair("$$$", '$'),
			new pair("$$z", '\u3000'),
			new pair("$$h", '\u00A0'),
			new pair("$$y", '¥')
		};

		/// <summary>
		/// 特定要素を除外する文字列とマークアップ担当テーブル
		/// </summary>
		private pair[] exceptCharcters = new pair[] {
			new pair("$$,", ',')
		};
		#endregion

		#region パブリック メソッド

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="src"></param>
		public MagTokenizer(string src)
		{
			this.src = src;
		}

		/// <summary>
		/// 現在の論理値が何を示しているか伝える
		/// </summary>
		/// <param name="src">現在読み込んでいる文字列先頭ポインタ</param>
		/// <param name="tableCharacters">探すべき特殊文字列と論理値の対テーブル</param>
		/// <returns>発見できれば論理値、出来なければ (char)0 </returns>
		private char checkCharacter(string src, pair[] tableCharacters)
		{
			// The first entry whose markup prefixes src wins; (char)0 is the no-match sentinel, so
			// no table entry may map to it.
			foreach (var im in tableCharacters)
			{
				if (src.StartsWith(im.Markup))
				{
					return	im.Target;
				}
			}

			return	(char)0;
		}
		/// <summary>
		/// 次のトークンを取得する
		/// </summary>
		/// <returns></returns>
		public MagToken GetNextToken()
		{
			//
			// もし、全て読み終えているなら ...
			//

			if (p >= src.Length)
			{
				return	new MagToken(EMagTokenType.EOF);
			}

			MagToken		token;
			string			subString	= src.Substring(p);	// 今後解析する文字列
			int				length		= subString.Length;	// 残りの文字列の長さ
			char			retCh;
			char			retCh2;

			//
			// 生文字列を読む
			//

			if (length >= 8 && subString.StartsWith("$$xhtml"))
			{
				// The block is raw only when $$xhtml is followed directly by a line break;
				// otherwise the text falls through to the markup-start branch.
				if (subString[7] == '\r' || subString[7] == '\n')
				{
					StringBuilder	sb	= new StringBuilder();

					p += 8;

					if (length >= 9 && subString[7] == '\r' && subString[8] == '\n')
					{
						p += 1;
					}

					int	start_p	= p;

					// Each pass collects one line without its break and appends it to the
					// fragment, until a line equal to $$xhtml is read or src ends.
					while (true)
					{
						if (p >= src.Length)
						{
							break;
						}

						StringBuilder	lineString	= new StringBuilder();

						while (true)
						{
							start_p	= p;
							

							if (p >= src.Length)
							{
								break;
							}

							if (src.Length > (p + 1) && src[p] == '\r' && src[p + 1] == '\n')
							{
								p += 2;
								break;
							}
							
							if (src[p] == '\r' || src[p] == '\n')
							{
								p += 1;
								break;
							}

							lineString.Append(src[p++]);
						}

						if (lineString.ToString() == ("$$xhtml"))
						{
							break;
						}

						sb.AppendLine(lineString.ToString());
					}

					// Rewinds to where the last inner pass began, leaving the break after the
					// closing $$xhtml for the next call; if the text simply ran out, start_p
					// already equals src.Length.
					p	= start_p;
					return	new MagToken(EMagTokenType.XhtmlFragment, sb.ToString());
				}
			}


			//
			// 特殊文字列のチェック
			//

			retCh	= checkCharacter(subString, specialCharcters);
			retCh2	= checkCharacter(subString, exceptCharcters);


			//
			// $$$ のような特殊文字かどうかの判定
			//

			if (retCh != (char)0)
			{
				// The tables are checked before the other $$ forms, so input starting with $$$,
				// $$z, $$h, $$y or $$, always becomes a one-character token taken from 3 source
				// characters, even in cases such as $$zoom.
				length =  3;		// この特殊文字の長さは必ず 3
				token = new MagToken(EMagTokenType.Text, retCh.ToString());
			}

			//
			// $$, のような特殊文字かどうかの判定
			//

			else if (retCh2 != (char)0)
			{
				length =  3;		// この特殊文字の長さは必ず 3
				token = new MagToken(EMagTokenType.NoCookText, retCh2.ToString());
			}

			//
			// $$! のような終了記号かどうかの判定
			//

			else if (subString.StartsWith("$$!"))
			{
				 length =  3;		// 必ず 3
				token = new MagToken(EMagTokenType.MarkupEnd);
			}

			//
			// $$hamlet のようなマークアップ開始記号
			//

			else if (subString.StartsWith(dollerDoller))
			{
				int subStringP;
				// The name runs from index 2 to the first CR, LF, space character or following $$.
				// For example, "$$em  word" gives MarkupStart "em" with subStringP at 4.
				for(subStringP = 2; subStringP < subString.Length; subStringP++)
				{
					if (subString[subStringP] == '\r' ||
						subString[subStringP] == '\n' ||
						subString.Substring(subStringP).StartsWith(dollerDoller) ||
						MagTokenizer.IsSpaceCharacter(subString[subStringP]))
					{
						break;
					}
				}
				
				token = new MagToken(EMagTokenType.MarkupStart, subString.Substring(2, subStringP - 2));

				// Spaces after the name are consumed as well, so for "$$em  word" length becomes 6
				// and the next token starts at "word".
				for(; subStringP < subString.Length; subStringP++)
				{
					if (MagTokenizer.IsSpaceCharacter(subString[subStringP]))
					{
					}
					else
					{
						break;
					}
				}
				
				length	= subStringP;
			}

			//
			// CR LF
			//
			
			else if (subString.StartsWith("\r") || subString.StartsWith("\n"))
			{
				length = 1;
				token = new MagToken(EMagTokenType.Newline);

				if (subString.Length >= 2 && subString[0] == '\r' && subString[1] == '\n')
				{
					length++;
				}
			}

			//
			// 通常文字列
			//

			else
			{
				int subStringP;
				// Plain text stops before CR, LF or $$, so a single $ stays inside the text; index
				// 0 can be none of these here, so length is at least 1 and p always advances.
				for(subStringP = 0; subStringP < subString.Length; subStringP++)
				{
					if (subString[subStringP] == '\r' ||
						subString[subStringP] == '\n' ||
						subString.Substring(subStringP).StartsWith(dollerDoller))
					{
						break;
					}
				}
				length	= subStringP;
				token = new MagToken(EMagTokenType.Text, subString.Substring(0, length));
			}
			
			p += length;
			return token;
		}
		#endregion
	}
}
