/*
 * Holds one keyword's section settings as public fields and moves them to and from an XML document
 * whose elements all sit in one namespace. Loading can start either from an XML string or from the
 * file FileLayout names for the keyword. Both paths end in the same reader loop, which matches
 * child elements by local name in any order. Saving writes every field back in a fixed order
 * through a temporary file and a backup file. Update pairs that save with registering the short
 * keyword again.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;

namespace MagSiteLib
{
	/// <summary>
	/// SectionDefのうち、虚飾を取り除いたものに対応するクラス。
	/// 2006/5/22 ：共通セクションの情報もここで読むように変更。
	/// </summary>
	public class RawSectionDef
	{
		/// <summary>
		/// Every string field starts as "" and keeps that value when its element is missing, so a
		/// missing file or a partial document never leaves a field null.
		/// </summary>
		public string Title="";
		/// <summary>
		/// The text-type fields start as PlaneText. Their element text goes through Enum.Parse, so
		/// it must name an EBodyType member (or give its number), with exact case; any other text
		/// throws ArgumentException out of the load.
		/// </summary>
		public EBodyType HeadTextType = EBodyType.PlaneText ;
		public string HeadText="";
		public EBodyType FootTextType = EBodyType.PlaneText ;
		public string FootText="";
		public string SystemMessageTitle="";
        public string NewContentsTitle = "";
        public string TopContentsTitle = "";
        public string TopKeywordsTitle = "";
        public string ChildKeywordsTitle = "";
		public string ContentsListTitle="";
		public string LinkTitle="";
		public string AdminstratorName="";
		public string AdminstratorMailAddress="";
		public string AutoReportMailAddress = "";
		public string TitlePictureURI="";
		public string StyleSheetURI="";
		/// <summary>
		/// Port numbers are kept as the raw element text. Nothing here checks that they are
		/// numeric.
		/// </summary>
		public string SmtpServerHostName="";
		public string SmtpServerPortNumber="";
		public string SmtpServerUserId="";
		public string SmtpServerUserPassword="";
		public string PopServerHostName="";
		public string PopServerPortNumber="";
		public string PopServerUserId="";
		public string PopServerUserPassword="";
		public string ShortKeyword="";
		/// <summary>
		/// This field is read and written under an element name that differs from the field name;
		/// both load and save use that same element name.
		/// </summary>
		public string PeruAssociateID="";
		public string ValueCommerceSiteId="";
		public string ValueCommerceToken = "";
		public string GoogleAdSenseID="";
		public string GoogleAdSenseSlot="";
		public string GamerTag="";
		/// <summary>
		/// The file holds the flag as "True" or "False", the text bool.ToString produces.
		/// </summary>
		public bool HideHyosi = false;
		public string GoogleMapsKey="";
		/// <summary>
		/// Readonly only fixes the reference. load clears and refills this same list, so a
		/// reference held elsewhere sees the reloaded IDs.
		/// </summary>
		public readonly System.Collections.ArrayList GeneralAuthrizationIDs = new System.Collections.ArrayList();
			
		private void load( XmlReader reader )
		{
			// Clearing first makes a reload replace the IDs rather than append to those from an
			// earlier load.
			this.GeneralAuthrizationIDs.Clear();
			// Moves the new reader onto its first node, so the loop starts with a current node to
			// test.
			reader.Read();
			// Each pass either consumes one recognised element with ReadElementString, which
			// leaves the reader past its end tag, or steps one node with Read. Either way the
			// reader advances, so the loop ends at EOF.
			while(true)
			{
				if( reader.EOF ) break;
				// IsStartElement first calls MoveToContent, which skips whitespace, comments and
				// processing instructions. It then checks for a start tag with this local name and
				// namespace URI; the same name in another namespace falls through to the final
				// else.
				if( reader.IsStartElement( "title","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.Title = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "headTextType","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.HeadTextType = (EBodyType) Enum.Parse(typeof(EBodyType), reader.ReadElementString() );
				}
				else if( reader.IsStartElement( "headText","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.HeadText = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "footTextType","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.FootTextType = (EBodyType) Enum.Parse(typeof(EBodyType), reader.ReadElementString() );
				}
				else if( reader.IsStartElement( "footText","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.FootText = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "systemMessageTitle","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.SystemMessageTitle = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "newContentsTitle","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
                    this.NewContentsTitle = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "topContentsTitle","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.TopContentsTitle = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "topKeywordsTitle","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.TopKeywordsTitle = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "childKeywordsTitle","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.ChildKeywordsTitle = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "contentsListTitle","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.ContentsListTitle = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "linkTitle","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.LinkTitle = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "adminstratorName","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.AdminstratorName = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "adminstratorMailAddress","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.AdminstratorMailAddress = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "autoReportMailAddress","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
						this.AutoReportMailAddress = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "titlePictureURI","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.TitlePictureURI = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "styleSheetURI","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.StyleSheetURI = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "smtpServerHostName","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.SmtpServerHostName = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "smtpServerPortNumber","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.SmtpServerPortNumber = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "smtpServerUserId","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.SmtpServerUserId = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "smtpServerUserPassword","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.SmtpServerUserPassword = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "popServerHostName","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.PopServerHostName = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "popServerPortNumber","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.PopServerPortNumber = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "popServerUserId","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.PopServerUserId = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "popServerUserPassword","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.PopServerUserPassword = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "shortKeyword","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.ShortKeyword = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "amazonAssociateID","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.PeruAssociateID = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "ValueCommerceSiteId","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.ValueCommerceSiteId = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "ValueCommerceToken","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.ValueCommerceToken = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "googleAdSenseID","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.GoogleAdSenseID = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "googleAdSenseSlot","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.GoogleAdSenseSlot = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "gamerTag","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.GamerTag = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "HideHyosi","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					bool hideHyosi;
					// TryParse accepts "true" or "false" in any case, with surrounding whitespace.
					// Any other text leaves hideHyosi false, so a bad value clears the flag
					// instead of throwing.
					Boolean.TryParse( reader.ReadElementString(),out hideHyosi );
					this.HideHyosi = hideHyosi;
				}
				else if( reader.IsStartElement( "googleMapsKey","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					this.GoogleMapsKey = reader.ReadElementString();
				}
				else if( reader.IsStartElement( "generalAuthorizationID","http://www.sellavio.co.jp/ns/magsite1/secdef" ) )
				{
					// Each generalAuthorizationID element adds one entry, in document order, and
					// duplicates are kept.
					this.GeneralAuthrizationIDs.Add( reader.ReadElementString() );
				}
				else
				{
					// Unmatched nodes are stepped over one at a time: the root def start tag, end
					// tags, and elements not listed above. For the root this moves into its
					// children; an unknown element's inner nodes are passed the same way.
					reader.Read();
				}
			}
		}

		private void load()
		{
			// The path depends only on keyword, so the constructor must assign keyword before
			// calling this.
			string fileName = FileLayout.GetSectionDefFileName(keyword);
			// A missing file is caught below and leaves every field at its default. Other IO
			// errors and XML errors propagate to the caller.
			try
			{
				// Opened read-only with FileShare.Read, so other readers can open the file at the
				// same time, but a writer cannot.
				using(Stream s = SafeFileStream.CreateFileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
						XmlParserContext ctx = new XmlParserContext(
					null,null,null,XmlSpace.None
					);
						// With validation off, no DTD or schema is checked. Element order and
						// presence are not enforced, and a missing element simply keeps its
						// default.
						XmlReaderSettings settine = new XmlReaderSettings();
						settine.ValidationType = ValidationType.None;
						XmlReader reader = XmlReader.Create(s,settine,ctx);
					load(reader);
				}
			}
			catch(FileNotFoundException)
			{
			}
		}

		/// <summary>
		/// The only link to the file that load and save use, and the key passed to
		/// ShortKeywordFinder on Update.
		/// </summary>
		FullKeyword keyword;
		/// <summary>
		/// Parses the given text without touching the file. The keyword is still stored so that a
		/// later Update saves to that keyword's file.
		/// </summary>
		public RawSectionDef( string xmlDocument , FullKeyword keyword)
		{
			this.keyword = keyword;
				XmlParserContext ctx = new XmlParserContext(
				null,null,null,XmlSpace.None
				);
				XmlReaderSettings settine = new XmlReaderSettings();
				settine.ValidationType = ValidationType.None;
				// Uses the same parser settings as the file path, so both sources accept the same
				// documents.
				XmlReader reader = XmlReader.Create(new StringReader(xmlDocument),settine,ctx);
			load(reader);
		}
		/// <summary>
		/// Reads the keyword's file immediately; if the file does not exist, the object keeps all
		/// defaults.
		/// </summary>
		public RawSectionDef( FullKeyword keyword)
		{
			this.keyword = keyword;
			load();
		}
			
		private void save()
		{
			string fileName = FileLayout.GetSectionDefFileName(keyword);
			// Writing goes to a sibling file first, so the current file stays intact until the new
			// one is complete. For "x.xml", ChangeExtension gives "x.$$$" for the temporary file
			// and "x.bak" for the backup.
			string newFileName = Path.ChangeExtension(fileName,".$$$");
			string bakFileName = Path.ChangeExtension(fileName,".bak");
			// XmlTextWriter creates or overwrites the temporary file. Encoding.UTF8 writes a byte
			// order mark at the start.
			XmlTextWriter writer = new XmlTextWriter(newFileName, System.Text.Encoding.UTF8 );
			try
			{
				writer.WriteStartDocument();
				// Line breaks are written by hand because the writer's Formatting stays at its
				// default of None.
				writer.WriteWhitespace("\r\n");
                // The root declares the namespace as the default. Children written with the same
                // URI reuse that declaration, so they come out unprefixed, as load expects.
                writer.WriteStartElement("def", "http://www.sellavio.co.jp/ns/magsite1/secdef");
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString("title", "http://www.sellavio.co.jp/ns/magsite1/secdef", Title); writer.WriteWhitespace("\r\n");
				// Enum values are written as member names through ToString, which Enum.Parse in
				// load reads back.
				writer.WriteElementString("headTextType","http://www.sellavio.co.jp/ns/magsite1/secdef", HeadTextType.ToString() ); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("headText","http://www.sellavio.co.jp/ns/magsite1/secdef", HeadText); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("footTextType","http://www.sellavio.co.jp/ns/magsite1/secdef", FootTextType.ToString() ); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("footText","http://www.sellavio.co.jp/ns/magsite1/secdef", FootText); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("systemMessageTitle","http://www.sellavio.co.jp/ns/magsite1/secdef", SystemMessageTitle); writer.WriteWhitespace("\r\n");
                writer.WriteElementString("newContentsTitle", "http://www.sellavio.co.jp/ns/magsite1/secdef", this.NewContentsTitle); writer.WriteWhitespace("\r\n");
                writer.WriteElementString("topContentsTitle", "http://www.sellavio.co.jp/ns/magsite1/secdef", this.TopContentsTitle); writer.WriteWhitespace("\r\n");
                writer.WriteElementString("topKeywordsTitle", "http://www.sellavio.co.jp/ns/magsite1/secdef", this.TopKeywordsTitle); writer.WriteWhitespace("\r\n");
                writer.WriteElementString("childKeywordsTitle", "http://www.sellavio.co.jp/ns/magsite1/secdef", this.ChildKeywordsTitle); writer.WriteWhitespace("\r\n");
                writer.WriteElementString("contentsListTitle", "http://www.sellavio.co.jp/ns/magsite1/secdef", ContentsListTitle); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("linkTitle","http://www.sellavio.co.jp/ns/magsite1/secdef", LinkTitle); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("adminstratorName","http://www.sellavio.co.jp/ns/magsite1/secdef", AdminstratorName); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("adminstratorMailAddress","http://www.sellavio.co.jp/ns/magsite1/secdef", AdminstratorMailAddress); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("autoReportMailAddress","http://www.sellavio.co.jp/ns/magsite1/secdef", AutoReportMailAddress); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("titlePictureURI","http://www.sellavio.co.jp/ns/magsite1/secdef", TitlePictureURI); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("styleSheetURI","http://www.sellavio.co.jp/ns/magsite1/secdef", StyleSheetURI); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("smtpServerHostName","http://www.sellavio.co.jp/ns/magsite1/secdef", SmtpServerHostName); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("smtpServerPortNumber","http://www.sellavio.co.jp/ns/magsite1/secdef", SmtpServerPortNumber); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("smtpServerUserId","http://www.sellavio.co.jp/ns/magsite1/secdef", SmtpServerUserId); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("smtpServerUserPassword","http://www.sellavio.co.jp/ns/magsite1/secdef", SmtpServerUserPassword); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("popServerHostName","http://www.sellavio.co.jp/ns/magsite1/secdef", PopServerHostName); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("popServerPortNumber","http://www.sellavio.co.jp/ns/magsite1/secdef", PopServerPortNumber); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("popServerUserId","http://www.sellavio.co.jp/ns/magsite1/secdef", PopServerUserId); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("popServerUserPassword","http://www.sellavio.co.jp/ns/magsite1/secdef", PopServerUserPassword); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("shortKeyword","http://www.sellavio.co.jp/ns/magsite1/secdef", ShortKeyword); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("amazonAssociateID","http://www.sellavio.co.jp/ns/magsite1/secdef", PeruAssociateID); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("ValueCommerceSiteId","http://www.sellavio.co.jp/ns/magsite1/secdef", ValueCommerceSiteId); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("ValueCommerceToken","http://www.sellavio.co.jp/ns/magsite1/secdef", ValueCommerceToken); writer.WriteWhitespace("\r\n");
				writer.WriteElementString("googleAdSenseID","http://www.sellavio.co.jp/ns/magsite1/secdef", GoogleAdSenseID); writer.WriteWhitespace("\r\n");
				// Element order does not matter to load, which matches by name. The missing line
				// breaks here only change the file's layout.
				writer.WriteElementString("googleAdSenseSlot","http://www.sellavio.co.jp/ns/magsite1/secdef", GoogleAdSenseSlot);
				writer.WriteElementString("gamerTag","http://www.sellavio.co.jp/ns/magsite1/secdef", GamerTag);
				writer.WriteWhitespace("\r\n");
				writer.WriteElementString("googleMapsKey","http://www.sellavio.co.jp/ns/magsite1/secdef", GoogleMapsKey);
				writer.WriteWhitespace("\r\n");
				// Written as "True" or "False", which Boolean.TryParse in load reads back.
				writer.WriteElementString("HideHyosi","http://www.sellavio.co.jp/ns/magsite1/secdef", HideHyosi.ToString());
				writer.WriteWhitespace("\r\n");
				
				// One element per ID, in list order. An empty list writes none, and load then
				// yields an empty list.
				foreach(string s in this.GeneralAuthrizationIDs)
				{
					writer.WriteElementString("generalAuthorizationID","http://www.sellavio.co.jp/ns/magsite1/secdef", s);
				writer.WriteWhitespace("\r\n");
				}
				
				// Closes def before the final line break, so the break falls after the root
				// element. WriteEndDocument then finishes the document.
				writer.WriteEndElement();
                writer.WriteWhitespace("\r\n");
                writer.WriteEndDocument();
			}
			finally
			{
				// Close in finally releases the temporary file even when writing throws. The
				// exception then skips the renames below, so the current file is left untouched.
				writer.Close();
			}
			// File.Move throws when its target exists, hence this order: delete the old backup,
			// move the current file to the backup, then move the temporary file in. File.Delete
			// does nothing when there is no backup.
			if( File.Exists(fileName) )
			{
				File.Delete(bakFileName);
				File.Move(fileName,bakFileName);
			}
			// When no file existed before, the temporary file simply becomes the file and no
			// backup is made.
			File.Move(newFileName,fileName);
		}

		/// <summary>
		/// Locking the instance keeps two Update calls on one object from writing the same
		/// temporary file at once. ShortKeywordFinder.Replace runs only after save returns, so a
		/// failed save leaves the short keyword registration unchanged.
		/// </summary>
		public void Update()
		{
			lock(this)
			{
				this.save();
				ShortKeywordFinder.Replace( this.ShortKeyword ,keyword);
			}
		}

	}
}
