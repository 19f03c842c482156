/*
 * Exercises the pages readers see, through the shared SiteFixture: the cover, article pages and
 * their access counts, keyword lists, redirects from old .aspx names, pictures and their resized
 * copies, and Amazon product titles. It also covers RSS and the site map, receiving TrackBack
 * pings and the message form to the author. Most tests publish an article with a distinct date
 * first, so its ID is known and other tests' articles don't interfere. The mail test reads the
 * delivered message back from the maildir under the fixture's data root.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using MimeKit;
using Xunit;

namespace MagSite.Tests
{
	[Collection("site")]
	public class ReadingTests
	{
		private readonly SiteFixture site;
		public ReadingTests(SiteFixture site) { this.site = site; }

		/// <summary>
		/// TrackBack pings are posted as UTF-8 form bodies.
		/// </summary>
		static byte[] form(string s) { return Encoding.UTF8.GetBytes(s); }

		[Fact]
		public void CoverPageListsAPublishedArticle()
		{
			string id = site.Publish("表紙に載る記事", "表紙の本文", new DateTime(2025, 1, 2, 3, 4, 5));
			var cover = site.Get("default.modf");
			Assert.Equal(200, cover.Status);
			Assert.Contains("<a href=\"Content.modf?id=" + id + "\">表紙に載る記事</a>", cover.Body);
		}

		[Fact]
		public void ArticlePageShowsItsBodyAndCountsAnAccess()
		{
			// long enough for ModulaF's Divider, which appends the main modules after the others
			string line = "二行目の本文" + new string('長', 1500);
			string id = site.Publish("数える記事", "一行目の本文\n" + line, new DateTime(2025, 2, 3, 4, 5, 6));
			var first = site.Get("Content.modf?id=" + id);
			Assert.Contains("<title>数える記事", first.Body);
			Assert.Contains("<p>一行目の本文</p>", first.Body);
			// The long second line stays one paragraph and is placed before the foot module.
			Assert.Contains("<p>" + line + "</p>", first.Body);
			Assert.True(first.Body.IndexOf(line) < first.Body.IndexOf("class=\"module foot\""));
			// Each view adds one to the running total, so the second request shows 2.
			Assert.Contains("累計 1", first.Body);
			Assert.Contains("累計 2", site.Get("Content.modf?id=" + id).Body);
		}

		[Fact]
		public void KeywordListAndAllKeywordsPage()
		{
			string id = site.Publish("一覧の記事", "本文", new DateTime(2025, 3, 4, 5, 6, 7));
			Assert.Contains("<a href=\"Content.modf?id=" + id + "\">一覧の記事</a>", site.Get("List.modf").Body);
			var all = site.Get("AllKeywords.modf");
			Assert.Equal(200, all.Status);
			Assert.Contains("すべてのキーワード", all.Body);
			Assert.Contains("▲", all.Body);

			// two sibling keywords one level down, each with an article: both are listed
			string parent = "%E2%96%B2~allkw";
			site.GetAsMaster("AdminFn.aspx?fn=addkw&kw=" + HttpUtility.UrlEncode("%E2%96%B2") + "&new=allkw&sk=allkw");
			site.GetAsMaster("AdminFn.aspx?fn=addkw&kw=" + HttpUtility.UrlEncode(parent) + "&new=allkwA&sk=allkwa");
			site.GetAsMaster("AdminFn.aspx?fn=addkw&kw=" + HttpUtility.UrlEncode(parent) + "&new=allkwB&sk=allkwb");
			// Each article is published under one of the two siblings, so both show up on the
			// all-keywords page by short name.
			site.Publish("兄の記事", "本文", new DateTime(2025, 3, 5, 1, 1, 1), "?kw=" + HttpUtility.UrlEncode(parent + "~allkwA"));
			site.Publish("弟の記事", "本文", new DateTime(2025, 3, 6, 1, 1, 1), "?kw=" + HttpUtility.UrlEncode(parent + "~allkwB"));
			all = site.Get("AllKeywords.modf");
			Assert.Contains("default.modf?s=allkwa", all.Body);
			Assert.Contains("default.modf?s=allkwb", all.Body);
		}

		[Fact]
		public void AspxPagesRedirectToModf()
		{
			// Each old .aspx page redirects to its .modf name and keeps the query string.
			foreach (string page in new[] { "Content", "default", "List" }) {
				var r = site.Get(page + ".aspx?id=1");
				Assert.Equal(302, r.Status);
				Assert.EndsWith("/" + page + ".modf?id=1", r.Headers["Location"]);
			}
		}

		[Fact]
		public void PicShowsAnUploadedPicture()
		{
			string draft = site.NewDraft();
			byte[] png;
			// Builds a 400×300 PNG in memory to upload as the attachment.
			using (Bitmap b = new Bitmap(400, 300))
			using (MemoryStream ms = new MemoryStream()) {
				b.Save(ms, ImageFormat.Png);
				png = ms.ToArray();
			}
			var page = site.GetAsMaster(draft);
			var uploaded = site.PostBack(draft, page, new Dictionary<string, string> { { "TextBoxFileTitle", "写真" } }, "ButtonSendFile",
				fileField: "FileUpload", fileName: "photo.png", fileData: png);
			Assert.Contains("1: 写真 (photo.png)", uploaded.Body);
			// Publishing with date fields 2025-4-5 06:07:08 makes the article ID 20250405060708
			// used below.
			var published = site.PostBack(draft, uploaded, new Dictionary<string, string> {
				{ "TextBoxTitle", "写真の記事" }, { "TextBoxBody", "写真つき" }, { "DropDownListBodyType", "PlaneText" },
				{ "TextBoxYear", "2025" }, { "TextBoxMonth", "4" }, { "TextBoxDay", "5" }, { "TextBoxHour", "6" }, { "TextBoxMinute", "7" }, { "TextBoxSecond", "8" } }, "ButtonWrite");
			Assert.Equal(302, published.Status);

			// The picture page for attachment 1 points at the stored file, which is served as
			// image/png. The resize path with 320 in it also answers 200.
			var pic = site.Get("Pic.aspx?id=20250405060708&n=1");
			Assert.Equal(200, pic.Status);
			Assert.Contains("src=\"data/attach/20250405060708/photo.png\"", pic.Body);
			var image = site.Get("data/attach/20250405060708/photo.png");
			Assert.Equal(200, image.Status);
			Assert.Equal("image/png", image.Headers["Content-Type"]);
			Assert.Equal(200, site.Get("data/resize/20250405060708/320/photo.png").Status);
			Assert.Contains("Pic.aspx?id=20250405060708&amp;n=1", site.Get("Content.modf?id=20250405060708").Body);
		}

		[Fact]
		public void ArticleWithAnAmazonCodeShowsTheProductTitleAndAnUnknownCodeItsPage()
		{
			string known = site.Publish("商品の記事", "$$asin B00ABCDEFG", new DateTime(2025, 9, 1, 1, 1, 1), bodyType: "MagML");
			var page = site.Get("Content.modf?id=" + known);
			Assert.Equal(200, page.Status);
			Assert.Contains(">交響曲第9番 [CD]</a>", page.Body);

			// A code that has no product data still renders the article with status 200.
			string unknown = site.Publish("知らない商品の記事", "$$asin B00ZZZZZZZ", new DateTime(2025, 9, 2, 1, 1, 1), bodyType: "MagML");
			page = site.Get("Content.modf?id=" + unknown);
			Assert.Equal(200, page.Status);
			Assert.Contains("<title>知らない商品の記事", page.Body);
		}

		[Fact]
		public void RssAndSiteMapNameTheArticle()
		{
			string id = site.Publish("配信される記事", "本文", new DateTime(2025, 5, 6, 7, 8, 9));
			var rss = site.Get("rss.aspx");
			Assert.Equal(200, rss.Status);
			Assert.Contains("配信される記事", rss.Body);
			Assert.Contains("Content.modf?id=" + id, rss.Body);
			Assert.Contains("Content.modf?id=" + id, site.Get("SiteMap.aspx").Body);
		}

		[Fact]
		public void TrackBackPingIsAcceptedAndShownAndUnknownIdRefused()
		{
			string id = site.Publish("受ける記事", "本文", new DateTime(2025, 6, 7, 8, 9, 10));
			// The ping's url is escaped as a form value because it has its own query string.
			string ping = "title=Ping&excerpt=Hello&blog_name=Other&url=" + Uri.EscapeDataString(site.BaseUrl + "Content.modf?id=" + id);
			var accepted = site.Send("POST", "tb.aspx/" + id, "application/x-www-form-urlencoded", form(ping));
			// An accepted ping answers error 0, and the article then shows the title as a link,
			// then the blog name and the excerpt.
			Assert.Contains("<error>0</error>", accepted.Body);
			Assert.Contains("Ping</a> (Other) Hello", site.Get("Content.modf?id=" + id).Body);

			// an unknown ID is refused before the linking page is read
			var refused = site.Send("POST", "tb.aspx/20990101000000", "application/x-www-form-urlencoded",
				form("title=Ping&excerpt=Hello&blog_name=Other&url=" + Uri.EscapeDataString(site.BaseUrl + "List.modf")));
			Assert.Contains("<error>1</error>", refused.Body);
			Assert.Contains("ID: [20990101000000]は存在しません。", refused.Body);
			// A GET on tb.aspx is answered with error 1.
			Assert.Contains("<error>1</error>", site.Get("tb.aspx/" + id).Body);
		}

		[Fact]
		public void ToAuthorSendsTheMessageAndNeedsTheReferer()
		{
			var def = site.GetAsMaster("AdminEditDef.aspx");
			// Points the site's mail at an SMTP server on the local host, port 25, and sets the
			// administrator's address as the recipient.
			Assert.Equal(302, site.PostBack("AdminEditDef.aspx", def, new Dictionary<string, string> {
				{ "TextBoxAdminstratorMailAddress", "editor@example.test" }, { "TextBoxSmtpServerHostName", "127.0.0.1" },
				{ "TextBoxSmtpServerPortNumber", "25" } }, "ButtonSubmit").Status);
			string id = site.Publish("手紙の記事", "本文", new DateTime(2025, 7, 8, 9, 10, 11));

			// Without a Referer from the article, the page asks the reader to come from the
			// content page and leaves out the form.
			var refused = site.Get("toauthor.aspx?id=" + id);
			Assert.Contains("コンテンツ本体のページ", refused.Body);
			Assert.DoesNotContain("TextBoxA03", refused.Body);

			string referer = site.BaseUrl + "Content.modf?id=" + id;
			var page = site.Send("GET", "toauthor.aspx?id=" + id, null, null, referer: referer);
			Assert.Contains("TextBoxA03", page.Body);
			// The Referer must be sent again on the postback for the message to be accepted.
			var sent = site.PostBack("toauthor.aspx?id=" + id, page, new Dictionary<string, string> {
				{ "TextBoxA01", "Taro" }, { "TextBoxA02", "taro@example.test" }, { "TextBoxA03", "Thank you for the article" } }, "ButtonB01", referer: referer);
			Assert.Contains("メッセージの送信を完了しました。", sent.Body);

			string maildir = Path.Combine(site.DataRoot, "maildir", "new");
			MimeMessage mail = null;
			// Delivery can lag behind the reply, so the maildir is polled up to 50 times at 200 ms
			// until a message with the text appears.
			for (int i = 0; i < 50 && mail == null; i++) {
				mail = Directory.GetFiles(maildir).Select(f => MimeMessage.Load(f)).FirstOrDefault(m => m.TextBody.Contains("Thank you for the article"));
				if (mail == null) System.Threading.Thread.Sleep(200);
			}
			Assert.NotNull(mail);
			// The message goes to exactly one recipient, the administrator address saved above.
			Assert.Equal("editor@example.test", mail.To.Mailboxes.Single().Address);
			Assert.Contains("Taro", mail.TextBody);
		}
	}
}
