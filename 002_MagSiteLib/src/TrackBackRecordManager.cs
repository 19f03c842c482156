/*
 * Stores each content's TrackBack pings in one XML file; adding a ping reads the whole file,
 * appends the record and rewrites it. Reads and appends take the same lock on the type, and C#
 * locks are reentrant, so AddRecord can call GetRecords while holding it; this only serializes
 * callers within one application domain. A write goes to a .$$$ file first, then the old file is
 * renamed to .bak and the new one moved into place, which is the gap SafeFileStream waits through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Xml;

namespace MagSiteLib
{
	/// <summary>
	/// 受け取ったTrackBack pingを、コンテンツごとに1つのXMLファイルに受け取った順で保存する
	/// </summary>
	public static class TrackBackRecordManager
	{
		private const string ns = "http://www.sellavio.co.jp/ns/magsite1/trackback";

		public static void AddRecord(ItemID id, TrackBackRecord record)
		{
			lock (typeof(TrackBackRecordManager))
			{
				List<TrackBackRecord> records = new List<TrackBackRecord>(GetRecords(id));
				records.Add(record);
				save(id, records);
			}
		}

		public static TrackBackRecord[] GetRecords(ItemID id)
		{
			lock (typeof(TrackBackRecordManager))
			{
				List<TrackBackRecord> records = new List<TrackBackRecord>();
				XmlDocument doc = new XmlDocument();
				try
				{
					using (FileStream s = SafeFileStream.CreateFileStream(FileLayout.GetTrackBackFileName(id), FileMode.Open, FileAccess.Read, FileShare.Read))
						doc.Load(s);
				}
				catch (FileNotFoundException)
				{
					// A missing file means no pings yet and gives an empty array.
					return records.ToArray();
				}
				foreach (XmlElement e in doc.GetElementsByTagName("trackBack", ns))
				{
					// IP and time are parsed back from the forms save writes. The time keeps whole
					// seconds only, in the same yyyyMMddHHmmss form as ItemID.
					records.Add(new TrackBackRecord(id,
						text(e, "title"), text(e, "excerpt"), text(e, "url"), text(e, "blogName"),
						IPAddress.Parse(text(e, "ipAddress")),
						DateTime.ParseExact(text(e, "receivedDateTime"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture)));
				}
				return records.ToArray();
			}
		}

		private static string text(XmlElement e, string name)
		{
			// Takes the first element with that name. If one of the six is missing, the indexer
			// returns null and InnerText throws NullReferenceException, failing the whole read.
			return e.GetElementsByTagName(name, ns)[0].InnerText;
		}

		private static void save(ItemID id, List<TrackBackRecord> records)
		{
			string fileName = FileLayout.GetTrackBackFileName(id);
			string newFileName = Path.ChangeExtension(fileName, ".$$$");
			string bakFileName = Path.ChangeExtension(fileName, ".bak");
			// Given a path, XmlTextWriter creates the .$$$ file or overwrites an existing one.
			XmlTextWriter writer = new XmlTextWriter(newFileName, System.Text.Encoding.UTF8);
			try
			{
				writer.WriteStartDocument();
				writer.WriteWhitespace("\r\n");
				writer.WriteStartElement("trackBacks", ns);
				writer.WriteWhitespace("\r\n");
				foreach (TrackBackRecord r in records)
				{
					writer.WriteStartElement("trackBack", ns);
					writer.WriteElementString("title", ns, r.Title);
					writer.WriteElementString("excerpt", ns, r.Excerpt);
					writer.WriteElementString("url", ns, r.Url);
					writer.WriteElementString("blogName", ns, r.SiteName);
					writer.WriteElementString("ipAddress", ns, r.IpAddress.ToString());
					writer.WriteElementString("receivedDateTime", ns, r.RecievedDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
					writer.WriteEndElement();
					writer.WriteWhitespace("\r\n");
				}
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");
				writer.WriteEndDocument();
			}
			finally
			{
				writer.Close();
			}
			if (File.Exists(fileName))
			{
				// File.Move fails when its target exists, so an old .bak is deleted first; Delete
				// does nothing when none exists.
				File.Delete(bakFileName);
				File.Move(fileName, bakFileName);
			}
			// Between the Move above and this one, nothing exists at fileName; readers arriving
			// then find the .$$$ file and retry.
			File.Move(newFileName, fileName);
		}
	}
}
