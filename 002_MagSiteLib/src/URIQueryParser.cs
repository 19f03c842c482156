/*
 * Reads typed values out of a request's name/value collection (item IDs, keywords, integers and
 * plain strings), each with a fixed fallback when the parameter is missing. The private constants
 * are the parameter names looked up. ParseIDIncludingAboutKeywordID combines ParseID and
 * ParseKeyword, falling back to the about-keyword ID of the requested keyword.
 */
using System;

using System.Collections.Specialized;

namespace MagSiteLib
{
    public class URIQueryParser
    {
        private const string id = "id";
        private const string n = "n";
        private const string s = "s";
        private const string kw = "kw";
        private const string w = "w";
        private const string fn = "fn";
        private const string ret = "ret";

        public static ItemID ParseID(NameValueCollection request)
        {
            // A missing or empty id gives ItemID.NoItem rather than an ItemID built from an empty
            // string.
            if (request[id] == null || request[id].Length == 0)
            {
                return ItemID.NoItem;
            }
            return new ItemID(request[id]);
        }

        //
        // at Revision 0.26: ユーザ設定の「「お知らせ」コンテンツへリダイレクトするキーワードのみを表示するクエリ」（同じ内容の説明文を、X_clspref.aspxにも記述しています）を設定しているURLで、ユーザ設定の「常に「お知らせ」コンテンツへのリダイレクト先を表示」する設定にしているとき、意図したコンテンツが表示されない問題を回避するためメソッドリダイレクトメソッドを追加
        //
        public static ItemID ParseIDIncludingAboutKeywordID(NameValueCollection request)
        {
            ItemID itemID = ParseID(request);

            if ( !itemID.IsNoItem() )
            {
                return itemID;
            }

            // Reached only when no id was given; the keyword comes from kw or s, or is the root
            // keyword.
            return ContentFileAccessLayer.GetAboutKeywordID(ParseKeyword(request));
        }

        /// <summary>
        /// Missing or non-integer values become 0, so n=abc and a missing n both give 0, the same
        /// as n=0, while n=12 gives 12.
        /// </summary>
        private static int parseInteger(NameValueCollection request, string name)
        {
            int value;
            if (request[name] != null && Int32.TryParse(request[name], out value))
            {
                return value;
            }
            return 0;
        }


        public static int ParseNumber(NameValueCollection request)
        {
            return parseInteger(request, n);
        }

        public static int ParseWidth(NameValueCollection request)
        {
            return parseInteger(request, w);
        }

        /// <summary>
        /// kw takes priority, so when both are present s is ignored; s is a short keyword mapped
        /// through SectionDefManager. With neither, defaultKeyword is returned, and an empty kw
        /// value is still non-null and goes to FullKeyword.
        /// </summary>
        public static FullKeyword ParseKeyword(NameValueCollection request, FullKeyword defaultKeyword)
        {
            if (request[kw] != null)
            {
                return new FullKeyword(request[kw]);
            }
            else if (request[s] != null)
            {
                return SectionDefManager.ShortKeywordToKeyword(request[s]);
            }
            return defaultKeyword;
        }

        public static FullKeyword ParseKeyword(NameValueCollection request)
        {
            return ParseKeyword(request, FullKeyword.RootKeyword);
        }

        /// <summary>
        /// A missing fn gives an empty string, never null; ParseRet does the same for ret.
        /// </summary>
        public static string ParseFn(NameValueCollection request)
        {
            if (request[fn] == null)
            {
                return "";
            }
            return request[fn];
        }

        public static string ParseRet(NameValueCollection request)
        {
            if (request[ret] == null)
            {
                return "";
            }
            return request[ret];
        }
    }
}
