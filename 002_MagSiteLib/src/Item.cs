/*
 * Holds one content item and stores it as one XML file, whose path a resolver delegate gives from
 * the ID and keyword. The item has a subject, body and rendering, attached files, product IDs,
 * category names and four lists of TrackBack URLs. Constructors either load the file if it exists
 * or copy another item under a new ID. Update writes the fields back through write, and load reads
 * the same element names. The TrackBack lists follow a URL from waiting through processing to sent
 * or pending, and the move helper never adds a URL twice to the same list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace MagSiteLib
{
	/// <summary>
	/// IDとキーワードからコンテンツファイル名を求める関数
	/// </summary>
	public delegate string ItemFileNameResolver(ItemID id, FullKeyword keyword);

	/// <summary>
	/// 1つのコンテンツ。コンテンツファイル(.xmlcol)1つに保存される。IDとキーワードはファイル名が持つ。
	/// </summary>
	public class Item
	{
		/// <summary>
		/// Namespace of every element written; load looks up elements only in this namespace.
		/// </summary>
		private const string ns = "http://www.sellavio.co.jp/ns/magsite1/content";

		/// <summary>
		/// 添付ファイル
		/// </summary>
		public class AttachedFile : ICloneable
		{
			public int Number;
			public string FileName;
			public string Name;
			public Size PixelSize;
			public bool DisabledInMenu;

			public object Clone()
			{
				// A shallow copy is enough, because the fields are value types or strings and the
				// clone shares nothing that can change.
				return MemberwiseClone();
			}

			/// <summary>
			/// "番号: 名前 (ファイル名)"
			/// </summary>
			public override string ToString()
			{
				return Number.ToString() + ": " + Name + " (" + FileName + ")";
			}

			/// <summary>
			/// Reads the number back from the form ToString writes: "3: Photo (a.jpg)" gives 3. A
			/// missing colon or a non-integer prefix throws.
			/// </summary>
			public static int ParseNumber(string s)
			{
				int colon = s.IndexOf(':');
				int number;
				if (colon < 0 || !int.TryParse(s.Substring(0, colon), out number))
					throw new InvalidOperationException("添付ファイルの番号が読み取れません。" + s);
				return number;
			}
		}

		/// <summary>
		/// 商品ID(ASIN, ISBN, ValueCommerceの"ECコード,商品ID")の一覧
		/// </summary>
		public class ChileCollection : List<string>
		{
		}

		/// <summary>
		/// With no resolver, the dummy never reads a file, and Update skips it.
		/// </summary>
		public static readonly Item DummyItem = new Item(null, ItemID.NoItem, FullKeyword.NoKeyword);

		private readonly ItemFileNameResolver fileName;
		private readonly ItemID itemID;
		private readonly FullKeyword keyword;
		private readonly List<AttachedFile> attachedFiles = new List<AttachedFile>();
		private readonly ChileCollection chileDirectIDs = new ChileCollection();
		private readonly ChileCollection chileEmbeddedIDs = new ChileCollection();
		private readonly ChileCollection chileRepresentIDs = new ChileCollection();
		private readonly List<string> categoryNames = new List<string>();
		private readonly ArrayList waitingTrackBackUrls = new ArrayList();
		private readonly ArrayList processingTrackBackUrls = new ArrayList();
		private readonly ArrayList pendingTrackBackUrls = new ArrayList();
		private readonly ArrayList alreadySentTrackBackUrls = new ArrayList();

		public string Subject = "";
		public string AdditionalTitle = "";
		public string Body = "";
		public EBodyType BodyType = EBodyType.PlaneText;
		public string RenderedBody = "";
		public DateTime RenderedDate = DateTime.MinValue;
		public string RendererName = "";

		/// <summary>
		/// 公開されたコンテンツを読む
		/// </summary>
		public Item(ItemID id, FullKeyword keyword)
			: this(FileLayout.GetContentFileName, id, keyword)
		{
		}

		/// <summary>
		/// ファイルがあれば読み、無ければ空で始める
		/// </summary>
		public Item(ItemFileNameResolver fileName, ItemID id, FullKeyword keyword)
		{
			this.fileName = fileName;
			this.itemID = id;
			this.keyword = keyword;
			// The resolver is called twice with the same arguments, once to test for the file and
			// once to load it.
			if (fileName != null && File.Exists(fileName(id, keyword))) load(fileName(id, keyword));
		}

		/// <summary>
		/// templateの内容を新しいIDで複製する
		/// </summary>
		public Item(ItemID newId, Item template, ItemFileNameResolver fileName)
		{
			this.fileName = fileName;
			this.itemID = newId;
			this.keyword = template.keyword;
			Subject = template.Subject;
			AdditionalTitle = template.AdditionalTitle;
			Body = template.Body;
			BodyType = template.BodyType;
			RenderedBody = template.RenderedBody;
			RenderedDate = template.RenderedDate;
			RendererName = template.RendererName;
			// Attached files are cloned, so renaming one in the copy leaves the template's entry
			// unchanged; the string lists have their entries copied.
			foreach (AttachedFile f in template.attachedFiles) attachedFiles.Add((AttachedFile)f.Clone());
			chileDirectIDs.AddRange(template.chileDirectIDs);
			chileEmbeddedIDs.AddRange(template.chileEmbeddedIDs);
			chileRepresentIDs.AddRange(template.chileRepresentIDs);
			categoryNames.AddRange(template.categoryNames);
			waitingTrackBackUrls.AddRange(template.waitingTrackBackUrls);
			processingTrackBackUrls.AddRange(template.processingTrackBackUrls);
			pendingTrackBackUrls.AddRange(template.pendingTrackBackUrls);
			alreadySentTrackBackUrls.AddRange(template.alreadySentTrackBackUrls);
		}

		public bool IsDummyItem()
		{
			// Item does not overload ==, so this is a reference test that only the shared
			// DummyItem passes.
			return this == DummyItem;
		}

		public ItemID ItemID { get { return itemID; } }
		public FullKeyword Keyword { get { return keyword; } }
		public DateTime Date { get { return itemID.GetDateTime(); } }

		public string SubjectFull
		{
			get { return WriteLib.BuildSubject(Subject, AdditionalTitle); }
		}

		/// <summary>
		/// Returns a new array on each call, but its elements are the same AttachedFile objects.
		/// </summary>
		public AttachedFile[] AttachedFiles { get { return attachedFiles.ToArray(); } }

		/// <summary>
		/// These return the live lists, so callers add to and remove from them directly.
		/// </summary>
		public ChileCollection ChileDirectIDs { get { return chileDirectIDs; } }
		public ChileCollection ChileEmbeddedIDs { get { return chileEmbeddedIDs; } }
		public ChileCollection ChileRepresentIDs { get { return chileRepresentIDs; } }

		/// <summary>
		/// 代表、埋め込み、直接指定の順に、重複を除いたもの
		/// </summary>
		public ChileCollection AllChileIDs
		{
			get
			{
				ChileCollection all = new ChileCollection();
				// The first occurrence wins: represent [A], embedded [B, A] and direct [C, B] give
				// [A, B, C].
				foreach (ChileCollection c in new ChileCollection[] { chileRepresentIDs, chileEmbeddedIDs, chileDirectIDs })
					foreach (string id in c)
						if (!all.Contains(id)) all.Add(id);
				return all;
			}
		}

		public string[] GetCategoryNames()
		{
			return categoryNames.ToArray();
		}

		public void SetCategoryNames(ArrayList names)
		{
			categoryNames.Clear();
			// Each element is cast to string, so a non-string entry throws.
			foreach (string s in names) categoryNames.Add(s);
		}

		/// <summary>
		/// 本文の先頭を、タグを除いた平文で最大100文字
		/// </summary>
		public string GetDigestText()
		{
			string src = RenderedBody.Length > 0 ? RenderedBody : Body;
			// Tags are stripped whenever the body is not plain text or a rendering exists. Each
			// tag becomes a space, and entities are decoded after that.
			if (BodyType != EBodyType.PlaneText || RenderedBody.Length > 0)
				src = System.Web.HttpUtility.HtmlDecode(Regex.Replace(src, "<[^>]*>", " "));
			src = Regex.Replace(src, @"\s+", " ").Trim();
			// For example, "<p>a&amp;b</p>\n<p>c</p>" becomes "a&b c". Past 100 characters, the
			// first 100 are kept and "…" is added.
			return src.Length > 100 ? src.Substring(0, 100) + "…" : src;
		}

		public void AddAttahedFile(int number, string fileName, string name, Size pixelSize, bool disabledInMenu)
		{
			attachedFiles.Add(new AttachedFile { Number = number, FileName = fileName, Name = name, PixelSize = pixelSize, DisabledInMenu = disabledInMenu });
		}

		public void RemoveAttahedFile(int number)
		{
			// Removes every entry with that number, so duplicates go together.
			attachedFiles.RemoveAll(c => c.Number == number);
		}

		public void RenameNameOfAttahedFile(int number, string newName)
		{
			foreach (AttachedFile f in attachedFiles)
				if (f.Number == number) f.Name = newName;
		}

		// トラックバックの送信先: 待ち→処理中→送信済み、または処理中→保留
		public IList GetWaitingTrackBackUrls() { return waitingTrackBackUrls; }
		/// <summary>
		/// These getters hand out the live lists, so changes made through them are saved by the
		/// next Update.
		/// </summary>
		public IList GetPendingTrackBackUrls() { return pendingTrackBackUrls; }
		public IList GetAlreadySentTrackBackUrls() { return alreadySentTrackBackUrls; }

		public void ClearWaitingTrackBackUrls() { waitingTrackBackUrls.Clear(); }

		public void AddWaitingTrackBackUrl(string url) { waitingTrackBackUrls.Add(url); }

		public void RemovePendingTrackBackUrl(string url) { pendingTrackBackUrls.Remove(url); }

		/// <summary>
		/// 移動元に無いURLも移動先に加える。移動先には重複させない。
		/// </summary>
		private static void move(ArrayList from, ArrayList to, string url)
		{
			from.Remove(url);
			// Moving "u" from waiting [u] to processing [u] leaves waiting empty and processing
			// [u].
			if (!to.Contains(url)) to.Add(url);
		}

		public void MovePendingTrackBackUrlToWaiting(string url) { move(pendingTrackBackUrls, waitingTrackBackUrls, url); }
		public void MoveWaitingTrackBackUrlToProcessing(string url) { move(waitingTrackBackUrls, processingTrackBackUrls, url); }
		public void MoveProcessingTrackBackUrlToAlreadySent(string url) { move(processingTrackBackUrls, alreadySentTrackBackUrls, url); }
		public void MoveProcessingTrackBackUrlToPending(string url) { move(processingTrackBackUrls, pendingTrackBackUrls, url); }

		/// <summary>
		/// .$$$に書いてから置き換え、元のファイルは.bakに残す。ダミーは保存しない。
		/// </summary>
		public void Update()
		{
			// The dummy has no resolver, so returning here keeps Update from calling a null
			// delegate.
			if (IsDummyItem()) return;
			string name = fileName(itemID, keyword);
			string newFileName = Path.ChangeExtension(name, ".$$$");
			string bakFileName = Path.ChangeExtension(name, ".bak");
			// Written as UTF-8 without a byte-order mark.
			using (StreamWriter sw = new StreamWriter(newFileName, false, new UTF8Encoding(false)))
			{
				write(sw);
			}
			if (File.Exists(name))
			{
				// The old backup is deleted first because File.Move fails when its target exists.
				// The current file then becomes the backup and the new file takes its name; if no
				// file existed yet, no backup is made.
				File.Delete(bakFileName);
				File.Move(name, bakFileName);
			}
			File.Move(newFileName, name);
		}

		/// <summary>
		/// コンテンツファイルの内容を書く
		/// </summary>
		private void write(TextWriter tw)
		{
			XmlTextWriter writer = new XmlTextWriter(tw);
			writer.WriteStartDocument();
			writer.WriteWhitespace("\r\n");
			writer.WriteStartElement("content", ns);
			writer.WriteWhitespace("\r\n");
			writer.WriteElementString("subject", ns, Subject); writer.WriteWhitespace("\r\n");
			writer.WriteElementString("additionalTitle", ns, AdditionalTitle); writer.WriteWhitespace("\r\n");
			// The enum is written by name. Where aliases share a value, any of their names may
			// appear, and Enum.Parse in load turns each back into that value.
			writer.WriteElementString("bodyType", ns, BodyType.ToString()); writer.WriteWhitespace("\r\n");
			writer.WriteElementString("body", ns, Body); writer.WriteWhitespace("\r\n");
			writer.WriteElementString("renderedBody", ns, RenderedBody); writer.WriteWhitespace("\r\n");
			// Written in a fixed format with the invariant culture, matching the ParseExact in
			// load.
			writer.WriteElementString("renderedDate", ns, RenderedDate.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)); writer.WriteWhitespace("\r\n");
			writer.WriteElementString("rendererName", ns, RendererName); writer.WriteWhitespace("\r\n");
			foreach (AttachedFile f in attachedFiles)
			{
				writer.WriteStartElement("attachedFile", ns);
				writer.WriteAttributeString("number", f.Number.ToString());
				writer.WriteAttributeString("fileName", f.FileName);
				writer.WriteAttributeString("width", f.PixelSize.Width.ToString());
				writer.WriteAttributeString("height", f.PixelSize.Height.ToString());
				// Written as True or False, which bool.Parse reads back.
				writer.WriteAttributeString("disabledInMenu", f.DisabledInMenu.ToString());
				writer.WriteString(f.Name);
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");
			}
			writeList(writer, "chileDirectID", chileDirectIDs);
			writeList(writer, "chileEmbeddedID", chileEmbeddedIDs);
			writeList(writer, "chileRepresentID", chileRepresentIDs);
			writeList(writer, "category", categoryNames);
			writeList(writer, "waitingTrackBack", waitingTrackBackUrls);
			writeList(writer, "processingTrackBack", processingTrackBackUrls);
			writeList(writer, "pendingTrackBack", pendingTrackBackUrls);
			writeList(writer, "alreadySentTrackBack", alreadySentTrackBackUrls);
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");
			writer.WriteEndDocument();
			writer.Flush();
		}

		private static void writeList(XmlWriter writer, string name, IEnumerable list)
		{
			// Each entry is cast to string and written as one element, in list order.
			foreach (string s in list)
			{
				writer.WriteElementString(name, ns, s);
				writer.WriteWhitespace("\r\n");
			}
		}

		/// <summary>
		/// コンテンツファイルの内容(テキスト)から読む
		/// </summary>
		internal void Load(string xmlcol)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xmlcol);
			load(doc);
		}

		private void load(string name)
		{
			XmlDocument doc = new XmlDocument();
			// Opened read-only with FileShare.Read, so other readers can open the file at the same
			// time.
			using (Stream s = SafeFileStream.CreateFileStream(name, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				doc.Load(s);
			}
			load(doc);
		}

		private void load(XmlDocument doc)
		{
			Subject = text(doc, "subject");
			AdditionalTitle = text(doc, "additionalTitle");
			// A missing element reads as "", which Enum.Parse and ParseExact reject, so bodyType
			// and renderedDate must be present.
			BodyType = (EBodyType)Enum.Parse(typeof(EBodyType), text(doc, "bodyType"));
			Body = text(doc, "body");
			RenderedBody = text(doc, "renderedBody");
			RenderedDate = DateTime.ParseExact(text(doc, "renderedDate"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
			RendererName = text(doc, "rendererName");
			// Cleared first, so loading into an existing item replaces its attachments instead of
			// adding to them.
			attachedFiles.Clear();
			foreach (XmlElement e in doc.GetElementsByTagName("attachedFile", ns))
			{
				// The element text is the display name; number, width, height and disabledInMenu
				// must each parse, or loading throws.
				AddAttahedFile(int.Parse(e.GetAttribute("number")), e.GetAttribute("fileName"), e.InnerText,
					new Size(int.Parse(e.GetAttribute("width")), int.Parse(e.GetAttribute("height"))),
					bool.Parse(e.GetAttribute("disabledInMenu")));
			}
			readList(doc, "chileDirectID", chileDirectIDs);
			readList(doc, "chileEmbeddedID", chileEmbeddedIDs);
			readList(doc, "chileRepresentID", chileRepresentIDs);
			readList(doc, "category", categoryNames);
			readList(doc, "waitingTrackBack", waitingTrackBackUrls);
			readList(doc, "processingTrackBack", processingTrackBackUrls);
			readList(doc, "pendingTrackBack", pendingTrackBackUrls);
			readList(doc, "alreadySentTrackBack", alreadySentTrackBackUrls);
		}

		private static string text(XmlDocument doc, string name)
		{
			// Searches the whole document by local name within ns and takes the first match.
			XmlNodeList nl = doc.GetElementsByTagName(name, ns);
			return nl.Count == 0 ? "" : nl[0].InnerText;
		}

		private static void readList(XmlDocument doc, string name, IList list)
		{
			// Clearing first makes each load replace the list rather than extend it.
			list.Clear();
			foreach (XmlNode n in doc.GetElementsByTagName(name, ns)) list.Add(n.InnerText);
		}
	}
}
