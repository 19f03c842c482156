using System;

namespace MagSiteLib
{
	/// <summary>
	/// MAG 要素のトークン
	/// </summary>
	public class MagToken
	{
		/// <summary>
		/// トークンの型
		/// </summary>
		public readonly EMagTokenType	Type;

		/// <summary>
		/// トークンの値
		/// </summary>
		public readonly string			Value;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="type"></param>
		/// <param name="val"></param>
		public MagToken(EMagTokenType type, string val)
		{
			this.Type	= type;
			this.Value	= val;
		}
		/// <summary>
		/// Tokens without a payload (EOF, MarkupEnd, Newline) get an empty Value rather than null.
		/// </summary>
		public MagToken(EMagTokenType type)
		{
			this.Type	= type;
			this.Value	= String.Empty;
		}
	}
}
