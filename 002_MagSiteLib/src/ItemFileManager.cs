/*
 * Copies, moves and deletes an item's two directories, the attached-file directory and the resize
 * cache directory, with all paths taken from FileLayout. The public methods lock the
 * ItemFileManager type object, so they run one at a time within the process. A copy is built in a
 * sibling .tmp directory and is swapped in only after both kinds have been copied. A copy or a
 * move first shifts any existing destination to its backup name, and removal deletes the live and
 * backup directories alike.
 */
using System;
using System.Web;
using MagSiteLib;
using System.IO;

namespace MagSiteLib
{
	/// <summary>
	/// ItemFileManager の概要の説明
	/// </summary>
	public class ItemFileManager
	{
		#region プライベートメソッド
		
		/// <summary>
		/// A directory that can't be deleted throws to the caller. A missing directory is not an
		/// error.
		/// </summary>
		private static	void	removeDirectoryIfExist(string directoryPath)
		{
			try
			{
				// The catch covers a directory that disappears between this check and the
				// recursive delete.
				if (Directory.Exists(directoryPath))
				{
					Directory.Delete(directoryPath, true);
				}
			}
			catch (DirectoryNotFoundException)
			{
			}
		}
		/// <summary>
		/// Recreates the srcDirectory tree under dstDirectory, creating each destination level
		/// before copying its files and then descending into each subdirectory.
		/// </summary>
		private static	void	recursiveCopy(string srcDirectory, string dstDirectory)
		{
			// dst ディレクトリ作成
			if (!Directory.Exists(dstDirectory))
			{
				Directory.CreateDirectory(dstDirectory);
			}

			// この階層のファイルをコピー
			foreach (string srcFileName in Directory.GetFiles(srcDirectory))
			{
				// File.Copy is called without overwrite, so an existing file of the same name
				// throws; copySub clears the target first for this reason.
				File.Copy(
					srcFileName,
					Path.Combine(dstDirectory, Path.GetFileName(srcFileName))
				);
			}

			// 下位の階層を再帰
			foreach (string srcDirName in Directory.GetDirectories(srcDirectory))
			{
				recursiveCopy(
					srcDirName,
					Path.Combine(dstDirectory, Path.GetFileName(srcDirName))
				);
			}
		}
		
		/// <summary>
		/// ディレクトリとその中のファイル・サブディレクトリをコピーする
		/// </summary>
		/// <param name="srcDirectory"></param>
		/// <param name="dstDirectory"></param>
		/// <param name="tempDirectory"></param>
		private static	bool copySub(string srcDirectory, string dstDirectory, string tempDirectory, string bakDirectory)
		{
			// When the source is absent nothing is touched, and false tells the caller to leave
			// the destination as it is.
			if (Directory.Exists(srcDirectory))
			{
				// A leftover .tmp tree from an earlier run is removed so the fresh copy does not
				// collide with old files.
				removeDirectoryIfExist(tempDirectory);
				recursiveCopy(srcDirectory, tempDirectory);
				// The old backup is cleared now so that the later move of the live directory into
				// the backup name has a free target.
				removeDirectoryIfExist(bakDirectory);

				return true;
			}

			return false;
		}
		#endregion

		#region パブリックメソッド

		/// <summary>
		/// 記事付属ファイルをコピーします。（なるべく）アトミックにコピーを行います
		/// </summary>
		/// <remarks>
		/// コピー元記事付属ファイル： <srcItemID>\F\IAFile + \R\<srcItemID>
		/// コピー先記事付属ファイル： <dstItemID>\F\IAFile + \R\<dstItemID>
		/// ロールバック用記事付属ファイルディレクトリ名：IAFileBak + <dstItemID>
		/// </remarks>
		/// <exception cref="FileNotFoundException"/>
		/// <param name="srcItemID"></param>
		/// <param name="dstItemID"></param>
		public static	void CopyAttachedFiles(ItemID srcItemID, ItemID dstItemID)
		{
			// Both copies are made before either swap, so an exception while copying leaves both
			// destinations untouched.
			lock (typeof(ItemFileManager))
			{
				// 記事付属ファイルをコピー
				string srcDirectory		= FileLayout.GetAttachedDirectoryNameWithoutMkDir(srcItemID);
				string dstDirectory		= FileLayout.GetAttachedDirectoryNameWithoutMkDir(dstItemID);
				string tempDirectory	= dstDirectory + ".tmp";
				string bakDirectory		= FileLayout.GetAttachedDirectoryNameForBackupWithoutMkDir(dstItemID);

				bool	result	= copySub(srcDirectory, dstDirectory, tempDirectory, bakDirectory);

				// リサイズキャッシュディレクトリをコピー
				string srcResizeDirectory	= FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(srcItemID);
				string dstResizeDirectory	= FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(dstItemID);
				string tempResizeDirectory	= dstResizeDirectory + ".tmp";
				string bakResizeDirectory	= FileLayout.GetResizeCacheDirectoryNameForBackupWithoutMkDir(dstItemID);

				bool	resizeResult	= copySub(srcResizeDirectory, dstResizeDirectory, tempResizeDirectory, bakResizeDirectory);

				// 記事付属ファイルを入れ替え
				if (result == true)
				{
					// The current destination, if any, becomes the backup, and then the finished
					// copy takes its place; when the source had no directory of this kind, result
					// is false and the destination keeps its old contents.
					if (Directory.Exists(dstDirectory))
					{
						AlternativeDirectory.Move(dstDirectory, bakDirectory);
					}
					AlternativeDirectory.Move(tempDirectory, dstDirectory);
				}

				// リサイズキャッシュディレクトリを入れ替え
				if (resizeResult == true)
				{
					if (Directory.Exists(dstResizeDirectory))
					{
						AlternativeDirectory.Move(dstResizeDirectory, bakResizeDirectory);
					}
					AlternativeDirectory.Move(tempResizeDirectory, dstResizeDirectory);
				}
			}
		}
	
		/// <summary>
		/// 記事付属ファイルを移動します。（なるべく）アトミックに移動を行います
		/// </summary>
		/// <param name="srcItemID"></param>
		/// <param name="dstItemID"></param>
		public static void MoveAttachedFiles(ItemID srcItemID, ItemID dstItemID)
		{
			lock (typeof(ItemFileManager))
			{
				// **ディレクトリが存在しなくとも例外をスローすることはない**

				bool isAttachedOK = false;
				bool isResizeOK = false;

				// 記事付属ファイル
				string srcAttachedDir = FileLayout.GetAttachedDirectoryNameWithoutMkDir(srcItemID);
				string dstAttachedDir = FileLayout.GetAttachedDirectoryNameWithoutMkDir(dstItemID);
				string bakAttachedDir = FileLayout.GetAttachedDirectoryNameForBackupWithoutMkDir(dstItemID);

				// リサイズキャッシュディレクトリ
				string srcResizeDir = FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(srcItemID);
				string dstResizeDir = FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(dstItemID);
				string bakResizeDir = FileLayout.GetResizeCacheDirectoryNameForBackupWithoutMkDir(dstItemID);

				// Old backups are cleared only for kinds whose source exists; for a missing
				// source, that kind's destination and backup stay as they were.
				if (Directory.Exists(srcAttachedDir))
				{
					isAttachedOK = true;

					removeDirectoryIfExist(bakAttachedDir);			// 古いバックアップ削除
				}

				if (Directory.Exists(srcResizeDir))
				{
					isResizeOK = true;

					removeDirectoryIfExist(bakResizeDir);			// 古いバックアップ削除
				}

				if (isAttachedOK == true)
				{
					// 移動
					// 記事付属ファイル移動先にディレクトリがあるかもしれないので一応条件分岐

					if (Directory.Exists(dstAttachedDir))
					{
						// A directory already at the destination is kept under the backup name
						// rather than merged or overwritten.
						AlternativeDirectory.Move(dstAttachedDir, bakAttachedDir);	// どかす
					}

					AlternativeDirectory.Move(srcAttachedDir, dstAttachedDir);
				}

				if (isResizeOK)
				{
					// 移動
					if (Directory.Exists(dstResizeDir))
					{
						AlternativeDirectory.Move(dstResizeDir, bakResizeDir);		// どかす
					}
				
					AlternativeDirectory.Move(srcResizeDir, dstResizeDir);
				}
			}
		}

		/// <summary>
		/// 記事付属ファイルを削除します。
		/// </summary>
		/// <remarks>
		/// リサイズキャッシュディレクトリも削除
		/// </remarks>
		public static	void RemoveAttachedFiles(ItemID itemID)
		{
			// Each of the four directories, live and backup for both kinds, is deleted if present,
			// and a missing one is skipped without error.
			lock (typeof(ItemFileManager))
			{
				string dirName;
				
				dirName	= FileLayout.GetAttachedDirectoryNameWithoutMkDir(itemID);
				removeDirectoryIfExist(dirName);
	
				dirName	= FileLayout.GetAttachedDirectoryNameForBackupWithoutMkDir(itemID);
				removeDirectoryIfExist(dirName);
	
				dirName	= FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(itemID);
				removeDirectoryIfExist(dirName);
				
				dirName	= FileLayout.GetResizeCacheDirectoryNameForBackupWithoutMkDir(itemID);
				removeDirectoryIfExist(dirName);
			}
		}
		#endregion
	}
}
