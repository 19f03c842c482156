/*
 * Walks the parsed tree once in the constructor and builds the whole fragment string, collecting
 * $$asin and $$asinr IDs into two lists as it goes. A Line becomes a p element unless it is blank,
 * holds only one XHTML fragment, or renders to nothing; a blank line becomes a separator element.
 * Text is escaped, an XHTML fragment passes through only if it parses as XML inside a div, and
 * $$ref becomes a link. lineNumber is set before each line is written, so preview errors can cite
 * the source line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using NestedHtmlWriter;

namespace MagSiteLib
{
	/// <summary>
	/// MagParserの木からXHTMLの断片を作る。1行が1段落、空行は段落の間の空白になる。
	/// マークアップは $$asin ID、$$asinr ID、$$ref ID [文字列] と、$$xhtml のブロック。
	/// 誤りはEncountedErrorを立てて出力の中に示す(previewのときは詳しく)。
	/// </summary>
	public class MagXHTMLGenerator
	{
		public readonly string XhtmlFragmentString;
		public bool EncountedError;
		public readonly ArrayList Categories = new ArrayList();
		public readonly List<string> EmbeddedAsins = new List<string>();
		public readonly List<string> RepresentAsins = new List<string>();

		private readonly bool modulafMode;
		private readonly bool preview;
		private string lineNumber;

		public MagXHTMLGenerator(MagNode tree, MagAttachedFileInformations info, bool modulafMode, bool preview)
		{
			this.modulafMode = modulafMode;
			this.preview = preview;
			StringBuilder sb = new StringBuilder();
			foreach (MagNode line in tree.Children)
			{
				lineNumber = line.Value;
				writeLine(sb, line);
			}
			// ModulaFでは段落を並べたまま(ページ分割のため)、それ以外は1つのdivにまとめる
			XhtmlFragmentString = modulafMode ? sb.ToString() : "<div>" + sb.ToString() + "</div>";
		}

		private void writeLine(StringBuilder sb, MagNode line)
		{
			if (isBlank(line))
			{
				sb.Append(modulafMode ? "<it:whiteSeparatorBetweenParagraphs />\r\n" : "<div class=\"spaceBetweenPara\"></div>\r\n");
				return;
			}
			// Inline output is built first because the wrapping depends on it. The test below
			// groups as (one child that is an XHTML fragment) || (nothing written), so a line
			// holding only $$asin markup gets no p element.
			StringBuilder inline = new StringBuilder();
			foreach (MagNode node in line.Children) writeInline(inline, node);
			// 行全体が$$xhtmlのブロックなら段落にしない。何も書かない行(asinなど)も段落にしない。
			if (line.Children.Length == 1 && line.Children[0].Type == EMagNodeType.XhtmlFragment || inline.Length == 0)
				sb.Append(inline.ToString());
			else
				sb.Append("<p>").Append(inline.ToString()).Append("</p>\r\n");
		}

		/// <summary>
		/// Only Text nodes can leave a line blank: whitespace-only NoCookText, Markup or a fragment
		/// makes it non-blank, while a line with no children is blank.
		/// </summary>
		private static bool isBlank(MagNode line)
		{
			foreach (MagNode node in line.Children)
				if (node.Type != EMagNodeType.Text || node.Value.Trim().Length > 0) return false;
			return true;
		}

		private void writeInline(StringBuilder sb, MagNode node)
		{
			switch (node.Type)
			{
				case EMagNodeType.Text:
				case EMagNodeType.NoCookText:
					// Both text kinds are escaped the same way; they differ only in the blank-line
					// test.
					sb.Append(NhUtil.QuoteText(node.Value));
					break;
				case EMagNodeType.XhtmlFragment:
					writeXhtml(sb, node.Value);
					break;
				case EMagNodeType.Error:
					writeError(sb, node.Value);
					break;
				case EMagNodeType.Markup:
					writeMarkup(sb, node);
					break;
			}
		}

		private void writeMarkup(StringBuilder sb, MagNode node)
		{
			// The argument is the direct text children joined and trimmed, then split at the first
			// space, tab or ideographic space. For example, "ID  label text" gives id "ID" and
			// rest "label text".
			string arg = plainText(node).Trim();
			int space = arg.IndexOfAny(new char[] { ' ', '\t', '\u3000' });
			string id = space < 0 ? arg : arg.Substring(0, space);
			string rest = space < 0 ? "" : arg.Substring(space + 1).Trim();
			switch (node.Value)
			{
				case "asin":
				case "asinr":
					// The ID needs ten or more letters, digits, commas or hyphens. A valid ID
					// writes nothing and is only recorded: $$asin in EmbeddedAsins, $$asinr in
					// RepresentAsins.
					if (!Regex.IsMatch(id, "^[0-9A-Za-z,-]{10,}$"))
					{
						writeError(sb, "$$" + node.Value + " の商品ID「" + id + "」が正しくありません。");
						return;
					}
					(node.Value == "asin" ? EmbeddedAsins : RepresentAsins).Add(id);
					return;
				case "ref":
					if (id.Length != 14 || !ItemID.IsValidIDFormat(id))
					{
						writeError(sb, "$$ref のコンテンツID「" + id + "」が正しくありません。");
						return;
					}
					sb.Append("<a href=\"").Append(NhUtil.QuoteText("Content.modf?id=" + id)).Append("\">");
					// Without text after the ID, the link shows the ID itself.
					sb.Append(NhUtil.QuoteText(rest.Length > 0 ? rest : id)).Append("</a>");
					return;
			}
			// Unknown names reach this point: the error is written, then the children are rendered
			// as ordinary inline content, so nested text is kept.
			writeError(sb, "不明なマークアップ「$$" + node.Value + "」です。");
			foreach (MagNode child in node.Children) writeInline(sb, child);
		}

		private static string plainText(MagNode node)
		{
			StringBuilder sb = new StringBuilder();
			foreach (MagNode child in node.Children)
				if (child.Type == EMagNodeType.Text || child.Type == EMagNodeType.NoCookText) sb.Append(child.Value);
			return sb.ToString();
		}

		/// <summary>
		/// 整形式のXMLならそのまま通す
		/// </summary>
		private void writeXhtml(StringBuilder sb, string fragment)
		{
			try
			{
				// Wrapping in a div lets a fragment with several top-level elements or bare text
				// parse as one document. The parsed result is discarded and the original string is
				// appended unchanged.
				new XmlDocument().LoadXml("<div>" + fragment + "</div>");
			}
			catch (XmlException e)
			{
				writeError(sb, "$$xhtml の内容が整形式のXMLではありません: " + e.Message);
				return;
			}
			sb.Append(fragment);
		}

		private void writeError(StringBuilder sb, string message)
		{
			// The flag is set in every mode, but only preview adds the line number and the escaped
			// message inside the bracketed marker.
			EncountedError = true;
			sb.Append("<span class=\"error\">[MagMLエラー");
			if (preview) sb.Append(" ").Append(lineNumber).Append("行目: ").Append(NhUtil.QuoteText(message));
			sb.Append("]</span>");
		}
	}
}
