/*
 * Publishes drafts, replaces published content from duplicate drafts, and imports content sent
 * from elsewhere. Each of these runs under one lock on the General type, so they run one at a time
 * within the process. Each writes the content file, clears the content cache and then updates the
 * category index. The lookup methods find the latest, previous and next normal item under a
 * keyword and its subkeywords by comparing ItemIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MagSiteLib
{
	/// <summary>
	/// コンテンツの公開・置き換え・取り込みと、キーワードをまたいだ検索
	/// </summary>
	public static class General
	{
		/// <summary>
		/// 作成中のドラフトを新しいIDで公開する。添付ファイルも移し、ドラフトは消す。
		/// </summary>
		public static void AddItemFromUnderConstructionDraftItem(ItemID draftId, ItemID newItemId)
		{
			lock (typeof(General))
			{
				if (ContentFileAccessLayer.IsExist(newItemId))
					throw new ApplicationException(newItemId.ID + "のコンテンツは既に存在します。日時を変えて下さい。");
				publish(draftId, newItemId);
			}
		}

		/// <summary>
		/// 複製ドラフトの内容で公開中のコンテンツを置き換える。ドラフトは消す。
		/// </summary>
		public static void ReplaceItemWithDuplicatedDraftItem(ItemID draftId, ItemID normalId)
		{
			lock (typeof(General))
			{
				// The old item's categories are removed before publishing, so a category the draft
				// no longer names loses this ID; publish then adds the draft's names.
				updateCategories(ContentFileAccessLayer.GetItem(normalId), false);
				publish(draftId, normalId);
			}
		}

		private static void publish(ItemID draftId, ItemID newItemId)
		{
			Item draft = DraftManager.GetItem(draftId);
			if (draft.IsDummyItem()) throw new ApplicationException(draftId.ID + "のドラフトは存在しません。");
			Item item = new Item(newItemId, draft, FileLayout.GetContentFileName);
			// Attachments move to the new ID before the item file is written, and the draft is
			// removed only after that write.
			ItemFileManager.MoveAttachedFiles(draftId, newItemId);
			item.Update();
			DraftManager.Remove(draftId);
			ContentFileAccessLayer.ClearCache();
			updateCategories(item, true);
		}

		/// <summary>
		/// 他のサイトから送られたコンテンツファイルの内容を取り込む。キーワードが無ければ作る。
		/// </summary>
		public static string AddItemFromWebService(FullKeyword keyword, ItemID itemId, string rootShortKeyword, string xmlcol, int accessCount)
		{
			lock (typeof(General))
			{
				// Walks up from the keyword, creating each missing definition until it reaches an
				// existing ancestor or NoKeyword. For [▲, A, B] with only [▲] defined, B's
				// definition is created first, then A's.
				for (FullKeyword k = keyword; !k.IsNoKeyword() && !SectionDefManager.IsSectionDef(k); k = k.GetParentKeyword())
				{
					SectionDefManager.AddKeyword(k).Update();
				}
				Item item = new Item(FileLayout.GetContentFileName, itemId, keyword);
				// The constructor may load an existing file for this ID; Load then overwrites its
				// contents from the sent text.
				item.Load(xmlcol);
				item.Update();
				ContentAccessRanking.CountUpTotalAccess(itemId, accessCount);
				ContentFileAccessLayer.ClearCache();
				updateCategories(item, true);
				return itemId.ID;
			}
		}

		/// <summary>
		/// コンテンツのカテゴリ索引に加える(add=false なら除く)
		/// </summary>
		private static void updateCategories(Item item, bool add)
		{
			foreach (string name in item.GetCategoryNames())
			{
				Category category = CategoryManager.OnlyOneCache.GetCategory(name);
				// Removing first keeps the ID from being listed twice when it is added again.
				category.Remove(item.ItemID.ID);
				if (add) category.Add(item.ItemID.ID);
				category.Update();
			}
		}

		private static IEnumerable<ItemID> normalItemIDs(FullKeyword keyword)
		{
			return ContentFileAccessLayer.EnumetateItemIDsIncludingSubKeywords(keyword).Select(c => c.ID).Where(c => c.IsNormalItemID());
		}

		/// <summary>
		/// 下位キーワードも含めて最新のコンテンツ。無ければNoItem。
		/// </summary>
		public static ItemID GetLatestItemID(FullKeyword keyword)
		{
			return normalItemIDs(keyword).DefaultIfEmpty(ItemID.NoItem).Max();
		}

		/// <summary>
		/// 1つ前(古い方)のコンテンツ
		/// </summary>
		public static ItemID GetPrevItemIDByKeyword(ItemID id, FullKeyword keyword)
		{
			if (!id.IsNormalItemID()) return ItemID.NoItem;
			// Picks the largest ID smaller than id: with IDs 1, 3 and 5 and id 4, this gives 3,
			// and no smaller ID gives NoItem.
			return normalItemIDs(keyword).Where(c => c.CompareTo(id) < 0).DefaultIfEmpty(ItemID.NoItem).Max();
		}

		/// <summary>
		/// 1つ後(新しい方)のコンテンツ
		/// </summary>
		public static ItemID GetNextItemIDByKeyword(ItemID id, FullKeyword keyword)
		{
			if (!id.IsNormalItemID()) return ItemID.NoItem;
			ItemID[] newer = normalItemIDs(keyword).Where(c => c.CompareTo(id) > 0).ToArray();
			// Picks the smallest ID larger than id; the length check returns NoItem when nothing
			// is newer.
			return newer.Length == 0 ? ItemID.NoItem : newer.Min();
		}

		public static bool IsTerminalKeyword(FullKeyword keyword)
		{
			return !EnumerateOneLevelSubKeywordList(keyword).Any();
		}

		/// <summary>
		/// 1段下のキーワード。NoKeywordの下はRootKeyword。
		/// </summary>
		public static IEnumerable<FullKeyword> EnumerateOneLevelSubKeywordList(FullKeyword keyword)
		{
			// Matches on parent equality, so the children of NoKeyword are the keywords whose
			// parent is NoKeyword, and these include RootKeyword.
			return SectionDefManager.EnumerateKeywordsInSectionDefs().Where(c => c.GetParentKeyword() == keyword).ToArray();
		}
	}
}
