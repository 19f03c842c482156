/*
 * Defines product ID kinds and a struct pairing an ID string with its kind.
 */
namespace MagSiteLib
{
	/// <summary>
	/// 商品IDの種類
	/// </summary>
	public enum ChileTypes
	{
		AutoDetect,
		NoType,
		Isbn,
		AmazonAsin,
		ValueCommerce,
	}

	/// <summary>
	/// 種類つきの商品ID。ValueCommerceではEcCodeも使う。
	/// </summary>
	public struct ChileId
	{
		/// <summary>
		/// A default ChileId has ChileType AutoDetect, the enum's zero value, and null strings.
		/// </summary>
		public ChileTypes ChileType;
		public string Id;
		public string EcCode;
	}
}
