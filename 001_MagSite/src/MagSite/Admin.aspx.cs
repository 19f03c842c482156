/*
 * Renders the administration page for one keyword as HTML, using the NestedHtmlWriter element
 * objects. Page_Load checks access for the keyword named in the request and then writes each
 * section in a fixed order into one document, passing the document or its body block (doc.B) to
 * the private writer methods. Every action offered on the page is a link or a GET form aimed at
 * other admin pages, mostly AdminFn.aspx with an fn parameter naming the operation. Users holding
 * master access also get a section for the general writer IDs, and on the root keyword they get
 * site-wide maintenance links and the master ID form.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.UI;
using MagSiteLib;
using NestedHtmlWriter;

namespace MagSite
{
	public class Admin : Page
	{
		/// <summary>
		/// Writes the shared "deletion unavailable" prefix. Each caller in
		/// writeFunctionsForThisKeyword then appends the specific reason.
		/// </summary>
		private void writeCommonKeywordDeletingWarn(NhInline inline) {
			inline.WriteText("[このキーワードの削除機能は現在使用できません]");
		}

		/// <summary>
		/// The heading shows the keyword through WriteKeyword, with Admin.aspx as the target page
		/// and the current user's name. Below it is a link to AdminWrite.aspx for this keyword to
		/// add content.
		/// </summary>
		private void writeTopMenu(NhBlock block, FullKeyword keyword) {
			using (NhHx hx = block.CreateHx(1)) {
				hx.WriteText("【");
				WriteLib.WriteKeyword(hx, keyword, "Admin.aspx", this.User.Identity.Name);
				hx.WriteText("】の管理ページ");
			}
			
			using (NhP p = block.CreateP()) {
				p.WriteText("[");
				using (NhA atag = p.CreateA()) {
					WriteLib.WriteHrefAttr(atag, keyword, "AdminWrite.aspx");
					atag.WriteText("このキーワードに新しいコンテンツを追加する");
				}
				p.WriteText("]");
			}
		}

		/// <summary>
		/// Shared table writer for draft and published items. The header has six columns, so each
		/// row below must also write exactly six cells, in the same order.
		/// </summary>
		private void writeContentsListSub(FullKeyword keyword, NhQuickDocument doc, System.Collections.Generic.IEnumerable<ItemID> list, string title) {
			var sectionDef = SectionDefManager.GetSectionDef(keyword);

			doc.B.WriteHxText(2, title);

			using (NhTable table = doc.B.CreateTable()) {
				using (NhTr tr = table.CreateTr()) {
					using (NhThInline th = tr.CreateThInline())
						th.WriteText("日付");
					using (NhThInline th = tr.CreateThInline())
						th.WriteText("タイトル");
					using (NhThInline th = tr.CreateThInline())
						th.WriteText("編集");
					using (NhThInline th = tr.CreateThInline())
						th.WriteText("キーワード");
					using (NhThInline th = tr.CreateThInline())
						th.WriteText("トラックバック");
					using (NhThInline th = tr.CreateThInline())
						th.WriteText("削除");
				}

				// GetItem is called once per ID, and its result supplies the title and the ItemID
				// used in the title, trackback and delete links.
				foreach (ItemID id in list) {
					var item = GeneralContentsHandler.GetItem(id);

					using (NhTr tr = table.CreateTr()) {
						// Drafts take their date from DraftManager's timestamp. Published items
						// take it from the date part of their ID.
						using (NhTdInline td = tr.CreateTdInline())
							if (id.IsDraftItemID())
								td.WriteText(DraftManager.GetItemTimeStamp(id).ToString("yyyy年MM月dd日"));
							else
								td.WriteText(id.GetDateOnly().ToString("yyyy年MM月dd日"));
						// Drafts have no public page, so their title is plain text, with a
						// placeholder when the subject is empty or only whitespace. Published
						// items link to Content.modf.
						using (NhTdInline td = tr.CreateTdInline())
							if (id.IsDraftItemID()) {
								if (item.SubjectFull.Trim().Length == 0) {
									td.WriteText("(タイトル未入力)");
								} else {
									td.WriteText(item.SubjectFull);
								}
							} else {
								td.WriteAText("Content.modf?id=" + HttpUtility.UrlEncode(item.ItemID.ToString()), item.SubjectFull);
							}
						using (NhTdInline td = tr.CreateTdInline())
							td.WriteAText("AdminWrite.aspx?id=" + HttpUtility.UrlEncode(id.ToString()), "編集");
						// The "差し替え" link sends the item to the kwrep function of AdminFn.aspx.
						using (NhTdInline td = tr.CreateTdInline())
							td.WriteAText("AdminFn.aspx?fn=kwrep&id=" + HttpUtility.UrlEncode(id.ToString()), "差し替え");
						// トラックバック列
						using (NhTdInline td = tr.CreateTdInline()) {
							// A trackback list link is written only when at least one record
							// exists for the item. Otherwise the cell says nothing has been
							// received.
							if (TrackBackRecordManager.GetRecords(item.ItemID).Length != 0) {
								td.WriteAText("AdminFn.aspx?fn=tblist&id=" + HttpUtility.UrlEncode(item.ItemID.ToString()), "リスト");
							} else {
								td.WriteText("(未受信)");
							}
						}
						using (NhTdInline td = tr.CreateTdInline())
							td.WriteAText("AdminFn.aspx?fn=delcontconf&id=" + HttpUtility.UrlEncode(item.ItemID.ToString()), "削除");
					}
				}
			}
		}

		/// <summary>
		/// HouseKeep runs before GetList, so the list reflects the draft store after its
		/// maintenance. When no drafts remain, nothing is written, not even the heading.
		/// </summary>
		private void writeDraftContentsList(FullKeyword keyword, NhQuickDocument doc) {
			DraftManager.HouseKeep();
			ItemID[] list = DraftManager.GetList(keyword);
			if (list.Length == 0)
				return;

			writeContentsListSub(keyword, doc, list, "このキーワードの作成中コンテンツ一覧");
		}

		private void writeContentsList(FullKeyword keyword, NhQuickDocument doc) {
			// r is a deferred LINQ query. The sequence is enumerated once by FirstOrDefault and
			// again by the loop in writeContentsListSub.
			var r = from c in ContentFileAccessLayer.EnumerateContentEntries(keyword) select c.ID;
			// The section, heading included, is skipped when the first result's ID member is null,
			// which the code treats as "no entries".
			if (r.FirstOrDefault().ID == null)
				return;

			writeContentsListSub(keyword, doc, r, "このキーワードのコンテンツ一覧");
		}

		private void writeFunctionsForThisKeyword(NhBlock block, FullKeyword keyword) {
			block.WriteHxText(2, "このキーワードへの操作");

			//このキーワードの表示をカスタマイズする
			using (NhP p = block.CreateP()) {
				p.WriteText("[");
				using (NhA atag = p.CreateA()) {
					WriteLib.WriteHrefAttr(atag, keyword, "AdminEditDef.aspx");
					atag.WriteText("このキーワードの表示をカスタマイズする");
				}
				p.WriteText("]");
			}


			// The checks run in order: root keyword, then keyword with children, then keyword
			// holding items. Only the first matching reason is shown. The delete link appears only
			// for a non-root, terminal keyword with no items.
			using (NhP p = block.CreateP()) {
				if (keyword.IsRootKeyword()) {
					writeCommonKeywordDeletingWarn(p);
					p.WriteText(" 最上位キーワードは削除できません。");
				} else if (!General.IsTerminalKeyword(keyword)) {
					writeCommonKeywordDeletingWarn(p);
					p.WriteText(" 子キーワードを持つキーワードは削除できません。");
					p.WriteText("たとえば、▲→A→Bというキーワードがあるとき、Aを削除するには、先にBを削除する必要があります。");
				} else if (!GeneralContentsHandler.IsNoItemKeyword(keyword)) {
					writeCommonKeywordDeletingWarn(p);
					p.WriteText(" コンテンツが含まれるキーワードを削除することはできません。");
					p.WriteText("コンテンツには、作成中のドラフトコンテンツを含みます。");
					p.WriteText("このキーワードを削除するには、先にこのキーワードに属するコンテンツを削除して下さい。");
				} else {
					p.WriteText("[");
					using (NhA atag = p.CreateA()) {
						// Links to the delkwconf function with ItemID.NoItem, because the action
						// targets the keyword rather than an item.
						WriteLib.WriteHrefAttr(atag, keyword, ItemID.NoItem, "AdminFn.aspx", "delkwconf");
						atag.WriteText("このキーワードを削除する");
					}
					p.WriteText("]");
				}
			}
		}

		/// <summary>
		/// Builds a GET form to AdminFn.aspx carrying fn=addkw, the parent keyword in encoded form
		/// as kw, the new keyword name as new, and its short name as sk.
		/// </summary>
		private void writeNewKeywordForm(NhBlock block, FullKeyword keyword) {
			using (NhForm form = block.CreateForm("AdminFn.aspx")) {
				form.WriteGetMethod();

				form.WriteHxText(3, "新しい下位キーワードの追加");

				using (NhP p = form.CreateP()) {
					//addkw
					p.WriteText("新しい下位キーワード");
					using (NhInput input = p.CreateInput()) {
						input.WriteAttribute("type", "hidden");
						input.WriteAttribute("name", "fn");
						input.WriteAttribute("value", "addkw");
					}
					using (NhInput input = p.CreateInput()) {
						input.WriteAttribute("type", "hidden");
						input.WriteAttribute("name", "kw");
						input.WriteAttribute("value", keyword.EncodedKeyword);
					}
					using (NhInput input = p.CreateInput()) {
						input.WriteAttribute("type", "text");
						input.WriteAttribute("name", "new");
						input.WriteAttribute("value", "");
					}
					p.WriteBr();
					p.WriteText(" URLで使う短い名前(半角アルファベット推奨)");
					using (NhInput input = p.CreateInput()) {
						input.WriteAttribute("type", "text");
						input.WriteAttribute("name", "sk");
						// The short-name field is pre-filled with a value from ShortKeywordFinder,
						// and the user can overwrite it before submitting.
						input.WriteAttribute("value", ShortKeywordFinder.GetNewShortKeyword());
					}
					using (NhInput input = p.CreateInput()) {
						input.WriteAttribute("type", "submit");
						input.WriteAttribute("value", "追加実行");
					}
				}
			}
		}

		/// <summary>
		/// Site-wide maintenance links, not tied to the current keyword. Page_Load shows them only
		/// on the root keyword and only to master users.
		/// </summary>
		private void writeSpecialAdmins(NhBlock block, FullKeyword keyword) {
			block.WriteHxText(2, "特殊な管理用");
			//短い名前自動補完
			using (NhP p = block.CreateP()) {
				p.WriteText("[");
				p.WriteAText("AdminFn.aspx?fn=fillShortKW", "短い名前が登録されていない全てのキーワードについて短い名前を割り当てる");
				p.WriteText("]");
			}
			using (NhP p = block.CreateP()) {
				p.WriteText("[");
				p.WriteAText("AdminFn.aspx?fn=reCreateCat", "カテゴリのインデクスを全面的に再作成する");
				p.WriteText("]");
			}
		}

		/// <summary>
		/// GET form sending the typed ID as new, with fn=changemasteridconf.
		/// </summary>
		private void writeChangeMasterIDForm(NhBlock block) {
			block.WriteHxText(3, "マスターIDの変更");
			using (NhForm form = block.CreateForm("AdminFn.aspx")) {
				form.WriteGetMethod();
				using (NhP p = form.CreateP()) {
					p.WriteText("変更するマスターID");
					using (NhInput input = p.CreateInput()) {
						input.WriteAttribute("type", "hidden");
						input.WriteAttribute("name", "fn");
						input.WriteAttribute("value", "changemasteridconf");
					}
					using (NhInput input = p.CreateInput()) {
						input.WriteAttribute("type", "text");
						input.WriteAttribute("name", "new");
						input.WriteAttribute("value", "");
					}
					using (NhInput input = p.CreateInput()) {
						input.WriteAttribute("type", "submit");
						input.WriteAttribute("value", "変更実行");
					}
				}
			}
			block.WritePText("　マスターIDは、マスター権限の認証の対象となるIDです。一般の書き込み用のIDとは異なるものです。");
			block.WritePText("　認証可能なIDの中から、1つのID名を指定してください。");
			block.WritePText("　注意! マスターIDを存在しないIDに変更することができます。その場合、マスターIDで認証することが不可能になります。変更は慎重に行ってください。誤ったIDを設定した場合の回復の手順は、readme.txtを参照してください。");
		}

		/// <summary>
		/// Lists general writer IDs inherited from ancestor keywords. It walks from this keyword up
		/// through GetParentKeyword until IsNoKeyword, recording each ID against the nearest
		/// keyword that lists it.
		/// </summary>
		private void writeGeneralIDTableForUpperKeywords(NhBlock block, FullKeyword keyword) {
			//一般IDの列挙
			if (keyword.IsNoKeyword())
				return;

			//IDの列挙
			Hashtable ht = new Hashtable();
			for (FullKeyword uk = keyword; !uk.IsNoKeyword(); uk = uk.GetParentKeyword()) {
				var sectionDef = SectionDefManager.GetSectionDef(uk);
				foreach (string s in sectionDef.GetRawSectionDef().GeneralAuthrizationIDs) {
					//すでに登録済みのものはリストアップしない
					bool exists = false;
					// Duplicates are found by a case-insensitive scan of the keys, so the nearest
					// keyword wins. Example: if this keyword B lists "taro" and its parent A lists
					// "Taro" and "hanako", the table gets taro→B and hanako→A.
					foreach (string s2 in ht.Keys)
						if (s.ToLower() == s2.ToLower()) {
							exists = true;
							break;
						}
					if (!exists) {
						ht.Add(s, uk);
					}
				}
			}
			// IDs registered on this keyword itself are removed here, because
			// writeGeneralIDTableForThisKeyword shows them. The loop enumerates a clone because
			// removing from a Hashtable while enumerating its own Keys throws. In the example
			// above, only hanako→A remains.
			foreach (string s in ((Hashtable) ht.Clone()).Keys) {
				if (keyword.CompareTo(ht[s]) == 0) {
					ht.Remove(s);
				}
			}

			// With nothing inherited, no heading or table is written. Rows follow Hashtable key
			// order, which is not sorted.
			if (ht.Count > 0) {
				block.WriteHxText(3, "このキーワードを管理できる一般ライター権限を持つID (上位キーワード)");
				using (NhTable table = block.CreateTable()) {
					using (NhTr tr = table.CreateTr()) {
						using (NhThInline th = tr.CreateThInline()) {
							th.WriteText("ID名");
						}
						using (NhThInline th = tr.CreateThInline()) {
							th.WriteText("このIDが登録されているキーワード");
						}
					}

					foreach (string s in ht.Keys) {
						using (NhTr tr = table.CreateTr()){
							using (NhTdInline td = tr.CreateTdInline()) {
								td.WriteText(s);
							}
							using (NhTdInline td = tr.CreateTdInline()) {
								td.WriteText("【");
								FullKeyword uk = (FullKeyword) ht[s];
								WriteLib.WriteKeyword(td, uk, "Admin.aspx", this.User.Identity.Name);
								td.WriteText("】");
							}
						}
					}
				}
			}
		}

		private void writeGeneralIDTableForThisKeyword(NhBlock block, FullKeyword keyword) {
			var sectionDef = SectionDefManager.GetSectionDef(keyword);
			// Iterates a shallow copy of the section definition's ID list, not the list itself.
			ArrayList sl = (ArrayList) sectionDef.GetRawSectionDef().GeneralAuthrizationIDs.Clone();
			if (sl.Count > 0) {
				block.WriteHxText(3, "このキーワードを管理できる一般ライター権限を持つID (このキーワード)");
				using (NhTable table = block.CreateTable()) {
					using (NhTr tr = table.CreateTr()) {
						using (NhThInline th = tr.CreateThInline()) {
							th.WriteText("ID名");
						}
						using (NhThInline th = tr.CreateThInline()) {
							th.WriteText("削除");
						}
					}

					foreach (string s in sl) {
						using (NhTr tr = table.CreateTr()){
							using (NhTdInline td = tr.CreateTdInline()) {
								td.WriteText(s);
							}
							using (NhTdInline td = tr.CreateTdInline()) {
								using (NhA atag = td.CreateA()) {
									// Each row's delete link passes the ID as generalid to the
									// delgeneralidconf function, scoped to this keyword.
									WriteLib.WriteHrefAttr(atag, keyword, ItemID.NoItem, "AdminFn.aspx", "delgeneralidconf", "generalid", s);
									atag.WriteText("削除");
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// GET form sending fn=addgeneralid, the keyword in encoded form as kw, and the typed ID as
		/// new.
		/// </summary>
		private void writeAddGeneralIDForm(NhBlock block, FullKeyword keyword) {
			block.WriteHxText(3, "一般ライターIDの追加");
			block.WritePText("　このキーワードとその下位キーワードを管理できる一般ライターIDを追加します。");
			using (NhForm form = block.CreateForm("AdminFn.aspx")) {
				form.WriteGetMethod();
				using (NhP p = form.CreateP()) {
					p.WriteText("追加する一般ライターID");
					using (NhInput input = p.CreateInput()) {
						input.WriteAttribute("type", "hidden");
						input.WriteAttribute("name", "fn");
						input.WriteAttribute("value", "addgeneralid");
					}
					using (NhInput input = p.CreateInput()) {
						input.WriteAttribute("type", "hidden");
						input.WriteAttribute("name", "kw");
						input.WriteAttribute("value", keyword.EncodedKeyword);
					}
					using (NhInput input = p.CreateInput()) {
						input.WriteAttribute("type", "text");
						input.WriteAttribute("name", "new");
						input.WriteAttribute("value", "");
					}
					using (NhInput input = p.CreateInput()) {
						input.WriteAttribute("type", "submit");
						input.WriteAttribute("value", "追加実行");
					}
				}
			}
			block.WritePText("　一般ライターIDは、一般ライター権限の認証の対象となるIDです。通常のコンテンツ書き込み用のIDです。");
			block.WritePText("　認証可能なIDの中から、1つのID名を指定してください。");
			block.WritePText("　注意! 存在しないIDを一般ライターIDとして追加することができます。存在しないIDを追加した場合、そのIDで使用することはできません。");
		}

		protected void Page_Load(object sender, System.EventArgs e) {
			// Access is confirmed for the requested keyword before anything is written to the
			// response.
			Authorization.ConfirmAccessPermission(this.User.Identity.Name, URIQueryParser.ParseKeyword(Request.Params));

			// Calls SiteMapLib with the absolute URI of SiteMap.aspx, built from the current
			// request URL.
			SiteMapLib.ConfirmRobotsTxtFile(WriteLib.CreateMyUri(this.Request.Url, "SiteMap.aspx", ""));

			var keyword = URIQueryParser.ParseKeyword(Request.Params);
			var sectionDef = SectionDefManager.GetSectionDef(keyword);
			string pageTitle = MagSiteLib.WriteLib.KeywordToHumanReadableString(keyword) + "管理ページ";

			// Every section below is written inside this using block, so the document is disposed
			// even if a writer throws.
			using (NhQuickDocument doc = new MyOutputDocument(Response.Output, pageTitle, keyword)) {
				writeTopMenu(doc.B, keyword);

				//このキーワードの入手書籍を追加する
				using (NhP p = doc.B.CreateP()) {
					p.WriteText("[");
					// The book pages are addressed by the section definition's ShortKeyword in
					// parameter s, not by the encoded keyword.
					p.WriteAText("AdminAddBook.aspx?s="+sectionDef.ShortKeyword, "このキーワードの入手書籍追加");
					p.WriteText("]");
					p.WriteText("[");
					p.WriteAText("AdminRemoveBook.aspx?s="+sectionDef.ShortKeyword, "このキーワードの入手書籍削除");
					p.WriteText("]");
				}

				WriteLib.WriteHorizontalLine(doc.B);
				WriteLib.WriteChildKeywordsList(
					keyword, doc, "このキーワードの下位キーワード", "Admin.aspx", User.Identity.Name);

				writeDraftContentsList(keyword, doc);
				writeContentsList(keyword, doc);
				writeFunctionsForThisKeyword(doc.B, keyword);
				writeNewKeywordForm(doc.B, keyword);

				// Master-only management follows. The special admin links and master ID form
				// appear only on the root keyword, while the general ID tables and add form appear
				// on every keyword.
				if (Authorization.HasMasterAccessPermission(this.User.Identity.Name)) {
					WriteLib.WriteHorizontalLine(doc.B);
					doc.B.WriteHxText(2, "マスターID権限の管理機能");
					if (keyword.IsRootKeyword()) {
						writeSpecialAdmins(doc.B, keyword);
						writeChangeMasterIDForm(doc.B);
					}

					writeGeneralIDTableForUpperKeywords(doc.B, keyword);
					writeGeneralIDTableForThisKeyword(doc.B, keyword);
					writeAddGeneralIDForm(doc.B, keyword);
				}

				WriteLib.WriteHorizontalLine(doc.B);
				using (NhP p = doc.B.CreateP()) {
					p.WriteText("[");
					// This link passes keyword.ToString() URL-encoded as kw, whereas the forms
					// above send keyword.EncodedKeyword.
					p.WriteAText("AdminFn.aspx?fn=allkwrep&kw=" + HttpUtility.UrlEncode(keyword.ToString()),
						"このキーワードの全コンテンツを別のキーワードに移動する");
					p.WriteText("]");
				}

				WriteLib.WriteHorizontalLine(doc.B);
				WriteLib.WriteAdminFooter(doc.B, keyword);
			}
		}

		#region Web フォーム デザイナで生成されたコード
		override protected void OnInit(EventArgs e) {
			//
			// CODEGEN: この呼び出しは ASP.NET Web フォーム デザイナで必要です。
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		デザイナ サポートに必要なメソッドです。このメソッドの内容を
		///		コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent() {
		}
		#endregion
	}
}
