/*
 * Moves a directory tree by copying each file to the destination, overwriting any file of the same
 * name, then deleting the source file and recursing into subdirectories.
 */
using System.IO;

namespace MagSiteLib {
	/// <summary>
	/// ファイルを一つずつコピーしてディレクトリを移動する代替処理
	/// </summary>
	public static class AlternativeDirectory {
		/// <summary>
		/// ディレクトリの内容を移動先へ移す。
		/// </summary>
		/// <param name="sourceDirName">移動元ディレクトリ</param>
		/// <param name="destDirName">移動先ディレクトリ</param>
		public static void Move(string sourceDirName, string destDirName) {
			if (!Directory.Exists(sourceDirName)) {
				throw new IOException(sourceDirName + "を" + destDirName + "に名前変更しようとしましたが、ソース側が存在しせん。");
			}

			// This also succeeds when the destination exists, so the contents merge into it. The
			// emptied source directories are left in place.
			Directory.CreateDirectory(destDirName);

			//	ファイルはコピーしてから削除する
			foreach (string file in Directory.GetFiles(sourceDirName)) {
				File.Copy(file, Path.Combine(destDirName, Path.GetFileName(file)), true);
				File.Delete(file);
			}

			//	サブディレクトリは再帰的に移動する
			foreach (string directory in Directory.GetDirectories(sourceDirName)) {
				Move(directory, Path.Combine(destDirName, Path.GetFileName(directory)));
			}
		}
	}
}
