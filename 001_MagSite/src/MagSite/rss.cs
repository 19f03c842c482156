/*
 * Produces an RSS 1.0 (RDF) feed of up to 15 item IDs under the keyword from the query,
 * sub-keywords included. For a non-root keyword, the channel title adds the last keyword segment
 * to the section title, and the channel date comes from the latest item ID. The sorted IDs are
 * walked from the end twice: first to list resources in the channel's rdf:Seq, then to write each
 * item with title, link, description and dates.
 */
using System;
using System.Linq;
using System.Xml;
using MagSiteLib;

namespace MagSite
{
	/// <summary>
	/// rss の概要の説明です。
	/// </summary>
	public class rss : System.Web.UI.Page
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

		private const string rss10ns = "http://purl.org/rss/1.0/";
		private const string rdfns = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
		private const string dcns = "http://purl.org/dc/elements/1.1/";

		protected void Page_Load(object sender, System.EventArgs e)
		{
			FullKeyword keyword = URIQueryParser.ParseKeyword(Request.Params);
			SectionDef section = SectionDefManager.GetSectionDef(keyword);

			string section_title = section.Title;
			string category_title = "";
			string title = section_title;
			if(!keyword.IsRootKeyword())
			{
				// Only the last segment is shown, so segments {A, B} give "<section title> 【B】".
				category_title = keyword.Keywords[keyword.Keywords.Length - 1];
				title = section_title + " 【" + category_title + "】";
			}
        
			//出力
			Response.ContentType = "application/xml";
	        Response.ContentEncoding = System.Text.Encoding.UTF8;
			XmlTextWriter writer = new XmlTextWriter(Response.OutputStream,System.Text.Encoding.UTF8);
			try
			{
				// ドキュメント開始
				writer.WriteStartDocument();
				writer.Formatting = Formatting.Indented;
          
				// RDF要素開始
				writer.WriteStartElement("rdf","RDF",rdfns);
				// The root element declares the RSS 1.0 default namespace, the dc prefix and
				// xml:lang, so the elements below need no declarations of their own.
				writer.WriteAttributeString("xmlns",null,rss10ns);
				writer.WriteAttributeString("xmlns","dc",null,dcns);
				writer.WriteAttributeString("xml","lang",null,"ja");
				writer.WriteStartElement("channel",rss10ns);
				writer.WriteAttributeString("about",rdfns,Request.Url.AbsoluteUri);

				//channelの内容を記述
				writer.WriteElementString("title",rss10ns,title + " Update Information");
				string about_link;
				// The root keyword links to default.modf without a keyword parameter.
				if(keyword.IsRootKeyword())
				{
					about_link = WriteLib.CreateMyUri(Request.Url, "default.modf", "");
				}else
				{
					about_link = WriteLib.CreateMyUri(Request.Url, "default.modf", WriteLib.BuildKeywordParameter(keyword));
				}
				writer.WriteElementString("link",rss10ns,about_link);
				writer.WriteElementString("title",dcns,title);
				writer.WriteElementString("creator",dcns,section.AdminstratorName);
				ItemID itemID = General.GetLatestItemID(keyword);
				// When IsNoItem is true, the channel is written without a dc:date.
				if(!itemID.IsNoItem())
				{
					DateTime last = itemID.GetDateTime();
					writer.WriteElementString("date",dcns,
						RssUtility.FormatRssDate(last));
				}
				writer.WriteElementString("language",dcns,"ja");
				writer.WriteElementString("description",rss10ns,
					"このRSSデータは、指定キーワード下の最近の更新15コンテンツです。");
          
				// <items>要素開始
				writer.WriteStartElement("items",rss10ns);
				writer.WriteStartElement("Seq",rdfns);

				ItemID [] itemIDs = 
					ContentFileAccessLayer.EnumetateItemIDsIncludingSubKeywords(keyword)
					.Select(c => c.ID).ToArray();
				// Both loops walk this ascending array from its end, taking the 15 largest IDs.
				// With 20 IDs, j runs from 19 down to 5; with 7 IDs, the j < 0 check stops after
				// 7.
				Array.Sort(itemIDs);
				for(int i = 0, j = itemIDs.Length-1; i < 15; i++, j--)
				{
					if (j < 0) break;
					string uri = WriteLib.BuildContentAbsoluteUrl(Request.Url,
						itemIDs[j]);
					writer.WriteStartElement("li",rdfns);
					writer.WriteAttributeString("rdf","resource",rdfns,uri);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndElement(); // </channel>

				// This loop must mirror the first one exactly, so that each rdf:li resource has an
				// item whose rdf:about is the same URI.
				for(int i = 0, j = itemIDs.Length-1; i < 15; i++, j--)
				{
					if (j < 0) break;
					string uri = WriteLib.BuildContentAbsoluteUrl(Request.Url,
						itemIDs[j]);
					writer.WriteStartElement("item",rss10ns);
					writer.WriteAttributeString("rdf","about",rdfns,uri);
          
					Item item = ContentFileAccessLayer.GetItem(itemIDs[j]);
					string last_category = item.Keyword.Keywords[item.Keyword.Keywords.Length - 1];
					// The description joins the full keyword text and the item's digest text with
					// CRLF line breaks.
					string full_desc = "キーワード: " + WriteLib.KeywordToHumanReadableString(item.Keyword)
						+ "\r\n本文先頭:\r\n" + item.GetDigestText();
          
					writer.WriteElementString("title",rss10ns,item.SubjectFull);
					writer.WriteElementString("link",rss10ns,uri);
					writer.WriteElementString("description",rss10ns,full_desc);
					writer.WriteElementString("date",dcns,
						RssUtility.FormatRssDate(itemIDs[j].GetDateTime()));
					writer.WriteElementString("subject",dcns,
						WriteLib.KeywordToShortHumanReadableString(item.Keyword));

					writer.WriteEndElement();
				}
				writer.WriteEndElement(); // </rdf:RDF>
        
				writer.WriteEndDocument();
			}finally
			{
				writer.Flush();
			}
		}
	}
}
