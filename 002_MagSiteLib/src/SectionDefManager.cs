/*
 * Holds a process-wide table from FullKeyword to SectionDef, guarded by a lock on the
 * SectionDefManager type. The static constructor builds the table and runs Reset, which adds
 * NoKeyword first with a definition parsed from a hard-coded XML default, then one entry per
 * section definition file found through FileLayout, and finally creates RootKeyword if no file
 * supplied it. Short keywords of loaded sections are registered with ShortKeywordFinder as they
 * are read, and SectionDef getters come back here for parent definitions during inheritance.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;

namespace MagSiteLib
{
	/// <summary>
	/// SectionDef情報を管理し、アクセスを提供する機能を持つクラスです。
	/// </summary>
	public class SectionDefManager
	{
		/// <summary>
		/// Lookups go through FullKeyword's Equals and GetHashCode.
		/// </summary>
		private static readonly Dictionary<FullKeyword, SectionDef> table;


		/// <summary>
		/// Parsed only for NoKeyword, so its values are where inheritance chains of unset settings
		/// end.
		/// </summary>
		private const string hardCodedDefault =
		"<?xml version='1.0'?>" +
		"<def xmlns='http://www.sellavio.co.jp/ns/magsite1/secdef'>" +
		"<title>題未定</title>" +
		"<headTextType>PlaneText</headTextType>" +
		"<headText>以下のコンテンツをお楽しみ下さい。</headText>" +
		"<footTextType>PlaneText</footTextType>" +
		"<footText>コンテンツはお楽しみ頂けましたか?</footText>" +
		"<systemMessageTitle>システムからのお知らせ</systemMessageTitle>" +
		"<newContentsTitle>最近のコンテンツ一覧</newContentsTitle>" +
		"<topContentsTitle>過去3日間に最も読まれたコンテンツ</topContentsTitle>" +
		"<topKeywordsTitle>過去3日間に最も読まれたキーワード</topKeywordsTitle>" +
		"<childKeywordsTitle>下位のキーワード一覧</childKeywordsTitle>" +
		"<contentsListTitle>キーワードのコンテンツ一覧</contentsListTitle>" +
		"<linkTitle>リンク</linkTitle>" +
		"<adminstratorName>サイト管理者</adminstratorName>" +
		"<adminstratorMailAddress>nobody@nowhere</adminstratorMailAddress>" +
		"<autoReportMailAddress>nobody@nowhere</autoReportMailAddress>" +
		"<titlePictureURI>title001.gif</titlePictureURI>" +
		"<styleSheetURI>default.css</styleSheetURI>" +
		"<smtpServerHostName>*</smtpServerHostName>" +
		"<smtpServerPortNumber>25</smtpServerPortNumber>" +
		"<smtpServerUserId>*</smtpServerUserId>" +
		"<smtpServerUserPassword>*</smtpServerUserPassword>" +
		"<popServerHostName>*</popServerHostName>" +
		"<popServerPortNumber>995</popServerPortNumber>" +
		"<popServerUserId>*</popServerUserId>" +
		"<popServerUserPassword>*</popServerUserPassword>" +
		"<amazonAssociateID>*</amazonAssociateID>" +
		"</def>";



		/// <summary>
		/// 既知のページのキーワード指定から、SectionDef情報を返します。
		/// </summary>
		/// <param name="keyword"></param>
		/// <returns></returns>
		public static SectionDef GetSectionDef(FullKeyword keyword)
		{
			lock (typeof(SectionDefManager))
			{
				// Throws for an unknown keyword instead of returning null; the nested IsSectionDef
				// call re-enters the lock this thread holds.
				if (!IsSectionDef(keyword)) throw new ApplicationException("存在しないキーワードが指定されました。" + keyword.ToString());
				return table[keyword];
			}
		}


		/// <summary>
		/// 既知のキーワードなら、trueを返します。
		/// </summary>
		/// <param name="keyword"></param>
		/// <returns></returns>
		public static bool IsSectionDef(FullKeyword keyword)
		{
			lock (typeof(SectionDefManager))
			{
				return table.ContainsKey(keyword);
			}
		}


		/// <summary>
		/// 新キーワードを追加します。
		/// </summary>
		/// <param name="keyword"></param>
		/// <returns></returns>
		public static SectionDef AddKeyword(FullKeyword keyword)
		{
			lock (typeof(SectionDefManager))
			{
				// Duplicates throw; the new entry is only put in the table here, and Reset calls
				// Update on it afterwards for RootKeyword.
				if (IsSectionDef(keyword)) throw new ApplicationException("既に登録されているキーワードを追加しようとしました。");
				SectionDef sd = new SectionDef(keyword);
				table.Add(keyword, sd);
				return sd;
			}
		}


		/// <summary>
		/// 格納されているSectionDefを列挙する
		/// </summary>
		/// <returns>SectionDefの一覧</returns>
		public static IEnumerable<FullKeyword> EnumerateKeywordsInSectionDefs() 
		{
			// NoKeyword is left out, since it is not a real section. The keys are copied under the
			// lock, so the caller's loop may change the table.
			FullKeyword[] keys;
			lock (typeof(SectionDefManager))
			{
				// The copy is taken when the caller starts enumerating, not when this method is
				// called, because iterator bodies run lazily.
				keys = table.Keys.ToArray();
			}
			foreach (FullKeyword k in keys)
				if (!k.IsNoKeyword()) yield return k;
		}


		/// <summary>
		/// 格納されているSectionDefの一覧を得る
		/// </summary>
		/// <returns></returns>
		public static SectionDef[] GetSectionDefs()
		{
			lock (typeof(SectionDefManager))
			{
				// Includes the NoKeyword entry that Reset adds, unlike
				// EnumerateKeywordsInSectionDefs.
				return table.Values.ToArray();
			}
		}


		/// <summary>
		/// ショートキーワードをフルキーワードに変換する。
		/// </summary>
		/// <param name="shortKeyword"></param>
		/// <returns></returns>
		public static FullKeyword ShortKeywordToKeyword(string shortKeyword)
		{
			return ShortKeywordFinder.GetFullKeyword(shortKeyword);
		}


		/// <summary>
		/// キーワードのSectionDefを削除する
		/// </summary>
		/// <param name="keyword"></param>
		public static void RemoveByKeyword(FullKeyword keyword)
		{
			lock (typeof(SectionDefManager))
			{
				// The file goes before the table entry. File.Delete raises no error for a missing
				// file and Dictionary.Remove ignores an absent key, so an unknown keyword passes
				// quietly; ShortKeywordFinder's entry is not touched here.
				File.Delete(FileLayout.GetSectionDefFileName(keyword));
				table.Remove(keyword);
			}
		}


		/// <summary>
		/// 存在するファイルをチェックして、SectionDefを追加します。
		/// </summary>
		private static void addSectionDefsFromFiles()
		{
			// Runs only from Reset, which already holds the lock that AddKeyword re-enters.
			string[] files = Directory.GetFiles(
				Path.GetDirectoryName(FileLayout.GetSectionDefSearchMask()),
				Path.GetFileName(FileLayout.GetSectionDefSearchMask())
				);
			foreach (string f in files)
			{
				// The file name without extension becomes the keyword; Append's false result for a
				// taken short keyword is ignored, so the first file read keeps it.
				FullKeyword k = new FullKeyword(Path.GetFileNameWithoutExtension(f));
				ShortKeywordFinder.Append(AddKeyword(k).ShortKeyword, k);
			}
		}


		/// <summary>
		/// 設定情報を初期化します。
		/// 存在しなかったらNoKeywordとRootKeywordのアイテムを作成します。
		/// </summary>
		public static void Reset()
		{
			lock (typeof(SectionDefManager))
			{
				// SectionDef
				table.Clear();
				table.Add(FullKeyword.NoKeyword, new SectionDef(hardCodedDefault, FullKeyword.NoKeyword));
				addSectionDefsFromFiles();
				// When no file existed for the root, it gets a fresh definition and Update, so a
				// completed Reset leaves both NoKeyword and RootKeyword in the table.
				if (!table.ContainsKey(FullKeyword.RootKeyword))
				{
					AddKeyword(FullKeyword.RootKeyword).Update();
				}
			}
		}



		static SectionDefManager()
		{
			table = new Dictionary<FullKeyword, SectionDef>();
			Reset();
		}
	}
}
