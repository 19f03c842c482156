/*
 * Exercises the administration pages over HTTP through the shared SiteFixture. It covers who may
 * open Admin.aspx, saving settings in AdminEditDef.aspx, the AdminWrite.aspx draft workflow, shop
 * searches and Amazon book lookups, AdminEditPeru.aspx and the SOAP import in
 * AdminWebService.asmx. Forms are driven with site.PostBack, which posts the fields of an earlier
 * response with some values replaced and a named button pressed. Each step usually passes the
 * previous response on, so the ASP.NET page state carries from one postback to the next. Settings
 * are saved per keyword by appending "?kw=" and the keyword's encoded form to the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace MagSite.Tests
{
	[Collection("site")]
	public class AdminPagesTests
	{
		private readonly SiteFixture site;
		public AdminPagesTests(SiteFixture site) { this.site = site; }

		[Fact]
		public void AdminRefusesStrangersAndListsTheKeywordForTheMaster()
		{
			// No credentials give 401. The writer is signed in but is not the master, and gets
			// 500.
			Assert.Equal(401, site.Get("Admin.aspx").Status);
			Assert.Equal(500, site.Get("Admin.aspx", SiteFixture.Writer, SiteFixture.WriterPassword).Status);

			string draft = site.NewDraft();
			string id = site.Publish("管理一覧の記事", "本文", new DateTime(2024, 1, 2, 3, 4, 5));
			// The new keyword's long name is Japanese, so it is URL-encoded. The root keyword is
			// passed with its percent signs escaped once more.
			var child = site.GetAsMaster("AdminFn.aspx?fn=addkw&kw=%25E2%2596%25B2&new=" + HttpUtility.UrlEncode("一覧の子") + "&sk=listchild");
			Assert.Contains("を追加しました。", child.Body);

			var admin = site.GetAsMaster("Admin.aspx");
			Assert.Equal(200, admin.Status);
			// The draft is identified on the admin list by the "id=..." tail of its AdminWrite
			// URL.
			Assert.Contains(draft.Substring(draft.IndexOf("id=")), admin.Body);
			Assert.Contains("Content.modf?id=" + id, admin.Body);
			Assert.Contains("一覧の子", admin.Body);
		}

		[Fact]
		public void EditDefSavesASettingThatTheCoverShows()
		{
			var def = site.GetAsMaster("AdminEditDef.aspx");
			// A successful save redirects to an AdminFn message page, and the cover's title link
			// then shows the new site name.
			var saved = site.PostBack("AdminEditDef.aspx", def, new Dictionary<string, string> { { "TextBoxTitle", "新しいサイト名" } }, "ButtonSubmit");
			Assert.Equal(302, saved.Status);
			Assert.Contains("AdminFn.aspx?msg=", saved.Headers["Location"]);
			Assert.Contains("<a href=\"default.modf\">新しいサイト名</a>", site.Get("default.modf").Body);
		}

		[Fact]
		public void WriteDraftPreviewRefuseErrorsAttachAndEditAPublishedArticle()
		{
			string draft = site.NewDraft();
			// Drafts the page hands out have IDs beginning with 0001, not dated article IDs.
			Assert.Contains("AdminWrite.aspx?id=0001", draft);
			var page = site.GetAsMaster(draft);
			var preview = site.PostBack(draft, page, new Dictionary<string, string> {
				{ "TextBoxTitle", "MagMLの記事" }, { "TextBoxBody", "$$ref 20240101123456 参照先" }, { "DropDownListBodyType", "MagML" } }, "ButtonPreview");
			Assert.Contains("<a href=\"Content.modf?id=20240101123456\">参照先</a>", preview.Body);
			// Fixing the parameters keeps the body as typed, markup included, rather than
			// rendering it.
			var fixedParams = site.PostBack(draft, preview, new Dictionary<string, string> { { "TextBoxBody", "$$asin 9784101010014" } }, "ButtonFixParams");
			Assert.Contains("$$asin 9784101010014", fixedParams.Body);

			// Unknown MagML markup stops the write: the page stays at 200 with the error message
			// instead of redirecting.
			var refused = site.PostBack(draft, fixedParams, new Dictionary<string, string> { { "TextBoxBody", "$$unknown markup" } }, "ButtonWrite");
			Assert.Equal(200, refused.Status);
			Assert.Contains("MagMLの記述エラーが検出されました。", refused.Body);

			// The upload is stored under data/attach/<draft ID>/ and listed as "number: title
			// (file name)".
			var uploaded = site.PostBack(draft, refused, new Dictionary<string, string> { { "TextBoxFileTitle", "メモ" } }, "ButtonSendFile",
				fileField: "FileUpload", fileName: "memo.txt", fileData: Encoding.UTF8.GetBytes("memo"));
			Assert.Contains("1: メモ (memo.txt)", uploaded.Body);
			string draftId = draft.Substring(draft.IndexOf("id=") + 3);
			string stored = Path.Combine(site.DataRoot, "attach", draftId, "memo.txt");
			Assert.True(File.Exists(stored));
			// A list box item is chosen by its full text; deleting it removes both the entry and
			// the stored file.
			var deleted = site.PostBack(draft, uploaded, new Dictionary<string, string> { { "ListBoxFiles", "1: メモ (memo.txt)" } }, "ButtonFileDelete");
			Assert.DoesNotContain("<option value=\"1: メモ (memo.txt)\">", deleted.Body);
			Assert.False(File.Exists(stored));

			// Day 31 in April is refused with the range for that month (1 to 30), so the date is
			// checked against the month's real length.
			var badDay = site.PostBack(draft, deleted, new Dictionary<string, string> {
				{ "TextBoxBody", "公開する本文" }, { "TextBoxYear", "2024" }, { "TextBoxMonth", "4" }, { "TextBoxDay", "31" } }, "ButtonWrite");
			Assert.Contains("日は1以上、30以下の整数でなければなりません。", badDay.Body);
			var published = site.PostBack(draft, badDay, new Dictionary<string, string> {
				{ "TextBoxBody", "公開する本文" }, { "TextBoxYear", "2024" }, { "TextBoxMonth", "2" }, { "TextBoxDay", "3" },
				{ "TextBoxHour", "4" }, { "TextBoxMinute", "5" }, { "TextBoxSecond", "6" } }, "ButtonWrite");
			// Date fields 2024-2-3 04:05:06 publish the draft as 20240203040506.
			Assert.Equal(302, published.Status);

			// Opening a published article for editing redirects to a copy whose ID replaces the
			// leading 2 of the year with 7 (20240203040506 becomes 70240203040506). Later edits go
			// to that copy.
			var edit = site.GetAsMaster("AdminWrite.aspx?id=20240203040506");
			Assert.Equal(302, edit.Status);
			string copy = edit.Headers["Location"].TrimStart('/');
			Assert.Contains("id=70240203040506", copy);
			site.PostBack(copy, site.GetAsMaster(copy), new Dictionary<string, string> { { "TextBoxTitle", "直した記事" } }, "ButtonPreview");
			// a writer without rights to the keyword is refused and leaves the open copy as it is
			Assert.Equal(500, site.Get("AdminWrite.aspx?id=20240203040506", SiteFixture.Writer, SiteFixture.WriterPassword).Status);
			// Writing the copy with no further changes replaces the published article: it keeps
			// the old body and takes the title set in the earlier preview.
			var replaced = site.PostBack(copy, site.GetAsMaster(copy), new Dictionary<string, string>(), "ButtonWrite");
			Assert.Equal(302, replaced.Status);
			var content = site.Get("Content.modf?id=20240203040506");
			Assert.Contains("直した記事", content.Body);
			Assert.Contains("公開する本文", content.Body);
		}

		[Fact]
		public void ShopSearchListsTheStandInsProducts()
		{
			// The query string that selects the "shop" child of the root keyword on the admin
			// pages.
			string kw = "?kw=" + HttpUtility.UrlEncode("%E2%96%B2~shop");
			site.GetAsMaster("AdminFn.aspx?fn=addkw&kw=%25E2%2596%25B2&new=shop&sk=shop");
			// Only the shop keyword gets a ValueCommerce token, so the draft made under it offers
			// the shop search.
			Assert.Equal(302, site.PostBack("AdminEditDef.aspx" + kw, site.GetAsMaster("AdminEditDef.aspx" + kw),
				new Dictionary<string, string> { { "TextBoxValueCommerceToken", "token1" } }, "ButtonSubmit").Status);
			string draft = site.NewDraft(kw);
			// the Amazon search's page box stands at 2: a new shop search still starts at page 1
			var found = site.PostBack(draft, site.GetAsMaster(draft), new Dictionary<string, string> {
				{ "TextBoxValueCommerceSeach", "夏目" }, { "TextBoxCurrentSearchPage", "2" } }, "ButtonValueCommerceSeach");
			Assert.Contains(">こころ (新潮文庫)</a>", found.Body);
			Assert.Contains("TotalResults: 2 TotalPages: 1", found.Body);
		}

		[Fact]
		public void AddBookShowsTheAmazonErrorAndRefusesAnUnconfirmedBook()
		{
			// a real-looking associate ID takes the signed path, whose secret is withheld
			string kw = "?kw=" + HttpUtility.UrlEncode("%E2%96%B2~signed");
			site.GetAsMaster("AdminFn.aspx?fn=addkw&kw=%25E2%2596%25B2&new=signed&sk=signed");
			// The associate ID is saved only for the "signed" keyword, so the root keyword's
			// settings stay as they were.
			Assert.Equal(302, site.PostBack("AdminEditDef.aspx" + kw, site.GetAsMaster("AdminEditDef.aspx" + kw),
				new Dictionary<string, string> { { "TextBoxPeruAssociateID", "tag-22" } }, "ButtonSubmit").Status);
			var page = site.GetAsMaster("AdminAddBook.aspx" + kw);
			var confirmed = site.PostBack("AdminAddBook.aspx" + kw, page, new Dictionary<string, string> { { "TextBoxAsin", "4101010013" } }, "ButtonConfirm");
			// The failure message is HTML-escaped in the page body, so the body is decoded before
			// matching.
			Assert.Contains("Amazon.co.jpよりの情報の取得に失敗しました (4101010013)", HttpUtility.HtmlDecode(confirmed.Body));
			// Adding is refused because the confirm step failed, so no item has been confirmed.
			var added = site.PostBack("AdminAddBook.aspx" + kw, confirmed, new Dictionary<string, string> { { "TextBoxComment", "c" } }, "ButtonAdd");
			Assert.Contains("まだアイテムが確認されていません。", added.Body);
		}

		[Fact]
		public void AddListAndRemoveABookOfTheAmazonStandIn()
		{
			// the root keyword's associate ID is "*": the product page is read without authentication
			var page = site.GetAsMaster("AdminAddBook.aspx");
			// With a confirmed ASIN the page shows the product title, and adding with a comment
			// redirects.
			var confirmed = site.PostBack("AdminAddBook.aspx", page, new Dictionary<string, string> { { "TextBoxAsin", "4003101014" } }, "ButtonConfirm");
			Assert.Contains("<h2 class=\"peruTitle\">吾輩は猫である (岩波文庫)</h2>", confirmed.Body);
			Assert.Equal(302, site.PostBack("AdminAddBook.aspx", confirmed, new Dictionary<string, string> { { "TextBoxComment", "名作" } }, "ButtonAdd").Status);

			var list = site.GetAsMaster("AdminRemoveBook.aspx");
			// Each list option's value is a 14-digit stamp, an underscore, the ASIN, a space and
			// the title. The parentheses in the title are escaped in the pattern.
			Match item = Regex.Match(list.Body, "<option value=\"([0-9]{14}_4003101014 吾輩は猫である \\(岩波文庫\\))\">");
			// The page body is passed as the failure message so a mismatch shows what was listed.
			Assert.True(item.Success, list.Body);
			var removed = site.PostBack("AdminRemoveBook.aspx", list, new Dictionary<string, string> { { "ListBoxItems", item.Groups[1].Value } }, "ButtonRemove");
			Assert.Equal(302, removed.Status);
			Assert.DoesNotContain("4003101014", site.GetAsMaster("AdminRemoveBook.aspx").Body);
		}

		[Fact]
		public void RemoveBookOffersTheYearsAndListsThatYear()
		{
			var page = site.GetAsMaster("AdminRemoveBook.aspx");
			// The year list starts on the current year and reaches back to at least 2000.
			Assert.Contains("<option selected=\"selected\" value=\"" + DateTime.Now.Year + "\">", page.Body);
			Assert.Contains("value=\"2000\"", page.Body);
			// A null button plus __EVENTTARGET posts the form as the dropdown's own postback,
			// which reloads the list for 2001.
			var year2001 = site.PostBack("AdminRemoveBook.aspx", page, new Dictionary<string, string> {
				{ "DropDownListSelectYear", "2001" }, { "__EVENTTARGET", "DropDownListSelectYear" } }, null);
			Assert.Equal(200, year2001.Status);
			Assert.Contains("<option selected=\"selected\" value=\"2001\">", year2001.Body);
		}

		[Fact]
		public void EditPeruValidatesAndSavesTheLocalList()
		{
			var page = site.GetAsMaster("AdminEditPeru.aspx");
			// A line without a comma between code and title is refused with "Missing ','". A
			// corrected line redirects and is kept in the saved list.
			var bad = site.PostBack("AdminEditPeru.aspx", page, new Dictionary<string, string> { { "TextBoxEdit", "4101010013 こころ" } }, "ButtonUpdate");
			Assert.Contains("Missing ','", bad.Body);
			var good = site.PostBack("AdminEditPeru.aspx", bad, new Dictionary<string, string> { { "TextBoxEdit", "4101010013,こころ" } }, "ButtonUpdate");
			Assert.Equal(302, good.Status);
			Assert.Contains("4101010013,こころ", site.GetAsMaster("AdminEditPeru.aspx").Body);
		}

		[Fact]
		public void WebServiceImportsAnArticle()
		{
			// The article XML is sent as a string argument, so it is HTML-escaped into the xmlcol
			// element of the SOAP envelope.
			string xmlcol = "<content xmlns=\"http://www.sellavio.co.jp/ns/magsite1/content\"><subject>取り込んだ記事</subject>"
				+ "<bodyType>PlaneText</bodyType><body>取り込んだ本文</body><renderedDate>00010101000000</renderedDate></content>";
			string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
				+ "<AddContents xmlns=\"http://www.publisher.example/ms/magsite2/admin/ws/\"><keyword>%E2%96%B2</keyword><itemID>20240909090909</itemID>"
				+ "<rootShortKeyword></rootShortKeyword><xmlcol>" + HttpUtility.HtmlEncode(xmlcol) + "</xmlcol><accessCount>5</accessCount></AddContents></soap:Body></soap:Envelope>";
			// Without credentials the web service answers 401 before looking at the call.
			Assert.Equal(401, site.Send("POST", "AdminWebService.asmx", "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(soap)).Status);
			// The SOAPAction header must name the AddContents operation in the service's
			// namespace.
			var answer = site.Send("POST", "AdminWebService.asmx", "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(soap), SiteFixture.Master, SiteFixture.MasterPassword,
				soapAction: "http://www.publisher.example/ms/magsite2/admin/ws/AddContents");
			Assert.Equal(200, answer.Status);
			// The result echoes the item ID given in the call.
			Assert.Contains("<AddContentsResult>20240909090909</AddContentsResult>", answer.Body);
			var content = site.Get("Content.modf?id=20240909090909");
			Assert.Contains("取り込んだ本文", content.Body);
			// "累計 6" is the imported access count of 5 plus this page view.
			Assert.Contains("累計 6", content.Body);
		}
	}
}
