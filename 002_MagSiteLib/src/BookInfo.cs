/*
 * Stores an ASIN and a comment as a small XML file for each keyword and timestamp, at a path that
 * FileLayout supplies. Save and Load use the same root/asin/comment layout. GetInfos lists the
 * stored timestamps for a year, and Remove deletes one entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MimeKit;


namespace MagSiteLib
{
	public class BookInfo
	{
		public readonly string Asin;
		public readonly string Comment;

		public BookInfo(string asin, string comment)
		{
			this.Asin = asin;
			this.Comment = comment;
		}

		public void Save(FullKeyword kw, DateTime dt)
		{
			var document =
				new XDocument(
					// ルート要素
					new XElement("root", 
						new XElement("asin", Asin),
						new XElement("comment", Comment)
					)
				);

			string fileName = FileLayout.GetAsinContentFileName(kw, dt);

			document.Save(fileName);
		}

		public static BookInfo Load(FullKeyword kw, DateTime dt)
		{
			XDocument doc = XDocument.Parse(File.ReadAllText(FileLayout.GetAsinContentFileName(kw, dt)));

			// First throws when no such element exists, so a file without asin or comment fails to
			// load.
			string asin = doc.Descendants("asin").First().Value;
			string comment = doc.Descendants("comment").First().Value;

			return new BookInfo(asin, comment);
		}

		public static IEnumerable<DateTime> GetInfos(FullKeyword kw, int year)
		{
			foreach (string fileName in Directory.GetFiles(Path.GetDirectoryName(FileLayout.GetAsinContentSeachMask(kw, year)), Path.GetFileName(FileLayout.GetAsinContentSeachMask(kw, year))))
			{
				// File names are expected to hold MMddHHmmss, and the year is put in front before
				// parsing; for example, "0623101530" in 2015 gives 2015-06-23 10:15:30.
				DateTime t = DateTime.ParseExact(year.ToString("0000") + Path.GetFileNameWithoutExtension(fileName), "yyyyMMddHHmmss", null);
				yield return new DateTime(year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
			}
		}

		public static void Remove(FullKeyword kw, DateTime dt)
		{
			File.Delete(FileLayout.GetAsinContentFileName(kw, dt));
		}
	}
}
