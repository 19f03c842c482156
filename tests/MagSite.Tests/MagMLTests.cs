/*
 * Compiles MagML source directly and checks the rendered HTML, the ASINs collected while compiling
 * and error reporting. compile uses draft 0 with no attachments, and modulafMode selects the
 * ModulaF output form. wellFormed wraps a fragment in a root that declares the "it" prefix, so any
 * output, including ModulaF's it: elements, must parse as XML.
 */
using System.Xml;
using MagSiteLib;
using Xunit;

namespace MagSite.Tests
{
	public class MagMLTests
	{
		static MagML compile(string src, bool modulafMode = false, bool preview = false)
		{
			MagML mag = new MagML();
			mag.Compile(src, new MagAttachedFileInformations(ItemID.CreateDraftItemID(0), new Item.AttachedFile[0]), modulafMode, preview);
			return mag;
		}

		static void wellFormed(string fragment)
		{
			new XmlDocument().LoadXml("<root xmlns:it='http://www.sellavio.co.jp/xmlns/modulaf/interim'>" + fragment + "</root>");
		}

		[Fact]
		public void BodyGivesParagraphsLinksXhtmlAndAsinLists()
		{
			// $$asinr records a represent ASIN and $$asin an embedded one without rendering text.
			// A blank line becomes the spaceBetweenPara div, and $$! ends a $$ref whose label
			// would run on. The text between the two $$xhtml lines passes through unescaped. "$$$"
			// renders "$" and "$$," renders ",".
			MagML mag = compile("$$asinr 4101010013\n一行目 a<b & c\n\n$$asin B000000001\n$$ref 20240101123456 参照 先\n$$ref 20240101123456$$! の後\n$$xhtml\n<b>太字</b>\n$$xhtml\n5$$$ と $$,");
			Assert.False(mag.EncountedError);
			Assert.Equal("<div><p>一行目 a&lt;b &amp; c</p>\r\n<div class=\"spaceBetweenPara\"></div>\r\n"
				+ "<p><a href=\"Content.modf?id=20240101123456\">参照 先</a></p>\r\n"
				+ "<p><a href=\"Content.modf?id=20240101123456\">20240101123456</a> の後</p>\r\n"
				+ "<b>太字</b>" + System.Environment.NewLine + "<p>5$ と ,</p>\r\n</div>", mag.RenderedBody);
			Assert.Equal(new[] { "B000000001" }, mag.EmbeddedAsins);
			Assert.Equal(new[] { "4101010013" }, mag.RepresentAsins);
			Assert.Empty(mag.Categories);

			// In ModulaF mode the output has no wrapping div, and paragraph gaps become
			// it:whiteSeparatorBetweenParagraphs.
			MagML modulaf = compile("a\n\nb", true);
			Assert.Equal("<p>a</p>\r\n<it:whiteSeparatorBetweenParagraphs />\r\n<p>b</p>\r\n", modulaf.RenderedBody);
			Assert.Equal("<div></div>", compile("").RenderedBody);
		}

		[Theory]
		[InlineData("$$unknown text")]
		[InlineData("stray $$! end")]
		[InlineData("$$asin bad!")]
		[InlineData("$$ref 2024")]
		[InlineData("$$xhtml\n<b>open\n$$xhtml")]
		[InlineData("$$ nameless")]
		public void FaultsSetTheErrorAndStayWellFormed(string src)
		{
			// A published page shows a plain "[MagMLエラー]" marker, and the preview adds the line
			// number. Every form must stay well formed.
			MagML published = compile(src);
			Assert.True(published.EncountedError);
			wellFormed(published.RenderedBody);
			Assert.Contains("[MagMLエラー]", published.RenderedBody);

			MagML preview = compile(src, false, true);
			Assert.Contains("[MagMLエラー 1行目: ", preview.RenderedBody);
			wellFormed(preview.RenderedBody);
			wellFormed(compile(src, true).RenderedBody);
		}
	}
}
