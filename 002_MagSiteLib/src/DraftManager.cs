/*
 * Keeps draft items as files found through FileLayout's draft search mask, where each file name
 * begins with a 14-character item ID and carries the keyword after one more character. Every
 * public method takes the same lock on the DraftManager type, rescans the directory instead of
 * caching, and then reads, creates or deletes the matching file; attachments are copied or removed
 * through ItemFileManager alongside. ReserveDraftID picks the lowest free draft number, and
 * HouseKeep deletes backup files whose content file is gone.
 */
using System;
using System.Collections;
using System.IO;


namespace MagSiteLib
{
	/// <summary>
	/// 投稿中の内容物（ドラフト）と、ドラフト中に登場する添付ファイルを管理します。
	/// スレッドセーフ保証クラスです。
	/// </summary>
	public class DraftManager
	{
		/// <summary>
		/// 「ドラフトの内容が更新されました」通知を受け取ります。現在は何もしません。
		/// </summary>
		/// <param name="itemID"></param>
		/// <param name="oldKeyword"></param>
		/// <param name="newKeyword"></param>
		private static void notifyUpdate(ItemID itemID, FullKeyword oldKeyword, FullKeyword newKeyword)
		{
		}

		/// <summary>
		/// ドラフトを取得します。存在しなかったらダミーを返します。
		/// </summary>
		/// <param name="draftItemID"></param>
		/// <returns></returns>
		public static Item GetItem(ItemID draftItemID)
		{
			// Matches on the first 14 characters of the name without extension; the keyword is
			// read from index 15 on, so the character at index 14 is skipped. With no match the
			// shared Item.DummyItem is returned instead of null, and callers test it with
			// IsDummyItem.
			lock (typeof(DraftManager))
			{
				string sm = FileLayout.GetDraftContentSearchMask();
				string[] files = Directory.GetFiles(Path.GetDirectoryName(sm), Path.GetFileName(sm));
				foreach (string f in files)
				{
					string fn = Path.GetFileNameWithoutExtension(f);
					if (fn.Length < 14) continue;
					if (fn.Substring(0, 14) == draftItemID.ID)
						return new Item(FileLayout.GetContentFileName, draftItemID, new FullKeyword(fn.Substring(15)));
				}
				return Item.DummyItem;
			}
		}


		/// <summary>
		/// 鋳型から新ドラフトを複製する。同時に添付ファイルも複製する。
		/// </summary>
		/// <param name="templateItem"></param>
		/// <param name="newItemID"></param>
		public static void AddDuplicatedDraftItem(Item templateItem, ItemID newItemID)
		{
			lock (typeof(DraftManager))
			{
				// Attachments are copied under the new ID before Update writes the new content
				// file.
				Item newItem = new Item(newItemID, templateItem, FileLayout.GetContentFileName);
				ItemFileManager.CopyAttachedFiles(templateItem.ItemID, newItemID);
				newItem.Update();
			}
		}


		/// <summary>
		/// 未使用のIDを計算して、ドラフトとして初期化して作成して返す。
		/// </summary>
		/// <param name="keyword"></param>
		public static ItemID ReserveDraftID(FullKeyword keyword)
		{
			lock (typeof(DraftManager))
			{
				string searchPath = FileLayout.GetDraftContentSearchMask();
				string[] files = Directory.GetFiles(Path.GetDirectoryName(searchPath), Path.GetFileName(searchPath));

				// Tries draft numbers 0, 1, 2 and so on against the file list read once above; the
				// first number that no file name starts with is used. With files for 0 and 1 the
				// loop stops at 2, and if 0 is later removed the next call reuses 0.
				int draftNumber = 0;
				while (true)
				{
					bool isHit = false;
					foreach (string f in files)
					{
						string fn = Path.GetFileNameWithoutExtension(f);
						if (fn.Length >= 14 && fn.StartsWith(ItemID.CreateDraftItemID(draftNumber).ID))
						{
							isHit = true;
							break;
						}
					}
					if (isHit == false) break;
					draftNumber++;
				}
				ItemID newItemID = ItemID.CreateDraftItemID(draftNumber);

				// ドラフトは初期化して作る
				Item newItem = new Item(FileLayout.GetContentFileName, newItemID, keyword);
				// Update writes the content file while the type lock is still held, so the next
				// call's scan already sees this ID as taken.
				lock (newItem)
				{
					newItem.Subject = "";
					newItem.BodyType = EBodyType.MagML;
					newItem.Body = "";
					newItem.Update();
				}

				return newItemID;
			}
		}


		/// <summary>
		/// ドラフトを削除する
		/// </summary>
		/// <param name="itemID"></param>
		public static void Remove(ItemID itemID)
		{
			lock (typeof(DraftManager))
			{
				string sm = FileLayout.GetDraftContentSearchMask();
				string[] files = Directory.GetFiles(Path.GetDirectoryName(sm), Path.GetFileName(sm));
				foreach (string f in files)
				{
					string fn = Path.GetFileNameWithoutExtension(f);

					if (fn.Length < 14) continue;

					// Only the first file whose name starts with the ID is deleted, and
					// attachments are removed even when no content file matched.
					if (!fn.StartsWith(itemID.ID)) continue;
					File.Delete(f);
					break;
				}
				ItemFileManager.RemoveAttachedFiles(itemID);
			}
		}


		/// <summary>
		/// ドラフトの一覧を再検索します。
		/// </summary>
		/// <param name="searchPath"></param>
		/// <returns></returns>
		private static ItemID[] getList(string searchPath)
		{
			lock (typeof(DraftManager))
			{
				// ファイル一覧取得
				string[] fs = Directory.GetFiles(Path.GetDirectoryName(searchPath), Path.GetFileName(searchPath));
				ArrayList ar = new ArrayList();
				foreach (string f in fs)
				{
					// Here the length test and the 14-character slice use the name with its
					// extension; slices failing IsValidIDFormat are dropped.
					if (Path.GetFileName(f).Length < 14) continue;
					string ns = Path.GetFileName(f).Substring(0, 14);
					if (ItemID.IsValidIDFormat(ns)) ar.Add(new ItemID(ns));
				}
				return (ItemID[])ar.ToArray(typeof(ItemID));
			}
		}


		/// <summary>
		/// 指定キーワードに存在するドラフトのID一覧を返します。非ドラフトは無視されます。
		/// </summary>
		public static ItemID[] GetList(FullKeyword keyword)
		{
			return getList(FileLayout.GetDraftContentSearchMask(keyword));
		}


		/// <summary>
		/// 全てのドラフトのID一覧を返します。非ドラフトは無視されます。
		/// </summary>
		public static ItemID[] GetList()
		{
			return getList(FileLayout.GetDraftContentSearchMask());
		}


		/// <summary>
		/// ドラフトのタイムスタンプを返します。
		/// </summary>
		public static DateTime GetItemTimeStamp(ItemID itemID)
		{
			lock (typeof(DraftManager))
			{
				if (!itemID.IsDraftItemID())
					throw new InvalidOperationException("DraftManager.GetItemTimeStampはドラフトにのみ使用できます。");

				// GetItem re-enters the lock this thread already holds; the result is the content
				// file's last write time, located by the ID and the keyword parsed from its name.
				Item item = GetItem(itemID);
				if (item.IsDummyItem())
					throw new InvalidOperationException("DraftManager.GetItemTimeStampに存在しないドラフトIDが指定されました。");
				return File.GetLastWriteTime(FileLayout.GetContentFileName(itemID, item.Keyword));
			}
		}



		/// <summary>
		/// 単独のバックアップファイルは削除する
		/// </summary>
		private static void removeAloneBackupFiles()
		{
			string sm = FileLayout.GetDraftContentSearchMask();
			string ext = Path.GetExtension(sm);
			// Backup files use the draft mask with the extension swapped to .bak; each is deleted
			// unless a file with the same name and the content extension exists. No lock is taken
			// here, so it relies on HouseKeep holding it.
			string bsm = Path.ChangeExtension(sm, ".bak");
			string[] bfs = Directory.GetFiles(Path.GetDirectoryName(bsm), Path.GetFileName(bsm));
			foreach (string f in bfs)
				if (!File.Exists(Path.ChangeExtension(f, ext)))
					File.Delete(f);
		}


		/// <summary>
		/// HouseKeepingメソッドは、定期的に呼ばれ、ドラフトに対してメンテナンスを行います。
		/// </summary>
		public static void HouseKeep()
		{
			lock (typeof(DraftManager))
			{
				removeAloneBackupFiles();
			}
		}


		public static bool IsExist(ItemID draftItemID)
		{
			lock (typeof(DraftManager))
			{
				string sm = FileLayout.GetDraftContentSearchMask();
				string[] files = Directory.GetFiles(Path.GetDirectoryName(sm), Path.GetFileName(sm));
				foreach (string f in files)
				{
					string fn = Path.GetFileNameWithoutExtension(f);
					if (fn.Length < 14) continue;
					// Same 14-character match as GetItem, reporting only whether a file was found.
					if (fn.Substring(0, 14) == draftItemID.ID) return true;
				}

				return false;
			}
		}


	}
}
