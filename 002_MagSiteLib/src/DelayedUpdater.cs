using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;

namespace MagSiteLib {
	/// <summary>
	/// 遅延書き換えオブジェクトを制御する Singleton クラスです。
	/// </summary>
	public class DelayedUpdater {
		/// <summary>
		/// ランキング履歴のファイル名に含まれる時間情報のフォーマット
		/// </summary>
		private const string myDateTimeFormatString = "yyyyMMddHHmmss";

		/// <summary>
		/// 最後に例外レポート文字列
		/// </summary>
		static string lastReportedExceptionString;

		/// <summary>
		/// 最後に例外レポートが出力されてからの発生回数
		/// </summary>
		static int lastReportedExceptionCount;

		/// <summary>
		/// 長期的に続く同一例外に対するレポートの抑止回数
		/// </summary>
		const int lastReportedExceptionLimit = 3600;

		/// <summary>
		/// 遅延書き換えオブジェクトテーブルを構築する
		/// </summary>
		static void initializeWishTable() {
			// The table is replaced, not flushed, so pending write requests are dropped without
			// being saved.
			lock (typeof(DelayedUpdater)) {
				wishTable = new Hashtable();
			}
		}

		/// <summary>
		/// タイマ機構を開始させる
		/// </summary>
		static void startTimer() {
			lock (typeof(DelayedUpdater)) {
				// The flag keeps the semaphore from being released twice. With a maximum count of
				// 1, a second Release would throw SemaphoreFullException.
				if (isTimerActive) return;

				isTimerActive = true;
				houseKeeperLocker.Release();
			}
		}

		/// <summary>
		/// タイマ機構を停止させる
		/// </summary>
		static void stopTimer() {
			lock (typeof(DelayedUpdater)) {
				if (!isTimerActive) return;

				isTimerActive = false;
			}
			// Holding the single slot keeps the callback thread blocked at its WaitOne until
			// startTimer releases it. It is taken outside the class lock, which a running cycle
			// needs to finish and give the slot back.
			houseKeeperLocker.WaitOne();
		}

		/// <summary>
		/// 最後に書式整理した時刻を強制して与える。
		/// </summary>
		public static void Reset(DateTime date) {
			// Cleaning skips until one day after this time, so passing DateTime.MinValue makes the
			// next call run.
			lastCleaningAt = date;
		}

		/// <summary>
		/// タイマー機構のスレッドを停止する（スレッド自体を消滅させるわけではない）
		/// </summary>
		public static void SuspendThread() {
			stopTimer();
		}

		/// <summary>
		/// タイマー機構のスレッドを再開する（要求テーブルは初期化される）
		/// </summary>
		public static void ResumeThread() {
			initializeWishTable();
			startTimer();
		}

		/// <summary>
		/// テストモードに設定(タイマー機構のスレッド停止とともに要求テーブルを初期化)
		/// </summary>
		public static void SetTestingMode() {
			stopTimer();
			initializeWishTable();
		}

		/// <summary>
		/// 先頭にフォーマット時刻日時文字列を持つかどうか？
		/// </summary>
		/// <param name="filename">ファイル名文字列</param>
		public static bool MayStartsWithDateTime(string filename) {
			// Only checks that the first 14 characters are digits. An impossible value such as
			// month 13 still passes here and is rejected later by ParseExact.
			if (filename.Length < myDateTimeFormatString.Length) {
				return false;
			}

			for (int i = 0; i < myDateTimeFormatString.Length; i++) {
				if (filename[i] < '0' || filename[i] > '9') {
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// ページ書式の整理を行う本体
		/// </summary>
		/// <param name="wildcardPath">x:\xxx\yyyy*.txt 形式のワイルドカード文字列</param>
		/// <param name="now">処理基準の現在日時</param>
		/// <param name="makeBak">最後まで削除せず、代わりに.bakというファイル名変更を行う</param>
		private static void clearnSub(string wildcardPath, DateTime now, bool makeBak) {
			//	基準日時の生成
			DateTime edge = now.AddDays(-3);

			//	書式ファイルの列挙
			string[] tmpFiles;

			try {
				// A missing directory throws DirectoryNotFoundException, a subclass of
				// IOException, so the pass ends quietly.
				tmpFiles = Directory.GetFiles(Path.GetDirectoryName(wildcardPath), Path.GetFileName(wildcardPath));
			} catch (IOException) {
				return;
			}

			//	日付解釈してから置換時刻になっていたら後始末を行う
			foreach (string filename in tmpFiles) {
				//	日付解釈してから置換時刻になっていたら後始末を行う
				string name = Path.GetFileNameWithoutExtension(filename);

				if (!MayStartsWithDateTime(name)) continue;

				string dateString = name.Substring(0, myDateTimeFormatString.Length);

				// A file is handled when its stamp is at or before three days before now. For
				// example, with now at 12:00 on day 10, a file stamped 12:00 on day 7 is included.
				try {
					//	日付解釈してから置換時刻になっていたら後始末を行う
					if (DateTime.Compare( DateTime.ParseExact(dateString, myDateTimeFormatString, null), edge) <= 0) {
						try {
							if (makeBak) {
								//	古いバックアップがあるとmoveできないので削除する
								string bakFilename = Path.ChangeExtension(filename, ".bak");

								// File.Move throws if the destination exists, so an older .bak
								// must go first. Delete does nothing when there is none.
								File.Delete(bakFilename);
								File.Move(filename, bakFilename);
							} else {
								File.Delete(filename);
							}
						} catch (IOException) {
							//	ファイルの消しこみ失敗はあきらめる。（使われていたとか）
						}
					}
				} catch (FormatException) {
					//	解析できなかったので忘れる
				}
			}
		}

		/// <summary>
		/// 書式をなるべく効率的に整理する。　　　　　消してしまっては履歴を保持できないので、名前を.bakに変更する。
		/// </summary>
		/// <param name="now">現在時</param>
		public static void Cleaning(DateTime now) {
			//	前回処理から一日に一度しか作動しない（ファイルIOの負担減のため）
			if (DateTime.Compare(now.AddDays(-1), lastCleaningAt) < 0) return;

			// The .bak pass must run before the renaming pass. Otherwise the files just renamed,
			// whose stamps are already old, would be deleted in the same call.
			lock (typeof(DelayedUpdater)) {
				//	古い.bakがまだあるかもしれないので削除したかもしれないが、一応捜索する
				clearnSub(Path.ChangeExtension(FileLayout.GetKeywordAccessRankingWildCard(), ".bak"), now, false);
				clearnSub(Path.ChangeExtension(FileLayout.GetContentAccessRankingWildCard(), ".bak"), now, false);

				//	本番の処理
				clearnSub(FileLayout.GetKeywordAccessRankingWildCard(),	now, true);
				clearnSub(FileLayout.GetContentAccessRankingWildCard(),	now, true);
			}

			//	最終処理時刻の記憶
			lastCleaningAt = now;
		}

		/// <summary>
		/// 遅延書き換え要求のあるオブジェクトにファイルへの書き込みを行わせる。
		/// </summary>
		/// <param name="forceAll">trueのときはすべてを遅延書き込みを行わせる。</param>
		private static void flash(bool forceAll) {
			lock (typeof(DelayedUpdater)) {
				DateTime currentTime = DateTime.Now;

				//	キー列挙のキューを作成（遅延発生中のリストを更新するとキーの走査につながるので）
				AccessRanking[] keyArray = new AccessRanking[wishTable.Keys.Count];

				// The keys are copied first because removing from a Hashtable while enumerating
				// its Keys throws.
				wishTable.Keys.CopyTo(keyArray, 0);

				foreach (AccessRanking ranking in keyArray) {
					// Unless forceAll is set, only entries whose due time has passed are written.
					// If DelayedUpdate throws, that entry and the ones not yet visited stay for
					// the next tick.
					if (forceAll || DateTime.Compare(currentTime, (DateTime)wishTable[ranking]) > 0) {
						ranking.DelayedUpdate();
						wishTable.Remove(ranking);
					}
				}
			}
		}

		/// <summary>
		/// 要素テーブルの再作成が発生しないように書換要求をたい席する。
		/// </summary>
		private static void queueTransfer() {
			lock (typeof(DelayedUpdater)) {
				// AddRequest takes only wishQueueTable's lock, so it never waits on the class lock
				// held during file writes. A queued due time replaces any earlier one for the same
				// ranking.
				lock (wishQueueTable) {
					foreach (AccessRanking ranking in wishQueueTable.Keys) {
						wishTable[ranking] = wishQueueTable[ranking];
					}

					wishQueueTable.Clear();
				}
			}
		}

		/// <summary>
		/// タイマースレッドの定時コールバック
		/// </summary>
		/// <param name="dummy">使わない</param>
		private static void timerHandler(object dummy) {
			lock (typeof(DelayedUpdater)) {
				if (!isTimerActive) return;		//	念のため抜け目なく二重チェックを入れる

				try {
					queueTransfer();			//	キュー移動

					flash(false);				//	期限切れ更新の書き込み実行

					Cleaning(DateTime.Now);		//	たまに古い書式を消す
				} catch (Exception e) {
					// A mail goes out when the exception text differs from the last one, or when
					// the same one has recurred more than lastReportedExceptionLimit times. At one
					// tick per second, that is about one mail per hour for a persistent error.
					if (lastReportedExceptionString != e.ToString() || lastReportedExceptionCount > lastReportedExceptionLimit) {
						//	遅延書き込みスレッドでなんらかの例外が出ました。
						SectionDef def = SectionDefManager.GetSectionDef(FullKeyword.RootKeyword);

						StringBuilder body = new StringBuilder();

						body.Append(def.Title);
						body.Append("の遅延書き込みスレッドで例外が発生しました。\r\n");

						if (lastReportedExceptionString == e.ToString() || lastReportedExceptionCount > lastReportedExceptionLimit) {
							body.Append("同じ例外が" + lastReportedExceptionLimit.ToString() + "回繰り返されました。\r\n");
						}

						body.Append("繰り返し、同じ例外が発生する場合は問題を除去する必要があります。\r\n\r\n");
						body.Append("例外情報:\r\n");
						body.Append(e.ToString());

						MailSender.Send(def.AdminstratorMailAddress, def.AdminstratorMailAddress, def.Title + " 例外情報", body.ToString(), new string[0], def);

						// The counter restarts after every mail, so the next mail for the same
						// exception waits about another lastReportedExceptionLimit occurrences.
						lastReportedExceptionString = e.ToString(); lastReportedExceptionCount = 0;
					} else if (lastReportedExceptionString == e.ToString()) {
						lastReportedExceptionCount++;
					}
				}
			}
		}

		/// <summary>
		/// 定時コールバック用のスレッド生成
		/// </summary>
		private static void internalCallBack() {
			while( true ) {
				//	スレッドコールを間引く
				Thread.Sleep(new TimeSpan(0, 0, 1));

				// Each cycle runs only while holding the single semaphore slot, so stopTimer can
				// pause the thread between cycles. The finally releases the slot even when
				// timerHandler throws.
				houseKeeperLocker.WaitOne();

				try {
					timerHandler( null );
				} finally {
					houseKeeperLocker.Release();
				}
			}
		}

		/// <summary>
		/// 更新記録を追加（時差1秒）
		/// </summary>
		/// <param name="target">更新を要求するランキング</param>
		public static void AddRequest(AccessRanking target) {
			lock (wishQueueTable) {
				// Each request pushes the due time to one second from now. A ranking that keeps
				// being counted more than once per second keeps postponing its write.
				wishQueueTable[target] = DateTime.Now.AddSeconds(1);
			}
		}

		/// <summary>
		/// 更新記録をすぐに処理するように設定し、処理する
		/// </summary>
		public static void Flash() {
			queueTransfer();
			flash(true);
			// A full flush also counts as a cleaning run, so Cleaning stays idle for a day
			// afterwards.
			Reset(DateTime.Now);
		}

		#region 静的変数・初期処理

		/// <summary>
		/// 最後に書式整理した時刻
		/// </summary>
		static DateTime lastCleaningAt = DateTime.MinValue;

		/// <summary>
		/// 最後に遅延書き換え指令を受けた時刻のテーブル
		/// </summary>
		static Hashtable wishTable = new Hashtable();

		/// <summary>
		/// AccessRanking::DelayedWriteTo 依頼発行ルーチンのランダム略による処理時間減のためにここにキューを作り，一定間隔でキューから入れ替える。
		/// </summary>
		static Hashtable wishQueueTable = new Hashtable() ;

		/// <summary>
		/// 定時コールバック処理のセマフォ
		/// </summary>
		static readonly Semaphore houseKeeperLocker = new Semaphore(1, 1);

		/// <summary>
		/// 定時コールバック用スレッド
		/// </summary>
		static readonly Thread houseKeeperThread;

		/// <summary>
		/// 定時コールバック処理が有効
		/// </summary>
		static bool isTimerActive = false;

		/// <summary>
		/// 動作の静的なコンストラクタ
		/// </summary>
		static DelayedUpdater() {
			//	定時コールバック用
			houseKeeperThread = new Thread(internalCallBack);
			houseKeeperThread.IsBackground = true;
			// The flag starts true and the semaphore starts with its slot free, so the thread
			// begins cycling as soon as the class is first used.
			isTimerActive = true;

			//	遅延例外レポート抑止情報の初期化
			lastReportedExceptionString = "";
			lastReportedExceptionCount = 0;

			//	定期スレッドの生成
			houseKeeperThread.Start();
		}
		#endregion
	}
}
