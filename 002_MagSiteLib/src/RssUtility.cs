/*
 * Formats a time as UTC with a trailing Z; a DateTime of Unspecified kind is treated as local
 * before conversion.
 */
using System;

namespace MagSiteLib
{
    public class RssUtility
    {
        public static string FormatRssDate(DateTime datetime)
        {
            return datetime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        }
    }
}
