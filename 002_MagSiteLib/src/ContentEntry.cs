/*
 * Pairs an item ID with its keyword. Item checks for the content file on every read and returns
 * Item.DummyItem when the file is absent, or a new Item otherwise.
 */
using System.IO;

namespace MagSiteLib
{
	public class ContentEntry
	{
		public readonly ItemID ID;
		public readonly FullKeyword Keyword;

		public Item Item
		{
			get
			{
				if (!File.Exists(FileLayout.GetContentFileName(ID, Keyword)))
				{
					return Item.DummyItem;
				}
				return new Item(ID, Keyword);
			}
		}

		public ContentEntry(ItemID id, FullKeyword kw)
		{
			ID = id;
			Keyword = kw;
		}
	}
}
