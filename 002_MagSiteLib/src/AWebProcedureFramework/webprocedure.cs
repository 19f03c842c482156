/*
 * Registers procedure items by ID and runs a two-step page flow for them. BuildWebProcedureURL
 * records the item in the shared table and returns a link ending in target and state=notify.
 * ProcessProcedurePage picks the item named by target and writes its notify page. It also sets a
 * REFRESH header that reloads the same page with state=result, and that request writes the result
 * page. An item can be selected by a request only after a URL has been built for it.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using System.Text;
using System.IO;

namespace AWebProcedureFramework {
	/// <summary>
	/// Webプロシージャ モジュール入力項目クラス
	/// </summary>
	public class WebProcedureItem {
		public readonly string ItemIDName;
		public readonly string PageURL;
		public readonly WriteNotifyPage WriteNotifyPageEvent;
		public readonly WriteResultPage WriteResultPageEvent;

		public WebProcedureItem(string itemIDName, string pageURL, WriteNotifyPage writeNotifyPageEvent, WriteResultPage writeResultPageEvent) {
			ItemIDName = itemIDName;
			PageURL = pageURL;
			WriteNotifyPageEvent = writeNotifyPageEvent;
			WriteResultPageEvent = writeResultPageEvent;
		}
	}

	/// <summary>
	/// Webプロシージャ モジュール
	/// </summary>
	public class WebProcedure {
		/// <summary>
		/// Webプロシージャ モジュールのリセット
		/// </summary>
		public static void Reset() {
			lock (itemTable) {
				itemTable.Clear();
			}
		}

		/// <summary>
		/// 結果ページへ移行するまでのリフレッシュ待ち秒数
		/// </summary>
		static private int RefreshGurdTimeSecond = 3;

		/// <summary>
		/// Webプロシージャ 呼び出しページURL作成
		/// </summary>
		/// <param name="item">Webプロシージャアイテム</param>
		/// <param name="parameters">Webプロシージャの引数</param>
		/// <returns>作成されたURL</returns>
		public static string BuildWebProcedureURL(WebProcedureItem item, NameValueCollection parameters) {
			lock (itemTable) {
				// Registration is a side effect of building the URL. A later item with an ID that
				// is already present is ignored, so the first item registered under an ID keeps
				// serving it.
				if (!itemTable.ContainsKey(item.ItemIDName)) {
					itemTable.Add(item.ItemIDName, item);
					if (defaultItem == null) defaultItem = item;
				}
			}

			StringBuilder cmd = new StringBuilder();

			// Keys and values are URL-encoded, with '?' before the first pair and '&' before the
			// rest. For example, a=1 and b="x y" give ?a=1&b=x+y.
			for( int i = 0; i < parameters.Count; i++ ) {
				cmd.Append(cmd.Length > 0 ? "&" : "?");
				cmd.Append(HttpUtility.UrlEncode( parameters.Keys[i] ));
				cmd.Append("=");
				cmd.Append(HttpUtility.UrlEncode( parameters[i] ));
			}

			cmd.Append(cmd.Length > 0 ? "&" : "?");
			cmd.Append("target=");
			cmd.Append(HttpUtility.UrlEncode(item.ItemIDName));
			cmd.Append("&state=notify");

			return item.PageURL + cmd.ToString();
		}

		/// <summary>
		/// Webプロシージャ呼び出しページの処理
		/// </summary>
		/// <param name="request">HTTPリクエスト</param>
		/// <param name="appendHeader">HTTPレスポンスのヘッダ追加設定用関数</param>
		/// <param name="writer">ページ文書記述用</param>
		/// <param name="optionalParameter">事後処理用パラメータ</param>
		public static void ProcessProcedurePage(HttpRequest request, AppendHttpResponseHeader appendHeader, TextWriter writer, object optionalParameter) {
			// Falls back to the first registered item when target is missing or not in the table.
			WebProcedureItem item = defaultItem;

			if (request["target"] != null && itemTable.ContainsKey(request["target"])) {
				item = (WebProcedureItem)itemTable[request["target"]];
			}

			// A missing or empty state is handled the same as notify.
			switch (request["state"]) {
			case null:
			case "":
			case "notify":
				item.WriteNotifyPageEvent(writer, optionalParameter);

				// 次状態移行コマンドの生成
				StringBuilder cmd = new StringBuilder();

				// Every query key except state is carried over, so target and the caller's
				// parameters reach the result request.
				foreach(string key in request.QueryString.Keys) {
					if (key != "state") {
						cmd.Append(cmd.Length > 0 ? "&" : "?");
						cmd.Append(HttpUtility.UrlEncode(key));
						cmd.Append("=");
						cmd.Append(HttpUtility.UrlEncode(request.QueryString[key]));
					}
				}

				cmd.Append( cmd.Length > 0 ? "&" : "?" );
				cmd.Append("state=result");		//	本処理を要求する。

				// The browser reloads after RefreshGurdTimeSecond (3) seconds, for example "3;
				// URL=page.aspx?x=1&target=t&state=result".
				appendHeader("REFRESH", RefreshGurdTimeSecond.ToString() + "; URL=" + item.PageURL + cmd.ToString());
				break;

			case "result":
				item.WriteResultPageEvent(writer, optionalParameter);
				break;

			default:
				throw new ApplicationException("未知のstateが指定されました。stateはnotifyまたはresultでなければなりません。");
			}
		}

		/// <summary>
		/// Maps ItemIDName to WebProcedureItem. It is also the lock object for Reset and
		/// registration.
		/// </summary>
		static Hashtable itemTable = new Hashtable() ;

		/// <summary>
		/// The first item registered; Reset keeps it.
		/// </summary>
		static WebProcedureItem defaultItem = null;
	}
}
