/*
 * Counts content accesses in two forms: a running total per item, and daily rankings per keyword.
 * A static Hashtable maps each FullKeyword to a ContentAccessRankingByKeyword. The table is filled
 * from the ranking files on disk the first time it is needed, and Reset drops it. Each recorded
 * access raises the item's total counter once. For items dated within the last year, it also
 * raises the daily rankings of the item's keyword and of every shorter prefix of it, for the
 * access day and the two days after. Public methods take the lock on the type object, and the
 * private helpers assume that lock is already held.
 */
using System;
using System.Collections;
using System.IO;


namespace MagSiteLib
{
	public class ContentAccessRanking
	{

		/// <summary>
		/// Null means not loaded yet. getIt, appendAccessedDateOneDay and RemoveItem call
		/// initialize on first use, so after Reset the next caller rebuilds the table from disk.
		/// </summary>
		private static Hashtable keywords = null;

		public static void Reset()
		{
			lock(typeof(ContentAccessRanking))
			{
                // Flash runs before the table is set to null, while the type lock keeps every
                // other caller away from the table.
                DelayedUpdater.Flash();
				keywords = null;
			}
		}

	
		/// <summary>
		/// Must run under the type lock. The table is assigned before the scan, so the getIt calls
		/// inside the loop see a non-null table and do not re-enter initialize.
		/// </summary>
		private static void initialize()
		{
			// 現時点でのキャッシュを破棄
			keywords = new Hashtable();

            // 現時点でのアクセスランキングのキーワード、日付を列挙
            foreach (string fileName in Directory.GetFiles(Path.GetDirectoryName(FileLayout.GetContentAccessRankingWildCard()), Path.GetFileName(FileLayout.GetContentAccessRankingWildCard())))
            {
                string baseName = Path.GetFileNameWithoutExtension(fileName);
                // A name of the form "total_" plus keyword registers that keyword's total ranking;
                // cutting off the six-character prefix leaves the keyword text.
                if (baseName.StartsWith("total_"))
                {
                    FullKeyword kw = new FullKeyword(baseName.Substring(6));
                    getIt(kw).GetTotalAccessRanking();
                    continue;
                }
                // Any other name is expected to hold 14 timestamp digits, one separator character,
                // then the keyword text, hence Substring(0, 14) here and Substring(15) below.
                string ds = baseName.Substring(0, 14);
                try
                {
                    // A prefix that does not match the exact pattern throws FormatException, and
                    // the empty catch skips that file.
                    DateTime d = DateTime.ParseExact(ds, "yyyyMMddHHmmss", null);
                    FullKeyword kw = new FullKeyword(baseName.Substring(15));
                    getIt(kw).GetAccessRanking(d);
                }
                catch (System.FormatException)
                {
                }

            }
		}

		/// <summary>
		/// Callers hold the type lock. Hashtable returns null for a missing key, so an unseen
		/// keyword gets a new entry here, and that entry is kept for later calls.
		/// </summary>
		private static ContentAccessRankingByKeyword getIt(FullKeyword keyword)
		{
			if(keywords==null)
			{
				initialize();
			}

			if(keywords[keyword]==null)
			{
				keywords[keyword] = new ContentAccessRankingByKeyword(keyword);
			}

			return (ContentAccessRankingByKeyword)keywords[keyword];
		}

		public static AccessRanking GetAccessRanking(
			FullKeyword keyword,
			DateTime day
		)
		{
			lock(typeof(ContentAccessRanking))
			{
				return getIt(keyword).GetAccessRanking(day);
			}
		}

        // トータルアクセス対応

        private static long getTotalAccessRanking(ItemID itemID)
        {
            // The per-item counter file takes precedence. TryParse sets result to 0 on failure, so
            // unreadable text counts as 0.
            string indFilename = FileLayout.GetTotalCounterFileName(itemID);
            if (File.Exists(indFilename))
            {
                string res = File.ReadAllText(indFilename);
                long result = 0;
                long.TryParse(res, out result);
                return result;
            }
            // Fallback
            using (StreamReader r = File.OpenText(FileLayout.GetOldTotalConterListFileName()))
            {
                // The old list is made of line pairs, an item ID followed by its count. The first
                // matching pair wins, and an odd last line or no match gives 0. File.OpenText
                // throws FileNotFoundException when the list is absent; that is an IOException,
                // which the public callers catch.
                string id;
                string s;
                while (true)
                {
                    id = r.ReadLine();
                    if (id == null) break;
                    s = r.ReadLine();
                    if (s == null) break;
                    if (id == itemID.ID)
                    {
                        long result = 0;
                        long.TryParse(s, out result);
                        return result;
                    }
                }
                return 0;
            }
        }
        /// <summary>
        /// Any IOException while reading is reported as a total of 0.
        /// </summary>
        public static long GetTotalAccess(ItemID itemID)
        {
            lock (typeof(ContentAccessRanking))
            {
                try
                {
                    return getTotalAccessRanking(itemID);
                }
                catch (IOException)
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// The read and the write happen under one lock, so concurrent increments in this process
        /// are not lost. When only the old list has the item, its count becomes the base: a listed
        /// 5 with increase 1 writes 6 to the per-item file, which is read from then on. An
        /// IOException drops the increment without notice.
        /// </summary>
        public static void CountUpTotalAccess(ItemID itemID, long increase = 1)
        {
            lock (typeof(ContentAccessRanking))
            {
                try
                {
                    long val = getTotalAccessRanking(itemID) + increase;
                    File.WriteAllText(FileLayout.GetTotalCounterFileName(itemID), val.ToString());
                    return;
                }
                catch (IOException) { }
            }
        }

        // 指定した日の指定したコンテンツに対するアクセスを記録
        static void appendAccessedDateOneDay(ItemID id, DateTime day, DateTime optimizeLimit, bool countTotal, int increase)
        {
            // Items dated before optimizeLimit get no daily rankings, so when countTotal is also
            // false there is nothing to do.
            bool shouldHandle = id.GetDateTime() >= optimizeLimit;
            if(!shouldHandle && !countTotal) { return; }      // トータルコンテンツよみこみだけやっている場合はスキップ
            // Monitor locks are reentrant, so taking the type lock here, again in
            // CountUpTotalAccess and already in the caller does not deadlock.
            lock (typeof(ContentAccessRanking))
            {
                if(countTotal)
                    CountUpTotalAccess(id, increase); // トータルは対象のファイルに直接カウント
                // Dropping the time of day makes every access on one calendar day share a single
                // ranking key.
                DateTime roundedDay = new DateTime(day.Year, day.Month, day.Day);


                if (keywords == null)
                {
                    initialize();
                }

                FullKeyword kw = ContentFileAccessLayer.GetFullKeywordFromItemId(id);

                // The loop runs Length+1 times, from the full keyword down to the empty one. For
                // keywords {a, b} the access counts into {a, b}, then {a}, then {}.
                int length = kw.Keywords.Length;

                do
                {
                    // catの場合でもカテゴリランキングに登録する
                    string[] result = new string[length];
                    for (int i = 0; i < length; i++)
                    {
                        result[i] = kw.Keywords[i];
                    }
                    FullKeyword keyword = new FullKeyword(result);

                    // 古いのはキーワードランキングを作らないぞー
                    if(shouldHandle)
                        getIt(keyword).GetAccessRanking(roundedDay).CountUp(id,increase);

                    length--;
                } while (length >= 0);
            }
        }
        /// <summary>
        /// A NoItem ID records nothing, not even a total.
        /// </summary>
        public static void AppendAccessedDate(ItemID id, DateTime day, int increase = 1)
		{
            // トータルを記録しない
            if (id.IsNoItem())
                return;

            // キャッシュ切り捨て用の締切を計算
            var limitOfTime = DateTime.Now.AddYears(-1);
            // The cutoff is one year before the current clock time. Items older than that only get
            // their total raised.
            lock (typeof(ContentAccessRanking))
            {
                // Only the first call passes countTotal true. The total therefore rises by
                // increase once, while the same increase lands in the rankings of day, day+1 and
                // day+2.
                appendAccessedDateOneDay(id, day, limitOfTime, true, increase);
                appendAccessedDateOneDay(id, day.AddDays(1), limitOfTime, false, increase);
                appendAccessedDateOneDay(id, day.AddDays(2), limitOfTime, false, increase);
            }
		}

		/// <summary>
		/// Initializing first loads an entry for every ranking file on disk, so the removal also
		/// reaches rankings that no caller has touched yet.
		/// </summary>
		public static void RemoveItem(ItemID id)
		{
			lock(typeof(ContentAccessRanking))
			{
				if(keywords==null)
				{
					initialize();
				}

				foreach(ContentAccessRankingByKeyword v in keywords.Values)
				{
					v.RemoveItem(id);
				}
			}
		}
	}
}
