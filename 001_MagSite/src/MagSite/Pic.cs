/*
 * Serves an HTML page that shows one attached picture of a content item, chosen by the id and
 * number query parameters. Page_Load loads the item, picks the attached file whose Number matches,
 * and writes a document through MyOutputDocument. The document holds a heading with the file name,
 * the image, a back link with a size menu, a horizontal rule and the section footer.
 */
using System;
using NestedHtmlWriter;
using MagSiteLib;

namespace MagSite
{
	public class Pic : System.Web.UI.Page
	{

		#region Webフォーム デザイナで生成されたコード
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: この呼び出しは ASP.NET Web フォーム デザイナで必要です。
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion

		protected void Page_Load(object sender, EventArgs e)
		{
			int number = URIQueryParser.ParseNumber(Request.Params);
			Item current = GeneralContentsHandler.GetItem(URIQueryParser.ParseID(Request.Params));

			Item.AttachedFile file = null;
			// A linear search where the first file with the requested number wins. If nothing
			// matches, the page throws before any HTML is written.
			foreach(Item.AttachedFile f in current.AttachedFiles)
				if(f.Number == number)
				{
					file = f;
					break;
				}
			if(file == null)
				throw new ApplicationException("指定番号[" + number.ToString() + "]の添付ファイルが見つかりません。");

			SectionDef section = SectionDefManager.GetSectionDef(current.Keyword);

			using(NestedHtmlWriter.NhQuickDocument doc = new MyOutputDocument(Response.Output, file.Name, current.Keyword))
			{

				doc.B.WriteHxText(1, file.Name);

				using(NhP p = doc.B.CreateP())
				{
					using(NhImg img = p.CreateImg())
					{
						int width = URIQueryParser.ParseWidth(Request.Params);
						// When the requested width equals the picture's own width, 0 is passed to
						// CreateAttachedFileURI instead. For an 800-pixel-wide file, width=800
						// becomes 0.
						if(width == file.PixelSize.Width)
							width = 0;
						img.WriteClassAttr("attachedPicture");
						img.WriteAttribute("src", WriteLib.CreateAttachedFileURI(current.ItemID, file.FileName, width));
						img.WriteAttribute("alt", file.Name);
					}
				}
				using(NhP p = doc.B.CreateP())
				{
					string url_str = string.Empty;
					// A non-empty ret parameter takes priority over the link derived from the
					// item's ID.
					if(URIQueryParser.ParseRet(Request.Params).Length > 0)
					{
						url_str = URIQueryParser.ParseRet(Request.Params);
					}else if(current.ItemID.IsNormalItemID() || current.ItemID.IsAboutKeywordItemID() || current.ItemID.IsCommonNoticeItemID())
					{
						url_str = "Content.modf?id=" + current.ItemID;
					}

					// The back link is written only when the target contains no '/', '<' or ':',
					// so "Content.modf?id=5" is shown but anything with a scheme or a path is not.
					// url_str still reaches the size menu either way.
					if((url_str != string.Empty) && (url_str.IndexOf('/') < 0) && (url_str.IndexOf('<') < 0) && (url_str.IndexOf(':') < 0))
					{
						p.WriteText("[");
						p.WriteAText(url_str, "戻る");
						p.WriteText("]");
					}
					WriteLib.CreatePictureSizeMenuItem(p, current.ItemID, file, url_str);
				}
				WriteLib.WriteHorizontalLine(doc.B);

				WriteLib.WriteNormalFooter(doc.B, current.Keyword);
			}
		}
	}
}
