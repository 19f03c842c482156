/*
 * Builds the XML fragments that a site's page modules are assembled from. Each public handler
 * receives an XmlWriter, the request parameters as a NameValueCollection passed as object, and an
 * id. It writes elements mostly in the interim namespace and returns a bool, which is true on
 * every path except in CheckCondition. A handler resolves a keyword or item from the parameters
 * through URIQueryParser, loads the item with ContentFileAccessLayer and the keyword's settings
 * with SectionDefManager, then hands off to shared private writers such as contentMainCommon,
 * writeItem, writeKeywordItem and writeInterimKeyword. Access counts are read from
 * ContentAccessRanking, and ContentMainHandler is the only handler here that adds to them.
 */
using System;
using System.Collections.Specialized;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Resources;
using System.Linq;
using System.Web;
using MimeKit;
using MailKit.Net.Smtp;

namespace MagSiteLib {
  public
  class ModualFModule {
    /// <summary>
    /// Index bound used by NewContentsListHandler: entries at indexes 0 through 9 pass its filter
    /// whatever their date, so up to ten entries can appear even when none is recent.
    /// </summary>
    private const int newContentsItems = 9;
    /// <summary>
    /// Count handed to GetTopList by MostReadContentsListHandler to size the most-read list.
    /// </summary>
    private const int topContentsItems = 9;
    /// <summary>
    /// Recency window for NewContentsListHandler: an entry dated on or after today minus two days
    /// passes its filter regardless of its index.
    /// </summary>
    private static readonly TimeSpan TwoDaySpan = TimeSpan.FromDays(2);

    /// <summary>
    /// Shared, stateless comparer used by createLatestItemIDList to sort item IDs in descending
    /// order.
    /// </summary>
    private static IComparer reverseComparer = new reverseComparerClass();
    class reverseComparerClass : IComparer {
      int IComparer.Compare(object x, object y) {
        // Swaps the operands, so Compare(3, 5) returns 5.CompareTo(3), which is positive, and the
        // larger value sorts first; both elements must implement IComparable or the cast throws.
        return ((IComparable)y).CompareTo(x);
      }
    }


    /// <summary>
    /// Only the "hyosi" condition is evaluated; any other condition name falls through and returns
    /// true.
    /// </summary>
    public static bool CheckCondition(string conditionName, object paramList, string id) {
      if(conditionName == "hyosi") {
        // A missing keyword parameter yields NoKeyword, which is then mapped to the root so that
        // the root section's settings decide.
        var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList, FullKeyword.NoKeyword);
        if(keyword == FullKeyword.NoKeyword) {
          keyword = FullKeyword.RootKeyword;
        }
        // True unless the section definition asks for hyosi to be hidden.
        return !SectionDefManager.GetSectionDef(keyword).HideHyosi;
      }

      return true;
    }

    public static bool PageInfoHandler(XmlWriter writer, object paramList, string id) {
      // Runs before any item lookup, so the compatible content directory is set up before
      // ContentFileAccessLayer is used below.
      CompatibleContDir.SetupCompatibleContDir();

      var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList, FullKeyword.NoKeyword);
      var itemID = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      var item = ContentFileAccessLayer.GetItem(itemID);

      // Keyword falls back in two steps: the query keyword, then the item's own keyword, then the
      // root keyword when both are empty.
      if(keyword == FullKeyword.NoKeyword) {
        keyword = item.Keyword;
        if(keyword == FullKeyword.NoKeyword) {
          keyword = FullKeyword.RootKeyword;
        }
      }

      SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);

      writer.WriteStartElement("it", "administrator", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteElementString("name", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.AdminstratorName);
      writer.WriteStartElement("email", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      // The administrator's mail address is emitted three ways: as PNG and GIF image URIs produced
      // by BitmapText, and as element text.
      writer.WriteAttributeString("pngImageUri", BitmapText.GetPictureUrlPng(sectionDef.AdminstratorMailAddress));
      writer.WriteAttributeString("gifImageUri", BitmapText.GetPictureUrlGif(sectionDef.AdminstratorMailAddress));
      writer.WriteString(sectionDef.AdminstratorMailAddress);
      writer.WriteEndElement();
      writer.WriteEndElement();
      writer.WriteElementString("siteName", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.Title);
      // The Maps key is omitted when it is blank or "*" after trimming; when present, it is
      // written untrimmed.
      if(sectionDef.GoogleMapsKey.Trim().Length > 0 && sectionDef.GoogleMapsKey.Trim() != "*") {
        writer.WriteElementString("googleMapsKey", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.GoogleMapsKey);
      }

      // The rss element carries only an empty rssURI element in the wordref namespace and no data
      // of its own.
      writer.WriteStartElement("rss", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteStartElement("rssURI", "http://www.sellavio.co.jp/xmlns/modulaf/wordref");
      writer.WriteEndElement();
      writer.WriteEndElement();

      return true;
    }

    /// <summary>
    /// Writes nothing unless the ID is a normal item ID, so a NoItem returned by the prev/next
    /// lookups leaves no element behind.
    /// </summary>
    static void writeNextPrevItem(XmlWriter writer, ItemID itemID, string elementLocalName) {
      if(itemID.IsNormalItemID()) {
        var today = DateTime.Today;

        Item item = ContentFileAccessLayer.GetItem(itemID);
        long totalAccess = ContentAccessRanking.GetTotalAccess(item.ItemID);
        // The recent count comes from the ranking kept for the item's own keyword as of today.
        long recentlyAccess = ContentAccessRanking.GetAccessRanking(item.Keyword, today).GetCount(item.ItemID);

        // Rank -1 suppresses the rank element, and passing the item's own keyword as omitKeyword
        // makes writeItem skip its keyword block, which also keeps writeInterimKeyword from
        // recursing back through this method.
        writeItem(writer, elementLocalName, item, -1, totalAccess, recentlyAccess, item.Keyword);
      }
    }

    /// <summary>
    /// Writes one size element; the suggestedSize attribute appears only when true and is otherwise
    /// absent rather than "false".
    /// </summary>
    static void writeSizeElement(XmlWriter writer, int width, int height, bool suggested) {
      writer.WriteStartElement("size", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteAttributeString("width", width.ToString());
      writer.WriteAttributeString("height", height.ToString());

      if(suggested) {
        writer.WriteAttributeString("suggestedSize", "true");
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Called twice by contentMainCommon, first for bitmaps and then for the remaining files, so
    /// picture menus precede attachment menus; files marked DisabledInMenu are skipped in both
    /// passes.
    /// </summary>
    static void writeRefersToAttachedFiles(XmlWriter writer, ItemID itemID, Item.AttachedFile[] attachedFiles, bool forBitmap) {
      foreach(var file in attachedFiles) {
        if(!file.DisabledInMenu) {
          bool isBitmap = FileExtentionManager.IsBitmap(file.FileName);
          if(forBitmap == isBitmap) {
            string elementLocalName = isBitmap ? "pictureFileMenu" : "attachedFileMenu";
            writer.WriteStartElement("it", elementLocalName, "http://www.sellavio.co.jp/xmlns/modulaf/interim");
            writer.WriteAttributeString("fileNumber", file.Number.ToString());

            if(!isBitmap) {
              // Only non-bitmap files get a plain URI, built with resize index 0; bitmaps get a
              // thumbnail URI and a list of sizes instead.
              writer.WriteElementString("uri", "http://www.sellavio.co.jp/xmlns/modulaf/interim", WriteLib.CreateAttachedFileURI(itemID, file.FileName, 0));
            }

            writer.WriteElementString("description", "http://www.sellavio.co.jp/xmlns/modulaf/interim", file.Name);

            if(isBitmap) {
              var widths = ResizeManager.GetResizeWidths();
              writer.WriteStartElement("thumbNailUri", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
              {
                int resizeIndex = file.PixelSize.Width > widths[0] ? widths[0] : 0;
                string uri = WriteLib.CreateAttachedFileURI(itemID, file.FileName, resizeIndex);
                writer.WriteString(uri);
              }
              writer.WriteEndElement();

              writer.WriteStartElement("sizes", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
              {
                // The suggested index is compared with loop positions below, where the position
                // equal to the count of smaller widths stands for the picture's original size.
                int suggestedIndex = WriteLib.SuggestedPictureIndex(file.PixelSize.Width, widths);
                int i = 0;
                // Each configured width smaller than the picture gets a scaled height H*w/W in
                // integer arithmetic; for a 1600x1200 picture and width 640 this gives
                // 1200*640/1600 = 480.
                for(; i < widths.Length; i++) {
                  if(widths[i] < file.PixelSize.Width) {
                    writeSizeElement(writer, widths[i], file.PixelSize.Height * widths[i] / file.PixelSize.Width, suggestedIndex == i);
                  } else {
                    // The loop stops at the first width that is not smaller than the picture, so
                    // later widths are never offered even if they are smaller.
                    break;
                  }
                }

                // After the loop, i counts the widths that were written. With widths 320, 640 and
                // 1024 and an 800-pixel picture, 320 and 640 are written, i becomes 2, and the
                // 800-wide original is marked as suggested only when suggestedIndex is 2.
                writeSizeElement(writer, file.PixelSize.Width, file.PixelSize.Height, suggestedIndex == i);
              }

              writer.WriteEndElement();
            }
            writer.WriteEndElement();
          }
        }
      }
    }

    /// <summary>
    /// Produces an item holding an error element in place of product data, so a failed code still
    /// occupies one item slot in the list.
    /// </summary>
    static void writePeruAsinError(XmlWriter writer, string peruAsinCode, string reasonString) {
      writer.WriteStartElement("item", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      writer.WriteStartElement("error", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", "Amazon.co.jpよりの情報の取得に失敗しました (" + peruAsinCode + ")");

      // An empty reason leaves out the body element entirely, so only the title remains.
      if(reasonString.Length > 0) {
        writer.WriteStartElement("body", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

        // StringReader splits the reason on line breaks, and each line becomes its own XHTML
        // paragraph.
        var reader = new StringReader(reasonString);

        for(;;) {
          string line = reader.ReadLine();
          if(line == null) {
            break;
          }

          writer.WriteElementString("p", "http://www.w3.org/1999/xhtml", line);
        }

        writer.WriteEndElement();
      }

      writer.WriteEndElement();

      writer.WriteEndElement();
    }

    /// <summary>
    /// Both an IsError result and a thrown exception write the error item and return early, so no
    /// half-written item element is left open.
    /// </summary>
    static void writePeruAsinInformation(XmlWriter writer, string peruAsinCode, string peruAssociateID, SectionDef def) {
      PeruAsinItem peruAsinItem;
      try {
        // 与えられたASINコードに対するアイテムを取得する
        peruAsinItem = WriteLib.peruAsinItemCache.GetAsinItem(peruAsinCode, System.DateTime.Now, def, peruAssociateID);
        if(peruAsinItem.IsError) {
          writePeruAsinError(writer, peruAsinCode, peruAsinItem.ErrorMessage);
          return;
        }
      } catch(Exception e) {
        // The full exception text, including its stack trace, becomes the paragraphs of the error
        // body.
        writePeruAsinError(writer, peruAsinCode, e.ToString());
        return;
      }

      writer.WriteStartElement("item", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      // Adds a default namespace declaration to the item element for the product document copied
      // in raw below.
      writer.WriteAttributeString("xmlns", null, "http://webservices.amazon.com/AWSECommerceService/2011-08-01");

      // Associate IDの有効性を１次判断
      bool enableTemporaryAssociateID = peruAssociateID.Length > 0 && peruAssociateID != "*";

      //<DetailPageURL>
      var detailPageURLs = peruAsinItem.PeruDocument.GetElementsByTagName("DetailPageURL", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");
      // Falls back to an empty string when the document has no DetailPageURL, so the element is
      // always present.
      string purchaseLink = detailPageURLs.Count == 0 ? "" : detailPageURLs[0].InnerText;
      writer.WriteElementString("peruPurchaseLink", "http://www.sellavio.co.jp/xmlns/modulaf/interim", purchaseLink);

      // Boolean.ToString gives "True" or "False"; lowering it yields the XML-style "true" or
      // "false".
      writer.WriteElementString("peruEnableAssociate", "http://www.sellavio.co.jp/xmlns/modulaf/interim", enableTemporaryAssociateID.ToString().ToLower());

      // Formatted with the current culture's default DateTime format.
      writer.WriteElementString("recievedDateTime", "http://www.sellavio.co.jp/xmlns/modulaf/interim", peruAsinItem.RecievedDateTime.ToString());

      // The whole product document is copied in as unescaped markup, root element included.
      writer.WriteRaw(peruAsinItem.PeruDocument.DocumentElement.OuterXml);

      writer.WriteEndElement();
    }

    /// <summary>
    /// An empty list returns before the section definition is fetched, so nothing is written.
    /// </summary>
    static void writePeruAsinInformations(XmlWriter writer, FullKeyword keyword, string[] peruAsinCollection) {
      if(peruAsinCollection.Length == 0) {
        return;
      }

      var sectionDef = SectionDefManager.GetSectionDef(keyword);

      for(int index = 0; index < peruAsinCollection.Length; ++index) {
        // Every code in the list is looked up with the same associate ID, taken from the section
        // of the given keyword.
        writePeruAsinInformation(writer, peruAsinCollection[index], sectionDef.PeruAssociateID, sectionDef);
      }
    }

    public static bool SystemInfoHandler(XmlWriter writer, object paramList, string id) {
      writer.WriteStartElement("body", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      writer.WriteStartElement("p", "http://www.w3.org/1999/xhtml");
      writer.WriteString(Version.PoweredBy);
      writer.WriteStartElement("a", "http://www.w3.org/1999/xhtml");
      writer.WriteAttributeString("href", "http://www.sellavio.co.jp/magsite2/");
      writer.WriteString(Version.MyName);
      writer.WriteEndElement();
      writer.WriteString(" Version " + Version.Number + " (" + Version.State + ") ");
      writer.WriteStartElement("copyright", "http://www.sellavio.co.jp/xmlns/modulaf/wordref");
      writer.WriteEndElement();
      writer.WriteEndElement();

      writer.WriteEndElement();

      return true;
    }
    /// <summary>
    /// Writes one item per level of the keyword path. For keywords A, B, C the items cover the
    /// prefixes [A], [A,B] and [A,B,C], titled A, B and C, and each code attribute is that prefix's
    /// trimmed ShortKeyword.
    /// </summary>
    static void writeInterimKeyword(XmlWriter writer, FullKeyword keyword, ItemID itemID) {
      writer.WriteStartElement("keyword", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      for(int index = 0; index < keyword.Keywords.Length; ++index) {
        writer.WriteStartElement("item", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

        // Copies the first index + 1 segments to form the prefix for this level.
        string[] keywordCollection = new string[index + 1];
        for(int t = 0; t < index + 1; ++t) {
          keywordCollection[t] = keyword.Keywords[t];
        }

        FullKeyword partialKeyword = new FullKeyword(keywordCollection);
        var sectionDef = SectionDefManager.GetSectionDef(partialKeyword);

        writer.WriteAttributeString("code", sectionDef.ShortKeyword.Trim());
        writer.WriteAttributeString("class", "normal");

        writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", keyword.Keywords[index]);

        // Prev/next links are written only for a real item, and ContentNavigationHandler is the
        // only caller here that passes one; every other caller passes NoItem and gets titles and
        // codes only.
        if(!itemID.IsNoItem()) {
          // Neighbours are looked up within the prefix keyword, so each level of the path can link
          // to different previous and next items.
          ItemID prev = General.GetPrevItemIDByKeyword(itemID, partialKeyword);
          writeNextPrevItem(writer, prev, "prev");

          ItemID next = General.GetNextItemIDByKeyword(itemID, partialKeyword);
          writeNextPrevItem(writer, next, "next");
        }

        writer.WriteEndElement();
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Shared body writer for AboutKeywordContentHandler, ContentMainHandler and
    /// CommonNotifyHandler; it reads access counts but never adds to them.
    /// </summary>
    static bool contentMainCommon(XmlWriter writer, Item item, DateTime today) {
      // About-keyword and common-notice items leave out the date, author, categories and access
      // counts and get only ID, title and body.
      bool dateAndCategoryDisabled = item.ItemID.IsAboutKeywordItemID() || item.ItemID.IsCommonNoticeItemID();

      writer.WriteElementString("contentID", "http://www.sellavio.co.jp/xmlns/modulaf/interim", item.ItemID.ID);

      writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", item.SubjectFull);

      if(!dateAndCategoryDisabled) {
        writer.WriteDateString(item.Date);

        // Author...
        writer.WriteStartElement("author", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
        {
          // Author's Name...
          {
            // The author shown is the administrator of the item's keyword section, not a per-item
            // value.
            var sectionDef = SectionDefManager.GetSectionDef(item.Keyword);
            writer.WriteElementString("name", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.AdminstratorName);

            writer.WriteStartElement("email", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
            writer.WriteAttributeString("pngImageUri", BitmapText.GetPictureUrlPng(sectionDef.AdminstratorMailAddress));
            writer.WriteAttributeString("gifImageUri", BitmapText.GetPictureUrlGif(sectionDef.AdminstratorMailAddress));
            writer.WriteString(sectionDef.AdminstratorMailAddress);
            writer.WriteEndElement();
          }
        }
        writer.WriteEndElement();

        // Catrgories...
        writeInterimKeyword(writer, item.Keyword, ItemID.NoItem);

        // アクセス数（合計）
        long totalAccess = ContentAccessRanking.GetTotalAccess(item.ItemID);
        writer.WriteElementString("totalAccessCount", "http://www.sellavio.co.jp/xmlns/modulaf/interim", totalAccess.ToString());

        // アクセス数（直近）...
        long recentlyAccess = ContentAccessRanking.GetAccessRanking(item.Keyword, today).GetCount(item.ItemID);
        writer.WriteElementString("recentlyAccessCount", "http://www.sellavio.co.jp/xmlns/modulaf/interim", recentlyAccess.ToString());
      }

      writer.WriteStartElement("body", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      // Plain, rendered and raw bodies use item.AttachedFiles directly. MagML bodies instead get a
      // clone of each file, and those clones go both to the MagML compiler and to the two menu
      // writers below.
      Item.AttachedFile[] filesCopy = item.AttachedFiles;
      // Body source order: compile MagML; else use the stored rendered body when it is non-empty;
      // else write any non-plain-text body as raw markup; else convert plain text line by line.
      if(item.BodyType == EBodyType.MagML) {
        filesCopy = new Item.AttachedFile[item.AttachedFiles.Length];
        for(int t = 0; t < filesCopy.Length; ++t) {
          filesCopy[t] = (Item.AttachedFile)item.AttachedFiles[t].Clone();
        }

        MagAttachedFileInformations attachedFileInformations = new MagAttachedFileInformations(item.ItemID, filesCopy);

        // bbcodeとショートカット入力
        MagML magml = new MagML();
        magml.Compile(item.Body, attachedFileInformations, true);

        writer.WriteRaw(magml.RenderedBody);
      } else if(item.RenderedBody.Length > 0) {
        writer.WriteRaw(item.RenderedBody);
      } else if(item.BodyType != EBodyType.PlaneText) {
        writer.WriteRaw(item.Body);
      } else {
        // Each plain-text line is passed through MakeAutoAParaForMopdulaF and written unescaped.
        StringReader reader = new StringReader(item.Body);
        for(;;) {
          string line = reader.ReadLine();
          if(line == null) {
            break;
          }
          writer.WriteRaw(WriteLib.MakeAutoAParaForMopdulaF(line));
        }
      }

      // Both menu passes write inside the body element, pictures first.
      writeRefersToAttachedFiles(writer, item.ItemID, filesCopy, true);
      writeRefersToAttachedFiles(writer, item.ItemID, filesCopy, false);

      writer.WriteEndElement();

      return true;
    }

    public static bool AboutKeywordContentHandler(XmlWriter writer, object paramList, string id) {
      ItemID itemID = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      Item item = ContentFileAccessLayer.GetItem(itemID);

      // Nothing is written for a missing item, and this handler never records an access.
      if(item.ItemID.IsNoItem()) {
        return true;
      }

      return contentMainCommon(writer, item, DateTime.Today);
    }

    public static bool ContentMainHandler(XmlWriter writer, object paramList, string id) {
      DateTime today = DateTime.Today;

      ItemID itemID = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      Item item = ContentFileAccessLayer.GetItem(itemID);

      // アクセス数に加算するのは、mf_dパラメータが設定されていないか、またはmf_dの値が１の時のみ
      // もっと言えば画像がアクセスしたり、ページ内のリンクを引っ張ってきたり印刷したりアクセス以外の何かのとの場合にアクセス数が増えなてなる
      // このコンテンツがアクセスランキング対象コンテンツでない場合もスルー
      int page;
      // A non-numeric mf_d also blocks counting, because TryParse fails. A request whose
      // HTTP_REFERER contains "Pic.aspx" is not counted either. The access is recorded before any
      // output is written, as one hit at the current time.
      if((((NameValueCollection)paramList)["mf_d"] == null || (int.TryParse(((NameValueCollection)paramList)["mf_d"], out page) && page == 1)) &&
        (((NameValueCollection)paramList)["HTTP_REFERER"] == null || ((NameValueCollection)paramList)["HTTP_REFERER"].IndexOf("Pic.aspx") < 0) &&
        !item.ItemID.IsAboutKeywordItemID() && !item.ItemID.IsCommonNoticeItemID()) {
        ContentAccessRanking.AppendAccessedDate(item.ItemID, System.DateTime.Now, 1);
      }

      return contentMainCommon(writer, item, today);
    }

    public static bool CoverPageHeadHandler(XmlWriter writer, object paramList, string id) {
      // Here ParseKeyword is called without an explicit fallback, unlike the handlers that pass
      // NoKeyword or RootKeyword.
      var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList);
      var sectionDef = SectionDefManager.GetSectionDef(keyword);

      // <iconPicture>...
      writer.WriteElementString("iconPicture", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.TitlePictureURI);

      // <title>...
      writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.Title);

      // <keyword>...
      writeInterimKeyword(writer, keyword, ItemID.NoItem);

      return true;
    }

    /// <summary>
    /// Always wraps its output in a body element. Plain text goes through WritePlainText and
    /// XhtmlByText is written raw; any other body type produces a paragraph naming that type
    /// instead of the text.
    /// </summary>
    static void userDefinedHeaderFooterHandler(XmlWriter writer, EBodyType bodyType, string text) {
      writer.WriteStartElement("body", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      switch(bodyType) {
      case EBodyType.PlaneText:
        WriteLib.WritePlainText(writer, text);
        break;

      case EBodyType.XhtmlByText:
        writer.WriteRaw(text);
        break;

      default:
        writer.WriteElementString("p", "http://www.w3.org/1999/xhtml", bodyType.ToString() + "はユーザー定義ヘッダー/フッターには使用できないタイプです。");
        break;
      }

      writer.WriteEndElement();
    }

    public static bool UserDefinedHeaderHandler(XmlWriter writer, object paramList, string id) {
      var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList);
      var sectionDef = SectionDefManager.GetSectionDef(keyword);
      // Uses the section's header fields, while the footer handler below uses the footer fields.
      userDefinedHeaderFooterHandler(writer, sectionDef.HeadTextType, sectionDef.HeadText);
      return true;
    }

    public static bool UserDefinedFooterHandler(XmlWriter writer, object paramList, string id) {
      var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList);
      var sectionDef = SectionDefManager.GetSectionDef(keyword);
      userDefinedHeaderFooterHandler(writer, sectionDef.FootTextType, sectionDef.FootText);
      return true;
    }

    static void writeItem(XmlWriter writer, Item item, int rank, long totalAccessCount, long recentlyAccessCount, FullKeyword omitKeyword) {
      // Convenience overload that uses "item" as the element name.
      writeItem(writer, "item", item, rank, totalAccessCount, recentlyAccessCount, omitKeyword);
    }

    static void writeItem(XmlWriter writer, string elementLocalName, Item item, int rank, long totalAccessCount, long recentlyAccessCount, FullKeyword omitKeyword) {
      writer.WriteStartElement(elementLocalName, "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      // The finally block closes the element even when a lookup throws, so the writer's nesting
      // stays balanced while the exception propagates.
      try {
        // 順位...
        if(rank > 0) {
          writer.WriteElementString("rank", "http://www.sellavio.co.jp/xmlns/modulaf/interim", rank.ToString());
        }

        // IDを出力
        writer.WriteElementString("contentID", "http://www.sellavio.co.jp/xmlns/modulaf/interim", item.ItemID.ID);

        // Titleを出力
        writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", item.SubjectFull);

        // 作成日を出力
        writer.WriteDateString(item.Date);

        // Keywordを出力
        if(omitKeyword.EncodedKeyword != item.Keyword.EncodedKeyword) {
          writeInterimKeyword(writer, item.Keyword, ItemID.NoItem);
        }

        // Summeryを出力
        writer.WriteElementString("summary", "http://www.sellavio.co.jp/xmlns/modulaf/interim", item.GetDigestText());

        // アクセス数（合計）
        if(totalAccessCount >= 0) {
          writer.WriteElementString("totalAccessCount", "http://www.sellavio.co.jp/xmlns/modulaf/interim", totalAccessCount.ToString());
        }

        // アクセス数（直近）...
        if(recentlyAccessCount >= 0) {
          writer.WriteElementString("recentlyAccessCount", "http://www.sellavio.co.jp/xmlns/modulaf/interim", recentlyAccessCount.ToString());
        }
      } finally {
        writer.WriteEndElement();
      }
    }
    /// <summary>
    /// Same finally pattern as writeItem. DateTime.MinValue means no date, which suppresses
    /// lastUpdatedDate.
    /// </summary>
    static void writeKeywordItem(XmlWriter writer, FullKeyword keyword, int rank, DateTime lastUpdatedDate) {
      writer.WriteStartElement("item", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      try {
        // 順位...
        if(rank > 0) {
          writer.WriteElementString("rank", "http://www.sellavio.co.jp/xmlns/modulaf/interim", rank.ToString());
        }

        // 最終更新日を出力...
        if(lastUpdatedDate != DateTime.MinValue) {
          // Formats as a zero-padded four-digit year, two-digit month and two-digit day with kanji
          // separators.
          writer.WriteElementString("lastUpdatedDate", "http://www.sellavio.co.jp/xmlns/modulaf/interim", lastUpdatedDate.ToString("yyyy年MM月dd日"));
        }

        // Keywordを出力
        writeInterimKeyword(writer, keyword, ItemID.NoItem);
      } finally {
        writer.WriteEndElement();
      }
    }

    public static bool NewContentsListHandler(XmlWriter writer, object paramList, string id) {
      DateTime today = DateTime.Today;
      var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList);

      // Without a keyword every content entry is listed; with one, the sub-keyword variant of the
      // enumeration is used.
      var query = keyword.IsNoKeyword() ? ContentFileAccessLayer.EnumerateContentEntries() : ContentFileAccessLayer.EnumetateItemIDsIncludingSubKeywords(keyword);

      // An empty enumeration writes nothing at all, not even the title; the query is enumerated
      // again in the loop below.
      if(query.FirstOrDefault() == null) {
        return true;
      }

      var sectionDef = SectionDefManager.GetSectionDef(keyword);
      writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.NewContentsTitle);

      writer.WriteStartElement("referList", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      try {
        // TakeWhile stops at the first entry that fails both tests, so later entries are dropped
        // even if they are recent. With twelve entries all older than two days, indexes 0 to 9
        // pass and index 10 ends the sequence.
        var filteredQuery = query.Select((c, index) => new { c, index }).TakeWhile(x => x.c.ID.GetDateTime() >= today.Subtract(TwoDaySpan) || x.index <= ModualFModule.newContentsItems);
        foreach(var entryDef in filteredQuery) {
          DateTime dateTime = entryDef.c.ID.GetDateTime();
          Item item = entryDef.c.Item;

          // Entries whose IDs are not normal item IDs are skipped but still consume an index, so
          // fewer than ten items may be written.
          if(item.ItemID.IsNormalItemID()) {
            // The recent count uses the item's own keyword ranking, while the requested keyword is
            // passed as omitKeyword.
            writeItem(writer, item, -1, ContentAccessRanking.GetTotalAccess(item.ItemID), ContentAccessRanking.GetAccessRanking(item.Keyword, today).GetCount(item.ItemID), keyword);
          }
        }
      } finally {
        writer.WriteEndElement();
      }

      return true;
    }

    public static bool MostReadContentsListHandler(XmlWriter writer, object paramList, string id) {
      var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList);
      var today = DateTime.Today;

      // The ranking is taken for the requested keyword as of today.
      PointTargetPair[] pointTargetPairCollection = ContentAccessRanking.GetAccessRanking(keyword, today).GetTopList(ModualFModule.topContentsItems);

      // No ranked entries means no title and no list.
      if(pointTargetPairCollection.LongLength == 0) {
        return true;
      }

      var sectionDef = SectionDefManager.GetSectionDef(keyword);
      writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.TopContentsTitle);

      writer.WriteStartElement("referList", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      try {
        for(int index = 0; index < pointTargetPairCollection.Length; ++index) {
          Item item = ContentFileAccessLayer.GetItem((ItemID)pointTargetPairCollection[index].Target);
          // The recent count is read from the ranking entry itself rather than looked up again.
          long recentlyAccess = pointTargetPairCollection[index].Count;
          // Ranks are 1-based: the first entry is written as rank 1.
          writeItem(writer, item, index + 1, ContentAccessRanking.GetTotalAccess(item.ItemID), recentlyAccess, keyword);
        }
      } finally {
        writer.WriteEndElement();
      }

      return true;
    }

    /// <summary>
    /// Lists every other item that shares a category with the requested item, in sorted ID order.
    /// </summary>
    public static bool SameCategoryContentsListHandler(XmlWriter writer, object paramList, string id) {
      System.Collections.ArrayList referedCandidates = new System.Collections.ArrayList();

      ItemID referedItemID = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      Item referedItem = ContentFileAccessLayer.GetItem(referedItemID);
      string[] categoryNames = referedItem.GetCategoryNames();

      foreach(string categoryName in categoryNames) {
        Category category = CategoryManager.OnlyOneCache.GetCategory(categoryName);
        string[] categoryItemStrings = category.GetCategoryItems().Cast<string>().ToArray();
        foreach(string itemString in categoryItemStrings) {
          // IDs beginning with "000" and the requested item itself are excluded; the Contains
          // check keeps an item that appears in several categories from being listed twice.
          if(!itemString.StartsWith("000") && itemString != referedItem.ItemID.ID && !referedCandidates.Contains(itemString)) {
            referedCandidates.Add(itemString);
          }
        }
      }

      // When no candidates remain, nothing is written.
      if(referedCandidates.Count == 0) {
        return true;
      }

      var today = DateTime.Today;

      // Sorted with the default comparer for strings.
      referedCandidates.Sort();

      writer.WriteStartElement("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteElementString("sameCategoryList", "http://www.sellavio.co.jp/xmlns/modulaf/wordref", "");
      writer.WriteEndElement();

      writer.WriteStartElement("referList", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      try {
        for(int index = 0; index < referedCandidates.Count; ++index) {
          Item item = ContentFileAccessLayer.GetItem(new ItemID((string)referedCandidates[index]));

          // About-keyword and common-notice items are still listed, but with -1 counts so that no
          // count elements appear.
          if(!item.ItemID.IsAboutKeywordItemID() && !item.ItemID.IsCommonNoticeItemID()) {
            long totalAccess = ContentAccessRanking.GetTotalAccess(item.ItemID);
            long recentlyAccessCount = ContentAccessRanking.GetAccessRanking(item.Keyword, today).GetCount(item.ItemID);

            // omitKeyword is the requested item's keyword, so items filed under the same keyword
            // show no keyword block.
            writeItem(writer, item, -1, totalAccess, recentlyAccessCount, referedItem.Keyword);
          } else {
            writeItem(writer, item, -1, -1, -1, referedItem.Keyword);
          }
        }
      } finally {
        writer.WriteEndElement();
      }

      return true;
    }

    public static bool ChildKeywordsListHandler(XmlWriter writer, object paramList, string id) {
      var today = DateTime.Today;
      var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList);
      var query = General.EnumerateOneLevelSubKeywordList(keyword);
      // Count() enumerates the sub-keyword query, which is enumerated twice more below.
      if(query.Count() == 0) {
        return true;
      }

      var sectionDef = SectionDefManager.GetSectionDef(keyword);

      writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.ChildKeywordsTitle);

      // Holds ItemIDs first and FullKeywords after them, which is why the sort runs before any
      // keyword is added: the two types cannot be compared with each other.
      System.Collections.ArrayList list = new System.Collections.ArrayList();
      foreach(var subKeyword in query) {
        ItemID itemID = General.GetLatestItemID(subKeyword);
        if(!itemID.IsNoItem()) {
          list.Add(itemID);
        }
      }
      // Sorts only the latest item IDs, in ascending order.
      list.Sort();
      // Sub-keywords with no item are appended after the sorted IDs in enumeration order.
      foreach(var subKeyword in query) {
        if(General.GetLatestItemID(subKeyword).IsNoItem()) {
          list.Add(subKeyword);
        }
      }
      writer.WriteStartElement("referList", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      try {
        // Walking the list backwards emits the item-less keywords first, in reverse enumeration
        // order, and then the item IDs in descending order.
        for(int index = list.Count - 1; index >= 0; --index) {
          if(list[index] is ItemID) {
            ItemID itemID = (ItemID)list[index];
            FullKeyword itemKeyword = ContentFileAccessLayer.GetFullKeywordFromItemId(itemID);

            // Cuts the item's keyword to one level below the current keyword. For keyword [A] and
            // item keyword [A,B,C] this gives [A,B], the child the item belongs to; the item
            // keyword must be at least that deep.
            string[] keywordCollection = new string[keyword.Keywords.Length + 1];
            for(int t = 0; t < keyword.Keywords.Length + 1; ++t) {
              keywordCollection[t] = itemKeyword.Keywords[t];
            }

            FullKeyword partialKeyword = new FullKeyword(keywordCollection);

            // Dated by the date part of the child's latest item ID.
            writeKeywordItem(writer, partialKeyword, -1, itemID.GetDateOnly());
          } else {
            FullKeyword partialKeyword = (FullKeyword)list[index];
            writeKeywordItem(writer, partialKeyword, -1, DateTime.MinValue);
          }
        }
      } finally {
        writer.WriteEndElement();
      }

      return true;
    }

    public static bool ListMainHandler(XmlWriter writer, object paramList, string id) {
      var today = DateTime.Today;
      var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList);

      var sectionDef = SectionDefManager.GetSectionDef(keyword);
      // Takes the last segment of the keyword path for the title, so for [A,B] the title ends in
      // 【B】.
      string upperMostKeyword = keyword.Keywords[keyword.Keywords.Length - 1];

      string title = sectionDef.ContentsListTitle + " 【" + upperMostKeyword + "】";
      writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", title);

      // The breadcrumb and title are written before the emptiness check, so an empty keyword still
      // gets both but no list.
      writeInterimKeyword(writer, keyword, ItemID.NoItem);

      // Only normal item IDs are kept. With a keyword this uses EnumerateContentEntries(keyword),
      // not the sub-keyword enumeration used by NewContentsListHandler.
      var query = keyword.IsNoKeyword() ? ContentFileAccessLayer.EnumerateContentEntries().Select(c => c.ID).Where(c => c.IsNormalItemID()) : ContentFileAccessLayer.EnumerateContentEntries(keyword).Select(c => c.ID).Where(c => c.IsNormalItemID());

      if(query.FirstOrDefault() == null) {
        return true;
      }

      writer.WriteStartElement("referList", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      foreach(var itemID in query) {
        var date = itemID.GetDateOnly();
        Item item = ContentFileAccessLayer.GetItem(itemID);
        long totalAccessCount = ContentAccessRanking.GetTotalAccess(itemID);
        // Unlike the other lists, the recent count is read from the requested keyword's ranking
        // rather than the item's own.
        long recentlyCount = ContentAccessRanking.GetAccessRanking(keyword, today).GetCount(itemID);

        writeItem(writer, item, -1, totalAccessCount, recentlyCount, keyword);
      }

      writer.WriteEndElement();

      return true;
    }

    /// <summary>
    /// Walks the keyword tree depth first and appends each child in order. Children are ordered
    /// newest latest-item first (by the reverse comparer), followed by children that have no item.
    /// Each child is followed at once by its own subtree. For a child that has an item, the
    /// recursion continues from that item's keyword cut to one level below keyword, the child.
    /// </summary>
    static void createLatestItemIDList(System.Collections.ArrayList latestItemIDList, FullKeyword keyword) {
      var query = General.EnumerateOneLevelSubKeywordList(keyword);

      System.Collections.ArrayList itemList = new System.Collections.ArrayList();
      foreach(var subKeyword in query) {
        ItemID itemID = General.GetLatestItemID(subKeyword);
        if(!itemID.IsNoItem()) {
          itemList.Add(itemID);
        }
      }
      // IDs are sorted descending before any keyword is appended, because ItemID and FullKeyword
      // entries cannot be compared with each other.
      itemList.Sort(reverseComparer);
      foreach(var subKeyword in query) {
        if(General.GetLatestItemID(subKeyword).IsNoItem()) {
          itemList.Add(subKeyword);
        }
      }

      foreach(var item in itemList) {
        latestItemIDList.Add(item);

        if(item is ItemID) {
          FullKeyword itemKeyword = ContentFileAccessLayer.GetFullKeywordFromItemId((ItemID)item);
          // For keyword [A] and item keyword [A,B,C], Take(2) gives [A,B] as the next level to
          // walk.
          createLatestItemIDList(latestItemIDList, new FullKeyword(itemKeyword.Keywords.Take(keyword.Keywords.Length + 1).ToArray()));
        } else {
          createLatestItemIDList(latestItemIDList, (FullKeyword)item);
        }
      }
    }

    static bool keywordListHandlerCommon(XmlWriter writer, object paramList, string id, FullKeyword rootKeyword, string titleElementLocalName) {
      var today = DateTime.Today;

      var query = General.EnumerateOneLevelSubKeywordList(rootKeyword);
      // Nothing is written when the root has no children.
      if(query.Count() == 0) {
        return true;
      }

      writer.WriteStartElement("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteElementString(titleElementLocalName, "http://www.sellavio.co.jp/xmlns/modulaf/wordref", "");
      writer.WriteEndElement();

      // NoKeyword is shown as the root keyword in the breadcrumb, while the walk below still
      // starts from NoKeyword.
      writeInterimKeyword(writer, rootKeyword == FullKeyword.NoKeyword ? FullKeyword.RootKeyword : rootKeyword, ItemID.NoItem);

      var itemList = new System.Collections.ArrayList();
      // Flattens the whole tree below the root into one depth-first list before any item is
      // written.
      createLatestItemIDList(itemList, rootKeyword);

      writer.WriteStartElement("referList", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      try {
        foreach(var item in itemList) {
          if(item is ItemID) {
            ItemID itemID = (ItemID)item;
            FullKeyword itemKeyword = ContentFileAccessLayer.GetFullKeywordFromItemId(itemID);
            // Writes the item's full keyword as stored, not cut to the child's level, dated by the
            // item ID's date.
            writeKeywordItem(writer, itemKeyword, -1, itemID.GetDateOnly());
          } else {
            FullKeyword keyword = (FullKeyword)item;
            writeKeywordItem(writer, keyword, -1, DateTime.MinValue);
          }
        }
      } finally {
        writer.WriteEndElement();
      }

      return true;
    }

    public static bool SubKeywordListHandler(XmlWriter writer, object paramList, string id) {
      var rootKeyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList);

      // Lists the tree below the keyword given in the query.
      return keywordListHandlerCommon(writer, paramList, id, rootKeyword, "subKeywordList");
    }

    public static bool AllKeywordListHandler(XmlWriter writer, object paramList, string id) {
      // Lists the whole tree, starting from NoKeyword.
      return keywordListHandlerCommon(writer, paramList, id, FullKeyword.NoKeyword, "allKeywordList");
    }

    /// <summary>
    /// Emits one li per keyword. The li is closed before the children are visited, so the result is
    /// a flat list in which depth shows only as leading dots.
    /// </summary>
    static void keywordListHandlerRecursionSub(XmlWriter writer, FullKeyword keyword, int level) {
      var sectionDef = SectionDefManager.GetSectionDef(keyword);

      // <li>
      writer.WriteStartElement("li", "http://www.w3.org/1999/xhtml");

      // <a>
      writer.WriteStartElement("a", "http://www.w3.org/1999/xhtml");
      // Links to the keyword's front page by its ShortKeyword.
      writer.WriteAttributeString("href", "default.modf?s=" + sectionDef.ShortKeyword);

      // Six dots per level, then a space and the last segment; at level 2 keyword B reads
      // "............ B".
      for(int t = 0; t < level; ++t) {
        writer.WriteString("......");
      }
      writer.WriteString(" ");
      writer.WriteString(keyword.Keywords[keyword.Keywords.Length - 1]);
      writer.WriteEndElement();

      // </li>
      writer.WriteEndElement();

      // これは子供のキーワードと最新日付
      // すべてのキーワードを一覧する場合は日付は見なくてOK
      foreach(var subKeyword in General.EnumerateOneLevelSubKeywordList(keyword).OrderBy(c => c.EncodedKeyword)) {
        keywordListHandlerRecursionSub(writer, subKeyword, level + 1);
      }
    }

    public static bool SimpleAllKeywordListHandler(XmlWriter writer, object paramList, string id) {
      writer.WriteStartElement("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteElementString("allKeywordList", "http://www.sellavio.co.jp/xmlns/modulaf/wordref", "");
      writer.WriteEndElement();

      writeInterimKeyword(writer, FullKeyword.RootKeyword, ItemID.NoItem);

      writer.WriteStartElement("body", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      {
        // The list carries data-role listview and data-inset attributes, and the walk starts at
        // the root with level 0.
        writer.WriteStartElement("ul", "http://www.w3.org/1999/xhtml");
        writer.WriteAttributeString("data-role", "listview");
        writer.WriteAttributeString("data-inset", "true");
        keywordListHandlerRecursionSub(writer, FullKeyword.RootKeyword, 0);

        writer.WriteEndElement();
      }
      writer.WriteEndElement();

      return true;
    }

    /// <summary>
    /// Unlike the flat variant above, children go in a nested ul inside the parent's li, producing
    /// a real tree.
    /// </summary>
    static void ulKeywordListHandlerRecursionSub(XmlWriter writer, FullKeyword keyword, int level) {
      var sectionDef = SectionDefManager.GetSectionDef(keyword);

      // <li>
      writer.WriteStartElement("li", "http://www.w3.org/1999/xhtml");

      // <a>
      writer.WriteStartElement("a", "http://www.w3.org/1999/xhtml");
      // The href is not written as a literal attribute. It is expressed as an interim attribute
      // element whose value is a wordref keywordTopURI element keyed by the ShortKeyword.
      writer.WriteStartElement("attribute", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteElementString("name", "http://www.sellavio.co.jp/xmlns/modulaf/interim", "href");
      writer.WriteStartElement("value", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteStartElement("keywordTopURI", "http://www.sellavio.co.jp/xmlns/modulaf/wordref");
      writer.WriteAttributeString("keywordIdentifier", sectionDef.ShortKeyword);
      writer.WriteEndElement();
      writer.WriteEndElement();
      writer.WriteEndElement();

      writer.WriteString(keyword.Keywords[keyword.Keywords.Length - 1]);
      writer.WriteEndElement();

      // これは子供のキーワードと最新日付
      // すべてのキーワードを一覧する場合は日付は見なくてOK
      var query = General.EnumerateOneLevelSubKeywordList(keyword).ToArray();

      // A keyword with no children gets no empty ul.
      if(query.Count() > 0) {
        writer.WriteStartElement("ul", "http://www.w3.org/1999/xhtml");
        // Sorted by the default comparer of FullKeyword.
        System.Array.Sort(query);
        foreach(var subKeyword in query) {
          ulKeywordListHandlerRecursionSub(writer, subKeyword, level + 1);
        }
        writer.WriteEndElement();
      }

      // </li>
      writer.WriteEndElement();
    }

    public static bool AjaxAllKeywordListHandler(XmlWriter writer, object paramList, string id) {
      writer.WriteStartElement("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteElementString("allKeywordList", "http://www.sellavio.co.jp/xmlns/modulaf/wordref", "");
      writer.WriteEndElement();

      writeInterimKeyword(writer, FullKeyword.RootKeyword, ItemID.NoItem);

      // Empty marker elements that ask the page for the two scripts this tree is shown with.
      writer.WriteStartElement("prototypeJsRequied", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteEndElement();

      writer.WriteStartElement("siteMapStylerRequied", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteEndElement();

      writer.WriteStartElement("body", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      {
        writer.WriteStartElement("ul", "http://www.w3.org/1999/xhtml");
        writer.WriteAttributeString("id", "sitemap");
        // Walk starts at the root with level 1.
        ulKeywordListHandlerRecursionSub(writer, FullKeyword.RootKeyword, 1);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();

      return true;
    }

    /// <summary>
    /// Each keyword becomes a collapsible div holding a heading, a button link and the divs of its
    /// children, so nesting follows the keyword tree.
    /// </summary>
    static void ulKeywordListHandlerRecursionSub2(XmlWriter writer, FullKeyword keyword, int level) {
      var sectionDef = SectionDefManager.GetSectionDef(keyword);
      const string htmlNamespace = "http://www.w3.org/1999/xhtml";

      // <div>
      writer.WriteStartElement("div", htmlNamespace);
      writer.WriteAttributeString("data-role", "collapsible");

      // <h3>
      writer.WriteStartElement("h3", htmlNamespace);
      writer.WriteString(keyword.Keywords.Last());
      writer.WriteEndElement();

      writer.WriteStartElement("a", htmlNamespace);
      
      writer.WriteAttributeString("href", "default.modf?S=" + sectionDef.ShortKeyword);
      writer.WriteAttributeString("data-role", "button");
      writer.WriteAttributeString("data-theme", "b");
      writer.WriteString(keyword.Keywords.Last());
      writer.WriteEndElement();

      // これは子供のキーワードと最新日付
      // すべてのキーワードを一覧する場合は日付は見なくてOK
      foreach(var subKeyword in MagSiteLibUtil.GetOneLevelSubKeywordList(keyword).OrderBy(c => c)) {
        ulKeywordListHandlerRecursionSub2(writer, subKeyword, level + 1);
      }

      // </div>
      writer.WriteEndElement();
    }

    public static bool JqmAllKeywordListHandler(XmlWriter writer, object paramList, string id) {
      writer.WriteStartElement("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteElementString("allKeywordList", "http://www.sellavio.co.jp/xmlns/modulaf/wordref", "");
      writer.WriteEndElement();

      writeInterimKeyword(writer, FullKeyword.RootKeyword, ItemID.NoItem);

      writer.WriteStartElement("body", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      {
        writer.WriteStartElement("div", "http://www.w3.org/1999/xhtml");
        writer.WriteAttributeString("id", "sitemap");
        ulKeywordListHandlerRecursionSub2(writer, FullKeyword.RootKeyword, 1);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();

      return true;
    }

    public static bool SidePeruListHandler(XmlWriter writer, object paramList, string id) {
      var itemID = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      var item = ContentFileAccessLayer.GetItem(itemID);

      var commonNotifyID = ContentFileAccessLayer.GetCommonNotifyID(item.Keyword);
      var commonNotifyItem = ContentFileAccessLayer.GetItem(commonNotifyID);

      // Runs only when the item or the common-notify item of its keyword has at least one code in
      // any of its three collections.
      if((item.ChileDirectIDs.Count > 0 || item.ChileRepresentIDs.Count > 0 || item.ChileEmbeddedIDs.Count > 0) || (commonNotifyItem.ChileDirectIDs.Count > 0 || commonNotifyItem.ChileRepresentIDs.Count > 0 || commonNotifyItem.ChileEmbeddedIDs.Count > 0)) {
        writer.WriteStartElement("shortPeruList", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

        List<string> mainPeruAsinList = new List<string>();
        List<string> commonNotifyPeruAsinList = new List<string>();

        // Collections are read in the order represent, embedded, direct, and a code keeps the
        // position of its first appearance.
        Item.ChileCollection[] chiles = new Item.ChileCollection[] { item.ChileRepresentIDs, item.ChileEmbeddedIDs, item.ChileDirectIDs };
        Item.ChileCollection[] common_chiles = new Item.ChileCollection[] { commonNotifyItem.ChileRepresentIDs, commonNotifyItem.ChileEmbeddedIDs, commonNotifyItem.ChileDirectIDs };

        foreach(var collection in chiles)
          foreach(string code in collection) {
            if(!mainPeruAsinList.Contains(code)) {
              mainPeruAsinList.Add(code);
            }
          }

        // Common-notify codes already in the main list are dropped. With main codes X and Y and
        // common codes Y and Z, the common list holds only Z.
        foreach(var collection in common_chiles)
          foreach(string code in collection) {
            if(!mainPeruAsinList.Contains(code) && !commonNotifyPeruAsinList.Contains(code)) {
              commonNotifyPeruAsinList.Add(code);
            }
          }


        // Each list is written with the section of its own item's keyword, so the two lists may
        // use different associate IDs.
        writePeruAsinInformations(writer, item.Keyword, mainPeruAsinList.ToArray());
        writePeruAsinInformations(writer, commonNotifyItem.Keyword, commonNotifyPeruAsinList.ToArray());


        writer.WriteEndElement();
      }

      return true;
    }

    public static bool SideChileListHandler(XmlWriter writer, object paramList, string id) {
      var itemID = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      var item = ContentFileAccessLayer.GetItem(itemID);

      var commonNotifyID = ContentFileAccessLayer.GetCommonNotifyID(item.Keyword);
      var commonNotifyItem = ContentFileAccessLayer.GetItem(commonNotifyID);

      if((item.ChileDirectIDs.Count > 0 || item.ChileRepresentIDs.Count > 0 || item.ChileEmbeddedIDs.Count > 0) || (commonNotifyItem.ChileDirectIDs.Count > 0 || commonNotifyItem.ChileRepresentIDs.Count > 0 || commonNotifyItem.ChileEmbeddedIDs.Count > 0)) {
        // All six collections are merged in a fixed order, and Distinct keeps each code once at
        // its first position.
        var chiles = item.ChileRepresentIDs.OfType<string>().Concat(item.ChileEmbeddedIDs.OfType<string>()).Concat(item.ChileDirectIDs.OfType<string>()).Concat(commonNotifyItem.ChileRepresentIDs.OfType<string>()).Concat(commonNotifyItem.ChileEmbeddedIDs.OfType<string>()).Concat(commonNotifyItem.ChileDirectIDs.OfType<string>()).Distinct();
        var chileIds = chiles.Select(c => new ChileId() { ChileType = ChileTypes.AutoDetect, Id = c });
        // Every code is looked up with AutoDetect type under the requested item's keyword.
        var chileRecords = ChileManager.GetInfo(chileIds.ToArray(), item.Keyword);

        WriteLib.WriteChileInfo(writer, chileRecords);
      }

      return true;
    }

    public static bool AutoSidePeruListHandler(XmlWriter writer, object paramList, string id) {
      var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList, FullKeyword.NoKeyword);
      var item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList));

      // Same three-step keyword fallback as PageInfoHandler: query keyword, item keyword, root.
      if(keyword == FullKeyword.NoKeyword) {
        keyword = item.Keyword;
        if(keyword == FullKeyword.NoKeyword) {
          keyword = FullKeyword.RootKeyword;
        }
      }

      var sectionDef = SectionDefManager.GetSectionDef(keyword);

      // The block appears only when the associate ID, trimmed, is neither blank nor "*".
      if(sectionDef.PeruAssociateID.Trim().Length > 0 && sectionDef.PeruAssociateID.Trim() != "*") {
        writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", "AUTO-ADV");

        writer.WriteStartElement("body", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
        writer.WriteRaw("<script type=\"text/javascript\">amazon_ad_tag = \"");
        // The associate ID is written raw between the two script fragments.
        writer.WriteRaw(sectionDef.PeruAssociateID);
        writer.WriteRaw("\"; amazon_ad_width = \"120\"; amazon_ad_height = \"600\"; amazon_color_background = \"F0F0FF\";</script>");
        writer.WriteRaw("<script type='text/javascript' src='http://www.assoc-amazon.jp/s/ads.js'></script>");
        writer.WriteEndElement();
      }

      return true;
    }

    public static bool ContentNavigationHandler(XmlWriter writer, object paramList, string id) {
      // Uses ParseID rather than the about-keyword variant that the other item handlers use.
      var itemID = URIQueryParser.ParseID((NameValueCollection)paramList);
      var item = ContentFileAccessLayer.GetItem(itemID);

      writer.WriteStartElement("contentNavigation", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      // Passing the real item ID makes writeInterimKeyword add prev/next links at every level of
      // the item's keyword path.
      writeInterimKeyword(writer, item.Keyword, item.ItemID);
      writer.WriteEndElement();

      return true;
    }

    public static bool TrackbackListHandler(XmlWriter writer, object paramList, string id) {
      var itemID = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      var item = ContentFileAccessLayer.GetItem(itemID);

      // Dummy items produce no output.
      if(item.IsDummyItem()) {
        return true;
      }

      TrackBackRecord[] records = TrackBackRecordManager.GetRecords(item.ItemID);

      // No records means no trackBackList element at all.
      if(records.Length != 0) {
        writer.WriteStartElement("trackBackList", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

        for(int i = 0; i < records.Length; ++i) {
          writer.WriteStartElement("item", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
          TrackBackRecord record = records[i];

          writer.WriteDateString(record.RecievedDateTime);

          writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", record.Title);

          writer.WriteElementString("from", "http://www.sellavio.co.jp/xmlns/modulaf/interim", record.SiteName);

          writer.WriteElementString("digest", "http://www.sellavio.co.jp/xmlns/modulaf/interim", record.Excerpt);

          writer.WriteElementString("uri", "http://www.sellavio.co.jp/xmlns/modulaf/interim", record.Url);

          writer.WriteEndElement();
        }

        writer.WriteEndElement();
      }

      return true;
    }

    public static bool TrackbackUriHandler(XmlWriter writer, object paramList, string id) {
      var itemID = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      var item = ContentFileAccessLayer.GetItem(itemID);

      // Dummy items produce no output.
      if(item.IsDummyItem()) {
        return true;
      }

      // <title>...
      writer.WriteStartElement("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      // Title and URI are expressed as empty wordref elements; only the content ID carries data
      // here.
      writer.WriteElementString("trackBackUriForThisContent", "http://www.sellavio.co.jp/xmlns/modulaf/wordref", "");
      writer.WriteEndElement();
      writer.WriteElementString("contentID", "http://www.sellavio.co.jp/xmlns/modulaf/interim", item.ItemID.ID);

      // <trackBackURI>...
      writer.WriteStartElement("trackBackURI", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      // <item>...
      writer.WriteStartElement("item", "http://www.sellavio.co.jp/xmlns/modulaf/interim");

      // <trackBackURI>...
      writer.WriteElementString("trackBackURI", "http://www.sellavio.co.jp/xmlns/modulaf/wordref", "");

      writer.WriteEndElement();

      writer.WriteEndElement();

      return true;
    }

    public static bool AdsByGoogleHandler(XmlWriter writer, object paramList, string id) {
      ItemID itemID = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      Item item = ContentFileAccessLayer.GetItem(itemID);

      FullKeyword keyword = item.Keyword;

      // For a dummy item the keyword comes from the query parameters instead of the item.
      if(item.IsDummyItem()) {
        keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList);
      }

      var sectionDef = SectionDefManager.GetSectionDef(keyword);

      // Checked without trimming, unlike the associate ID checks, so an ID of only spaces still
      // enables the block.
      if(sectionDef.GoogleAdSenseID.Length > 0 && sectionDef.GoogleAdSenseID != "*") {
        writer.WriteStartElement("adsByGoogle", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
        writer.WriteElementString("adsByGoogleId", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.GoogleAdSenseID);
        writer.WriteElementString("adsByGoogleSlot", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.GoogleAdSenseSlot);

        writer.WriteEndElement();
      }

      return true;
    }

    public static bool GoogleSearchHeaderHandler(XmlWriter writer, object paramList, string id) {
      var itemId = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      var item = ContentFileAccessLayer.GetItem(itemId);

      FullKeyword keyword = item.Keyword;

      // For a dummy item the keyword comes from the query parameters instead of the item.
      if(item.IsDummyItem()) {
        keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList);
      }

      var sectionDef = SectionDefManager.GetSectionDef(keyword);

      if(sectionDef.GoogleAdSenseID.Length > 0 && sectionDef.GoogleAdSenseID != "*") {
        writer.WriteStartElement("adsByGoogleSearch", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
        writer.WriteElementString("adsByGoogleId", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.GoogleAdSenseID);
        writer.WriteElementString("adsByGoogleSlot", "http://www.sellavio.co.jp/xmlns/modulaf/interim", sectionDef.GoogleAdSenseSlot);

        // The host is taken from the HTTP_HOST request parameter.
        writer.WriteElementString("host", "http://www.sellavio.co.jp/xmlns/modulaf/interim", ((NameValueCollection)paramList)["HTTP_HOST"]);

        writer.WriteEndElement();
      }

      return true;
    }

    public static bool CommonNotifyHandler(XmlWriter writer, object paramList, string id) {
      var itemId = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      var item = ContentFileAccessLayer.GetItem(itemId);

      // Walks from the item's keyword up through its parents and stops at NoKeyword or root, so
      // the root's own notice is never checked. For [A,B] it tries [A,B], then [A], and stops at
      // the root.
      for(FullKeyword keyword = item.Keyword; !(keyword.IsNoKeyword() || keyword.IsRootKeyword()); keyword = keyword.GetParentKeyword()) {
        var notifyID = ContentFileAccessLayer.GetCommonNotifyID(keyword);

        var notifyItem = ContentFileAccessLayer.GetItem(notifyID);
        // The first keyword that has a notice item wins, and only that one is rendered.
        if(!notifyItem.ItemID.IsNoItem()) {
          return contentMainCommon(writer, notifyItem, DateTime.Today);
        }
      }

      return true;
    }

    public static bool GamerTagHandler(XmlWriter writer, object paramList, string id)
    {
      var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList, FullKeyword.NoKeyword);
      var itemId = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      var item = ContentFileAccessLayer.GetItem(itemId);

      // Same three-step keyword fallback as PageInfoHandler.
      if (keyword == FullKeyword.NoKeyword) {
        keyword = item.Keyword;
        if (keyword == FullKeyword.NoKeyword) {
          keyword = FullKeyword.RootKeyword;
        }
      }

      var sectionDef = SectionDefManager.GetSectionDef(keyword);

      // An empty tag or "*" writes nothing.
      if (sectionDef.GamerTag.Length == 0 || sectionDef.GamerTag=="*") {
        return true;
      }

      writer.WriteStartElement("gamerTag", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      // Only spaces are escaped, each becoming %20; no other character is encoded.
      writer.WriteAttributeString("name", sectionDef.GamerTag.Replace(" ","%20"));
      writer.WriteEndElement();

      return true;
    }


    public static bool SendMessageToAuthorHandler(XmlWriter writer, object paramList, string id) {
      var itemId = URIQueryParser.ParseIDIncludingAboutKeywordID((NameValueCollection)paramList);
      var item = ContentFileAccessLayer.GetItem(itemId);
      var sectionDef = SectionDefManager.GetSectionDef(item.Keyword);

      // Title and paragraphs name the administrator of the item's keyword section.
      writer.WriteStartElement("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteString("このコンテンツを書いた");
      writer.WriteString(sectionDef.AdminstratorName);
      writer.WriteString("へメッセージを送る");
      writer.WriteEndElement();

      writer.WriteStartElement("body", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      {
        writer.WriteStartElement("p", "http://www.w3.org/1999/xhtml");
        writer.WriteString("[");
        writer.WriteStartElement("a", "http://www.w3.org/1999/xhtml");
        // The form link carries the ID as parsed from the query.
        writer.WriteAttributeString("href", "toauthor.aspx?id=" + itemId.ID);
        writer.WriteString("メッセージ送信フォームを利用する");
        writer.WriteEndElement();
        writer.WriteString("]");
        writer.WriteEndElement();

        writer.WriteStartElement("p", "http://www.w3.org/1999/xhtml");
        writer.WriteString("メッセージ送信フォームを利用することで、");
        writer.WriteString(sectionDef.AdminstratorName);
        writer.WriteString("に対してメッセージを送ることができます。");
        writer.WriteEndElement();

        writer.WriteStartElement("p", "http://www.w3.org/1999/xhtml");
        writer.WriteString("この機能は、100%確実に");
        writer.WriteString(sectionDef.AdminstratorName);
        writer.WriteString("へメッセージを伝達するものではなく、また、確実に");
        writer.WriteString(sectionDef.AdminstratorName);
        writer.WriteString("よりの返事を得られるものではないことにご注意ください。");
        writer.WriteEndElement();
      }
      writer.WriteEndElement();

      return true;
    }

    public static bool CycleUIRequestHandler(XmlWriter writer, object paramList, string id) {
      // An empty marker element with no content.
      writer.WriteStartElement("cycleUI", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      writer.WriteEndElement();

      return true;
    }

    public static bool RecentyBooksListHandler(XmlWriter writer, object paramList, string id) {
      var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList, FullKeyword.RootKeyword);
      var year = DateTime.Now.Year;
      var query = BookInfo.GetInfos(keyword, year);

      // When the current year has fewer than ten entries, last year's are appended. With seven
      // this year and eight last year, fifteen are sorted descending and the top ten are kept.
      if (query.Count() < 10) {
        query = query.Concat(BookInfo.GetInfos(keyword, year - 1));
      }
      // ToArray fixes the result, so the later Count and the loop do not query BookInfo again.
      query = query.OrderByDescending(c=>c).Take(10).ToArray();
      if (query.Count()==0) {
        return true;
      }

      var sectionDef = SectionDefManager.GetSectionDef(keyword);
      // Without a usable associate ID nothing is written, even when books exist.
      if (string.IsNullOrWhiteSpace(sectionDef.PeruAssociateID) || sectionDef.PeruAssociateID == "*") {
        return true;
      }

      writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", "最近入手した本の一覧");

      writer.WriteStartElement("body", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      {
        writer.WriteStartElement("ul", "http://www.w3.org/1999/xhtml");
        foreach (var pair in query) {
          var info = BookInfo.Load(keyword, pair);
          var item = MagSiteLib.WriteLib.peruAsinItemCache.GetAsinItem(info.Asin, System.DateTime.Now, sectionDef, sectionDef.PeruAssociateID);
          // Entries whose cached lookup reports an error are skipped, so fewer than ten lines may
          // be listed.
          if (item.IsError) continue;

          writer.WriteStartElement("li", "http://www.w3.org/1999/xhtml");
          writer.WriteStartElement("a", "http://www.w3.org/1999/xhtml");
          var detailPageURLs = item.PeruDocument.GetElementsByTagName("DetailPageURL", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");
          var titles = item.PeruDocument.GetElementsByTagName("Title", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");
          // Assumes that a document without errors has at least one DetailPageURL and one Title.
          writer.WriteAttributeString("href", detailPageURLs[0].InnerText);
          writer.WriteString(titles[0].InnerText);
          // A non-blank comment is appended in parentheses after the title.
          if(!string.IsNullOrWhiteSpace(info.Comment)){
            writer.WriteString(" (");
            writer.WriteString(info.Comment);
            writer.WriteString(")");
          }

          writer.WriteEndElement();
          writer.WriteEndElement();
        }

        writer.WriteEndElement();
      }
      writer.WriteEndElement();

      return true;
    }

    public static bool GetPeruListMainHandler(XmlWriter writer, object paramList, string id) {
      var keyword = URIQueryParser.ParseKeyword((NameValueCollection)paramList, FullKeyword.RootKeyword);
      var year = DateTime.Now.Year;

      // The year parameter, when present, replaces the current year.
      if (((NameValueCollection)paramList)["year"] != null) {
        int.TryParse(((NameValueCollection)paramList)["year"], out year);
      }
      // Entries are ordered descending.
      var query = BookInfo.GetInfos(keyword, year).OrderByDescending(c => c);

      var sectionDef = SectionDefManager.GetSectionDef(keyword);
      if (string.IsNullOrWhiteSpace(sectionDef.PeruAssociateID) || sectionDef.PeruAssociateID == "*")
      {
        return true;
      }

      writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", year+"年度の入手一覧");

      writer.WriteStartElement("body", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      {
        writer.WriteStartElement("p");
        writer.WriteString("[");
        writer.WriteStartElement("a");
        // The link to the previous year is written on every call, whether or not that year has
        // entries.
        writer.WriteAttributeString("href", "GetList.modf?s=" + sectionDef.ShortKeyword+"&year="+(year-1));
        writer.WriteString(year-1+"年度を見る");
        writer.WriteEndElement();
        writer.WriteString("]");
        writer.WriteEndElement();


        writer.WriteStartElement("ul", "http://www.w3.org/1999/xhtml");
        foreach (var pair in query)
        {
          var info = BookInfo.Load(keyword, pair);
          var item = MagSiteLib.WriteLib.peruAsinItemCache.GetAsinItem(info.Asin, System.DateTime.Now, sectionDef, sectionDef.PeruAssociateID);
          // Entries whose lookup reports an error are skipped.
          if (item.IsError) continue;

          writer.WriteStartElement("li", "http://www.w3.org/1999/xhtml");
          writer.WriteStartElement("a", "http://www.w3.org/1999/xhtml");
          var detailPageURLs = item.PeruDocument.GetElementsByTagName("DetailPageURL", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");
          var titles = item.PeruDocument.GetElementsByTagName("Title", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");
          writer.WriteAttributeString("href", detailPageURLs[0].InnerText);
          writer.WriteString(titles[0].InnerText);
          if (!string.IsNullOrWhiteSpace(info.Comment))
          {
            writer.WriteString(" (");
            writer.WriteString(info.Comment);
            writer.WriteString(")");
          }

          writer.WriteEndElement();
          writer.WriteEndElement();
        }

        writer.WriteEndElement();
      }
      writer.WriteEndElement();

      return true;
    }

    public static bool FacebookLikeHandler(XmlWriter writer, object paramList, string id)
    {
      writer.WriteElementString("title", "http://www.sellavio.co.jp/xmlns/modulaf/interim", "Facebook");

      writer.WriteStartElement("body", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
      {
        writer.WriteStartElement("iframe", "http://www.w3.org/1999/xhtml");

        // The current page URL from MyGetUrl is encoded with UrlEncodeUnicode, which writes
        // non-ASCII characters as %uXXXX sequences, before it is placed in the like-button iframe
        // source.
        var url = MagSiteLibUtil.MyGetUrl((NameValueCollection)paramList);
        var src = System.String.Format("http://www.facebook.com/plugins/like.php?href={0}", System.Web.HttpUtility.UrlEncodeUnicode(url));
        writer.WriteAttributeString("src", src);

        writer.WriteAttributeString("scrolling", "no");
        writer.WriteAttributeString("frameborder", "0");
        writer.WriteAttributeString("style", "border:none; width:100%; height:80px; background-color: white;");

        writer.WriteEndElement();
      }
      writer.WriteEndElement();

      return true;
    }

  }
}
