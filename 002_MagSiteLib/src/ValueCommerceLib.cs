/*
 * Queries the ValueCommerce product database over HTTP and parses its RSS reply into
 * ValueCommerceSerachResultRecord objects, reporting paging figures and errors through
 * thread-static fields rather than the return value. ValueCommerceSearch builds the request URL,
 * downloads and parses it through loadXmlCommon and maps each item element. It then picks an image
 * URL and normalizes the ISBN in later passes over the same array. Callers read totalResults,
 * totalPages and ErrorMessage on the same thread right after the call; a null return means the
 * search failed and ErrorMessage holds the cause.
 */
using System.Text;  
using System.Collections;  
using System.Collections.Generic;
using System.IO;  
using System.Linq;  
using System.Xml.Linq;  
using System;
using System.Net;
using System.Xml;
using System.Web;
using System.Configuration;

namespace MagSiteLib
{
    /// <summary>
    /// One product from a search result; every string field is null when its element is missing
    /// from the item.
    /// </summary>
    public class ValueCommerceSerachResultRecord
    {
        public string ecCode;
        public string isbn;
        public string productCode;
        public string title;
        /// <summary>
        /// The raw image elements are kept only so that pictureImage can be chosen from them after
        /// mapping.
        /// </summary>
        public IEnumerable<XElement> pictureImages;
        public string pictureImage;
        public string price;
        public string url;
        public string info;
        public string description;
    }

    public class ValueCommerceLib
    {
        //バリューコマースの検索：ローカルデータは参照しない
        // kept per thread, so each request reads the figures of its own search
        [ThreadStatic] public static int totalResults;
        [ThreadStatic] public static int totalPages;
        [ThreadStatic] public static string ErrorMessage;

        /// <summary>
        /// Downloads the whole response as bytes, sending Version.FullName as the user agent; any
        /// network error propagates to the caller.
        /// </summary>
        private static byte[] loadBytesCommon(string uri)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("user-agent", Version.FullName);
                return wc.DownloadData(uri);
            }
        }

        public static XElement loadXmlCommon(string uri)
        {
            // With XmlResolver set to null, the reader does not fetch external entities or DTDs
            // that the response refers to.
            return XElement.Load(new XmlTextReader(new MemoryStream(loadBytesCommon(uri))) { XmlResolver = null });
        }

        //ValueCommerceSerachResultRecordのリスト返す
        //論理演算なし版
        public static IEnumerable<ValueCommerceSerachResultRecord> ValueCommerceSearch(string keywords, int? page, string title, string associateId, string category = null, string ec_code = null, string productId = null)
        {
            try
            {
                // Only keywords is URL-encoded, as UTF-8, and a null page gives an empty page
                // parameter. The base address falls back to the literal default when the
                // valueCommerceBaseAddress app setting is absent.
                string uri = string.Format((ConfigurationManager.AppSettings["valueCommerceBaseAddress"] ?? "http://webservice.valuecommerce.ne.jp/") + "productdb/search?token={0}&keyword={1}&page={2}&category={3}&ec_code={4}&product_id={5}&format=RSS", associateId ?? "",
                      HttpUtility.UrlEncode(keywords ?? "", Encoding.UTF8),
                      page == null ? "" : page.ToString(),
                      category ?? "",
                      ec_code ?? "",
                      productId ?? "");
                XElement root = loadXmlCommon(uri);
                if (root == null)
                {
                    return null;
                }

                XNamespace vcrss = (XNamespace)"http://valuecommerce.com/pdb/rss/";
                // ToArray fixes the records, so the two passes below change these same objects.
                // The item, title, link and description elements are matched without a namespace,
                // the other fields in the vcrss namespace.
                ValueCommerceSerachResultRecord[] records =
                root.Descendants("item").Select(
                    item => new ValueCommerceSerachResultRecord
                    {
                        ecCode = item.Element(vcrss + "ecCode") == null ? null : item.Element(vcrss + "ecCode").Value,
                        isbn = item.Element(vcrss + "markCode") == null ? null : item.Element(vcrss + "markCode").Value,
                        productCode = item.Element(vcrss + "productCode") == null ? null : item.Element(vcrss + "productCode").Value,
                        title = item.Element("title") == null ? null : item.Element("title").Value,
                        pictureImages = item.Elements(vcrss + "image"),
                        price = item.Element(vcrss + "price") == null ? null : item.Element(vcrss + "price").Value,
                        url = item.Element("link") == null ? null : item.Element("link").Value,
                        info = item.Element(vcrss + "merchantName") == null ? null : item.Element(vcrss + "merchantName").Value,
                        description = item.Element("description") == null ? null : item.Element("description").Value,
                    }
                    ).ToArray();

                // The first image element whose url attribute is non-blank wins; with none,
                // pictureImage stays null.
                foreach (ValueCommerceSerachResultRecord record in records)
                {
                    string pictureImageSelected = null;
                    foreach (XElement pictureImage in record.pictureImages)
                    {
                        XAttribute urlAttr = pictureImage.Attribute("url");
                        if (urlAttr != null && !string.IsNullOrWhiteSpace(urlAttr.Value))
                        {
                            pictureImageSelected = urlAttr.Value;
                            break;
                        }
                    }
                    record.pictureImage = pictureImageSelected;
                }

                foreach (ValueCommerceSerachResultRecord record in records)
                {
                    string isbn13;
                    // An ISBN is kept only for records with this ecCode whose markCode
                    // TryNormalizeTo13 accepts, so a ten-digit 0000000019 becomes 9780000000019;
                    // every other record gets null.
                    if (record.ecCode == "0huwu" && Isbn.TryNormalizeTo13(record.isbn, out isbn13))
                    {
                        record.isbn = isbn13;
                    }
                    else
                    {
                        record.isbn = null;
                    }
                }
                // The message is reset first so a stale one from an earlier call on this thread is
                // not reported; if several statuses are not OK, the last one wins.
                ErrorMessage = null;
                foreach (XElement status in root.Descendants(vcrss + "status"))
                {
                    if (status.Value != "OK")
                    {
                        ErrorMessage = status.Value;
                    }
                }

                var totalResultStrs = root.Descendants(vcrss + "resultcount").Select(item => Int32.Parse(item.Value));
                // The last resultcount element wins, or 0 when there is none; pagecount works the
                // same way with a default of 1. A non-numeric value makes Int32.Parse throw into
                // the catch below.
                totalResults = 0;
                foreach (int totalResultStr in totalResultStrs) totalResults = totalResultStr;

                var totalPageStrs = root.Descendants(vcrss + "pagecount").Select(item => Int32.Parse(item.Value));
                totalPages = 1;
                foreach (int totalPageStr in totalPageStrs) totalPages = totalPageStr;

                return records;
            }
            catch (Exception e)
            {
                // Any failure (download, parse or number format) returns null with the full
                // exception text here. totalResults and totalPages are not reset on this path, so
                // they may hold values from an earlier call.
                ErrorMessage = e.ToString();
                return null;
            }
        }
    }
}
