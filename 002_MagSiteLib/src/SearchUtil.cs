/*
 * Yields the lines of two string resources one at a time.
 */
using System.Collections.Generic;
using System.IO;
using MagSiteLib.Properties;

namespace MagSiteLib
{
    public static class SearchUtil
    {
        /// <summary>
        /// The iterator is lazy, so each enumeration opens a new reader over the resource. Blank
        /// lines are yielded as empty strings, and a trailing newline adds no extra item.
        /// </summary>
        public static IEnumerable<string> EnumPeruSearchIndexes()
        {
            var reader = new StringReader(Resources.PeruSearchIndexList);
            while (true)
            {
                string s = reader.ReadLine();
                if (s == null) break;
                yield return s;
            }
        }

        public static IEnumerable<string> EnumValueCommerceSearchCategorys()
        {
            var reader = new StringReader(Resources.ValueCommerceCategory);

            while (true)
            {
                string s = reader.ReadLine();
                if (s == null) break;
                yield return s;
            }
        }
    }
}
