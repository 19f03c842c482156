/*
 * Moves each .xmlcol file from the old content directory into the directory for the year given by
 * its first four characters, so "2014..." goes to 2014. Afterwards it clears the content cache.
 */
using System.IO;

namespace MagSiteLib
{
	/// <summary>
	/// 旧ディレクトリのコンテンツファイルを年別のディレクトリへ移動する。
	/// </summary>
	public static class CompatibleContDir
	{
		public static void SetupCompatibleContDir()
		{
			var s = Directory.GetFiles(FileLayout.GetOldContentDirectory(), "*.xmlcol");
			if(s.Length == 0)
			{
				return;
			}

			foreach(var c in s)
			{
				var dest = Path.Combine(FileLayout.GetNewContentDirectory(int.Parse(Path.GetFileNameWithoutExtension(c).Substring(0, 4))), Path.GetFileName(c));
				File.Move(c, dest);
			}
			ContentFileAccessLayer.ClearCache();
		}
	}
}
