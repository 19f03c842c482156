/*
 * Token kinds emitted by MagTokenizer, with EOF marking end of input.
 */
namespace MagSiteLib
{
	/// <summary>
	/// MagTokenizerが作るトークンの種類
	/// </summary>
	public enum EMagTokenType
	{
		EOF,
		XhtmlFragment,
		Text,
		NoCookText,
		MarkupStart,
		MarkupEnd,
		Newline,
	}
}
