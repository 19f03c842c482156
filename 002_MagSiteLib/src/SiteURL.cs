/*
 * Base address of the site, kept as a single constant.
 */
namespace MagSiteLib
{
	public class SiteURL
	{
		public const string MagSite2 = "http://www.sellavio.co.jp/magsite2/";
	}
}
