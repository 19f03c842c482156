/*
 * Opens an HTML page with the site's document type and language, linking a stylesheet only for a
 * keyword that has a section definition.
 */
using System.IO;
using NestedHtmlWriter;

namespace MagSiteLib
{
	/// <summary>
	/// サイトの設定(文書型・言語・キーワードのスタイルシート)で書くHTMLページ
	/// </summary>
	public class MyOutputDocument : NhQuickDocument
	{
		public MyOutputDocument(TextWriter writer, string title, FullKeyword keyword)
			: base(writer, title, Customize.DocumentType, Customize.DefaultLanguageCode, styleSheetUri(keyword))
		{
		}

		private static string styleSheetUri(FullKeyword keyword)
		{
			// Casting to object makes this a reference null test, unaffected by any == operator on
			// FullKeyword.
			if ((object)keyword == null || !SectionDefManager.IsSectionDef(keyword)) return "";
			return SectionDefManager.GetSectionDef(keyword).StyleSheetURI;
		}
	}
}
