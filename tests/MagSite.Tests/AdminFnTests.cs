/*
 * Drives the site's AdminFn.aspx functions over HTTP through the shared SiteFixture: adding and
 * deleting keywords, moving and deleting articles, changing the master and writer IDs, rebuilding
 * category indexes and sending a TrackBack ping. The fn helper puts the function name and its
 * parameters after "fn=" and signs in as the master unless other credentials are given. Most
 * destructive functions are reached in two steps, a "...conf" page and then the action itself.
 * Each test checks the link on the confirmation page, then calls the action directly. Every test
 * class in the "site" collection shares one running site, so each test uses its own keyword names
 * and article dates.
 */
using System;
using System.Web;
using Xunit;

namespace MagSite.Tests
{
	[Collection("site")]
	public class AdminFnTests
	{
		private readonly SiteFixture site;
		public AdminFnTests(SiteFixture site) { this.site = site; }

		/// <summary>
		/// The root keyword's encoded form, with each percent sign escaped again as %25, so the
		/// query value decodes to the encoded keyword and not to the keyword itself.
		/// </summary>
		const string root = "%25E2%2596%25B2";

		/// <summary>
		/// Builds the encoded form of a child of the root keyword by appending "~" and the name to
		/// the root's encoded form, then URL-encodes the whole for use as a query value, as root is
		/// escaped.
		/// </summary>
		static string kw(string name)
		{
			return HttpUtility.UrlEncode("%E2%96%B2~" + name);
		}

		/// <summary>
		/// Writer credentials are passed only where a test checks that a non-master is refused or
		/// that a renamed ID works.
		/// </summary>
		SiteFixture.Response fn(string query, string user = SiteFixture.Master, string password = SiteFixture.MasterPassword)
		{
			return site.Get("AdminFn.aspx?fn=" + query, user, password);
		}

		[Fact]
		public void AddRefuseDuplicateShortNameAndDeleteAKeyword()
		{
			// The second addkw reuses short name "kwa" with a different long name and is refused,
			// so short names must be unique across keywords. The short name then resolves on the
			// cover page with status 200.
			Assert.Contains("を追加しました。", fn("addkw&kw=" + root + "&new=kwA&sk=kwa").Body);
			Assert.Contains("短い名前「kwa」は既に使われています。", fn("addkw&kw=" + root + "&new=kwB&sk=kwa").Body);
			Assert.Equal(200, site.Get("default.modf?s=kwa").Status);

			// The confirmation page carries the HTML-escaped delkw link, which is why "&amp;" is
			// matched.
			var confirm = fn("delkwconf&s=kwa");
			Assert.Contains("AdminFn.aspx?fn=delkw&amp;kw=", confirm.Body);
			Assert.Contains("を削除しました。", fn("delkw&kw=" + kw("kwA")).Body);
			// After deletion the keyword's name is gone from the master's admin list.
			Assert.DoesNotContain("kwA", site.GetAsMaster("Admin.aspx").Body);
		}

		[Fact]
		public void MoveAndDeleteArticles()
		{
			// Without "to", kwrep answers with links that offer the move targets for the article;
			// with "to" it moves the article and reports the count.
			fn("addkw&kw=" + root + "&new=moveTo&sk=moveto");
			string id = site.Publish("動かす記事", "本文", new DateTime(2023, 1, 1, 1, 1, 1));
			Assert.Contains("fn=kwrep&amp;id=" + id + "&amp;to=", fn("kwrep&id=" + id).Body);
			Assert.Contains("1件のコンテンツを", fn("kwrep&id=" + id + "&to=" + kw("moveTo")).Body);
			// The moved article is now listed under the target keyword's short name.
			Assert.Contains("Content.modf?id=" + id, site.Get("List.modf?s=moveto").Body);

			Assert.Contains("fn=delcont&amp;id=" + id, fn("delcontconf&id=" + id).Body);
			Assert.Contains("を削除しました。", fn("delcont&id=" + id).Body);
			Assert.DoesNotContain("Content.modf?id=" + id, site.Get("List.modf?s=moveto").Body);
		}

		[Fact]
		public void MasterAndWriterIDs()
		{
			// A writer asking for the master ID change gets status 500, not the confirmation page.
			Assert.Equal(500, fn("changemasteridconf&new=writer1", SiteFixture.Writer, SiteFixture.WriterPassword).Status);
			Assert.Contains("fn=changemasterid&amp;new=writer1", fn("changemasteridconf&new=writer1").Body);
			// Once the master ID is renamed to writer1, the old master account is refused (500).
			// The writer account then renames it back to "Administrator" so the other tests can
			// keep signing in as master.
			Assert.Contains("マスターIDを「writer1」に変更しました。", fn("changemasterid&new=writer1").Body);
			Assert.Equal(500, site.GetAsMaster("Admin.aspx").Status);
			Assert.Contains("マスターIDを「Administrator」に変更しました。", fn("changemasterid&new=Administrator", SiteFixture.Writer, SiteFixture.WriterPassword).Body);

			fn("addkw&kw=" + root + "&new=writers&sk=writers");
			// The writer is refused on the keyword's admin page until added as a general ID, and
			// is refused again after being removed.
			Assert.Equal(500, site.Get("Admin.aspx?s=writers", SiteFixture.Writer, SiteFixture.WriterPassword).Status);
			Assert.Contains("を追加しました。", fn("addgeneralid&kw=" + kw("writers") + "&new=writer1").Body);
			Assert.Equal(200, site.Get("Admin.aspx?s=writers", SiteFixture.Writer, SiteFixture.WriterPassword).Status);
			Assert.Contains("fn=delgeneralid&amp;kw=", fn("delgeneralidconf&s=writers&generalid=writer1").Body);
			Assert.Contains("を削除しました。", fn("delgeneralid&s=writers&generalid=writer1").Body);
			Assert.Equal(500, site.Get("Admin.aspx?s=writers", SiteFixture.Writer, SiteFixture.WriterPassword).Status);
		}

		[Fact]
		public void RebuildTheCategories()
		{
			// with a ValueCommerce site ID the book's shop link comes from it and its title from openBD,
			// so the page never asks Amazon, whose secret is withheld
			var def = site.GetAsMaster("AdminEditDef.aspx");
			site.PostBack("AdminEditDef.aspx", def, new System.Collections.Generic.Dictionary<string, string> { { "TextBoxValueCommerceSiteId", "site1" } }, "ButtonSubmit");
			string id = site.Publish("分類の記事", "$$asin 4101010013", new DateTime(2023, 2, 2, 2, 2, 2), bodyType: "MagML");
			// The index file for the book's category is deleted first, so the assertion after
			// reCreateCat proves the rebuild wrote it again and that it names the article.
			string index = System.IO.Path.Combine(site.DataRoot, "category", "asin-4101010013.xml");
			System.IO.File.Delete(index);
			Assert.Contains("件のカテゴリの索引を作り直しました。", fn("reCreateCat").Body);
			Assert.Contains(id, System.IO.File.ReadAllText(index));
		}

		[Fact]
		public void SendATrackBackPingToAnotherArticle()
		{
			string target = site.Publish("受信側", "本文", new DateTime(2023, 3, 3, 3, 3, 3));
			string draft = site.NewDraft();
			// The draft names the target's tb.aspx URL as a waiting TrackBack. Its date fields
			// 2023-4-4 04:04:04 make the published ID 20230404040404, which the redirect to the
			// tbwait page carries.
			var sent = site.PostBack(draft, site.GetAsMaster(draft), new System.Collections.Generic.Dictionary<string, string> {
				{ "TextBoxTitle", "送信側" }, { "TextBoxBody", "$$ref " + target + " 受信側へ" }, { "DropDownListBodyType", "MagML" },
				{ "TextBoxWaitingTrackBacks", site.BaseUrl + "tb.aspx/" + target },
				{ "TextBoxYear", "2023" }, { "TextBoxMonth", "4" }, { "TextBoxDay", "4" }, { "TextBoxHour", "4" }, { "TextBoxMinute", "4" }, { "TextBoxSecond", "4" } }, "ButtonWrite");
			Assert.Equal(302, sent.Status);
			Assert.Contains("AdminFn.aspx?fn=tbwait&id=20230404040404", sent.Headers["Location"]);

			var wait = site.GetAsMaster("AdminFn.aspx?fn=tbwait&id=20230404040404");
			// The proc link on the tbwait page is HTML-escaped, so it is decoded before being
			// requested.
			string proc = HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(wait.Body, "href=\"(AdminFn.aspx\\?fn=proc[^\"]*)\"").Groups[1].Value);
			Assert.Contains("TrackBack ping送信中", site.GetAsMaster("AdminFn.aspx?fn=proc&id=20230404040404").Body);
			var notify = site.GetAsMaster(proc);
			Assert.Contains("TrackBack ping送信中", notify.Body);
			// The sending page continues through its REFRESH header; the text after "URL=" is the
			// next request, which ends in a redirect.
			string refresh = notify.Headers["REFRESH"];
			var result = site.GetAsMaster(refresh.Substring(refresh.IndexOf("URL=") + 4));
			Assert.Equal(302, result.Status);
			Assert.Contains("送信側", site.Get("Content.modf?id=" + target).Body);
			Assert.Contains("送信側", fn("tblist&id=" + target).Body);
			// The redirect's Location is root-relative, so its leading slash is trimmed before the
			// fixture requests it.
			Assert.Contains("送信対象リストの全てのTrackBack URLへの送信を完了しました。", site.GetAsMaster(result.Headers["Location"].TrimStart('/')).Body);
		}
	}
}
