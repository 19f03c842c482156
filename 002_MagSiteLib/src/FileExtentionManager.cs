/*
 * Classifies files by their extension alone.
 */
using System.IO;

namespace MagSiteLib
{
	/// <summary>
	/// 拡張子からファイルの種類を判定する
	/// </summary>
	public static class FileExtentionManager
	{
		/// <summary>
		/// System.Drawingで開ける画像ならtrue
		/// </summary>
		public static bool IsBitmap(string fileNameOrPath)
		{
			// The extension includes its dot and is lowercased, so ".JPG" matches; a name without
			// an extension gives "" and false.
			switch (Path.GetExtension(fileNameOrPath).ToLower())
			{
				case ".jpg":
				case ".jpeg":
				case ".png":
				case ".gif":
				case ".bmp":
					return true;
			}
			return false;
		}
	}
}
