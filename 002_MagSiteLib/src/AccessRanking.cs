/*
 * Keeps a file-backed list of score/target pairs, which countUp holds in ascending score order so
 * the highest scores sit at the end. The constructor loads the file. CountUp, Clear and
 * RemoveTarget change the list under a lock on the instance and then queue this object with
 * DelayedUpdater, which later calls DelayedUpdate to write the file. Targets are matched by their
 * ToString text, and loaded lines are turned back into objects by the supplied conversion
 * delegate.
 */
using System;
using System.Collections;
using System.IO;

namespace MagSiteLib {
	/// <summary>
	/// アクセスランキング
	/// </summary>
	public class AccessRanking {
		#region プロパティー
		/// <summary>
		/// アクセスランキングについてるフルパス文字列を返す。
		/// </summary>
		public string FullPath {
			get { return fullpath; }
		}

		/// <summary>
		/// ランキング項目の件数を返す。
		/// </summary>
		public int ListCount {
			get { return list.Count; }
		}
		#endregion

		#region 文字列化関数
		/// <summary>
		/// 文字列対象からオブジェクトを構築するための変換関数
		/// </summary>
		private FromString fromString;
		#endregion

		#region 点数-対象のベクトル
		/// <summary>
		/// ランキングファイルのフルパス
		/// </summary>
		private string fullpath;

		/// <summary>
		/// 点数-対象のベクトル
		/// </summary>
		private ArrayList list;

		/// <summary>
		/// (AccessRanking.pub) トップ数個分の要素をランキング項目配列にて質問する。
		/// </summary>
		/// <param name="numberOfTops">トップ数</param>
		/// <returns>求めたトップのランキング項目配列</returns>
		public PointTargetPair[] GetTopList(int numberOfTops) {
			// Walks back from the end, so results run from the highest score down. A shorter list
			// returns fewer pairs, and a zero or negative count returns an empty array.
			lock (this) {
				ArrayList newList = new ArrayList();

				for (int i = 0; i < numberOfTops; i++) {
					int index = list.Count - i - 1;

					if (index < 0) break;

					//	元来逆順なのでそのまま列挙
					newList.Add(list[index]);
				}

				return (PointTargetPair[])newList.ToArray(typeof(PointTargetPair));
			}
		}

		/// <summary>
		/// キーワード系列(非対称級シーケンスフラグが経って居るもの)からトップ数個分を抽出する。
		/// </summary>
		/// <param name="numberOfTops">トップ数の値</param>
		public PointTargetPair[] GetTopListForKeywordRanking( int numberOfTops ) {
			lock (this) {
				ArrayList newList = new ArrayList();

				//	下記との文面に非対称級シーケンスフラグを付与したものだけ列挙しなおす。
				for (int i = list.Count - 1; i >= 0 && newList.Count < numberOfTops; i--) {
					// Each Target is cast to FullKeyword, so this works only on rankings of
					// FullKeyword targets. The loop stops once numberOfTops matches are collected.
					if (General.IsTerminalKeyword((FullKeyword)((PointTargetPair)list[i]).Target)) {
						newList.Add(list[i]);
					}
				}

				return (PointTargetPair[])newList.ToArray(typeof(PointTargetPair));
			}
		}

		/// <summary>
		/// (AccessRanking.pub) 点数を質問する。
		/// </summary>
		/// <param name="target">テスト用対象文字列</param>
		/// <returns>target の点数</returns>
		public long GetCount(object target) {
			lock (this) {
				foreach (PointTargetPair ranking in list) {
					// Linear search by ToString text. A target that is not in the list scores 0.
					if (ranking.Target.ToString() == target.ToString()) {
						return ranking.Count;
					}
				}

				return 0;
			}
		}

		/// <summary>
		/// (AccessRanking.pub) 要素を追加する。
		/// </summary>
		/// <param name="pair">追加する要素</param>
		public void Add(PointTargetPair pair) {
			lock (this) {
				list.Add(pair);
			}
		}

		/// <summary>
		/// target の値 (To_Stringを使う) を 1 増やす。
		/// </summary>
		/// <param name="countUpTarget">テスト対象</param>
		private void countUp(object countUpTarget) {
			//	一点づつループを回して検索。コーンテナーが小さいので決視すれば重要ではないか。
			for (int i = 0; i < list.Count; i++) {
				if (((PointTargetPair)list[i]).Target.ToString() == countUpTarget.ToString()) {
					//	一つ増やす。
					((PointTargetPair)list[i]).Count++;

					//	重さでずらしていく。
					int j = i;

					// This loop places a target that was just appended with 0. For example, counts
					// 2,3 plus the new entry at 1 move it to the front, giving 1,2,3.
					while (j - 1 >= 0 && ((PointTargetPair)list[j]).Count < ((PointTargetPair)list[j - 1]).Count) {
						object work = list[j];
						list[j] = list[j - 1];
						list[j - 1] = work;
						j--;
					}

					// For example, counts 2,2,5 with the first raised to 3 swap once, giving
					// 2,3,5. Equal counts are never passed, so ties keep their order.
					while (j + 1 < list.Count && ((PointTargetPair)list[j]).Count > ((PointTargetPair)list[j + 1]).Count) {
						object work = list[j];
						list[j] = list[j + 1];
						list[j+1] = work;
						j++;
					}

					return;
				}
			}

			//	見つからなかったので点数０点で追加
			list.Add(new PointTargetPair(0, countUpTarget));

			//　もとどーり。
			countUp(countUpTarget);
		}

		/// <summary>
		/// 更新記録を DelayedUpdater に追加する。
		/// </summary>
		private void updateRequest() {
			DelayedUpdater.AddRequest(this);
		}

		/// <summary>
		/// インスペクタ領域にて一つ点数をインクリメントする。
		/// </summary>
		/// <param name="countUpTarget">点数をアップさせるべきもの</param>
		/// <param name="increase">インクリメント幅</param>
		public void CountUp(object countUpTarget, int increase = 1) {
			lock (this) {
				// The increase is applied as that many single increments, each one re-sorting.
				// Zero or a negative value changes nothing but still queues a save.
				for (int i = 0; i < increase; i++) {
					countUp(countUpTarget);
				}
			}
			// Queued outside the lock. DelayedUpdater calls DelayedUpdate later to write the file.
			updateRequest();
		}

		/// <summary>
		/// 遅延更新を実行する。
		/// </summary>
		public void DelayedUpdate() {
			lock (this) {
				save();
			}
		}

		/// <summary>
		/// ファイルから読み込む。
		/// </summary>
		private void load() {
			//	配列を初期化してしまう。
			list = new ArrayList();

			// Reads alternating target and count lines, and a trailing unpaired line is dropped. A
			// missing file leaves the list empty, while a non-numeric count throws from
			// long.Parse.
			try {
				//	ファイルストリームリーダの構築
				using (StreamReader reader = File.OpenText(fullpath)) {
					//	適切な行数である間は 要素を追加させる。
					while (true) {
						string targetString = reader.ReadLine();
						string countString = reader.ReadLine();

						if (targetString == null || countString == null) break;

						Add(new PointTargetPair(long.Parse(countString), fromString(targetString)));
					}
				}
			} catch (System.IO.FileNotFoundException) {
			}
		}

		/// <summary>
		/// リストをセーブします。
		/// </summary>
		private void save() {
			//	.bakというファイル名
			string backupPath = Path.ChangeExtension(fullpath, ".bak");

			//	要素がひとつもないときはバックアップだけとってさよーならーする。
			if (list.Count == 0) {
				// With an empty list, the current file becomes the .bak and no new file is
				// written, so the next load starts empty.
				if (File.Exists(fullpath)) {
					File.Delete(backupPath);
					File.Move(fullpath, backupPath);
				}
				return;
			}

			//	中間ファイルに保存してから置き換えていく、つまり二重化するのでファイルストレージせいlチェックをする。

			//	中間ファイル名の生成。
			string tmpFile = Path.ChangeExtension(fullpath, ".$$$");

			//	中間ファイルに保存する。
			using (StreamWriter writer = File.CreateText(tmpFile)) {
				foreach (PointTargetPair elem in list) {
					writer.WriteLine(elem.Target.ToString());
					writer.WriteLine(elem.Count.ToString());
				}
			}

			//	正規化
			if (File.Exists(fullpath)) {
				//	バックアップを整理するまで削除されない状態があるがしかたない。
				File.Delete(backupPath);
				// The old .bak is deleted, the current file becomes .bak, and then the .$$$ file
				// takes the main name.
				File.Move(fullpath, backupPath);
			}

			File.Move(tmpFile, fullpath);
		}

		/// <summary>
		/// 値をクリアして初期状態に戻す
		/// </summary>
		public void Clear() {
			lock (this) {
				list.Clear();
			}
			updateRequest();
		}

		/// <summary>
		/// ランキング項目から対象が target にマッチする項目を削除する。
		/// </summary>
		public void RemoveTarget(object target) {
			bool isRemoved = false;

			lock (this) {
				for (int i = 0; i < list.Count; i++) {
					// Only the first pair with matching text is removed, and a save is queued only
					// when one was found.
					if (((PointTargetPair)list[i]).Target.ToString() == target.ToString()) {
						list.RemoveAt(i);
						isRemoved = true;
						break;
					}
				}
			}

			if (isRemoved) updateRequest();
		}
		#endregion

		#region コンストラクタ
		/// <summary>
		/// 普通のコンストラクタ
		/// </summary>
		/// <param name="filename">ランキングファイル名</param>
		/// <param name="fromString">要素の変換関数</param>
		public AccessRanking( string filename, FromString fromString ) {
			//	文字列化変換関数の登録
			this.fromString = fromString;

			//	素性をメンバに保存
			fullpath = System.IO.Path.GetFullPath(filename);

			//	ファイルの読み込み
			load();
		}
		#endregion
    }
}
