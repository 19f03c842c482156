/*
 * Keeps robots.txt in the application root equal to a fixed text that allows every agent and names
 * the given sitemap. The file is rewritten only when its content differs.
 */
using System.IO;
using System.Web;

namespace MagSiteLib
{
	public static class SiteMapLib
	{
		/// <summary>
		/// Webルートのrobots.txtがサイトマップを指していなければ書き直す
		/// </summary>
		public static void ConfirmRobotsTxtFile(string siteMapUrl)
		{
			string fileName = Path.Combine(HttpRuntime.AppDomainAppPath, "robots.txt");
			string text = "User-agent: *\r\nDisallow:\r\nSitemap: " + siteMapUrl + "\r\n";
			if (File.Exists(fileName) && File.ReadAllText(fileName) == text) return;
			File.WriteAllText(fileName, text);
		}
	}
}
