/*
 * Resolves an item ID from one of three sources: the shared dummy item for the no-item ID, the
 * draft store for draft IDs, and the content files otherwise.
 */
using System;
using System.Linq;

namespace MagSiteLib
{
    public class GeneralContentsHandler
    {
        public static Item GetItem(ItemID itemID)
        {
            if (itemID.IsNoItem())
            {
                return Item.DummyItem;
            }
            if (itemID.IsDraftItemID())
            {
                return DraftManager.GetItem(itemID);
            }
            return ContentFileAccessLayer.GetItem(itemID);
        }

        //
        // at Revision 0.25: （詳細は、Ru-2.txt、X_design9.txt参照）総称コンテンツ機能に取り組み始める
        //
        public static bool IsNoItemKeyword(MagSiteLib.FullKeyword keyword)
        {
            // True only when the keyword has neither content entries nor drafts; both counts are
            // taken in full before they are summed.
            return ContentFileAccessLayer.EnumerateContentEntries(keyword).Select( (c) => c.ID ).Count() + DraftManager.GetList(keyword).Length == 0;
        }
    }
}
