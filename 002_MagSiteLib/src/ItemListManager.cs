using System.Web;

namespace MagSiteLib
{
	/// <summary>
	/// ItemListManager の概要の説明
	/// </summary>
	public class ItemListManager
	{
		public ItemListManager()
		{
		}
		/// <summary>
		/// Does nothing, so calling it has no effect.
		/// </summary>
		public static void Reset()
		{
		}
	}
}
