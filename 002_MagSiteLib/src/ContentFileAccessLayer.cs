/*
 * Finds content entries through the numbered directory they live in. Dirs lazily maps each content
 * directory whose name is up to four digits to a ContentFileAccessLayerPerDirectory keyed by that
 * number. ClearCache drops the map so that the next access rescans. Item lookups pick the
 * directory from the year of the item's date and scan its Contents one entry at a time.
 * Directories 2 and 3 are read for the per-keyword about entry and the common notify entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Linq;
namespace MagSiteLib
{
    static public class ContentFileAccessLayer
    {
        static object mySyncObject = new object();

        static Dictionary<int, ContentFileAccessLayerPerDirectory> dirs = null;
        public static Dictionary<int, ContentFileAccessLayerPerDirectory> Dirs
        {
            get
            {
                // Built and read under mySyncObject, so one dictionary is built and ClearCache
                // cannot empty it between the build and the return.
                lock (mySyncObject) {
                    if (dirs == null) {
                        // For example, "12" is kept, while "12345" (too long) and "12a" (contains
                        // a non-digit) are skipped. ToDictionary keys each kept directory on its
                        // Year.
                        dirs = FileLayout.GetNewContentDirectorys().Select(c => Path.GetFileName(c)).Where(
                            c=>(c.Length <= 4 && c.All(ch=>ch>='0'&&ch<='9'))).Select(c => new ContentFileAccessLayerPerDirectory(int.Parse(c))).ToDictionary(c => c.Year); 
                    }
                    return dirs;
                }
            }
        }
        private static ContentFileAccessLayerPerDirectory getByItemId(ItemID id)
        {
            // For an unknown year, FileLayout is asked for that year's directory and the map is
            // rescanned. If the rescan still lacks the year, the indexer throws
            // KeyNotFoundException.
            if (Dirs.ContainsKey(id.GetDateOnly().Year))
            {
                return Dirs[id.GetDateOnly().Year];
            }
            else
            {
                FileLayout.GetNewContentDirectory(id.GetDateTime().Year);
                ClearCache();
                return Dirs[id.GetDateOnly().Year];
            }
        }

        public static bool IsExist(ItemID itemID)
        {
            if (itemID.IsNoItem())
                return false;
            return getByItemId(itemID).IsExist(itemID);
        }
        public static Item GetItem(ItemID itemID)
        {
            // A NoItem ID and an unmatched ID both give DummyItem rather than null.
            if (itemID.IsNoItem()) return Item.DummyItem;
            var result = getByItemId(itemID).Contents.FirstOrDefault(
                c => c.ID == itemID);
            if (result == null) return Item.DummyItem;
            return result.Item;
        }
        public static FullKeyword GetFullKeywordFromItemId(ItemID itemID)
        {
            // Same lookup as GetItem, but the entry's keyword is returned, with NoKeyword standing
            // in for no item or no match.
            if (itemID.IsNoItem()) return FullKeyword.NoKeyword;
            var result = getByItemId(itemID).Contents.FirstOrDefault(
                c => c.ID == itemID);
            if (result == null) return FullKeyword.NoKeyword;
            return result.Keyword;
        }
        /// <summary>
        /// A lazy iterator that yields the highest-numbered directory first, and within a directory
        /// follows its Contents order. Dirs is read again for each directory.
        /// </summary>
        public static IEnumerable<ContentEntry> EnumerateContentEntries()
        {
            foreach (var dir in Dirs.Keys.OrderByDescending(c=>c))
            {
                foreach (var c in Dirs[dir].Contents)
                {
                    yield return c;
                }
            }
        }
        public static IEnumerable<ContentEntry> EnumerateContentEntries(FullKeyword Keyword)
        {
            return EnumerateContentEntries().Where(c => c.Keyword == Keyword);
        }
        /// <summary>
        /// Keeps entries whose keyword equals the given one, or for which keyword.IsSubKeyword
        /// returns true on the entry's keyword.
        /// </summary>
        public static IEnumerable<ContentEntry> EnumetateItemIDsIncludingSubKeywords(FullKeyword keyword)
        {
            return EnumerateContentEntries().Where(
                  c => keyword == c.Keyword || keyword.IsSubKeyword(c.Keyword)
                  );
        }

        public static ItemID GetAboutKeywordID(FullKeyword keyword)
        {
            // Gives NoItem when directory 2 is absent or holds no entry with exactly this keyword.
            if (!Dirs.ContainsKey(2)) return ItemID.NoItem;
            var result = Dirs[2].Contents.FirstOrDefault(
                c => c.Keyword == keyword);
            if (result == null) return ItemID.NoItem;
            return result.ID;
        }

        public static ItemID GetCommonNotifyID(FullKeyword keyword)
        {
            // Same rule as GetAboutKeywordID, applied to directory 3.
            if (!Dirs.ContainsKey(3)) return ItemID.NoItem;
            var result = Dirs[3].Contents.FirstOrDefault(
                c => c.Keyword == keyword);
            if (result == null) return ItemID.NoItem;
            return result.ID;
        }

        /// <summary>
        /// Takes the same lock as Dirs, so the next read of Dirs rescans the content directories.
        /// </summary>
        public static void ClearCache()
        {
            lock (mySyncObject) {
                dirs = null;
            }
        }

    }
}
