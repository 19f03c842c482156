/*
 * Keeps the master account ID in a static field, which is read lazily from an XML file and written
 * back when Update is called. The ID getter first takes the default master ID and then lets the
 * file override it. If the file is missing, load calls save, so the default gets written to disk.
 * Every public entry point locks on the class type, and Reset clears the cached value so the next
 * read goes back to the file.
 */
using System.Text;
using System.IO;
using System.Xml;

namespace MagSiteLib
{
	public class AuthMasterFile
	{
		public static void Reset()
		{
			lock (typeof(AuthMasterFile))
			{
				id = null;
			}
		}

		private static void load(XmlReader reader)
		{
			// Moves the new reader onto its first node. Inside the loop, ReadElementString already
			// moves past a matched element, so only other nodes need an explicit Read. If several
			// id elements exist, the last one wins.
			reader.Read();

			while (true)
			{
				if (reader.EOF) break;
				if (reader.IsStartElement("id", "http://www.sellavio.co.jp/ns/magsite1/auth"))
				{
					ID = reader.ReadElementString();
				}
				else
					reader.Read();
			}
		}

		private static void load()
		{
			string authFileName = FileLayout.GetAuthMasterFileName();
			try
			{
				using (Stream stream = SafeFileStream.CreateFileStream(authFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					XmlParserContext pc = new XmlParserContext(null, null, null, XmlSpace.None);
					XmlReaderSettings settings = new XmlReaderSettings();
					settings.ValidationType = ValidationType.None;
					load(XmlReader.Create(stream, settings, pc));
				}
			}
			catch (FileNotFoundException)
			{
				save();
			}
		}

		private static void save()
		{
			string authFileName = FileLayout.GetAuthMasterFileName();
			// The new content goes to a temporary file first. The current file then becomes the
			// .bak copy, replacing any earlier backup, before the temporary file is renamed into
			// place.
			string authTemp = Path.ChangeExtension(authFileName, ".$$$");
			string authBackup = Path.ChangeExtension(authFileName, ".bak");

			XmlTextWriter writer = new XmlTextWriter(authTemp, Encoding.UTF8);
			try
			{
				writer.WriteStartDocument();
				writer.WriteWhitespace("\r\n");
				writer.WriteStartElement("authInfo", "http://www.sellavio.co.jp/ns/magsite1/auth");
				writer.WriteWhitespace("\r\n");
				writer.WriteElementString("id", "http://www.sellavio.co.jp/ns/magsite1/auth", ID);
				writer.WriteWhitespace("\r\n");
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");
				writer.WriteEndDocument();
			}
			finally
			{
				writer.Close();
			}

			if (File.Exists(authFileName))
			{
				File.Delete(authBackup);
				File.Move(authFileName, authBackup);
			}
			File.Move(authTemp, authFileName);

		}

		public static void Update()
		{
			lock (typeof(AuthMasterFile))
			{
				save();
			}
		}

		public static string ID
		{
			get
			{
				lock (typeof(AuthMasterFile))
				{
					// The default is stored before load runs, so that when load falls back to
					// save, save's read of ID sees a non-null value instead of entering this
					// branch again. The lock is re-entrant for the same thread.
					if (id == null)
					{
						id = AuthorizationIDs.DefaultMasterID;
						load();
					}
					return id;
				}
			}
			set
			{
				lock (typeof(AuthMasterFile))
				{
					id = value;
				}
			}
		}

		private static string id;
	}
}
