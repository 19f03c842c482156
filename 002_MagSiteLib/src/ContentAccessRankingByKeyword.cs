/*
 * Keeps the rankings for one keyword: a total AccessRanking opened in the constructor, and a table
 * of daily AccessRanking objects created on first request. Each ranking is backed by the file that
 * FileLayout names for the keyword and day. Ranking keys are turned back into ItemID values
 * through fromString, and the daily methods lock the instance.
 */
using System;
using System.Collections;

namespace MagSiteLib
{
	public class ContentAccessRankingByKeyword
	{

		Hashtable rankingTable = new Hashtable();
		FullKeyword keyword;
        AccessRanking totalAccessRanking;

		object fromString(string s)
		{
			return new ItemID(s);
		}

        public AccessRanking GetTotalAccessRanking()
        {
            return totalAccessRanking;
        }

        public AccessRanking GetAccessRanking(DateTime day)
		{
			lock(this)
			{
				// The key is the exact DateTime, so a value with a time of day gets its own entry,
				// separate from the midnight one.
				if(rankingTable[day]==null)
				{
                    rankingTable[day] = new AccessRanking(FileLayout.GetContentAccessRankingFileName(keyword, day), new FromString(this.fromString));
				}
				return (AccessRanking)(rankingTable[day]);
			}
		}

		public void AppendAccessedDate(ItemID id, DateTime day )
		{
			AccessRanking rank;
			lock(this)
			{
                if (rankingTable[day] == null)
                {
                    rankingTable[day] = new AccessRanking(FileLayout.GetContentAccessRankingFileName(keyword, day), new FromString(this.fromString));
                }
                rank = (AccessRanking)(rankingTable[day]);
				rank.CountUp(id, 1);
                // Also raises the item total through ContentAccessRanking, which takes the type
                // lock while this instance's lock is still held.
                ContentAccessRanking.CountUpTotalAccess(id, 1);
            }
		}

		public void RemoveItem(ItemID id)
		{
			lock(this)
			{
				foreach(AccessRanking r in rankingTable.Values)
				{
					r.RemoveTarget(id);
				}
                totalAccessRanking.RemoveTarget(id);
			}
		}

		public ContentAccessRankingByKeyword(FullKeyword keyword)
		{
			this.keyword = keyword;
            this.totalAccessRanking = new AccessRanking(FileLayout.GetContentAccessTotalRankingFileName(keyword), new FromString(this.fromString));
		}

	}
}
