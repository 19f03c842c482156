/*
 * Lists the content entries of one year's directory; the list is built on first access and then
 * reused for as long as the object lives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace MagSiteLib
{
	public class ContentFileAccessLayerPerDirectory
	{
		public readonly int Year;
		private ContentEntry[] contents;

		public ContentFileAccessLayerPerDirectory(int year)
		{
			this.Year = year;
		}

		internal bool IsExist(ItemID itemID)
		{
			return this.Contents.Any(c => c.ID == itemID);
		}

		public ContentEntry[] Contents
		{
			get
			{
				if (contents == null)
				{
					List<ContentEntry> t = new List<ContentEntry>();

					// Names are 14 characters of item ID, an underscore, then the keyword, so
					// "20140623101530_news.xmlcol" gives the ID "20140623101530" and the keyword
					// "news". The results are ordered with the highest ID first.
					foreach (String fileName in Directory.GetFiles(FileLayout.GetNewContentDirectory(Year), "??????????????_*.xmlcol"))
					{
						string s = Path.GetFileNameWithoutExtension(fileName);
						ItemID id = new ItemID(s.Substring(0, 14));
						FullKeyword kw = new FullKeyword(s.Substring(15));
						t.Add(new ContentEntry(id, kw));
					}
					contents = t.OrderByDescending(c => c.ID).ToArray();
				}
				return contents;
			}
		}
	}
}
