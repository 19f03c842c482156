namespace MagSiteLib
{
	/// <summary>
	/// MagParserが作る木の節の種類
	/// </summary>
	public enum EMagNodeType
	{
		/// <summary>根。子は行。</summary>
		Document,
		/// <summary>1行。値は行番号。</summary>
		Line,
		Text,
		NoCookText,
		/// <summary>マークアップ。値は名前、子はその中身。</summary>
		Markup,
		XhtmlFragment,
		/// <summary>構文の誤り。値はその説明。</summary>
		Error,
	}
}
