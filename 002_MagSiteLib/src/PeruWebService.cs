/*
 * Constants for the Peru service: an access key plus byte arrays of 24, 8 and 48 bytes. Readonly
 * fixes only the array references, not the bytes they hold.
 */
using MagSiteLib;

namespace MagSiteLib
{
	// Peru設備用定数クラス。
	public class PeruWebService
	{
		// Peru
		public const string AccessKey = "YOUR_ACCESS_KEY";
		public static readonly byte[] Key = new byte[24];	// placeholder
		public static readonly byte[] IV = new byte[8];	// placeholder
		public static readonly byte[] Girdle = new byte[48];	// placeholder
	}
}
