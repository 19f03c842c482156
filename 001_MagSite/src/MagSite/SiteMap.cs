/*
 * Writes a sitemaps.org urlset XML document with one entry per normal content item under the root
 * keyword, sub-keywords included. Each entry gives the absolute content URL, the UTC last-write
 * time of the item's content file as lastmod, and a fixed monthly changefreq.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using MagSiteLib;

namespace MagSite
{
	/// <summary>
	/// SiteMap の概要の説明です。
	/// </summary>
	public class SiteMap : System.Web.UI.Page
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

		private const string sitemapNS = "http://www.sitemaps.org/schemas/sitemap/0.9";



		public static DateTime GetItemLastUpdatedDateTime(ItemID itemID)
		{
			return DateTime.MinValue;
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
        
			//出力
			Response.ContentType = "application/xml";
	        Response.ContentEncoding = System.Text.Encoding.UTF8;
			XmlTextWriter writer = new XmlTextWriter(Response.OutputStream,System.Text.Encoding.UTF8);
			try
			{
				// ドキュメント開始
				writer.WriteStartDocument();
				writer.Formatting = Formatting.Indented;
          
				// siteMap要素開始
				writer.WriteStartElement("urlset",sitemapNS);

				foreach(var itemID in ContentFileAccessLayer.EnumetateItemIDsIncludingSubKeywords(FullKeyword.RootKeyword).Select(c => c.ID))
				{
					// Item IDs of any other kind produced by the enumeration get no entry.
					if(!itemID.IsNormalItemID())
						continue;

					// URL開始タグ出力
					writer.WriteStartElement("url",sitemapNS);
					// 位置URL
					writer.WriteElementString("loc",sitemapNS,
						WriteLib.BuildContentAbsoluteUrl(Request.Url, itemID));
					var file_name = FileLayout.GetContentFileName(itemID, ContentFileAccessLayer.GetFullKeywordFromItemId(itemID));
					// The date comes from the file system rather than the item ID, so editing a
					// content file moves its lastmod.
					DateTime modify_date = System.IO.File.GetLastWriteTimeUtc(file_name);
					writer.WriteElementString("lastmod",sitemapNS,
                        RssUtility.FormatRssDate(modify_date));
					// Written with no namespace argument, so the element gets no declaration of
					// its own and inherits the default namespace declared on urlset.
					writer.WriteElementString("changefreq","monthly");

					writer.WriteEndElement();
				}
				writer.WriteEndElement();
        
				writer.WriteEndDocument();
			}finally
			{
				// Flushing in finally sends whatever was buffered to the response even if an
				// exception interrupts the list.
				writer.Flush();
			}
		}
	}
}
