/*
 * Pairs an item ID with its attached files; both fields are readonly, but the array is stored as
 * passed and not copied.
 */
using System.Web;

namespace MagSiteLib
{
	/// <summary>
	/// 記事付属ファイルに関する情報
	/// </summary>
	public class MagAttachedFileInformations
	{
		public readonly ItemID			ItemID;
		public readonly Item.AttachedFile[]	AttachedFiles;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public MagAttachedFileInformations(ItemID itemID, Item.AttachedFile[] attachedFiles)
		{
			this.ItemID			= itemID;
			this.AttachedFiles	= attachedFiles;
		}
	}
}
