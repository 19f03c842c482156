/*
 * Represents a hierarchical keyword as an array of segments plus a cached encoded string.
 * Equality, hashing, ordering and the string form all use that encoded string, so two instances
 * with the same segments act as one key.
 */
using System;
using System.Linq;

namespace MagSiteLib
{
	/// <summary>
	/// 階層キーワード。上位から順に並んだキーワードの列。
	/// RootKeywordは1段、NoKeywordは0段でRootの親。
	/// 文字列表現(EncodedKeyword)は各段をKeywordFileNameEncoderで符号化して'~'でつないだもので、
	/// ファイル名の中にもそのまま使える。
	/// </summary>
	public class FullKeyword : IComparable
	{
		private const char separator = '~';

		public static readonly FullKeyword NoKeyword = new FullKeyword(new string[0]);
		public static readonly FullKeyword RootKeyword = new FullKeyword(new string[] { "▲" });

		private readonly string[] keywords;
		private readonly string encoded;

		public FullKeyword(string[] keywords)
		{
			// The array is cloned, so later changes by the caller cannot alter this keyword.
			this.keywords = (string[])keywords.Clone();
			encoded = String.Join(separator.ToString(), keywords.Select(c => KeywordFileNameEncoder.Encode(c)).ToArray());
		}

		/// <summary>
		/// Null or empty text yields zero segments, which equals NoKeyword. Splitting relies on
		/// encoded segments never containing '~'.
		/// </summary>
		public FullKeyword(string encodedKeyword)
			: this(encodedKeyword == null || encodedKeyword.Length == 0 ? new string[0]
				: encodedKeyword.Split(separator).Select(c => KeywordFileNameEncoder.Decode(c)).ToArray())
		{
		}

		public string[] Keywords { get { return (string[])keywords.Clone(); } }

		public string EncodedKeyword { get { return encoded; } }

		public bool IsNoKeyword()
		{
			return this == NoKeyword;
		}

		public bool IsRootKeyword()
		{
			return this == RootKeyword;
		}

		public FullKeyword GetParentKeyword()
		{
			// NoKeyword is its own parent; [▲, A] gives [▲], and [▲] gives NoKeyword.
			if (keywords.Length == 0) return NoKeyword;
			return new FullKeyword(keywords.Take(keywords.Length - 1).ToArray());
		}

		/// <summary>
		/// otherがこのキーワードより下にあればtrue。
		/// </summary>
		public bool IsSubKeyword(FullKeyword other)
		{
			// Only strictly deeper keywords count: for this [▲, A], other [▲, A, B] is true and
			// [▲, A] itself is false.
			return other.keywords.Length > keywords.Length
				&& keywords.SequenceEqual(other.keywords.Take(keywords.Length));
		}

		public int CompareTo(object obj)
		{
			// Orders by ordinal comparison of the encoded strings; an argument that is not a
			// FullKeyword fails the cast.
			return String.CompareOrdinal(encoded, ((FullKeyword)obj).encoded);
		}

		public override string ToString()
		{
			return encoded;
		}

		public override bool Equals(object obj)
		{
			FullKeyword other = obj as FullKeyword;
			return (object)other != null && other.encoded == encoded;
		}

		public override int GetHashCode()
		{
			return encoded.GetHashCode();
		}

		public static bool operator ==(FullKeyword a, FullKeyword b)
		{
			// Handles a null left side before calling Equals.
			if ((object)a == null) return (object)b == null;
			return a.Equals(b);
		}

		public static bool operator !=(FullKeyword a, FullKeyword b)
		{
			return !(a == b);
		}
	}
}
