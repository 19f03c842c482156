using System;
using System.IO;
using System.Web;
using System.Resources;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;
using System.Text;
using AWebProcedureFramework;	
using NestedHtmlWriter;

namespace MagSiteLib
{
	public class WriteLib
	{
		/// <summary>
		/// Pictures wider than this many pixels get their thumbnail from the first configured
		/// resize width; narrower ones show the original file as their own thumbnail (see
		/// CreatePictureMenuItem).
		/// </summary>
		const int thumbNailPixelWidth = 120;

		/// <summary>
		/// Keeps the request's scheme, host and directory, replaces the last path segment with
		/// filename and replaces the whole query with parameters. Example: a request for
		/// /site/default.modf?x=1 with Content.modf and "id=5" gives an absolute URL ending in
		/// /site/Content.modf?id=5.
		/// </summary>
		public static string CreateMyUri(
			Uri requestUri, 
			string filename, 
			string parameters)
		{
			UriBuilder builder = new UriBuilder(requestUri);
			string path = builder.Path;
			int index = builder.Path.LastIndexOf('/');

			// When the path has no slash, index + 1 is 0, so filename replaces the entire path.
			if(index < 0)
			{
				index = -1;
			}
			builder.Path = builder.Path.Substring(0, index + 1) + filename;
			builder.Query = parameters;
			return builder.Uri.AbsoluteUri;
		}
		
		/// <summary>
		/// The item ID is concatenated into the query without URL encoding.
		/// </summary>
		public static string BuildContentAbsoluteUrl(Uri requestUri, ItemID itemID)
		{
			return CreateMyUri(requestUri, 
				 "Content.modf", "id=" + itemID.ID);
		}
		
		/// <summary>
		/// Builds a relative URL for a page that serves one attachment. id and n are always
		/// present, w only for a positive width (0 means original size), and ret only for a
		/// non-empty return URI. ret is URL-encoded because it carries its own '?' and '#'.
		/// Example: Pic.aspx?id=ID&amp;n=2&amp;w=640&amp;ret=Content.modf%3fid%3dID%23F2.
		/// </summary>
		static string createAttachedFileURI(
			string filename,
			ItemID itemID, 
			int number, 
			int width,
			string returnURI)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(filename);
			builder.Append("?id=");
			builder.Append(itemID.ID);
			builder.Append("&n=");
			builder.Append(number.ToString());
			if(width > 0){
				builder.Append("&w=");
				builder.Append(width.ToString());
			}
			if(returnURI != string.Empty)
			{
				builder.Append("&ret=");
				builder.Append(HttpUtility.UrlEncode(returnURI));
			}
			return builder.ToString();
		}

		public static string CreateAttachedFileURIForPic(
			ItemID itemID, 
			int number, 
			int width,
			string returnURI)
		{
			// Picture-viewer variant of the attachment URL; all picture menu links go through
			// here.
			return createAttachedFileURI("Pic.aspx",
				itemID, number, width, returnURI);
		}

		/// <summary>
		/// True only for ASCII letters, digits and the four marks - . _ ~; myUrlPathEncode
		/// percent-encodes every other byte, including each byte of a multibyte UTF-8 sequence.
		/// </summary>
		static public bool IsUnreserved(byte b)
		{
			if (b >= 0x41 && b <= 0x5a)
			{  // 0x41 to 0x5a => 'A' to 'Z'
				return true;
			}
	
			if (b >= 0x61 && b <= 0x7a) 
			{  // 0x61 to 0x7a => 'a' to 'z'
				return true;
			}
	
			if (b >= 0x30 && b <= 0x39) 
			{  // 0x30 to 0x39 => '0' to '9'
				return true;
			}

			if( b=='-') return true;
			if( b=='.') return true;
			if( b=='_') return true;
			if( b=='~') return true;
			return false;
		}

		/// <summary>
		/// Encodes the string's UTF-8 bytes one at a time, so the result is pure ASCII. Example: "a
		/// b/é" becomes "a%20b%2F%C3%A9". Because '/' is also encoded, the whole result stays a
		/// single path segment.
		/// </summary>
		static public string myUrlPathEncode(
			string src)
		{
			StringBuilder result = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(src)) 
			{
				if (IsUnreserved(b)) 
				{
					result.Append((char) b);
				}
				else 
				{
					// X2 writes exactly two uppercase hex digits, so a byte of 0x0A becomes %0A.
					result.AppendFormat("%{0:X2}", b);
				}
			}
			return result.ToString();
		}
		
		/// <summary>
		/// Builds a direct file URL under the external document root: attach/{id}/{name} for the
		/// original file, or resize/{id}/{width}/{name} when width is non-zero. The filename first
		/// goes through KeywordFileNameEncoder.Encode and is then percent-encoded, so any character
		/// ends up inside one segment.
		/// </summary>
		public static string CreateAttachedFileURI(
			ItemID itemID, 
			string filename, 
			int width)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(FileLayout.ExternalDocumentRootURLHeader);
		if(width == 0){
				builder.Append("attach/");
				builder.Append(itemID.ID);
		}else{
				builder.Append("resize/");
				builder.Append(itemID.ID);
				builder.Append("/");
				builder.Append(width.ToString());
		}
			builder.Append("/");
			builder.Append(myUrlPathEncode(
				KeywordFileNameEncoder.Encode(filename)));
			return builder.ToString();
		}

		/// <summary>
		/// Returns the attachment directory of an item, ending in a slash so that file names can be
		/// appended.
		/// </summary>
		public static string CreateAttachedDirURI(
			ItemID itemID)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(FileLayout.ExternalDocumentRootURLHeader);
			builder.Append("attach/");
			builder.Append(itemID.ID);
			builder.Append("/");
			return builder.ToString();
		}
		
		/// <summary>
		/// Writes "[WxH]" as a link to the picture page. width and height are only the displayed
		/// label; widthInParameter is the value sent as w, where 0 asks for the original size.
		/// Draft items open the link in a new window.
		/// </summary>
		static void writePictureItemLink(
			NhInline parent,
			ItemID itemID,
			Item.AttachedFile attachedFile,
			int width,
			int height,
			int widthInParameter,
			string returnURI)
		{
			parent.WriteText("[");
			using(NhA a = parent.CreateA())
			{
				a.WriteAttribute("href",
					CreateAttachedFileURIForPic(itemID, 
						attachedFile.Number,
						widthInParameter, returnURI));
				if(itemID.IsDraftItemID())
				{
					a.WriteAttribute("target", "_blank");
				}
				a.WriteText(width.ToString());
				a.WriteText("x");
				a.WriteText(height.ToString());
			}
			parent.WriteText("]");
		}

		/// <summary>
		/// Writes one size link for each configured width after index 0 (index 0 is the thumbnail
		/// width), then always a final link at the original size. The loop stops at the first width
		/// that reaches the picture width, which relies on the widths being ascending. Example with
		/// widths {120, 320, 640, 1024} and an 800x600 picture: [320x240] [640x480] [800x600].
		/// </summary>
		public static void CreatePictureSizeMenuItem(
			NhInline parent,
			ItemID itemID,
			Item.AttachedFile attachedFile,
			string returnURI)
		{
			int[] resizeWidths = ResizeManager.GetResizeWidths();

			for(int i = 1; i < resizeWidths.Length; i++)
			{
				if(resizeWidths[i] >= attachedFile.PixelSize.Width)
				{
					break;
				}
				// The height scales by the same ratio and is truncated by integer division.
				// Multiplying before dividing keeps precision: 600*320/800 = 240.
				writePictureItemLink(
					parent, 
					itemID,
					attachedFile,
					resizeWidths[i],
					(attachedFile.PixelSize.Height * resizeWidths[i])
						/attachedFile.PixelSize.Width,
					resizeWidths[i],
					returnURI);
			}
			writePictureItemLink(
				parent, 
				itemID,
				attachedFile,
				attachedFile.PixelSize.Width,
				attachedFile.PixelSize.Height,
				0,
				returnURI);
		}

		/// <summary>
		/// Returns the index of the first width that is at least the given width, capped at 2. It
		/// returns Length when the array ends first. Example with {120, 320, 640, 1024}: width 100
		/// gives 0, 300 gives 1, 500 gives 2, and 2000 also gives 2 because the loop stops at index
		/// 2 even though 640 &lt; 2000.
		/// </summary>
		public static int SuggestedPictureIndex(
			int width, 
			int[] resizeWidths)
		{
			int index = 0;
			for(; index < resizeWidths.Length; index++)
			{
				if(resizeWidths[index] < width){
					if(index == 2)
					{
						break;
					}
					continue;
				}
				break;
			}
			return index;
		}

		/// <summary>
		/// Writes an attachment entry for a picture: a span with id "F{number}" that holds a link
		/// (name plus thumbnail) to the picture page at the suggested size, followed by a nested
		/// span with all size links.
		/// </summary>
		public static void CreatePictureMenuItem(
			NhInline parent,
			ItemID itemID,
			Item.AttachedFile attachedFile)
		{
			// The same id is both the span's id and the fragment of the return URI, so the picture
			// page can link back to this entry.
			string id = "F" + attachedFile.Number.ToString();
			string returnURI = String.Empty;
			// Only normal, about-keyword and common-notice items get a return URI; for any other
			// item kind the ret parameter is left out.
			if(itemID.IsNormalItemID()
				|| itemID.IsAboutKeywordItemID()
				|| itemID.IsCommonNoticeItemID())
			{
				returnURI = createReturnURI("Content.modf", id, itemID);
			}

			int[] resizeWidths = ResizeManager.GetResizeWidths();
			// resizeWidths[2] is the default display width, so at least three widths must be
			// configured. If the picture is not wider than that, 0 asks for the original instead.
			int suggestedWidth = resizeWidths[2];
			if(resizeWidths[2] >= attachedFile.PixelSize.Width)
			{
				suggestedWidth = 0;
			}

			using(NhSpan span = parent.CreateSpan())
			{
					span.WriteClassAttr("attachMenu");
					span.WriteIDAttr(id);
				using(NhA a = span.CreateA())
				{
					a.WriteAttribute("href",
						CreateAttachedFileURIForPic(itemID, 
						attachedFile.Number, suggestedWidth, returnURI));
					if(itemID.IsDraftItemID())
					{
						a.WriteAttribute("target", "_blank");
					}
					a.WriteText(attachedFile.Name);
					a.WriteText(" ");
					int thumbNailWidth = 0;
					// A thumbnail width of 0 makes CreateAttachedFileURI point at the original
					// file in attach/ instead of resize/.
					if(attachedFile.PixelSize.Width > thumbNailPixelWidth)
					{
						thumbNailWidth = ResizeManager.GetResizeWidths()[0];
					}
					a.WriteImg(
						CreateAttachedFileURI(itemID, 
							attachedFile.FileName, thumbNailWidth),
						attachedFile.Name);
				}
				using(NhSpan span2 = span.CreateSpan())
				{
					span2.WriteClassAttr("attachMenuItem");
					CreatePictureSizeMenuItem(
						span2, itemID, attachedFile, returnURI);
					return;
				}
			}
		}
		
		/// <summary>
		/// For a non-picture attachment, writes one plain link to the original file, labelled with
		/// its display name.
		/// </summary>
		public static void CreateNormalMenuItem(
			NhInline parent,
			ItemID itemID,
			Item.AttachedFile attachedFile)
		{
			using(NhA a = parent.CreateA())
			{
				a.WriteAttribute("href",
					CreateAttachedFileURI(itemID, 
					attachedFile.FileName, 0));
				a.WriteText(attachedFile.Name);
			}
		}
		
		/// <summary>
		/// 水平線を書き込む。
		/// </summary>
		/// <param name="block"></param>
		public static void WriteHorizontalLine(
			NhBlock block)
		{
			using(NhDiv div = block.CreateDiv())
			{
				div.WriteClassAttr("horizontalLine");
			}
		}

		/// <summary>
		/// プレーンテキストを書き込む。
		/// </summary>
		/// <param name="block"></param>
		/// <param name="text"></param>
		public static void WritePlainText(
			NhBlock block,
			string text)
		{
			// ReadLine splits on \r, \n and \r\n. Each line becomes its own paragraph or spacer
			// and is written raw, because MakeAutoAPara has already escaped the text. An empty
			// string writes nothing.
			StringReader reader = new StringReader(text);
			for(;;)
			{
				string line = reader.ReadLine();
				if(line == null)
				{
					break;
				}

				block.WriteRawString(MakeAutoAPara(line));
			}

		}

		/// <summary>
		/// Same line-by-line conversion as the NhBlock overload, written through
		/// XmlWriter.WriteRaw.
		/// </summary>
		public static void WritePlainText(
			XmlWriter writer,
			string text)
		{
			StringReader reader = new StringReader(text);
			for(;;)
			{
				string line = reader.ReadLine();
				if(line == null)
				{
					break;
				}

				writer.WriteRaw(MakeAutoAPara(line));
			}

		}
		
		/// <summary>
		/// href属性を書き込む。
		/// </summary>
		/// <param name="link"></param>
		/// <param name="keyword"></param>
		/// <param name="itemID"></param>
		/// <param name="pageName"></param>
		/// <param name="functionName"></param>
		/// <param name="optionalParameterName"></param>
		/// <param name="optionalParameterValue"></param>
		public static void WriteHrefAttr(
			NhA link,
			FullKeyword keyword,
			ItemID itemID,
			string pageName,
			string functionName,
			string optionalParameterName,
			string optionalParameterValue)
		{
			// separator starts as '?' and becomes '&' once a parameter is written, so any subset
			// of the parameters gets correct delimiters. Example: NoItem, a non-root keyword and
			// fn "edit" give page?kw=...&fn=edit, or s=... when the section has a short keyword.
			StringBuilder builder = new StringBuilder();
			builder.Append(pageName);
			char separator = '?';
			if(!itemID.IsNoItem())
			{
				builder.Append(separator);
				builder.Append("id=");
				builder.Append(System.Web.HttpUtility.UrlEncode(itemID.ID));
				separator = '&';
			}

			// NoKeyword and the root keyword add no keyword parameter, so links to the top level
			// stay bare.
			if(!keyword.IsNoKeyword()
				&& keyword.CompareTo(FullKeyword.RootKeyword) != 0)
			{
				builder.Append(separator);
				builder.Append(BuildKeywordParameter(keyword));
				separator = '&';
			}

			if(functionName.Length > 0)
			{
				builder.Append(separator);
				builder.Append("fn=");
				builder.Append(System.Web.HttpUtility.UrlEncode(functionName));
				separator = '&';
			}

			// The optional pair is added only when both its name and its value are non-empty.
			if(optionalParameterName.Length > 0
				&& optionalParameterValue.Length > 0)
			{
				builder.Append(separator);
				builder.Append(System.Web.HttpUtility.UrlEncode(
						optionalParameterName));
				builder.Append("=");
				builder.Append(System.Web.HttpUtility.UrlEncode(
						optionalParameterValue));
			}
			
			link.WriteAttribute("href", builder.ToString());

		}

		public static void WriteHrefAttr(
			NhA link,
			FullKeyword keyword,
			ItemID itemID,
			string pageName,
			string functionName)
		{
			WriteHrefAttr(link, keyword, itemID, pageName,
				 functionName, string.Empty, string.Empty);
		}

		public static void WriteHrefAttr(
			NhA link,
			FullKeyword keyword,
			string pageName)
		{
			WriteHrefAttr(link, keyword, ItemID.NoItem, pageName,
				string.Empty, string.Empty, string.Empty);
		}

		/// <summary>
		/// キーワードを書き込む。リンク(a)が変なところで切れてはいけない部分なので、
		/// 全て span タグ内で行っていることに注意。
		/// </summary>
		/// <param name="parent"></param>
		/// <param name="keyword"></param>
		/// <param name="pageName"></param>
		/// <param name="authorizationID"></param>
		public static void WriteKeyword(
			NhInline parent,
			FullKeyword keyword,
			string pageName,
			string authorizationID)
		{
			using(NhSpan span = parent.CreateSpan())
			{
				span.WriteClassAttr("itemListKW");
				// With no keyword, writes a placeholder span and returns before the breadcrumb
				// loop.
				if(keyword.IsNoKeyword())
				{
					using(NhSpan span2 = span.CreateSpan())
					{
						span2.WriteClassAttr("dummyItemListKWLink");
						span2.WriteText("(no keyword)");
						return;
					}
				}
				// Level i stands for the prefix made of the first i+1 parts. Example [a, b, c]
				// renders a→b→c, linking to [a], [a, b] and [a, b, c]. A prefix is linked when no
				// authorization ID is given or permission is granted; otherwise it is a plain span
				// with the matching dummy class. The last level gets the "Last" class variant.
				for(int i = 0; i < keyword.Keywords.Length; i++)
				{
					if(i != 0)
					{
						span.WriteText("→");// U+2192
					}
					string[] keywords = new string[i + 1];
					for(int j = 0; j < i + 1; j++)
					{
						keywords[j] = keyword.Keywords[j];
					}
					FullKeyword subKeyword = new FullKeyword(keywords);
					if(authorizationID == string.Empty
						|| Authorization.HasAccessPermission(authorizationID,
							subKeyword))
					{
						using(NhA a = span.CreateA())
						{
							a.WriteClassAttr((i == keyword.Keywords.Length - 1)
								? "itemListKWLinkLast" : "itemListKWLink");
							WriteHrefAttr(a, subKeyword, pageName);
							a.WriteText(keyword.Keywords[i]);
						}
					}
					else
					{
						using(NhSpan sp = span.CreateSpan())
						{
							sp.WriteClassAttr((i == keyword.Keywords.Length - 1)
								? "dummyItemListKWLinkLast"
								: "dummyItemListKWLink");
							sp.WriteText(keyword.Keywords[i]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes one cell holding a one-row nested table: the keyword breadcrumb, then, when count
		/// is 0 or more, a "caption N count" cell. Callers pass a negative count to leave the count
		/// cell out.
		/// </summary>
		static void writeKeywordCountTable(
			NhTr tr,
			FullKeyword keyword, 
			string pageNameForKeyword, 
			long count,
			string countCaption,
			string authrizationID)
		{
			using(NhTdBlock td = tr.CreateTdBlock())
			{
				td.WriteClassAttr("intable2nd");
				using(NhTable table = td.CreateTable())
				{
					table.WriteClassAttr("intable");
					using(NhTr tr2 = table.CreateTr())
					{
						using(NhTdInline tdin = tr2.CreateTdInline())
						{
							tdin.WriteClassAttr("intableKeyword");
							WriteKeyword(tdin, keyword, pageNameForKeyword, 
								authrizationID);
						}
						if(count >= 0)
						{
							using(NhTdInline tdin = tr2.CreateTdInline())
							{
								tdin.WriteClassAttr("intableCount");
								tdin.WriteText(countCaption);
								tdin.WriteText(" ");
								using(NhSpan span = tdin.CreateSpan())
								{
									span.WriteClassAttr("countNumber");
									span.WriteText(count.ToString());
								}
								tdin.WriteText(" count");
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Never marks the row as a page header or asks for an empty last-updated cell. For a real
		/// item it loads the item to get its full subject. For NoItem it passes a null subject,
		/// which makes the full overload emit only the keyword/count cell.
		/// </summary>
		public static void WriteContentListTr(
			NhTable table,
			int number, 
			System.DateTime date,
			System.DateTime lastUpdatedDate,
			FullKeyword keyword,
			string pageNameForKeyword,
			ItemID itemID,
			long count,
			string countCaption,
			string authorizationID)
		{
			if(itemID.IsNoItem())
			{
				WriteContentListTr(table, number, date, lastUpdatedDate,
					keyword, pageNameForKeyword, itemID, count,
					countCaption, false, false, null, authorizationID);
				return;
			}
			Item item = GeneralContentsHandler.GetItem(itemID);
			WriteContentListTr(table, number, date, lastUpdatedDate,
				keyword, pageNameForKeyword, itemID, count,
				countCaption, false, false, 
				item.SubjectFull, authorizationID);
		}

		/// <summary>
		/// Builds one list row. There is a number cell when number is 0 or more, a date cell when
		/// date is not MinValue, and a last-updated cell or a "(なし)" placeholder when
		/// emptyTdForLastUpdated is set. After those comes either the keyword/count cell alone or a
		/// nested table with a keyword row and a subject row.
		/// </summary>
		public static void WriteContentListTr(
			NhTable table,
			int number, 
			System.DateTime date,
			System.DateTime lastUpdatedDate,
			FullKeyword keyword,
			string pageNameForKeyword,
			ItemID itemID,
			long count,
			string countCaption,
			bool isPageHeader,
			bool emptyTdForLastUpdated,
			string subject,
			string authorizationID)
		{
			using(NhTr tr = table.CreateTr())
			{
				if(number >= 0)
				{
					using(NhTdInline td = tr.CreateTdInline())
					{
						td.WriteClassAttr("number");
						td.WriteText("No.");
						td.WriteText(number.ToString());
					}
				}

				if(date != System.DateTime.MinValue)
				{
					using(NhTdInline td = tr.CreateTdInline())
					{
						td.WriteClassAttr("date");
						// Zero-padded year, month and day with Japanese unit characters after each
						// number.
						td.WriteText(date.ToString("yyyy年MM月dd日"));
					}
				}

				if(lastUpdatedDate != System.DateTime.MinValue)
				{
					using(NhTdInline td = tr.CreateTdInline())
					{
						td.WriteClassAttr("lastUpdatedDate");
						td.WriteText("最終更新 ");
						using(NhSpan span = td.CreateSpan())
						{
							span.WriteClassAttr("contListDate");
							span.WriteText(
								lastUpdatedDate.ToString("yyyy年MM月dd日"));
						}
					}
				}
				else if(emptyTdForLastUpdated)
				{
					using(NhTdInline td = tr.CreateTdInline())
					{
						td.WriteClassAttr("lastUpdatedDate");
						td.WriteText("最終更新");
						using(NhSpan span = td.CreateSpan())
						{
							span.WriteClassAttr("contListDate");
							span.WriteText("(なし)");
						}
					}
				}

				// Only the pairing of NoItem with a null subject skips the subject row. NoItem
				// with a subject still gets a subject row, written as unlinked text.
				if(itemID.IsNoItem() && subject == null)
				{
					writeKeywordCountTable(tr, keyword, pageNameForKeyword, 
						count, countCaption, authorizationID);
					return;
				}
				using(NhTdBlock td = tr.CreateTdBlock())
				{
					td.WriteClassAttr("intable");
					using(NhTable table2 = td.CreateTable())
					{
						table2.WriteClassAttr("intable");
						using(NhTr tr2 = table2.CreateTr())
						{
							writeKeywordCountTable(tr2, keyword, 
								pageNameForKeyword, 
								count, countCaption, authorizationID);
						}

						using(NhTr tr2 = table2.CreateTr())
						{
							// As a page header, the subject is an h1, linked to the item's content
							// page unless there is no item. In a list, normal, about-keyword and
							// notice items become links whose cell title holds the item digest;
							// other IDs show the subject as text.
							if(isPageHeader)
							{
								using(NhTdBlock td2 = tr2.CreateTdBlock())
								{
									td2.WriteClassAttr(
										"intableContents");
									using(NhHx hx = td2.CreateHx(1))
									{
										hx.WriteClassAttr("contentFullTitle");
										if(itemID.IsNoItem())
										{
											hx.WriteText(subject);
										}
										else
										{
											using(NhA a = hx.CreateA())
											{
												a.WriteClassAttr(
													"itemListLink");
												WriteHrefAttr(a,
													FullKeyword.NoKeyword,
													itemID, "Content.modf",
													string.Empty);
												a.WriteText(subject);
											}
										}
									}
								}
							}
							else
							{
								using(NhTdInline td2 = tr2.CreateTdInline())
								{
									td2.WriteClassAttr("intableContents");
									if(itemID.IsNormalItemID()
										|| itemID.IsAboutKeywordItemID()
										|| itemID.IsCommonNoticeItemID())
									{
										// A second item load per row; the digest is used only as
										// the cell's tooltip.
										Item item = 
											GeneralContentsHandler.GetItem(
											itemID);
										td2.WriteAttribute("title",
											item.GetDigestText());
										using(NhA a = td2.CreateA())
										{
											a.WriteClassAttr(
												"itemListLink");
											WriteHrefAttr(a,
												FullKeyword.NoKeyword,
												itemID, "Content.modf",
												string.Empty);
											a.WriteText(subject);
										}
									}
									else
									{
										td2.WriteText(subject);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Leaves out the first (top-level) part and joins the rest with arrows. Example: [top, a,
		/// b] gives "a→b". If there is only one part, the builder stays empty and that part is
		/// returned: [top] gives "top".
		/// </summary>
		public static string KeywordToShortHumanReadableString(
			FullKeyword keyword)
		{
			if(keyword.IsNoKeyword())
			{
				return "(no keyword)";
			}

			StringBuilder builder = new StringBuilder();
			for(int i = 1; i < keyword.Keywords.Length; i++)
			{
				if(i != 1)
				{
					builder.Append("→");// U+2192
				}
				builder.Append(keyword.Keywords[i]);
			}
			if(builder.Length == 0)
			{
				return keyword.Keywords[0];
			}
			return builder.ToString();
		}

		/// <summary>
		/// Joins every part, including the first, between 【 and 】. Example: [top, a] gives 【top→a】.
		/// </summary>
		public static string KeywordToHumanReadableString(FullKeyword keyword)
		{
			if(keyword.IsNoKeyword())
			{
				return "【(no keyword)】";
			}

			StringBuilder builder = new StringBuilder();
			builder.Append("【");
			for(int i = 0; i < keyword.Keywords.Length; i++)
			{
				if(i != 0)
				{
					builder.Append("→");// U+2192
				}
				builder.Append(keyword.Keywords[i]);
			}
			builder.Append("】");
			return builder.ToString();
		}

		/// <summary>
		/// Renders a content body into a string by writing into a div over a StringWriter. The
		/// count is 0 and preview is true, so the subject is not made a page header. Both
		/// xhtmlFragment choices lead WriteContentBody to write the body raw.
		/// </summary>
		public static string BuildPreviewXhtmlFragment(
			ItemID itemID,
			string subject,
			DateTime date,
			FullKeyword keyword,
			string text,
			Item.AttachedFile []attachedFiles,
			Item.ChileCollection peruAsinCollection,
			bool xhtmlFragment)
		{
			StringWriter sw = new StringWriter();
			using(NhDiv parent = new NhDiv(sw, null))
			{
				WriteContentBody(parent, itemID, 0, date,
					keyword, subject, text,
					xhtmlFragment ? EBodyType.Xhtml10StrictFragment :
						EBodyType.ModulaF,
					attachedFiles, peruAsinCollection, true);
			}
			return sw.ToString();
		}

		/// <summary>
		/// Returns the index of the first control, space or non-ASCII character at or after from,
		/// or src.Length. A URL therefore ends only at whitespace or non-ASCII text, and trailing
		/// punctuation such as ')' or '.' stays part of it.
		/// </summary>
		static int seekURIEnd(string src, int from)
		{
			while( from < src.Length )
			{
				if(src[from] <= ' ') break;
				if(src[from] >= 127) break;
				from++;
			}
			
			return from;
		}
		
		/// <summary>
		/// Applied only to the href value; the visible link text keeps the literal '~'.
		/// </summary>
		static string fixTilde(string src)
		{
			StringBuilder builder = new StringBuilder();
			foreach(char c in src)
			{
				if( c == '~')
				{
					builder.Append("%7E");
				}
				else
				{
					builder.Append(c);
				}
			}
			return builder.ToString();
		}

		static string makeAutoAParaSub(
			string src)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("<p>");
			int last = 0;
			for(;;)
			{
				int uri = src.IndexOf("http://", last);
				if(uri < 0)
				{
					builder.Append(
						NhUtil.QuoteText(src.Substring(last)));
					break;
				}
				builder.Append(
					NhUtil.QuoteText(src.Substring(
					last, uri - last)));
				int uriEnd = seekURIEnd(src, uri);
				string uriText = src.Substring(uri, uriEnd - uri);
				builder.Append("<a href='");
				builder.Append(NhUtil.QuoteText(fixTilde(uriText)));
				builder.Append("'>");
				builder.Append(NhUtil.QuoteText(uriText));
				builder.Append("</a>");
				last = uriEnd;
			}
			builder.Append("</p>\r\n");
			return builder.ToString();
		}

		/// <summary>
		/// A blank or whitespace-only line becomes a separator element in the interim namespace
		/// instead of an empty paragraph.
		/// </summary>
		public static string MakeAutoAParaForMopdulaF(string src)
		{
			if(src.Trim().Length == 0)
			{
				return "<it:whiteSeparatorBetweenParagraphs />\r\n";
			}
			return makeAutoAParaSub(src);
		}
		
		/// <summary>
		/// A blank or whitespace-only line becomes a spacer div instead of an empty paragraph.
		/// </summary>
		public static string MakeAutoAPara(string src)
		{
			if(src.Trim().Length == 0)
			{
				return "<div class=\"spaceBetweenPara\"></div>\r\n";
			}
			return makeAutoAParaSub(src);
		}

		/// <summary>
		/// Builds returnPage?id=ID#fragment. The ID is not encoded here; createAttachedFileURI
		/// encodes the result as a whole.
		/// </summary>
		static string createReturnURI(
			string returnPage,
			string fragmentID,
			ItemID itemID)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(returnPage);
			builder.Append("?id=");
			builder.Append(itemID.ID);
			builder.Append("#");
			builder.Append(fragmentID);
			return builder.ToString();
		}
		
		/// <summary>
		/// Adds one row with a paragraph for each bitmap attachment that is not disabled in the
		/// menu.
		/// </summary>
		static void writeRefersToAttachedBitmapFiles(
			NhTable table,
			ItemID itemID,
			Item.AttachedFile []attachedFiles)
		{
			using(NhTr tr = table.CreateTr())
			{
				using(NhTdBlock td = tr.CreateTdBlock())
				{
					foreach(Item.AttachedFile attachedFile in attachedFiles)
					{
						if(attachedFile.DisabledInMenu)
						{
							continue;
						}
						if( !FileExtentionManager.IsBitmap(
							attachedFile.FileName))
						{
							continue;
						}

						using(NhP p = td.CreateP())
						{
							p.WriteClassAttr("attachMenu");
							CreatePictureMenuItem(p,
								itemID,
								attachedFile);
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds one row with a paragraph for each non-bitmap attachment that is not disabled in the
		/// menu.
		/// </summary>
		static void writeRefersToAttachedNormalFiles(
			NhTable table,
			ItemID itemID,
			Item.AttachedFile []attachedFiles)
		{
			using(NhTr tr = table.CreateTr())
			{
				using(NhTdBlock td = tr.CreateTdBlock())
				{
					foreach(Item.AttachedFile attachedFile in attachedFiles)
					{
						if(attachedFile.DisabledInMenu)
						{
							continue;
						}
						if(FileExtentionManager.IsBitmap(attachedFile.FileName))
						{
							continue;
						}

						using(NhP p = td.CreateP())
						{
							p.WriteClassAttr("attachMenuForNormal");
							CreateNormalMenuItem(p,
								itemID,
								attachedFile);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Counts first so that each row is added only when it will hold at least one entry. The
		/// bitmap row always comes before the other-files row, and disabled files count toward
		/// neither.
		/// </summary>
		static void writeRefersToAttachedFiles(
			NhTable table,
			ItemID itemID,
			Item.AttachedFile []attachedFiles)
		{
			int normalFileCount = 0;
			int bitmapFileCount = 0;

			foreach(Item.AttachedFile attachedFile in attachedFiles)
			{
				if(attachedFile.DisabledInMenu)
				{
					continue;
				}
				if(FileExtentionManager.IsBitmap(attachedFile.FileName))
				{
					bitmapFileCount++;
					continue;
				}
				normalFileCount++;
			}
			
			if(bitmapFileCount > 0)
			{
				writeRefersToAttachedBitmapFiles(
					table, itemID, attachedFiles);
			}
			if(normalFileCount > 0)
			{
				writeRefersToAttachedNormalFiles(
					table, itemID, attachedFiles);
			}
		}

		/// <summary>
		/// One cache shared by the whole process, loading documents through getPeruAsinDocument.
		/// WritePeruAsinInformation and GetAdditionalTitle both read through it.
		/// </summary>
		public static PeruAsinItemCache peruAsinItemCache = 
			new PeruAsinItemCache(getPeruAsinDocument);

		/// <summary>
		/// Picks the unauthenticated fetch when the section's own associate ID is blank or "*".
		/// Otherwise it queries a URI built from the associateID argument. A WebException becomes
		/// an empty XmlDocument; any other exception propagates to the caller.
		/// </summary>
		static XmlDocument getPeruAsinDocument(
			SectionDef def,
			string peruAsinCode,
			string associateID)
		{
			try
			{
				if(string.IsNullOrWhiteSpace(def.PeruAssociateID)
					|| def.PeruAssociateID == "*")
				{
					return 
						QueryPeruAsin.GetByHttpWithoutAuth(peruAsinCode);
				}
				return 
					QueryPeruAsin.GetByHttp(
						QueryPeruAsin.CreateUriOfQueryingPeruAsin(
						peruAsinCode, associateID));
			}
			catch(System.Net.WebException)
			{
				return new XmlDocument();
			}
		}

		/// <summary>
		/// XPath steps in the "p" prefix. Each is selected anywhere in the document and shown as a
		/// label/value row in this order; the entries with a slash select a nested element.
		/// </summary>
		static string[] acceptPeruElementNames =
			{
				"p:ASIN",
				"p:Artist",
				"p:Author",
				"p:Actor",
				"p:ISBN",
				"p:EAN",
				"p:Label",
				"p:ListPrice/p:FormattedPrice",
				"p:LowestUsedPrice/p:FormattedPrice",
				"p:LowestNewPrice/p:FormattedPrice",
				"p:ProductGroup",
				"p:PublicationDate",
				"p:Publisher",
				"p:Studio"
			};
		
		/// <summary>
		/// Writes the order block: logo cell, then a link to uri, plus an associate-program credit
		/// when byAssociate is set.
		/// </summary>
		static void writePeruOrderTable(
			NhBlock parent,
			string uri,
			bool byAssociate)
		{
			using(NhTable table = parent.CreateTable())
			{
				table.WriteClassAttr("peruOrder");
				using(NhTr tr = table.CreateTr())
				{
					using(NhTdInline td = tr.CreateTdInline())
					{
						td.WriteClassAttr("peruLogo");
						td.WriteImg("perulogo.gif", "Amazon.co.jp(TM) Logo");
					}
					using(NhTdInline td = tr.CreateTdInline())
					{
						td.WriteClassAttr("peruText");
						using(NhSpan span = td.CreateSpan())
						{
							span.WriteClassAttr("peruOrder");
							span.WriteAText(uri,
								"この商品を、Amazon.co.jp(TM)より購入する ");
						}
						if(byAssociate)
						{
							using(NhSpan span = td.CreateSpan())
							{
								span.WriteClassAttr("supplyText");
								span.WriteText("(by ");
								span.WriteAText(
									"http://www.amazon.co.jp/exec/obidos/subst/associates/join/associates.html/",
									"Amazon Associate Program");
								span.WriteText(")");
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes a heading that names the code, then each line of the reason as its own paragraph,
		/// so a multi-line exception text is split into paragraphs.
		/// </summary>
		static void writePeruAsinErrorTr(
			NhTable table, 
			string peruAsinCode, 
			string reasonString)
		{
			using(NhTr tr = table.CreateTr())
			{
				using(NhTdBlock td = tr.CreateTdBlock())
				{
					td.WriteHxText(2, "Amazon.co.jpよりの情報の取得に失敗しました (" + peruAsinCode + ")" );
					StringReader sr = new StringReader(reasonString);
					for(;;)
					{
						string l = sr.ReadLine();
						if(l == null)
						{
							break;
						}
						td.WritePText(l);
					}
				}
			}
		}

		/// <summary>
		/// Reads the item through the cache at the current time. An error item or a thrown
		/// exception writes only an error row and returns. Otherwise one row gets: titles, a table
		/// with image cells, a label/value list and the order link, then a paragraph giving the
		/// time the data was received.
		/// </summary>
		public static void WritePeruAsinInformation(
			NhTable table,
			string peruAsinCode,
			string peruAssociateID,
			SectionDef def)
		{
			PeruAsinItem peruItem;
			try
			{
				peruItem = peruAsinItemCache.GetAsinItem(
					peruAsinCode, DateTime.Now,
					def, peruAssociateID);
				if(peruItem.IsError)
				{
					writePeruAsinErrorTr(
						table, peruAsinCode, peruItem.ErrorMessage);
					return;
				}
			}
			catch(Exception e)
			{
				writePeruAsinErrorTr(
					table, peruAsinCode, e.ToString());
				return;
			}

			// The manager binds the prefix p that the XPath queries below use; a prefixed
			// SelectNodes fails without it. The Title lookup passes the namespace directly
			// instead.
			XmlNamespaceManager nsmgr = 
				new XmlNamespaceManager(peruItem.PeruDocument.NameTable);

			nsmgr.AddNamespace("p",
				"http://webservices.amazon.com/AWSECommerceService/2011-08-01");
			
			using(NhTr tr = table.CreateTr())
			{
				using(NhTdBlock td = tr.CreateTdBlock())
				{
					// Every Title element is written as an h2, and the last one becomes the alt
					// text of the images. Without any title, the placeholder stays.
					string subject = "商品名不詳";
					foreach (XmlNode node in 
						peruItem.PeruDocument.GetElementsByTagName(
							"Title", "http://webservices.amazon.com/AWSECommerceService/2011-08-01"))
					{
						using(NhHx hx = td.CreateHx(2))
						{
							hx.WriteClassAttr("peruTitle");
							hx.WriteText(node.InnerText);
						}

						subject = node.InnerText;
					}
					using(NhTable outTable = td.CreateTable())
					{
						outTable.WriteClassAttr("intable");
						using(NhTr outTr = outTable.CreateTr())
						{
						foreach (XmlNode imageUrl in 
							peruItem.PeruDocument.SelectNodes(
							"//p:Item/p:SmallImage/p:URL"
							, nsmgr))
						{
							// Empty image URLs are skipped, so no img element is written with an
							// empty src.
							if(imageUrl.InnerText.Length != 0)
							{
								using(NhTdInline td2 = outTr.CreateTdInline())
								{
									td2.WriteClassAttr("peruImage");
									using(NhImg img = td2.CreateImg())
									{
										img.WriteClassAttr(
											"attachedPicture");
										img.WriteAttribute("src",
											imageUrl.InnerText);
										img.WriteAttribute("alt", subject);
									}
								}
							}
						}
						using(NhTdBlock td2 = outTr.CreateTdBlock())
						{
							using(NhTable peruTable = td2.CreateTable())
							{
								peruTable.WriteClassAttr( "peruList" ); 
								foreach (string n in acceptPeruElementNames)
								{
									foreach (XmlNode match in 
										peruItem.PeruDocument.SelectNodes(
										"//" + n, nsmgr))
									{
										using(NhTr pTr = peruTable.CreateTr())
										{
											using(NhTdInline pTd = 
												pTr.CreateTdInline())
											{
												// The label cell shows the raw XPath text, such as
												// p:ASIN.
												pTd.WriteText(n);
											}
											using(NhTdInline pTd =
												pTr.CreateTdInline())
											{
												pTd.WriteText( match.InnerText );
											}
										}
									}
								}
							}
							// "*" is handled like an empty associate ID: the order link carries
							// only the ASIN and no associate credit.
							if(peruAssociateID.Length > 0
								&& peruAssociateID != "*")
							{
								writePeruOrderTable(
									td2,
									"http://www.amazon.co.jp/exec/obidos/ASIN/" 
										+ peruAsinCode + "/" 
										+ peruAssociateID,
									true);
							}
							else
							{
								writePeruOrderTable(
									td2,
									"http://www.amazon.co.jp/exec/obidos/ASIN/" 
										+ peruAsinCode,
									false);

							}
						}
						}
					}

					using(NhP p = td.CreateP())
					{
						p.WriteText("この商品情報は、");
						p.WriteAText("http://www.amazon.co.jp/",
							"Amazon.co.jp");
						p.WriteText("(TM)より提供された");
						// Uses the default DateTime.ToString, so the format follows the current
						// culture.
						p.WriteText(peruItem.RecievedDateTime.ToString());
						p.WriteText("現在の情報です。");
					}
				}
			}
		}

		/// <summary>
		/// Writes a line break and the price, then appends 円 unless the price already contains a
		/// backslash, a half- or full-width yen sign, or ends in 円. Example: "1,200" gives
		/// "1,200円", and "￥1,200" is left as is. A blank or null price writes nothing, not even the
		/// break.
		/// </summary>
		static void writePriceSub(
			XmlWriter writer,
			string price)
		{
			if( string.IsNullOrWhiteSpace(price) )
			{
				return ;
			}
			writer.WriteStartElement("br",
				"http://www.w3.org/1999/xhtml");
			writer.WriteEndElement();
			writer.WriteString(price);
			if(price.Contains("\\")
				|| price.Contains("¥")
				|| price.Contains("￥")
				|| price.EndsWith("円"))
			{
				return ;
			}
			writer.WriteString("円");
		}

		/// <summary>
		/// Writes a body element in the interim namespace that holds an XHTML table with one row
		/// per record: optional linked image, break, linked title, up to three prices, break,
		/// source text. An empty sequence still gives a table with an empty tbody.
		/// </summary>
		public static void WriteChileInfo(
			XmlWriter writer,
			IEnumerable<ChileRecord> allList)
		{
			writer.WriteStartElement("body",
				"http://www.sellavio.co.jp/xmlns/modulaf/interim");
			writer.WriteStartElement("table",
				"http://www.w3.org/1999/xhtml");
			writer.WriteAttributeString("summary", "item list");
			writer.WriteStartElement("tbody",
				"http://www.w3.org/1999/xhtml");
			foreach(var record in allList)
			{
				writer.WriteStartElement("tr",
					"http://www.w3.org/1999/xhtml");
				writer.WriteStartElement("td",
					"http://www.w3.org/1999/xhtml");
				writer.WriteAttributeString("class", "peruShort");
				writer.WriteStartElement("p",
					"http://www.w3.org/1999/xhtml");
				writer.WriteAttributeString("class", "peruShort");
				// Each anchor's start and end check the same PurchaseUri condition, so elements
				// stay balanced whether or not a link exists.
				if( !string.IsNullOrWhiteSpace(record.PurchaseUri) )
				{
					writer.WriteStartElement("a",
						"http://www.w3.org/1999/xhtml");
					writer.WriteAttributeString("href", record.PurchaseUri);
				}
				if( !string.IsNullOrWhiteSpace(record.ImageUri) )
				{
					writer.WriteStartElement("img",
						"http://www.w3.org/1999/xhtml");
					writer.WriteAttributeString("alt", record.title);
					writer.WriteAttributeString("class", "ShortChilePicture");
					writer.WriteAttributeString("src", record.ImageUri);
					writer.WriteEndElement();
				}
				if( !string.IsNullOrWhiteSpace(record.PurchaseUri) )
				{
					writer.WriteEndElement();
				}
				writer.WriteStartElement("br",
					"http://www.w3.org/1999/xhtml");
				writer.WriteEndElement();
				if( !string.IsNullOrWhiteSpace(record.PurchaseUri) )
				{
					writer.WriteStartElement("a",
						"http://www.w3.org/1999/xhtml");
					writer.WriteAttributeString("href", record.PurchaseUri);
				}
				writer.WriteString(record.title);
				if( !string.IsNullOrWhiteSpace(record.PurchaseUri) )
				{
					writer.WriteEndElement();
				}
				writePriceSub(writer, record.price1);
				writePriceSub(writer, record.price2);
				writePriceSub(writer, record.price3);
				writer.WriteStartElement("br",
					"http://www.w3.org/1999/xhtml");
				writer.WriteEndElement();
				if( !string.IsNullOrWhiteSpace(record.InformationFrom) ) {
					writer.WriteString(record.InformationFrom);
				}

				// These three closings end p, td and tr; the three after the loop end tbody, table
				// and body.
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		static void writeChileInformations(
			NhTable table,
			FullKeyword keyword,
			Item.ChileCollection peruAsinCollection)
		{
			SectionDef def = SectionDefManager.GetSectionDef(keyword);

			// OfType<string> keeps only string entries. Each one becomes an ID of type AutoDetect,
			// and ChileManager.GetInfo resolves all of them in one call.
			var allList = 
				ChileManager.GetInfo(
					peruAsinCollection
					.OfType<string>()
					.Select((string c) => 
						new ChileId()
						{
							ChileType = ChileTypes.AutoDetect,
							Id = c
						})
					.ToArray(),
					keyword)
					;

			StringBuilder sb = new StringBuilder();
			XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
			// Without the XML declaration, the output can be written raw into the middle of the
			// page.
			xmlWriterSettings.OmitXmlDeclaration = true;
			using(XmlWriter writer = XmlWriter.Create(sb, xmlWriterSettings))
			{
				WriteChileInfo(writer, allList);
					// Closing flushes the writer, so sb holds the complete markup before it is
					// copied into the table.
					writer.Close();
					table.WriteRawString(sb.ToString());
			}
		}
		
		/// <summary>
		/// Writes one outer table. The first row holds a bordered nested table with the header from
		/// WriteContentListTr: number -1 hides the number cell, there is no last-updated cell, the
		/// header is a page header unless preview, and the empty authorization ID links every
		/// keyword level. The second row holds the body. Attachment rows and product rows are then
		/// appended to the same table.
		/// </summary>
		public static void WriteContentBody(
			NhBlock block, 
			ItemID itemID, 
			int count, 
			System.DateTime datetime,
			FullKeyword keyword,
			string subject,
			string body,
			EBodyType bodyType,
			Item.AttachedFile []attachedFiles,
			Item.ChileCollection peruAsinCollection,
			bool preview)
		{
			using(NhTable table = block.CreateTable())
			{
				using(NhTr tr2 = table.CreateTr())
				{
					using(NhTdBlock td2 = tr2.CreateTdBlock())
					{
						td2.WriteClassAttr("intable");
						using(NhTable table2 = td2.CreateTable())
						{
							table2.WriteClassAttr("intableWithBorder");
							WriteContentListTr(
								table2,
								-1, 
								datetime,
								System.DateTime.MinValue,
								keyword,
								"default.modf", 
								itemID, 
								count,
								"total",
								preview == false,
								false,
								subject,
								string.Empty);
						}
					}
				}
				using(NhTr tr2 = table.CreateTr())
				{
					using(NhTdBlock td2 = tr2.CreateTdBlock())
					{
						using(NhDiv div = td2.CreateDiv())
						{
							// Only PlaneText is converted line by line; every other type,
							// including unknown values, is written raw and must already be markup.
							switch(bodyType)
							{
								case EBodyType.ModulaF:
								case EBodyType.Xhtml10StrictFragment:
								default:
									div.WriteRawString(body);
									break;
								case EBodyType.PlaneText:
									StringReader sr = new StringReader(body);
									for(;;)
									{
										string line = sr.ReadLine();
										if(line == null)
										{
											break;
										}
										div.WriteRawString(MakeAutoAPara(line));
									}
									break;
							}
						}
					}
				}
				writeRefersToAttachedFiles(table, itemID, attachedFiles);
				writeChileInformations(table, keyword, peruAsinCollection);
			}
		}

		/// <summary>
		/// Lists the immediate child keywords of keyword under an h2 heading. If there are none,
		/// the method writes nothing, not even the heading.
		/// </summary>
		public static void WriteChildKeywordsList(
			FullKeyword keyword,
			NhQuickDocument doc,
			string head,
			string pageName,
			string authorizationID)
		{
			IEnumerable<FullKeyword> childKeywords = 
				General.EnumerateOneLevelSubKeywordList(keyword);
			if(childKeywords.Count() == 0)
			{
				return;
			}
			
			doc.B.WriteHxText(2, head);

			ArrayList list = new ArrayList();
			foreach(FullKeyword child in childKeywords)
			{
				// Only children that have a latest item enter the list at this point, as ItemIDs.
				ItemID id = General.GetLatestItemID(child);
				if(!id.IsNoItem())
				{
					list.Add(id);
				}
			}
			// Sort needs ItemID to be comparable, and it runs before the keywords without items
			// are appended. Because the table loop walks backwards, those keywords come out first
			// in reverse order, followed by the item IDs from highest to lowest. Example: [id1,
			// id2, k1, k2] renders k2, k1, id2, id1.
			list.Sort();

				// IDの降順で並ぶ
				foreach(FullKeyword child in childKeywords)
				{
					if(General.GetLatestItemID(child).IsNoItem())
					{
						list.Add(child); // 配下のアイテムがない時。
					}
				}

			using(NhTable table = doc.B.CreateTable())
			{
				for(int i = list.Count - 1; i >= 0; i--)
				{
					if(list[i] is ItemID)
					{
						ItemID itemID = (ItemID)list[i];
						FullKeyword childKeyword =
						    ContentFileAccessLayer.
							GetFullKeywordFromItemId(itemID);
						// Truncates the item's full keyword to one level below keyword to find the
						// child it belongs to. The item's keyword must therefore have at least
						// keyword.Keywords.Length + 1 parts.
						string []child_kw =
							new string[keyword.Keywords.Length + 1];
						for(int j = 0;
							j < keyword.Keywords.Length + 1; j++)
						{
							child_kw[j] = childKeyword.Keywords[j];
						}
						FullKeyword child = new FullKeyword(child_kw);
						// NoItem with a null subject gives only the keyword cell; count -1 hides
						// the count; the ID's date fills the last-updated cell.
						WriteContentListTr(
							table, 
							-1, 
							System.DateTime.MinValue,
							itemID.GetDateOnly(),
							child,
							pageName,
							ItemID.NoItem, 
							-1, 
							"total",
							authorizationID);
					}
					else
					{
						FullKeyword child = (FullKeyword)list[i];
						// Keywords without items get the "(なし)" last-updated placeholder and no
						// count.
						WriteContentListTr(
							table, 
							-1, 
							System.DateTime.MinValue,
							System.DateTime.MinValue,
							child,
							pageName,
							ItemID.NoItem, 
							-1, 
							"total",
							false,
							true,
							null,
							authorizationID);
					}
				}
			}
		}

		static void writePoweredBy(NhBlock block)
		{
			using(NhP p = block.CreateP())
			{
				// Writes the product name as a link, followed by the version number and state.
				p.WriteText(Version.PoweredBy);
				p.WriteAText("http://www.sellavio.co.jp/magsite2/", Version.MyName);
				p.WriteText(" Version " + Version.Number + " (" + Version.State + ")");
			}
		}

		public static void WriteTextByBitmap(
			NhInline inline,
			string mailAddress,
			string alternativeText)
		{
			// The address is shown as a PNG image from BitmapText rather than as text, with
			// alternativeText as its alt.
			using(NhImg img = inline.CreateImg())
			{
				img.WriteClassAttr("contact");
				img.WriteAttribute("src",
					BitmapText.GetPictureUrlPng(mailAddress));
				img.WriteAttribute("alt", alternativeText);
			}
		}
		
		static void writeContact(
		NhInline inline,
		FullKeyword keyword)
		{
			// Shows the administrator name and the image of the mail address configured for the
			// keyword's section.
			SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);
			inline.WriteText("管理者: ");
			inline.WriteText(sectionDef.AdminstratorName);
			inline.WriteText(" ");
			WriteTextByBitmap(inline, 
				sectionDef.AdminstratorMailAddress, "連絡先");
		}
		
		/// <summary>
		/// Reader footer: links to this keyword's cover, full list and the site cover; then the
		/// contact details and the RSS link; then the powered-by line.
		/// </summary>
		public static void WriteNormalFooter(
			NhBlock block,
			FullKeyword keyword)
		{
			using(NhP p = block.CreateP())
			{
				using(NhA a = p.CreateA())
				{
					WriteHrefAttr(a, keyword, "default.modf");
					a.WriteText("このキーワードの表紙");
				}
				p.WriteText(" ");
				using(NhA a = p.CreateA())
				{
					WriteHrefAttr(a, keyword, "List.modf");
					a.WriteText("このキーワードのコンテンツ全リスト");
				}
				p.WriteText(" ");
				p.WriteAText("default.modf", "サイトの表紙");
			}
			using(NhP p = block.CreateP())
			{
				writeContact(p, keyword);
				p.WriteText(" ");
				using(NhA a = p.CreateA())
				{
					WriteHrefAttr(a, keyword, "rss.aspx");
					a.WriteText("このキーワードのRSS1.0形式の情報");
				}
			}
			writePoweredBy(block);
		}

		public static void WriteAdminFooter(
			NhBlock block,
			FullKeyword keyword)
		{
			using(NhP p = block.CreateP())
			{
				// Keyword-specific admin links appear only for a real, non-root keyword; the
				// site-level admin and logout links are always written.
				if(!keyword.IsNoKeyword() && !keyword.IsRootKeyword())
				{
					using(NhA a = p.CreateA())
					{
						WriteHrefAttr(a, keyword, "Admin.aspx");
						a.WriteText("このキーワードの管理ページ");
					}
					p.WriteText(" ");
				}
				p.WriteAText(
					"Admin.aspx",
					"最上位キーワードの管理ページ");
				p.WriteText(" ");
				p.WriteAText("AdminFn.aspx" + 
					"?fn=signout", "ログアウト");
			}
			using(NhP p = block.CreateP())
			{
				if(!keyword.IsNoKeyword() && !keyword.IsRootKeyword())
				{
					using(NhA a = p.CreateA())
					{
						WriteHrefAttr(a, keyword, "default.modf");
						a.WriteText("このキーワードの読者向け表紙");
					}
					p.WriteText(" ");
					using(NhA a = p.CreateA())
					{
						WriteHrefAttr(a, keyword, "List.modf");
						a.WriteText("このキーワードの読者向けコンテンツ全リスト");
					}
					p.WriteText(" ");
				}
				p.WriteAText("default.modf",
					"サイトの読者向け表紙");
			}
			using(NhP p = block.CreateP())
			{
				writeContact(p, keyword);
			}
			writePoweredBy(block);
		}

		/// <summary>
		/// Uses the section's short keyword as s= when it is not blank, otherwise the full encoded
		/// keyword as kw=. The value is URL-encoded either way. ShortKeyword must not be null,
		/// since Trim is called on it.
		/// </summary>
		public static string BuildKeywordParameter(
			FullKeyword keyword)
		{
			SectionDef sectionDef = 
				SectionDefManager.GetSectionDef(keyword);
			if(sectionDef.ShortKeyword.Trim().Length == 0)
			{
				return "kw=" + System.Web.HttpUtility.UrlEncode(
						keyword.EncodedKeyword);
			}
			else
			{
				return "s=" + System.Web.HttpUtility.UrlEncode(
						sectionDef.ShortKeyword);
			}
		}

		public static string BuildUrlToAdminMainPage(
			FullKeyword keyword)
		{
			// Admin page URL that always carries a keyword parameter, even for the root keyword,
			// unlike WriteHrefAttr.
			return "Admin.aspx" + "?"
				+ BuildKeywordParameter(keyword);
		}

		/// <summary>
		/// Passes fn=proc and the target id to the web procedure URL builder, plus forceToResendUrl
		/// only when it is non-empty.
		/// </summary>
		public static string BuildUrlToSendingTrackBackProcedure(
			WebProcedureItem webProcitem,
			ItemID targetItemID,
			string forceToResendUrl)
		{
			NameValueCollection additionalParameters = new NameValueCollection();
				additionalParameters.Add("fn", "proc");
				additionalParameters.Add("id", targetItemID.ID);
			if(forceToResendUrl != string.Empty)
			{
				additionalParameters.Add(
					"forceToResendUrl", forceToResendUrl);
			}

			return WebProcedure.BuildWebProcedureURL(
				webProcitem, 
				additionalParameters);

		}

		public static string BuildUrlToSendingTrackBackProcedure(
			WebProcedureItem webProcitem,
			ItemID targetItemID)
		{
			return BuildUrlToSendingTrackBackProcedure(webProcitem,
				targetItemID, string.Empty);
		}
		
		/// <summary>
		/// Writes a trackback summary table: a header row with the date, subject and "From: site",
		/// then a body row with the shortened text.
		/// </summary>
		public static void WriteTrackBackInfoForUser(
			NhBlock block,
			DateTime date,
			string subject,
			string body,
			string siteName,
			string url)
		{
			using(NhTable table = block.CreateTable())
			{
				table.WriteClassAttr("tbentry");
				using(NhTr tr = table.CreateTr())
				{
					using(NhTdBlock td = tr.CreateTdBlock())
					{
						td.WriteClassAttr("intable");
						using(NhTable table2 =  td.CreateTable())
						{
							table2.WriteClassAttr("tbIntableWithBorder");
							using(NhTr tr1 = table2.CreateTr())
							{
								using(NhTdInline td1 = tr1.CreateTdInline())
								{
									td1.WriteClassAttr("tbdate");
									td1.WriteText(
										date.ToString("yyyy年MM月dd日"));
								}
								using(NhTdInline td2 = tr1.CreateTdInline())
								{
									td2.WriteClassAttr("tb");
									td2.WriteText(subject);
								}
								using(NhTdInline td3 = tr1.CreateTdInline())
								{
									td3.WriteClassAttr("tbfrom");
									using(NhSpan span4 = td3.CreateSpan())
									{
										span4.WriteClassAttr("tbfrom");
										span4.WriteText("From: ");
									}
									td3.WriteText(siteName);
								}
							}
						}
					}
				}
				using(NhTr tr = table.CreateTr())
				{
					using(NhTdBlock td = tr.CreateTdBlock())
					{
						td.WriteClassAttr("tbbody");
						using(NhDiv divbody = td.CreateDiv())
						{
							string b = body;
							// A body of 255 characters or more is cut to 252 characters plus
							// "...", 255 in total. Example: 300 characters become 252 + "...".
							if(b.Length >= 255)
							{
								b = b.Substring(0, 252) + "...";
							}
							StringReader sr = new StringReader(b);
							ArrayList list = new ArrayList();
							for(;;)
							{
								string line = sr.ReadLine();
								if(line == null)
								{
									break;
								}
								list.Add(line);
							}

							for(int i = 0; i < list.Count; i++)
							{
								using(NhP p1 = divbody.CreateP())
								{
									p1.WriteText((string)list[i]);
									// Only the last line gets the continue-reading link; an empty
									// body writes no paragraphs and therefore no link.
									if(i == list.Count - 1)
									{
										p1.WriteText(" ");
										p1.WriteAText(url, "続きを読む");
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Appends the inner text of every element with this local name in the service namespace.
		/// The ", " separator depends only on sb already holding text, so it also joins values
		/// across calls and across ASINs.
		/// </summary>
		private static void appendAdditionalItems(
			StringBuilder sb,
			PeruAsinItem peruItem, 
			string elementName)
		{
			foreach (XmlNode node in 
				peruItem.PeruDocument.GetElementsByTagName(
				elementName, "http://webservices.amazon.com/AWSECommerceService/2011-08-01"))
			{
				if(sb.Length > 0)
				{
					sb.Append(", ");
				}
				sb.AppendFormat("{0}", node.InnerText);
			}
		}

		/// <summary>
		/// For each representative ID, reads the cached document and appends its titles, authors
		/// and publishers in that order. It returns an empty string when there are no IDs, and also
		/// as soon as any lookup throws or yields an error item.
		/// </summary>
		public static string GetAdditionalTitle(
			Item item,
			string peruAssociateID,
			SectionDef def)
		{
			if(item.ChileRepresentIDs.Count == 0){
				return "";
			}
			StringBuilder result = new StringBuilder();
			foreach(string asin in item.ChileRepresentIDs)
			{
				PeruAsinItem peruItem;
				try
				{
					peruItem = peruAsinItemCache.GetAsinItem(
						asin, DateTime.Now,
						def, peruAssociateID);
				}
				catch(Exception e)
				{
					result.AppendFormat(
						"[ASIN情報が取得できません:{0} {1}]", asin,
						e.Message);
					return "";
				}
				if(peruItem.IsError)
				{
					result.AppendFormat("[ASIN情報が取得できません:{0}]",
						asin);
					return "";
				}
				appendAdditionalItems(result, peruItem, "Title");
				appendAdditionalItems(result, peruItem, "Author");
				appendAdditionalItems(result, peruItem, "Publisher");
			}
			return result.ToString();
		}

		/// <summary>
		/// The comma goes in only when both parts are non-empty. Example: ("A", "B") gives "A, B",
		/// and ("", "B") gives "B".
		/// </summary>
		public static string BuildSubject(
			string subject,
			string additionalSubject)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(subject);
			if(subject.Length > 0 && additionalSubject.Length > 0)
			{
				builder.Append(", ");
			}
			if(additionalSubject.Length > 0)
			{
				builder.Append(additionalSubject);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Returns a shallow copy of baseList with "asin-"-prefixed entries appended for the
		/// direct, embedded and representative IDs, in that order. baseList itself is unchanged,
		/// and duplicates are kept.
		/// </summary>
		public static ArrayList CreateCategoryFullList(
			Item item,
			ArrayList baseList)
		{
			ArrayList result = (ArrayList)baseList.Clone();
			foreach(string asin in item.ChileDirectIDs)
			{
				result.Add("asin-" + asin);
			}
			foreach(string asin in item.ChileEmbeddedIDs)
			{
				result.Add("asin-" + asin);
			}
			foreach(string asin in item.ChileRepresentIDs)
			{
				result.Add("asin-" + asin);
			}
			return result;
		}
	}
	
}
