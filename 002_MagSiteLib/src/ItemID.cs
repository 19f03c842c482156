/*
 * Wraps a content ID held as 14-digit yyyyMMddHHmmss text and classifies it by the year that text
 * parses to: 1, 2, 3, 4 through 4999, or 5002 and up. Every query re-parses the string, so text
 * that does not parse counts as NoItem, and every other Is test returns false for it.
 * ToDuplicatedDraftItemID and ToNormalItemID shift an ID by 5000 years in either direction.
 * Ordering and equality both work on the raw string, so two IDs are equal only when their text
 * matches exactly.
 */
using System;
using System.Globalization;

namespace MagSiteLib
{
	/// <summary>
	/// コンテンツのID。文字列表現は yyyyMMddHHmmss。
	/// 年2はキーワードについて、年3は共通のお知らせ、年1は作成中のドラフト、
	/// 公開コンテンツの年に5000を足したものはその複製ドラフトを表す。
	/// </summary>
	public struct ItemID : IComparable, IComparable<ItemID>
	{
		private const string format = "yyyyMMddHHmmss";
		private const int duplicatedDraftYearOffset = 5000;

		public readonly string ID;

		/// <summary>
		/// Month 00 cannot parse, so this value fails IsValidIDFormat and IsNoItem returns true for
		/// it.
		/// </summary>
		public static readonly ItemID NoItem = new ItemID("00000000000000");

		public ItemID(string id)
		{
			ID = id;
		}

		public ItemID(DateTime dt)
		{
			ID = dt.ToString(format, CultureInfo.InvariantCulture);
		}

		public static bool IsValidIDFormat(string s)
		{
			DateTime dt;
			return s != null && s.Length == 14
				&& DateTime.TryParseExact(s, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
		}

		/// <summary>
		/// n番目の作成中ドラフトのID。0001年1月1日0時0分0秒からn秒後。
		/// </summary>
		public static ItemID CreateDraftItemID(int draftNumber)
		{
			// For example, draftNumber 90 gives 0001-01-01 00:01:30, text 00010101000130. The
			// result stays in year 1 only below 31,536,000 seconds (365 days), and a negative
			// number throws in AddSeconds.
			return new ItemID(new DateTime(1, 1, 1).AddSeconds(draftNumber));
		}

		/// <summary>
		/// IDの日時。形式が正しくなければ DateTime.MinValue。
		/// </summary>
		public DateTime GetDateTime()
		{
			// Invalid text gives MinValue, which is in year 1. The !IsNoItem() guards in the tests
			// below keep such an ID from passing as a year-1 draft.
			if (!IsValidIDFormat(ID)) return DateTime.MinValue;
			return DateTime.ParseExact(ID, format, CultureInfo.InvariantCulture);
		}

		public DateTime GetDateOnly()
		{
			return GetDateTime().Date;
		}

		private int year { get { return GetDateTime().Year; } }

		public bool IsNoItem()
		{
			return !IsValidIDFormat(ID);
		}

		public bool IsUnderConstructionDraftItemID()
		{
			return !IsNoItem() && year == 1;
		}

		public bool IsDuplicatedDraftItemID()
		{
			// Years 5000 and 5001 are valid but satisfy none of the draft, keyword, notice or
			// normal tests.
			return !IsNoItem() && year >= duplicatedDraftYearOffset + 2;
		}

		public bool IsDraftItemID()
		{
			return IsUnderConstructionDraftItemID() || IsDuplicatedDraftItemID();
		}

		public bool IsAboutKeywordItemID()
		{
			return !IsNoItem() && year == 2;
		}

		public bool IsCommonNoticeItemID()
		{
			return !IsNoItem() && year == 3;
		}

		public bool IsNormalItemID()
		{
			return !IsNoItem() && year > 3 && year < duplicatedDraftYearOffset;
		}

		public ItemID ToDuplicatedDraftItemID()
		{
			// AddYears keeps month and day but turns 29 February into 28 February when the target
			// year is not a leap year. It throws when the result would pass year 9999, so a year
			// above 4999 cannot be shifted again.
			return new ItemID(GetDateTime().AddYears(duplicatedDraftYearOffset));
		}

		public ItemID ToNormalItemID()
		{
			// For any ID below year 5001, AddYears(-5000) falls before year 1 and throws
			// ArgumentOutOfRangeException.
			return new ItemID(GetDateTime().AddYears(-duplicatedDraftYearOffset));
		}

		public override string ToString()
		{
			return ID;
		}

		public int CompareTo(ItemID other)
		{
			// Valid IDs are digit strings of equal length, so ordinal comparison puts them in date
			// order.
			return String.CompareOrdinal(ID, other.ID);
		}

		public int CompareTo(object obj)
		{
			// Unboxing throws for null and for any object that is not an ItemID.
			return CompareTo((ItemID)obj);
		}

		public override bool Equals(object obj)
		{
			return obj is ItemID && ((ItemID)obj).ID == ID;
		}

		public override int GetHashCode()
		{
			return ID == null ? 0 : ID.GetHashCode();
		}

		public static bool operator ==(ItemID a, ItemID b)
		{
			return a.ID == b.ID;
		}

		public static bool operator !=(ItemID a, ItemID b)
		{
			return a.ID != b.ID;
		}
	}
}
