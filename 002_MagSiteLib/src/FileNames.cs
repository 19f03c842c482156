/*
 * Page and file names used by the site, kept as constants. The admin pages and Pic and rss use
 * .aspx, while Content, Default and List use the .modf extension.
 */
namespace MagSiteLib
{
	public class FileNames
	{
		public const string Admin = "Admin.aspx";
		public const string AdminEditDef = "AdminEditDef.aspx";
		public const string AdminFn = "AdminFn.aspx";
		public const string AdminWrite = "AdminWrite.aspx";
		public const string AdminAddBook = "AdminAddBook.aspx";
		public const string AdminRemoveBook = "AdminRemoveBook.aspx";
		public const string Content = "Content.modf";
		public const string Default = "default.modf";
		public const string List = "List.modf";
		public const string Pic = "Pic.aspx";
		public const string Rss = "rss.aspx";
	}
}
