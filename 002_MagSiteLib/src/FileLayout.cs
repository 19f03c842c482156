/*
 * Maps each kind of stored data to a path under one data root. The private dir helper joins the
 * root with subdirectory names and creates that directory on every call, so most methods return a
 * path whose folder already exists. The WithoutMkDir methods create only the parent folder and
 * leave the per-ID folder to the caller. Because file names, search masks and wildcards are all
 * built here, the names written and the names searched follow the same patterns.
 */
using System;
using System.Configuration;
using System.IO;

namespace MagSiteLib
{
	/// <summary>
	/// データファイルの置き場所。すべてデータルート(Web.configのdataRoot、無ければCustomize.DataRoot)の下。
	/// WithoutMkDirの付かないものは、呼び出し側が書き込むディレクトリを作ってから返す。
	/// </summary>
	public static class FileLayout
	{
		/// <summary>
		/// データルートの attach/, resize/, text/ を公開するURLの頭
		/// </summary>
		public const string ExternalDocumentRootURLHeader = "data/";

		private static string dataRoot
		{
			get
			{
				string root = ConfigurationManager.AppSettings["dataRoot"];
				// A relative root is made absolute against the process's current directory.
				return Path.GetFullPath(root == null ? Customize.DataRoot : root);
			}
		}

		private static string dir(params string[] names)
		{
			string d = dataRoot;
			foreach (string n in names) d = Path.Combine(d, n);
			// CreateDirectory does nothing when the directory already exists, so repeated lookups
			// leave existing data alone.
			Directory.CreateDirectory(d);
			return d;
		}

		// コンテンツ: content/<年>/<ID>_<キーワード>.xmlcol、ドラフト: draft/
		public static string GetNewContentDirectory(int year)
		{
			return dir("content", year.ToString());
		}

		public static string[] GetNewContentDirectorys()
		{
			return Directory.GetDirectories(dir("content"));
		}

		public static string GetOldContentDirectory()
		{
			return dir("content");
		}

		public static string GetContentFileName(ItemID id, FullKeyword kw)
		{
			string name = id.ID + "_" + kw.EncodedKeyword + ".xmlcol";
			// Drafts all share draft/. Other items go under content/ in a folder named for the
			// year of the ID's date, so one ID and keyword always map to one file.
			if (id.IsDraftItemID()) return Path.Combine(dir("draft"), name);
			return Path.Combine(GetNewContentDirectory(id.GetDateOnly().Year), name);
		}

		public static string GetDraftContentSearchMask()
		{
			return Path.Combine(dir("draft"), "*.xmlcol");
		}

		public static string GetDraftContentSearchMask(FullKeyword kw)
		{
			// Fourteen '?' stand for the ID part, so the mask picks only this keyword's drafts.
			return Path.Combine(dir("draft"), "??????????????_" + kw.EncodedKeyword + ".xmlcol");
		}

		// 添付ファイル: attach/<ID>/、縮小画像: resize/<ID>/<幅>/
		public static string GetAttachedFileName(ItemID id, string fileName)
		{
			// The attachment name is encoded like a keyword segment, and the attach/<ID> folder is
			// created.
			return Path.Combine(dir("attach", id.ID), KeywordFileNameEncoder.Encode(fileName));
		}

		public static string GetAttachedDirectoryNameWithoutMkDir(ItemID id)
		{
			// Only attach/ is created; attach/<ID> is left to the caller.
			return Path.Combine(dir("attach"), id.ID);
		}

		public static string GetAttachedDirectoryNameForBackupWithoutMkDir(ItemID id)
		{
			return Path.Combine(dir("attachbak"), id.ID);
		}

		public static string GetResizeCacheDirectoryNameWithoutMkDir(ItemID id)
		{
			return Path.Combine(dir("resize"), id.ID);
		}

		public static string GetResizeCacheDirectoryNameForBackupWithoutMkDir(ItemID id)
		{
			return Path.Combine(dir("resizebak"), id.ID);
		}

		public static string GetTrackBackFileName(ItemID id)
		{
			return Path.Combine(dir("trackback"), id.ID + ".xml");
		}

		// キーワードごとの設定
		public static string GetSectionDefFileName(FullKeyword kw)
		{
			return Path.Combine(dir("secdef"), kw.EncodedKeyword + ".secdef");
		}

		public static string GetSectionDefSearchMask()
		{
			return Path.Combine(dir("secdef"), "*.secdef");
		}

		public static string GetKeywordLinkFileName(FullKeyword kw)
		{
			return Path.Combine(dir("links"), kw.EncodedKeyword + ".xml");
		}

		public static string GetAuthMasterFileName()
		{
			return Path.Combine(dir(), "authmaster.xml");
		}

		public static string GetCategoryFileName(string categoryName)
		{
			return Path.Combine(dir("category"), KeywordFileNameEncoder.Encode(categoryName) + ".xml");
		}

		public static string GetCategoryRemovePath()
		{
			return Path.Combine(dir("category"), "*.xml");
		}

		// アクセスランキングとカウンタ
		public static string GetContentAccessRankingFileName(FullKeyword kw, DateTime day)
		{
			// The day is written as a 14-digit timestamp in front of the encoded keyword.
			return Path.Combine(dir("ranking"), day.ToString("yyyyMMddHHmmss") + "_" + kw.EncodedKeyword + ".txt");
		}

		public static string GetContentAccessTotalRankingFileName(FullKeyword kw)
		{
			return Path.Combine(dir("ranking"), "total_" + kw.EncodedKeyword + ".txt");
		}

		public static string GetContentAccessRankingWildCard()
		{
			return Path.Combine(dir("ranking"), "*.txt");
		}

		public static string GetKeywordAccessRankingWildCard()
		{
			return Path.Combine(dir("kwranking"), "*.txt");
		}

		public static string GetTotalCounterFileName(ItemID id)
		{
			return Path.Combine(dir("counter"), id.ID + ".txt");
		}

		/// <summary>
		/// 旧形式の累計アクセス数一覧。読む側が開くので、無ければ空で作る。
		/// </summary>
		public static string GetOldTotalConterListFileName()
		{
			string fileName = Path.Combine(dir("counter"), "oldtotal.lst");
			if (!File.Exists(fileName)) File.WriteAllText(fileName, "");
			return fileName;
		}

		// 入手した本: book/<キーワード>/<年>/<MMddHHmmss>.xml
		public static string GetAsinContentFileName(FullKeyword kw, DateTime dt)
		{
			// The year is padded to four digits and the name runs from month to second, so two
			// calls within the same second give the same name.
			return Path.Combine(dir("book", kw.EncodedKeyword, dt.Year.ToString("0000")), dt.ToString("MMddHHmmss") + ".xml");
		}

		public static string GetAsinContentSeachMask(FullKeyword kw, int year)
		{
			return Path.Combine(dir("book", kw.EncodedKeyword, year.ToString("0000")), "*.xml");
		}

		public static string GetPeruAsinDatabaseFileName()
		{
			return Path.Combine(dir(), "peruasin.txt");
		}

		// メールアドレスの画像: text/
		public static string GetBitmapTextFilenamePng(string text)
		{
			// The name comes from the encoded text, so the same text reuses one image file per
			// format.
			return Path.Combine(dir("text"), BitmapText.EncodeText(text) + ".png");
		}

		public static string GetBitmapTextFilenameGif(string text)
		{
			return Path.Combine(dir("text"), BitmapText.EncodeText(text) + ".gif");
		}
	}
}
