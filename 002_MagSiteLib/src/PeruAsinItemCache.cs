using System;
using System.Collections;

namespace MagSiteLib {
	/// <summary>
	/// ペルー ASIN のキャッシュシステム
	/// </summary>
	/// <remarks>ペルー ASIN とは検索結果XML文書（ペルー文書）を保持するのに使う概念。
	/// 生起日時で有効期限が切れているかどうかを調べる。</remarks>
	public class PeruAsinItemCache {
		/// <summary>
		/// ペルー ASIN 文書キャッシュ
		/// </summary>
		/// <remarks>key => PeruAsinItem</remarks>
		Hashtable cache = new Hashtable();

		/// <summary>
		/// ASIN文書を取得する関数のデリゲート宣言
		/// </summary>
		private readonly GetPeruAsinDocument getPeruAsinDocument;

		/// <summary>
		/// キャッシュにペルー ASIN アイテムが含まれているかどうかを調べる。
		/// </summary>
		/// <param name="peruAsinCode">ASIN</param>
		/// <param name="associateID">サイトアソシエイトＩＤ</param>
		public bool IsItemInCache(string peruAsinCode, string associateID) {
			// The key is the plain concatenation of the code and the associate ID.
			return cache[peruAsinCode + associateID] != null;
		}

		/// <summary>
		/// ASIN アイテムをキャッシュ・リポジトリから取得する。
		/// </summary>
		/// <param name="peruAsinCode">取得するための ASIN 文字列</param>
		/// <param name="now">現在日時</param>
		/// <param name="def">サイト情報</param>
		/// <param name="associateID">サイトアソシエイトＩＤ</param>
		/// <returns>キャッシュまたは新たに取得した PeruAsinItem。</returns>
		public PeruAsinItem	GetAsinItem(string peruAsinCode, DateTime now, SectionDef def, string associateID) {
			// A cached item is reused for one hour after it was received. For example, an item
			// received at 10:00 is served until just before 11:00 and refetched from 11:00 on.
			PeruAsinItem item = (PeruAsinItem)cache[peruAsinCode + associateID];

			// アイテムが見つかったとしても，寿命が切れているか？
			if( item != null && item.RecievedDateTime.AddHours(1) > now)  return item;

			//	Amazon からアイテムを降ろし、エラーでないならキャッシュ可能
			PeruAsinItem newItem = new PeruAsinItem(getPeruAsinDocument(def, peruAsinCode, associateID), now);

			// Error results are returned but not stored, so the next call fetches again. An
			// expired entry stays in the cache until a successful fetch replaces it.
			if (!newItem.IsError) cache[peruAsinCode + associateID] = newItem;

			//	このメソッドの戻り値は null になることはない。
			return newItem;
		}

		/// <summary>
		/// キャッシュを空にする。次の取得で取り直す。
		/// </summary>
		public void ClearCache() {
			cache.Clear();
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public PeruAsinItemCache(GetPeruAsinDocument getPeruAsinDocument) {
			this.getPeruAsinDocument = getPeruAsinDocument;
		}
	}
}
