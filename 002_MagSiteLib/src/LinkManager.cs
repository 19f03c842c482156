/*
 * Hands out one shared Links object per keyword, creating and caching it on the first request.
 */
using System.Web;

namespace MagSiteLib
{
	/// <summary>
	/// LinkManager の概要の説明
	/// </summary>
	public class LinkManager
	{
		/// <summary>
		/// キーワードに対応するリンク情報オブジェクトを取得
		/// </summary>
		public	static	Links	GetLinks(FullKeyword keyword)
		{
			lock(typeof(LinkManager))
			{
				// Lookup and insert share one lock, so concurrent first requests for a keyword
				// receive the same instance.
				if (table[keyword] != null)
				{
					return	(Links)table[keyword];
				}

				Links	links	=	new Links(keyword);
				table.Add(keyword, links);

				return	links;
			}
		}

		private	static	System.Collections.Hashtable	table	= new System.Collections.Hashtable();		///< キーワードとリンク情報格納の対応を取る
	}
}
