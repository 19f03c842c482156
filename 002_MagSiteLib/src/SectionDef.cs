/*
 * Wraps the raw values of one section definition and resolves each empty setting by asking
 * SectionDefManager for the parent keyword's definition, so a lookup walks up the keyword chain
 * until some level has a value. The walk stops at NoKeyword, which answers with its own value or,
 * if that is empty too, with an empty string, PlaneText or 0. SectionDefManager.Reset fills
 * NoKeyword from a hard-coded default, so most unset settings end with those values. Every parent
 * on the way must be registered in SectionDefManager, otherwise GetSectionDef throws from inside
 * the getter. ShortKeyword and HideHyosi are read without inheritance, and Update and
 * GetRawSectionDef work on the raw values only.
 */
using System;
using System.Xml.Schema;

namespace MagSiteLib
{
	/// <summary>
	/// セクション定義ファイルに書かれている内容を取り出すクラスです。
	/// 指定されていない欄は、ケツに当たるキーワードインスタンスから
	/// リレーAPIを使って取り出して、自らのものとして返します。
	/// また必須情報が無い場合、必要に応じて例外を投げます。
	/// </summary>
	public class SectionDef
	{

		/// <summary>
		/// このインスタンスが表現するキーワード
		/// </summary>
		public FullKeyword keyword;

		/// <summary>
		/// 実質の本体です。
		/// </summary>
		private RawSectionDef def;

		/// <summary>
		/// Titleを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string Title
		{
			// An empty string counts as unset. If this section and its parent both leave the title
			// empty but the grandparent sets one, the getter recurses twice and returns the
			// grandparent's title; if no level sets it, NoKeyword's title is the result.
			get
			{
				if (def.Title.Length == 0)
				{
					// NoKeyword ends the chain, so the recursion never asks for a parent of
					// NoKeyword.
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).Title;
				}
				return def.Title;
			}
		}

		/// <summary>
		/// HeadTextTypeを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public EBodyType HeadTextType
		{
			get
			{
				// Inheritance of the type is decided by HeadText, not by the stored type: a
				// section with empty head text takes the parent's type together with the parent's
				// text, whatever type it stores itself.
				if (def.HeadText.Length == 0)
				{
					if (keyword.IsNoKeyword()) return EBodyType.PlaneText;
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).HeadTextType;
				}
				return def.HeadTextType;
			}
		}

		/// <summary>
		/// HeadTextを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string HeadText
		{
			get
			{
				if (def.HeadText.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).HeadText;
				}
				return def.HeadText;
			}
		}

		/// <summary>
		/// FootTextTypeを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public EBodyType FootTextType
		{
			get
			{
				// Same rule as HeadTextType, so type and text come from the same level, except at
				// NoKeyword where an empty text pairs with PlaneText.
				if (def.FootText.Length == 0)
				{
					if (keyword.IsNoKeyword()) return EBodyType.PlaneText;
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).FootTextType;
				}
				return def.FootTextType;
			}
		}

		/// <summary>
		/// FootTextを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string FootText
		{
			get
			{
				if (def.FootText.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).FootText;
				}
				return def.FootText;
			}
		}

		/// <summary>
		/// SystemMessageTitleを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string SystemMessageTitle
		{
			get
			{
				if (def.SystemMessageTitle.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).SystemMessageTitle;
				}
				return def.SystemMessageTitle;
			}
		}

		/// <summary>
		/// NewContentsTitleを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string NewContentsTitle
		{
			get
			{
				if (def.NewContentsTitle.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).NewContentsTitle;
				}
				return def.NewContentsTitle;
			}
		}

		/// <summary>
		/// TopContentsTitleを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string TopContentsTitle
		{
			get
			{
				if (def.TopContentsTitle.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).TopContentsTitle;
				}
				return def.TopContentsTitle;
			}
		}

		/// <summary>
		/// TopKeywordsTitleを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string TopKeywordsTitle
		{
			get
			{
				if (def.TopKeywordsTitle.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).TopKeywordsTitle;
				}
				return def.TopKeywordsTitle;
			}
		}

		/// <summary>
		/// ChildKeywordsTitleを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string ChildKeywordsTitle
		{
			get
			{
				if (def.ChildKeywordsTitle.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).ChildKeywordsTitle;
				}
				return def.ChildKeywordsTitle;
			}
		}

		/// <summary>
		/// ContentsListTitleを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string ContentsListTitle
		{
			get
			{
				if (def.ContentsListTitle.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).ContentsListTitle;
				}
				return def.ContentsListTitle;
			}
		}

		/// <summary>
		/// LinkTitleを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string LinkTitle
		{
			get
			{
				if (def.LinkTitle.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).LinkTitle;
				}
				return def.LinkTitle;
			}
		}

		/// <summary>
		/// AdminstratorNameを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string AdminstratorName
		{
			get
			{
				if (def.AdminstratorName.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).AdminstratorName;
				}
				return def.AdminstratorName;
			}
		}

		/// <summary>
		/// AdminstratorMailAddressを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string AdminstratorMailAddress
		{
			get
			{
				if (def.AdminstratorMailAddress.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).AdminstratorMailAddress;
				}
				return def.AdminstratorMailAddress;
			}
		}

		/// <summary>
		/// AutoReportMailAddressを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string AutoReportMailAddress
		{
			get
			{
				if (def.AutoReportMailAddress.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).AutoReportMailAddress;
				}
				return def.AutoReportMailAddress;
			}
		}

		/// <summary>
		/// TitlePictureURIを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string TitlePictureURI
		{
			get
			{
				if (def.TitlePictureURI.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).TitlePictureURI;
				}
				return def.TitlePictureURI;
			}
		}

		/// <summary>
		/// StyleSheetURIを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string StyleSheetURI
		{
			get
			{
				if (def.StyleSheetURI.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).StyleSheetURI;
				}
				return def.StyleSheetURI;
			}
		}

		/// <summary>
		/// SmtpServerHostNameを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string SmtpServerHostName
		{
			get
			{
				if (def.SmtpServerHostName.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).SmtpServerHostName;
				}
				return def.SmtpServerHostName;
			}
		}

		/// <summary>
		/// SmtpServerPortNumberを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public int SmtpServerPortNumber
		{
			get
			{
				// Only an empty string inherits. A non-empty value is parsed with no fallback:
				// "25" gives 25, while text that does not parse leaves TryParse's out value at 0,
				// and 0 is returned instead of the parent's port.
				if (def.SmtpServerPortNumber.Length == 0)
				{
					if (keyword.IsNoKeyword()) return 0;
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).SmtpServerPortNumber;
				}
				int smtpServerPortNumberOfInt;
				Int32.TryParse(def.SmtpServerPortNumber,out smtpServerPortNumberOfInt);
				return smtpServerPortNumberOfInt;
			}
		}

		/// <summary>
		/// SmtpServerUserIdを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string SmtpServerUserId
		{
			get
			{
				if (def.SmtpServerUserId.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).SmtpServerUserId;
				}
				return def.SmtpServerUserId;
			}
		}

		/// <summary>
		/// SmtpServerUserPasswordを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string SmtpServerUserPassword
		{
			get
			{
				if (def.SmtpServerUserPassword.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).SmtpServerUserPassword;
				}
				// Inherited like any other string, so a password set on one section is returned
				// for every descendant that leaves its own entry empty.
				return def.SmtpServerUserPassword;
			}
		}

		/// <summary>
		/// PopServerHostNameを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string PopServerHostName
		{
			get
			{
				if (def.PopServerHostName.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).PopServerHostName;
				}
				return def.PopServerHostName;
			}
		}

		/// <summary>
		/// PopServerPortNumberを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public int PopServerPortNumber
		{
			get
			{
				if (def.PopServerPortNumber.Length == 0)
				{
					if (keyword.IsNoKeyword()) return 0;
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).PopServerPortNumber;
				}
				// Parsed the same way as SmtpServerPortNumber, so an unparsable entry yields 0
				// rather than the inherited port.
				int popServerPortNumberOfInt;
				Int32.TryParse(def.PopServerPortNumber, out popServerPortNumberOfInt);
				return popServerPortNumberOfInt;
			}
		}

		/// <summary>
		/// PopServerUserIdを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string PopServerUserId
		{
			get
			{
				if (def.PopServerUserId.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).PopServerUserId;
				}
				return def.PopServerUserId;
			}
		}

		/// <summary>
		/// PopServerUserPasswordを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string PopServerUserPassword
		{
			get
			{
				if (def.PopServerUserPassword.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).PopServerUserPassword;
				}
				return def.PopServerUserPassword;
			}
		}

		/// <summary>
		/// ShortKeywordを返します。
		/// </summary>
		public string ShortKeyword
		{
			get
			{
				// Not inherited: an empty short keyword stays empty, and ShortKeywordFinder.Append
				// stores nothing for an empty string.
				return def.ShortKeyword;
			}
		}

		/// <summary>
		/// Amazonアソシエイト IDを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string PeruAssociateID
		{
			get
			{
				if (def.PeruAssociateID.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).PeruAssociateID;
				}
				return def.PeruAssociateID;
			}
		}

		/// <summary>
		/// バリューコマースサイト IDを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string ValueCommerceSiteId
		{
			get
			{
				if (def.ValueCommerceSiteId.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).ValueCommerceSiteId;
				}
				return def.ValueCommerceSiteId;
			}
		}

		/// <summary>
		/// バリューコマーストークンを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string ValueCommerceToken
		{
			get
			{
				if (def.ValueCommerceToken.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).ValueCommerceToken;
				}
				return def.ValueCommerceToken;
			}
		}
		/// <summary>
		/// Google AdSenseアカウント IDを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string GoogleAdSenseID
		{
			get
			{
				if (def.GoogleAdSenseID.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).GoogleAdSenseID;
				}
				return def.GoogleAdSenseID;
			}
		}

		/// <summary>
		/// Google AdSense広告ユニットIDを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string GoogleAdSenseSlot
		{
			get
			{
				if (def.GoogleAdSenseSlot.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).GoogleAdSenseSlot;
				}
				return def.GoogleAdSenseSlot;
			}
		}

		/// <summary>
		/// GamerTagを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string GamerTag
		{
			get
			{
				if (def.GamerTag.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).GamerTag;
				}
				return def.GamerTag;
			}
		}

		/// <summary>
		/// GoogleMapsKeyを返します。指定されていなければ継承元のものを使います。
		/// </summary>
		public string GoogleMapsKey
		{
			get
			{
				if (def.GoogleMapsKey.Length == 0)
				{
					if (keyword.IsNoKeyword()) return "";
					return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).GoogleMapsKey;
				}
				return def.GoogleMapsKey;
			}
		}

		/// <summary>
		///表紙を使わないかを返します。NoKeywordでは常にfalseです。
		/// </summary>
		public bool HideHyosi
		{
			get
			{
				// Also not inherited: any other section returns only its own flag, never the
				// parent's.
				if (keyword.IsNoKeyword()) return false;
				return def.HideHyosi;
			}
		}

		/// <summary>
		/// 汎用権限文字列が指定した文字列か
		/// </summary>
		/// <param name="requestedID"></param>
		/// <returns></returns>
		public bool IsGeneralAuthrizationID(string requestedID)
		{
			// Each ID stored at this level is tested with Authorization.TestAccessPermission and
			// the first match returns true. With no match the parent is asked in turn, so an ID
			// granted at any level holds for all descendants, and false comes back only after
			// NoKeyword has been checked too.
			foreach (string a in def.GeneralAuthrizationIDs)
			{
				if (Authorization.TestAccessPermission(requestedID, a)) return true;
			}
			if (keyword.IsNoKeyword()) return false;

			// 継承
			return SectionDefManager.GetSectionDef(keyword.GetParentKeyword()).IsGeneralAuthrizationID(requestedID);
		}

		public void Update()
		{
			// Passes to the raw definition only; inherited values are looked up on every get and
			// are never stored in def, so they are not part of what is updated.
			def.Update();
		}

		/// <summary>
		/// 継承してしまう前の値でセクションデフを表現したインスタンスを返します。
		/// </summary>
		/// <returns></returns>
		public RawSectionDef GetRawSectionDef()
		{
			// Gives the values as stored, with unset entries still empty, for code that must tell
			// an own value from an inherited one.
			return def;
		}

		/// <summary>
		/// SectionDefManager.Reset uses the XML form for NoKeyword's hard-coded default; AddKeyword
		/// uses the keyword-only form.
		/// </summary>
		public SectionDef(string xmlDocument, FullKeyword keyword)
		{
			this.keyword = keyword;
			this.def = new RawSectionDef(xmlDocument, keyword);
		}

		public SectionDef(FullKeyword keyword)
		{
			this.keyword = keyword;
			this.def = new RawSectionDef(keyword);
		}
	}
}
