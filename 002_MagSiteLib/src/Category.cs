/*
 * Holds the ordered list of item IDs for one named category. The list is loaded from the
 * category's XML file when the object is built, and written back only when Update is called. Add
 * and Remove change the list in memory under a lock on the instance. Save rebuilds only the list
 * element inside the loaded XmlDocument, so other content of that document is kept. Writing goes
 * through a temporary file, and the previous file is kept as a .bak copy.
 */
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;

namespace MagSiteLib
{
	public class Category
	{
		private readonly ArrayList categoryItems = new ArrayList();
		public readonly string CategoryName;
		private XmlDocument document;

		public Category(string categoryName)
		{
			CategoryName = categoryName;
			load();
		}

		public IList GetCategoryItems()
		{
			lock (this)
			{
				// Returns a shallow copy, so callers can enumerate it without holding the lock and
				// without seeing later edits.
				return (IList)categoryItems.Clone();
			}
		}

		public void Add(string itemID)
		{
			lock (this)
			{
				// Duplicates are allowed, and Remove takes out only the first equal entry.
				categoryItems.Add(itemID);
			}
		}

		public void Remove(string itemID)
		{
			lock (this)
			{
				categoryItems.Remove(itemID);
			}
		}

		private void load()
		{
			string documentName = FileLayout.GetCategoryFileName(CategoryName);

			document = new XmlDocument();
			try
			{
				using (FileStream stream = SafeFileStream.CreateFileStream(documentName, FileMode.Open, FileAccess.Read, FileShare.Read))
					document.Load(stream);
			}
			catch (FileNotFoundException)
			{
				// A missing file leaves both the list and the document empty; save then creates
				// the category and list elements.
				return;
			}

			categoryItems.Clear();
			foreach (XmlNode node in document.GetElementsByTagName("itemID", "http://www.sellavio.co.jp/xmlns/magsite1/category"))
			{
				categoryItems.Add(node.InnerText);
			}
		}

		private void save()
		{
			string documentName = FileLayout.GetCategoryFileName(CategoryName);
			string documentBackup = Path.ChangeExtension(documentName, ".bak");
			string documentTemp = Path.ChangeExtension(documentName, ".$$$");

			// ネームスペースマネージャ
			XmlNamespaceManager nsm = new XmlNamespaceManager(document.NameTable);
			nsm.AddNamespace("cat", "http://www.sellavio.co.jp/xmlns/magsite1/category");

			XmlNode node = document.SelectSingleNode("/cat:category", nsm);
			if (node == null)
			{
				// catタグがなければ追加。
				node = document.AppendChild(
					document.CreateElement(
						"cat",
						"category",
						"http://www.sellavio.co.jp/xmlns/magsite1/category"
					)
				);
			}

			XmlNode listNode = document.SelectSingleNode("/cat:category/cat:list", nsm);
			if (listNode == null)
			{
				// listタグがなければ追加。
				listNode = node.AppendChild(
					document.CreateElement(
						"cat",
						"list",
						"http://www.sellavio.co.jp/xmlns/magsite1/category"
					)
				);
			}

			// Empties the list element before rewriting it, so removed items disappear from the
			// file.
			while (true)
			{
				if (listNode.ChildNodes.Count == 0)
					break;
				listNode.RemoveChild(listNode.FirstChild);
			}

			foreach (string itemID in categoryItems)
			{
				XmlNode itemNode = document.CreateElement("cat",
														   "itemID",
														   "http://www.sellavio.co.jp/xmlns/magsite1/category");
				itemNode.InnerText = itemID;
				listNode.AppendChild(itemNode);
			}

			using (XmlTextWriter writer = new XmlTextWriter(documentTemp, Encoding.UTF8))
			{
				document.Save(writer);
			}

			if (File.Exists(documentName))
			{
				File.Delete(documentBackup);
				File.Move(documentName, documentBackup);
			}

			File.Delete(documentName);
			File.Move(documentTemp, documentName);
		}

		public void Update()
		{
			lock (this)
			{
				save();
			}
		}
	}
}
