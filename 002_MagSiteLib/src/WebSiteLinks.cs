/*
 * Holds the link list for one keyword: Links fills its list from the keyword's XML file when it is
 * constructed, Add appends in memory only, and Update writes the whole list back. Enumerating a
 * Links object, which foreach, save and the indexer all do through GetEnumerator, works on a
 * cloned snapshot of the list, so additions made during a loop do not affect it.
 */
using System;
using System.Linq;
using System.Web;
using System.Xml;

namespace MagSiteLib
{
	/// <summary>
	/// LinkItem の概要の説明
	/// </summary>
	public class LinkItem
	{
		public readonly string Url;			///< リンクアドレス
		public readonly string Description;	///< リンク説明
		
		public LinkItem(string url, string description)
		{
			Url			= url;
			Description	= description;
		}
	}

	/// <summary>
	/// LinkItem のエニュメレータです。
	/// </summary>
	public class LinkEnumerator
	{
		private System.Collections.ArrayList	list;
		/// <summary>
		/// Starts one before the first item; reading Current before a successful MoveNext indexes
		/// -1 and throws.
		/// </summary>
		private	int								counter	= -1;
		public	bool							MoveNext()
		{
			if ((counter + 1) < list.Count)
			{
				++counter;
			}
			else
			{
				return false;
			}

			return true;
		}

		public	LinkItem		Current
		{
			get
			{
				return	(LinkItem)list[counter];
			}
		}

		// リストをコピー
		public	LinkEnumerator(System.Collections.ArrayList list)
		{
			this.list	=  (System.Collections.ArrayList)list.Clone();
		}
	}

	/// <summary>
	/// Links の概要の説明
	/// </summary>
	public class Links
	{
		private	FullKeyword keyword;

		/// <summary>
		/// ファイルからリンク情報をロードする
		/// </summary>
		private	void	load()
		{
			string ns = "http://www.sellavio.co.jp/ns/magsite1/links";

			string linkFileName = FileLayout.GetKeywordLinkFileName(keyword);
			XmlDocument doc = new XmlDocument();

			//
			// ファイルの読み込みを試みる
			//

			try
			{
				// Only a missing file is treated as an empty list; any other read or XML error
				// reaches the caller.
				using (System.IO.FileStream fs = SafeFileStream.CreateFileStream(linkFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
				{
					doc.Load(fs);
				}
			}
			catch (System.IO.FileNotFoundException)
			{
				return;
			}

			// Matches link elements in the links namespace at any depth; the href attribute
			// becomes the URL and the element's text becomes the description.
			foreach (XmlElement node in doc.GetElementsByTagName("link", ns))
			{
				string url = node.GetAttribute("href");
				string description = node.InnerText;
				
				linkItemList.Add(new LinkItem(url, description));
			}
		}

		/// <summary>
		/// 保持している情報をファイルに保存する
		/// </summary>
		private void save()
		{
			string linkFileName = FileLayout.GetKeywordLinkFileName(keyword);
			// The new document is written to a side file first, so a failure while writing leaves
			// the current file intact.
			string tempFileName = System.IO.Path.ChangeExtension(linkFileName, ".$$$");
			string bakFileName = System.IO.Path.ChangeExtension(linkFileName, ".bak");
			
			//
			// XML ドキュメント一個分の一次ファイルを作成
			//

			XmlTextWriter xml = new XmlTextWriter(tempFileName, System.Text.Encoding.UTF8);

			try
			{
				xml.WriteStartDocument();
				xml.WriteWhitespace("\r\n");
				xml.WriteStartElement("links", "http://www.sellavio.co.jp/ns/magsite1/links");
				xml.WriteWhitespace("\r\n");

				foreach (LinkItem link in this)
				{
					xml.WriteStartElement("link", "http://www.sellavio.co.jp/ns/magsite1/links");
					xml.WriteAttributeString("href", link.Url);
					xml.WriteString(link.Description);
					xml.WriteEndElement();

					xml.WriteWhitespace("\r\n");
				}
				
				xml.WriteEndElement();
				xml.WriteWhitespace("\r\n");
				xml.WriteEndDocument();
			}
			finally
			{
				xml.Close();
			}

			//
			// 本ファイルを作成
			//
			if (System.IO.File.Exists(linkFileName))
			{
				// File.Move throws if its target exists, so the old .bak goes first; the current
				// file then becomes the backup before the temp file is renamed into place.
				System.IO.File.Delete(bakFileName);
				System.IO.File.Move(linkFileName, bakFileName);
			}
			System.IO.File.Move(tempFileName, linkFileName);
		}

		/// <summary>
		/// エニュメレータを取得
		/// </summary>
		public	LinkEnumerator	GetEnumerator()
		{
			return	new LinkEnumerator(linkItemList);
		}

		/// <summary>
		/// リンク情報を追加
		/// </summary>
		/// <param name="url"></param>
		/// <param name="description"></param>
		public	void	Add(string url, string description)
		{
			linkItemList.Add(new LinkItem(url, description));
		}

		public string	this[string url]
		{
			get
			{
				// A linear search that returns the first match; Add does not reject duplicate
				// URLs, so later entries with the same URL are never returned here.
				foreach (LinkItem item in this)
				{
					if (item.Url == url)
					{
						return	item.Description;
					}
				}

				return	null;
			}
		}

		/// <summary>
		/// 要素数を取得
		/// </summary>
		public	int	Length
		{
			get
			{
				return	linkItemList.Count;
			}
		}

		/// <summary>
		/// ファイルに変更を保存
		/// </summary>
		public	void	Update()
		{
			// Locks only this instance, so saves of the same keyword's shared object run one at a
			// time.
			lock(this)
			{
				save();
			}
		}

		/// <summary>
		/// Field initializers run before the constructor body, so the list already exists when
		/// load() adds to it.
		/// </summary>
		private	System.Collections.ArrayList	linkItemList	= new System.Collections.ArrayList();

		public	Links(FullKeyword keyword)
		{
			this.keyword	= keyword;
			load();
		}
	}
}
