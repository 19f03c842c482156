/*
 * Runs one admin function, chosen by the fn query value, and reports its outcome on a page.
 * Page_Load finds the keyword from the item when an ID is given, or from the query otherwise, and
 * checks the user's permission on it. It handles proc and deltbreq itself. Every other function
 * goes through run, whose branches store a message in the result field for Page_Load to write.
 * Functions ending in "conf" only render a link that repeats the request with the real function
 * name, so a destructive step needs a second click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Security;
using NestedHtmlWriter;
using MagSiteLib;

namespace MagSite
{
	/// <summary>
	/// 管理ページから呼ばれる機能(fn=…)を実行して、結果を表示する。
	/// …confで終わる機能は確認を求め、確認のリンクから実際の機能を実行する。
	/// </summary>
	public class AdminFn : System.Web.UI.Page
	{
		string fn;
		/// <summary>
		/// Keyword whose permission was checked. deleteKeyword replaces it with the parent, so the
		/// back link and footer written after run point at a keyword that still exists.
		/// </summary>
		FullKeyword keyword;
		ItemID itemID;
		/// <summary>
		/// Message shown under the function's output. It stays null, and nothing is printed, when a
		/// branch only writes its own markup.
		/// </summary>
		string result;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			fn = URIQueryParser.ParseFn(Request.Params);
			itemID = URIQueryParser.ParseID(Request.Params);
			// IDで指定された機能は、そのコンテンツのキーワードで権限を確かめる
			keyword = itemID.IsNoItem() ? URIQueryParser.ParseKeyword(Request.Params) : GeneralContentsHandler.GetItem(itemID).Keyword;
			// The check runs before any branch, so every function, including signout and the
			// notice page, needs access to the resolved keyword.
			Authorization.ConfirmAccessPermission(User.Identity.Name, keyword);

			// proc hands the whole response to the procedure framework and returns before any
			// admin page markup is started.
			if (fn == "proc")
			{
				// 再起動後も tbsend が見つかるように、手続きを登録し直す
				WriteLib.BuildUrlToSendingTrackBackProcedure(TrackBackProcedure.TrackBackSendWebProcItem, itemID);
				AWebProcedureFramework.WebProcedure.ProcessProcedurePage(Request, Response.AppendHeader, Response.Output, this);
				return;
			}

			if (fn == "deltbreq")
			{
				// 保留にされたURLを除いて、送信を続ける
				Item item = GeneralContentsHandler.GetItem(itemID);
				// Locking the item object keeps other code that locks the same object from running
				// between removing the URL and saving the file.
				lock (item)
				{
					item.RemovePendingTrackBackUrl(Request["url"]);
					item.Update();
				}
				Response.Redirect(WriteLib.BuildUrlToSendingTrackBackProcedure(TrackBackProcedure.TrackBackSendWebProcItem, itemID));
				return;
			}

			using (NhQuickDocument doc = new MyOutputDocument(Response.Output, WriteLib.KeywordToHumanReadableString(keyword) + "管理機能", keyword))
			{
				NhBlock b = doc.B;
				// Any exception from run becomes the result text, including permission failures
				// and the ApplicationException messages, so errors appear where a success message
				// would.
				try
				{
					run(b);
				}
				catch (Exception ex)
				{
					result = "実行できませんでした: " + ex.Message;
				}
				if (result != null) b.WritePText(result);
				WriteLib.WriteHorizontalLine(b);
				using (NhP p = b.CreateP())
				{
					// Uses keyword as it stands after run, which deleteKeyword may have moved to
					// the parent.
					p.WriteAText(WriteLib.BuildUrlToAdminMainPage(keyword), "管理ページへ戻る");
				}
				WriteLib.WriteAdminFooter(b, keyword);
			}
		}

		void run(NhBlock b)
		{
			string newValue = Request["new"];
			switch (fn)
			{
				case "":
					b.WriteHxText(1, "お知らせ");
					result = Request["msg"];
					break;
				case "addkw":
					addKeyword(b, newValue, Request["sk"]);
					break;
				case "delkwconf":
					// The keyword goes into the link URL-encoded, because confirm appends the
					// query unchanged.
					confirm(b, "キーワード" + WriteLib.KeywordToHumanReadableString(keyword) + "を削除します。", "delkw&kw=" + encoded(keyword));
					break;
				case "delkw":
					deleteKeyword();
					break;
				case "kwrep":
				// kwrep moves the single item named by id, and allkwrep moves every entry listed
				// under kw; moveContents tells them apart by fn.
				case "allkwrep":
					moveContents(b);
					break;
				case "delcontconf":
					// The confirmation only reads the item to show its subject; deletion happens
					// on the delcont request the link sends.
					confirm(b, "コンテンツ「" + GeneralContentsHandler.GetItem(itemID).SubjectFull + "」(" + itemID.ID + ")を削除します。", "delcont&id=" + itemID.ID);
					break;
				case "delcont":
					deleteContent();
					break;
				case "tblist":
					b.WriteHxText(1, "受信したTrackBack");
					foreach (TrackBackRecord r in TrackBackRecordManager.GetRecords(itemID))
						WriteLib.WriteTrackBackInfoForUser(b, r.RecievedDateTime, r.Title, r.Excerpt, r.SiteName, r.Url);
					break;
				case "fillShortKW":
					// Master-only branches check master permission here, on top of the keyword
					// check in Page_Load, and do so at the confirmation step too.
					Authorization.ConfirmMasterAccessPermission(User.Identity.Name);
					fillShortKeywords();
					break;
				case "reCreateCat":
					Authorization.ConfirmMasterAccessPermission(User.Identity.Name);
					recreateCategories();
					break;
				case "changemasteridconf":
					Authorization.ConfirmMasterAccessPermission(User.Identity.Name);
					// The new ID is URL-encoded into the link, and changemasterid gets it back
					// decoded through Request.
					confirm(b, "マスターIDを「" + newValue + "」に変更します。", "changemasterid&new=" + HttpUtility.UrlEncode(newValue));
					break;
				case "changemasterid":
					Authorization.ConfirmMasterAccessPermission(User.Identity.Name);
					// A blank or missing value is refused; otherwise the ID is stored trimmed.
					if (String.IsNullOrWhiteSpace(newValue)) throw new ApplicationException("マスターIDが指定されていません。");
					AuthMasterFile.ID = newValue.Trim();
					AuthMasterFile.Update();
					result = "マスターIDを「" + AuthMasterFile.ID + "」に変更しました。";
					break;
				case "addgeneralid":
				case "delgeneralid":
					Authorization.ConfirmMasterAccessPermission(User.Identity.Name);
					// addgeneralid takes the ID from new, and delgeneralid takes it from
					// generalid, which its confirmation link fills in.
					changeGeneralID(fn == "addgeneralid", fn == "addgeneralid" ? newValue : Request["generalid"]);
					break;
				case "delgeneralidconf":
					Authorization.ConfirmMasterAccessPermission(User.Identity.Name);
					confirm(b, "一般ライターID「" + Request["generalid"] + "」を削除します。", "delgeneralid&kw=" + encoded(keyword) + "&generalid=" + HttpUtility.UrlEncode(Request["generalid"]));
					break;
				case "signout":
					FormsAuthentication.SignOut();
					result = "ログアウトしました。";
					break;
				case "tbwait":
					b.WriteHxText(1, "TrackBack pingの送信");
					using (NhP p = b.CreateP())
					{
						p.WriteAText(WriteLib.BuildUrlToSendingTrackBackProcedure(TrackBackProcedure.TrackBackSendWebProcItem, itemID), "TrackBack pingの送信を始める");
					}
					break;
				case "deltbreqconf":
					confirm(b, "TrackBack URL「" + Request["url"] + "」を送信対象から削除します。", "deltbreq&id=" + itemID.ID + "&url=" + HttpUtility.UrlEncode(Request["url"]));
					break;
				default:
					throw new ApplicationException(fn + "は未知の機能です。");
			}
		}

		static string encoded(FullKeyword k)
		{
			return HttpUtility.UrlEncode(k.EncodedKeyword);
		}

		/// <summary>
		/// Writes a heading, the question and one link. The caller must already have URL-encoded
		/// the values in query, since it is appended after fn= as given.
		/// </summary>
		void confirm(NhBlock b, string what, string query)
		{
			b.WriteHxText(1, "確認");
			b.WritePText(what + "よろしいですか?");
			using (NhP p = b.CreateP())
			{
				p.WriteAText("AdminFn.aspx?fn=" + query, "実行する");
			}
		}

		void addKeyword(NhBlock b, string name, string shortKeyword)
		{
			if (String.IsNullOrWhiteSpace(name)) throw new ApplicationException("キーワードが入力されていません。");
			// A null short name becomes empty. Empty means the keyword gets no short name and
			// skips the uniqueness check.
			shortKeyword = (shortKeyword ?? "").Trim();
			if (shortKeyword.Length > 0 && ShortKeywordFinder.IsShortKeyword(shortKeyword))
				throw new ApplicationException("短い名前「" + shortKeyword + "」は既に使われています。");
			// The new keyword sits one level below the current one: with the current keyword [▲,
			// A] and name " B ", child is [▲, A, B].
			FullKeyword child = new FullKeyword(keyword.Keywords.Concat(new string[] { name.Trim() }).ToArray());
			if (SectionDefManager.IsSectionDef(child)) throw new ApplicationException("キーワード" + WriteLib.KeywordToHumanReadableString(child) + "は既にあります。");
			RawSectionDef raw = SectionDefManager.AddKeyword(child).GetRawSectionDef();
			raw.ShortKeyword = shortKeyword;
			raw.Update();
			result = "キーワード" + WriteLib.KeywordToHumanReadableString(child) + "を追加しました。";
		}

		void deleteKeyword()
		{
			// Only a leaf keyword without content can be deleted, and the root is always refused.
			if (keyword.IsRootKeyword() || !General.IsTerminalKeyword(keyword) || !GeneralContentsHandler.IsNoItemKeyword(keyword))
				throw new ApplicationException("最上位のキーワード、下位キーワードやコンテンツのあるキーワードは削除できません。");
			// The short name is read before the definition is removed, because it decides whether
			// the short-name index also loses an entry.
			string shortKeyword = SectionDefManager.GetSectionDef(keyword).GetRawSectionDef().ShortKeyword;
			SectionDefManager.RemoveByKeyword(keyword);
			if (shortKeyword.Length > 0) ShortKeywordFinder.RemoveByKeyword(keyword);
			result = "キーワード" + WriteLib.KeywordToHumanReadableString(keyword) + "を削除しました。";
			keyword = keyword.GetParentKeyword();
		}

		/// <summary>
		/// kwrep: idのコンテンツ、allkwrep: kwの全コンテンツを、toのキーワードへ移す。toが無ければ選ばせる。
		/// </summary>
		void moveContents(NhBlock b)
		{
			ItemID[] ids = fn == "kwrep" ? new ItemID[] { itemID }
				: ContentFileAccessLayer.EnumerateContentEntries(keyword).Select(c => c.ID).ToArray();
			// With no to value, the page lists every other keyword as a link that repeats this
			// request with to added, carrying id for kwrep or kw for allkwrep.
			if (Request["to"] == null)
			{
				b.WriteHxText(1, "コンテンツの移動先");
				foreach (FullKeyword k in SectionDefManager.EnumerateKeywordsInSectionDefs().OrderBy(c => c))
				{
					if (k == keyword) continue;
					using (NhP p = b.CreateP())
					{
						p.WriteAText("AdminFn.aspx?fn=" + fn + (fn == "kwrep" ? "&id=" + itemID.ID : "&kw=" + encoded(keyword)) + "&to=" + encoded(k),
							WriteLib.KeywordToHumanReadableString(k) + "へ移動する");
					}
				}
				return;
			}
			FullKeyword to = new FullKeyword(Request["to"]);
			if (!SectionDefManager.IsSectionDef(to)) throw new ApplicationException("移動先のキーワードがありません。");
			// The source was checked in Page_Load; the destination needs its own permission check.
			Authorization.ConfirmAccessPermission(User.Identity.Name, to);
			foreach (ItemID id in ids)
			{
				FullKeyword from = ContentFileAccessLayer.GetFullKeywordFromItemId(id);
				// The keyword is part of the content file name, so moving an item is a rename from
				// its current keyword's name to the destination's.
				File.Move(FileLayout.GetContentFileName(id, from), FileLayout.GetContentFileName(id, to));
			}
			// Cached listings still hold the old file names until the cache is cleared.
			ContentFileAccessLayer.ClearCache();
			result = ids.Length + "件のコンテンツを" + WriteLib.KeywordToHumanReadableString(to) + "へ移動しました。";
		}

		void deleteContent()
		{
			// The item is read before its file goes, so its categories and subject are still
			// available for the steps below.
			Item item = ContentFileAccessLayer.GetItem(itemID);
			if (item.IsDummyItem()) throw new ApplicationException(itemID.ID + "のコンテンツはありません。");
			foreach (string name in item.GetCategoryNames())
			{
				Category category = CategoryManager.OnlyOneCache.GetCategory(name);
				category.Remove(itemID.ID);
				category.Update();
			}
			// After the category indexes, the content file, attached files and ranking entry are
			// removed, and the cache is cleared so listings drop the item.
			File.Delete(FileLayout.GetContentFileName(itemID, item.Keyword));
			ItemFileManager.RemoveAttachedFiles(itemID);
			ContentAccessRanking.RemoveItem(itemID);
			ContentFileAccessLayer.ClearCache();
			result = "コンテンツ「" + item.SubjectFull + "」を削除しました。";
		}

		void fillShortKeywords()
		{
			int count = 0;
			// ToArray takes a snapshot of the keywords before any definition is rewritten; count
			// covers only keywords that had no short name.
			foreach (FullKeyword k in SectionDefManager.EnumerateKeywordsInSectionDefs().ToArray())
			{
				RawSectionDef raw = SectionDefManager.GetSectionDef(k).GetRawSectionDef();
				if (raw.ShortKeyword.Length > 0) continue;
				raw.ShortKeyword = ShortKeywordFinder.GetNewShortKeyword();
				raw.Update();
				count++;
			}
			result = count + "件のキーワードに短い名前を割り当てました。";
		}

		/// <summary>
		/// カテゴリの索引を消して、全コンテンツのカテゴリ名から作り直す
		/// </summary>
		void recreateCategories()
		{
			CategoryManager.OnlyOneCache.Clear();
			// Holds one Category per name, so each is fetched once and saved once, after every
			// content has been scanned.
			Dictionary<string, Category> categories = new Dictionary<string, Category>();
			foreach (ContentEntry entry in ContentFileAccessLayer.EnumerateContentEntries())
			{
				foreach (string name in entry.Item.GetCategoryNames())
				{
					if (!categories.ContainsKey(name)) categories[name] = CategoryManager.OnlyOneCache.GetCategory(name);
					categories[name].Add(entry.ID.ID);
				}
			}
			// The count is the number of distinct category names found in contents; a category
			// that no content names is not rewritten here.
			foreach (Category c in categories.Values) c.Update();
			result = categories.Count + "件のカテゴリの索引を作り直しました。";
		}

		void changeGeneralID(bool add, string id)
		{
			if (String.IsNullOrWhiteSpace(id)) throw new ApplicationException("一般ライターIDが指定されていません。");
			RawSectionDef raw = SectionDefManager.GetSectionDef(keyword).GetRawSectionDef();
			// Adding stores the trimmed ID, while removing uses the value exactly as sent.
			if (add) raw.GeneralAuthrizationIDs.Add(id.Trim());
			else raw.GeneralAuthrizationIDs.Remove(id);
			raw.Update();
			result = "一般ライターID「" + id + "」を" + (add ? "追加" : "削除") + "しました。";
		}
	}
}
