/*
 * Escapes text for XML content, with a second variant that also escapes both quote characters.
 */
using System;


namespace MagSiteLib
{
    public class XmlUtility
    {
        public static string EscapeStringByPredefinedEntities(string src)
        {
            // The & is replaced first so the inserted entities are not escaped again: a<b&c
            // becomes a&lt;b&amp;c.
            return src.Replace("&", "&amp;").Replace("<", "&lt;");
        }

        public static string EscapeStringByPredefinedEntitiesIncludingQuote(string src)
        {
            return src.Replace("&", "&amp;").Replace("<", "&lt;").Replace("'", "&apos;").Replace("\"", "&quot;");
        }
    }
}
