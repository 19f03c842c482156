using System;
using System.Collections.Generic;
using System.Linq;

namespace MagSiteLib {
	/// <summary>
	/// 任意型のキャッシュクラス
	/// </summary>
	public class AnyCache<TKey,TValue> where TValue : class{
		/// <summary>
		/// キャッシュ データベース
		/// </summary>
		Dictionary<TKey,TValue> cache = new Dictionary<TKey,TValue>();

		/// <summary>
		/// 情報収集処理のデリゲート
		/// </summary>
		private readonly Func<IEnumerable<TKey>,TValue[]> getter;

		/// <summary>
		/// 要素がキャッシュ データベースに含まれているかどうかを判定する
		/// </summary>
		public bool IsItemInCache(TKey key) {
			lock (cache) {
				return cache.ContainsKey( key );
			}
		}

		/// <summary>
		/// キーの列挙に対応する要素のコレクションを得る。
		/// </summary>
		/// <param name="keys">要素のキー列挙群</param>
		/// <returns>キーの順に並んだ要素の配列</returns>
		public TValue[] GetItem(IEnumerable<TKey> keys) {
			List<TValue> resultLst = new List<TValue>();
			List<TKey> nonCacheKeyLst = new List<TKey>();

			//	キーを舐めて、キャッシュに有るものはそこから取り、無いものは後でまとめて取得する。
			lock (cache) {
				foreach (TKey key in keys) {
					// Cached keys fill their slot right away. Uncached keys get a null placeholder and
					// are fetched together in one getter call, in key order.
					if (cache.ContainsKey(key)) {
						//	キャッシュから取得
						resultLst.Add(cache[key]);
					} else {
						//	仮想に埋める
						resultLst.Add(null);
						//	取得に行くキーのリストに登録する。(結果はここで得る）
						nonCacheKeyLst.Add(key);
					}
				}
			}
			
			//	仮想に置いたものを探しに動かす
			TValue[] getOpes = this.getter(nonCacheKeyLst);

			int j = 0;

			for (int i = 0; i < getOpes.Count(); i++) {
				// Results beyond the length of the result list are ignored.
				if (j >= resultLst.Count()) break;

				// Results fill the null slots in order, so the getter must return values in the
				// same order as the keys it was given. Values found are kept for later calls.
				while (resultLst[j] != null) {
					j++;
				}
				if (getOpes[i] != null) {
					lock (cache) {
						cache[nonCacheKeyLst[i]] = getOpes[i];
					}
				}

				resultLst[j++] = getOpes[i];
			}

			return resultLst.ToArray();
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="getter">情報収集処理のデリゲート</param>
		public AnyCache(Func<IEnumerable<TKey>,TValue[]> getter) {
			this.getter = getter;
		}
	}
}
