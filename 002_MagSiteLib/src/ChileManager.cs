/*
 * Turns a list of book or product IDs into display records with a title, an image, prices and a
 * purchase link. GetInfo first sorts each ID into a type, then runs the fillers in a fixed order:
 * OpenBD for ISBN titles and covers, a Kinokuniya referral link, a ValueCommerce search, an Amazon
 * lookup, and a last pass that supplies fallbacks. The Kinokuniya pass and the last pass fill only
 * empty fields, and Amazon skips records that already have both a link and a title, so this order
 * decides which source wins. A blank or "*" setting in the section definition switches off the
 * Kinokuniya and ValueCommerce passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace MagSiteLib
{
	public static class ChileManager
	{
		/// <summary>
		/// Lookups go through AnyCache, whose loader sends a set of IDs to OpenBD.Query.
		/// </summary>
		private static AnyCache<string, OpenBDRecord> openBDCache = new AnyCache<string, OpenBDRecord>(
			(ids) => { return OpenBD.Query(ids); }
		);

		public static ChileRecord[] GetInfo(ChileId[] ids, FullKeyword keyword)
		{
			// 文字列がISBNかを調べて、ASINであった場合にはAmazonから取得するといった作業を行なう
			ChileRecord[] records = new ChileRecord[ids.Count()];

			for(int i = 0; i < ids.Count(); i++)
			{
				records[i] = new ChileRecord();

				// Auto-detection works like this. An ID containing a comma is read as "ecCode,id"
				// for ValueCommerce, and any parts after the second are ignored, so "a,b,c" gives
				// code "a" and id "b". Otherwise, a string that Isbn accepts becomes an ISBN-13,
				// and anything else is treated as an Amazon ASIN.
				if (ids[i].ChileType == ChileTypes.AutoDetect)
				{
					if (ids[i].Id.Contains<char>(','))
					{
						string[] codes = ids[i].Id.Split(',');
						if(codes.Length < 2)
						{
							records[i].IdType.ChileType = ChileTypes.NoType;
							continue;
						}
						records[i].IdType.ChileType = ChileTypes.ValueCommerce;
						records[i].IdType.EcCode = codes[0];
						records[i].IdType.Id = codes[1];
						continue;
					}

					string isbn13;
					if (Isbn.TryNormalizeTo13(ids[i].Id, out isbn13))
					{
						records[i].IdType.Id = isbn13;
						records[i].IdType.ChileType = ChileTypes.Isbn;
					}
					else
					{
						records[i].IdType.Id = ids[i].Id;
						records[i].IdType.ChileType = ChileTypes.AmazonAsin;
					}

				}
				else
				{
					records[i].IdType.ChileType = ids[i].ChileType;
					records[i].IdType.Id = ids[i].Id;
				}
			}

			// These passes all work on the same records array and must stay in this order, since
			// each one reads fields that the earlier ones set.
			bdGetter(records);
			kinokuniyaGetter(records, keyword);
			valueCommerceGetter(records, keyword);
			amazonGetter(records, keyword);
			finalFiller(records);

			return records;
		}

		private static bool isHexLetter(char v)
		{
			if (v < '0' || '9' < v)
				if (v < 'A' || 'F' < v)
					if (v < 'a' || 'f' < v)
						return false;
			return true;

		}

		/// <summary>
		/// Decodes only the fixed form "&amp;#x" plus exactly four hex digits plus ";" into one
		/// char, so "&amp;#x0041;" becomes "A". Shorter forms such as "&amp;#x41;", and decimal
		/// references, are copied unchanged.
		/// </summary>
		private static string easyAmazonFixer(string s)
		{
			StringBuilder b = new StringBuilder();

			for (int i = 0; i < s.Length; i++)
			{
				if (i < s.Length - 7 &&
					s[i] == '&' &&
					s[i + 1] == '#' &&
					s[i + 2] == 'x' &&
					isHexLetter(s[i + 3]) &&
					isHexLetter(s[i + 4]) &&
					isHexLetter(s[i + 5]) &&
					isHexLetter(s[i + 6]) &&
					s[i + 7] == ';'
				)
				{
					b.Append((char)Convert.ToInt32(s.Substring(i + 3, 4), 16));        // 数字にして、一文字扱い
					i += 7;
				}
				else
				{
					b.Append(s[i]);
				}
			}

			return b.ToString();

		}

		/// <summary>
		/// Amazonから書誌情報と購入リンクを取得する。
		/// </summary>
		/// <param name="records"></param>
		/// <param name="keyword"></param>
		/// <remarks>Amazon依存</remarks>
		private static void amazonGetter(ChileRecord[] records, FullKeyword keyword)
		{
			SectionDef secDef = SectionDefManager.GetSectionDef(keyword);

			// Both ASIN and ISBN records go to Amazon, with the ID converted by Isbn.ConvertTo10.
			// A record is looked up when either its link or its title is still empty.
			foreach (var record in records.Where(c => c.IdType.ChileType == ChileTypes.AmazonAsin || c.IdType.ChileType == ChileTypes.Isbn).Where(c => string.IsNullOrWhiteSpace(c.PurchaseUri) || string.IsNullOrWhiteSpace(c.title)))
			{
				string asin = Isbn.ConvertTo10(record.IdType.Id);
				PeruAsinItem paitem = WriteLib.peruAsinItemCache.GetAsinItem(asin, DateTime.Now, secDef, secDef.PeruAssociateID);
				if (!paitem.IsError)
				{
					record.InformationFrom = "Amazon.co.jp";

					// When several Title elements exist, the last one wins, and it replaces any
					// title that OpenBD set.
					foreach (XmlNode node in paitem.PeruDocument.GetElementsByTagName("Title", "http://webservices.amazon.com/AWSECommerceService/2011-08-01"))
					{
						record.title = easyAmazonFixer(node.InnerText);
					}

					XmlNamespaceManager ns = new XmlNamespaceManager(paitem.PeruDocument.NameTable);
					ns.AddNamespace("p", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");

					// 2014/06/23　画像取ってみる。
					foreach (XmlNode node in paitem.PeruDocument.SelectNodes("//p:Item/p:SmallImage/p:URL", ns))
					{
						if(node.InnerText.Length != 0)
						{
							record.ImageUri = node.InnerText;
						}
					}


					for (int i = 0; i < acceptPeruElementNames.Length; i++)
					{
						string elementName = acceptPeruElementNames[i];
						foreach (XmlNode node in paitem.PeruDocument.SelectNodes("//" + elementName, ns))
						{
							if (string.IsNullOrWhiteSpace(node.InnerText))
							{
								continue;
							}

							// The index into acceptPeruElementNames picks the field: 0 is the
							// lowest used price and 1 is the lowest new price.
							switch (i)
							{
							case 0:
								record.price1 = "Used " + easyAmazonFixer(node.InnerText);
								break;
							case 1:
								record.price2 = "New " + easyAmazonFixer(node.InnerText);
								break;
							default:
								record.price3 = "List " + easyAmazonFixer(node.InnerText);
								break;
							}
						}
					}

					// パフリンク。
					if (secDef.PeruAssociateID.Length > 0 && secDef.PeruAssociateID != "*")
					{
						record.PurchaseUri = "http://www.amazon.co.jp/exec/obidos/ASIN/" + asin + "/" + secDef.PeruAssociateID;
					}
					else
					{
						record.PurchaseUri = "http://www.amazon.co.jp/exec/obidos/ASIN/" + asin;
					}
				} // IsError
			}
		}

		/// <summary>
		/// 紀伊國屋書店への購入リンクを作成する。
		/// </summary>
		private static void kinokuniyaGetter(ChileRecord[] records, FullKeyword keyword)
		{
			SectionDef secDef = SectionDefManager.GetSectionDef(keyword);
			// Without a usable site ID, no Kinokuniya links are made, and ISBN records get their
			// links from the Amazon passes instead.
			if(string.IsNullOrWhiteSpace(secDef.ValueCommerceSiteId) || secDef.ValueCommerceSiteId == "*")
				return;
			string siteId = secDef.ValueCommerceSiteId;

			foreach (var record in records.Where(c => string.IsNullOrWhiteSpace(c.PurchaseUri)))
			{
				if (record.IdType.ChileType == ChileTypes.Isbn)
				{
					record.PurchaseUri = string.Format("http://ck.jp.ap.valuecommerce.com/servlet/referral?vs={0}&vp=884722730&va=2542667&vc_url=https%3A%2F%2Fwww.kinokuniya.co.jp%2Ff%2Fdsg-01-{1}", siteId, record.IdType.Id);
					record.InformationFrom = "紀伊國屋書店";
				}
			}
		}

		/// <summary>
		/// ValueCommerceによるXML検索を行い、データが見つかればデータを取得する。
		/// </summary>
		private static void valueCommerceGetter(ChileRecord[] records, FullKeyword keyword)
		{
			SectionDef secDef = SectionDefManager.GetSectionDef(keyword);
			if (string.IsNullOrWhiteSpace(secDef.ValueCommerceToken) || secDef.ValueCommerceToken == "*")
				return;
			string token = secDef.ValueCommerceToken;

			foreach (var record in records.Where(c => c.IdType.ChileType == ChileTypes.ValueCommerce))
			{
				// Searches by EC code and item ID with the section's token, and uses only the
				// first hit. A record with no hit ends up with its ID as the title and no purchase
				// link.
				ValueCommerceSerachResultRecord found = ValueCommerceLib.ValueCommerceSearch(
					null, null, null,
					token, null, record.IdType.EcCode, record.IdType.Id).FirstOrDefault();
				if (found != null)
				{
					record.PurchaseUri = found.url;
					record.ImageUri = found.pictureImage;
					record.price1 = found.price;
					record.title = found.title;
					record.InformationFrom = found.info;
				}
			}
		}

		/// <summary>
		/// 残った情報を詰める。
		/// </summary>
		private static void finalFiller(ChileRecord[] records)
		{
			foreach (var record in records)
			{
				if (string.IsNullOrWhiteSpace(record.title))
				{
					record.title = record.IdType.Id;
				}

				if (string.IsNullOrWhiteSpace(record.PurchaseUri))
				{
					// Records that still have no link are sent to the Amazon product page; records
					// of other types stay without one.
					if (record.IdType.ChileType == ChileTypes.AmazonAsin || record.IdType.ChileType == ChileTypes.Isbn)
					{
						record.PurchaseUri = "https://www.amazon.co.jp/dp/" + Isbn.ConvertTo10(record.IdType.Id);
						record.InformationFrom = "Amazon.co.jp";
					}
				}
			}
		}

		/// <summary>
		/// openbdから書誌情報を取得する。
		/// </summary>
		private static void bdGetter(ChileRecord[] records)
		{
			// Normalising OpenBD's ISBN makes it comparable with the ISBN-13 IDs set during
			// sorting; records are then matched by exact string equality.
			OpenBDRecord[] bds = openBDCache.GetItem(records.Where(c => c.IdType.ChileType == ChileTypes.Isbn).Select(c => c.IdType.Id).Distinct())
				.Where(c => c != null).Select(c =>
				{
					// openBDは13桁でCallするので、10桁のIdが渡ってくるとISBN13が戻り値に帰ってくる。
					// 渡った値というより、ISBN13を返す
					string isbn13;
					Isbn.TryNormalizeTo13(c.summary.isbn, out isbn13);
					c.summary.isbn = isbn13;
					return c;
				}).ToArray();

			foreach (var record in records)
			{
				var bdRecord = bds.FirstOrDefault(c => c.summary.isbn == record.IdType.Id);
				if(bdRecord != null)
				{
					record.ImageUri = bdRecord.summary.cover;
					record.title = bdRecord.summary.title;
					record.InformationFrom = "OpenBD";	// 出どころの表示は残しておく。
				}
			}
		}

		/// <summary>
		/// Relative XPath steps under the p prefix; their order decides which price field each one
		/// fills.
		/// </summary>
		private static string[] acceptPeruElementNames = new string[] { "p:LowestUsedPrice/p:FormattedPrice", "p:LowestNewPrice/p:FormattedPrice" };
	}
}
