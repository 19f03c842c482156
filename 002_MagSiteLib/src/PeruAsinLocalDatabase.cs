/*
 * Looks up a product title by a 10-character code and returns it as a small XML document. On the
 * first lookup, the code-to-title pairs are read from a text file into a static dictionary. All
 * later calls reuse that dictionary until ClearCache empties it. Both methods lock the same
 * object, so loading, lookup and clearing never overlap.
 */
using System.Web;
using System.Collections.Generic;
using System.IO;

namespace MagSiteLib
{
    /// <summary>
    /// タイトルにアマゾンの正式なデータが乗らないpasinを集計するクラス
    /// </summary>
    public class PeruAsinLocalDatabase
    {
        private static object sync = new object();
        /// <summary>
        /// Maps the 10-character code to its title text; null means the file has not been loaded
        /// yet.
        /// </summary>
        private static Dictionary<string, string> dic = null;

        /// <summary>
        /// Setting dic to null makes the next GetDocument call reread the file.
        /// </summary>
        public static void ClearCache()
        {
            lock (sync)
            {
                dic = null;
            }
        }

        /// <summary>
        /// Returns a document whose root holds a namespaced Title element when the code is known,
        /// or an empty document otherwise.
        /// </summary>
        public static System.Xml.XmlDocument GetDocument(string peruAsinCode)
        {
            lock (sync)
            {
                const string ns = "http://webservices.amazon.com/AWSECommerceService/2011-08-01";
                string productName;

                if (dic == null)
                {
                    string peruAsinFileName = FileLayout.GetPeruAsinDatabaseFileName();
                    string txt = "";
                    // A missing file leaves the text empty, so an empty dictionary is cached and
                    // every lookup finds nothing until the cache is cleared.
                    if (System.IO.File.Exists(peruAsinFileName))
                    {
                        txt = System.IO.File.ReadAllText(peruAsinFileName);
                    }
                    // Filled aside and kept only once the whole file is read, so a line that throws
                    // leaves nothing cached and the next call reads the file again.
                    var fresh = new Dictionary<string, string>();
                    using (System.IO.StringReader sr = new System.IO.StringReader(txt))
                    {
                        while (true)
                        {
                            string line = sr.ReadLine();
                            if (line == null) break;
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                // Each non-blank line must have at least 11 characters. For
                                // example, "B000123456 Some Title" gives the code "B000123456",
                                // skips the eleventh character, and gives the title "Some Title".
                                var productCode = line.Substring(0, 10);
                                var productTitle = line.Substring(11);
                                // When a code appears more than once, the first line with that
                                // code wins and later ones are ignored.
                                if (fresh.ContainsKey(productCode) == false)
                                {
                                    fresh.Add(productCode, productTitle);
                                }
                            }
                        }
                    }
                    dic = fresh;
                }

                // The lookup is case-sensitive and exact, so the code must match the file's first
                // ten characters character for character.
                if (dic.TryGetValue(peruAsinCode, out productName))
                {
                    // タイトルがセットされた
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    var root = doc.CreateElement("root");
                    doc.AppendChild(root);
                    var eleTitle = doc.CreateElement("Title", ns); // PeruBlock.cs の中身が、ここが値が入っていることを期待しているので、こうしました
                    eleTitle.InnerText = productName;
                    root.AppendChild(eleTitle);
                    return doc;
                }

                // An unknown code yields a document with no root element rather than null.
                return new System.Xml.XmlDocument();
            }
        }
    }
}
