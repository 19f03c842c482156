using System;

namespace SimpleCharTestLib {
	/// <summary>
	/// Single character input count test
	/// </summary>
	public class SimpleCharTest {
		/// <summary>
		/// Check if this is an alphabet.
		/// </summary>
		/// <param name="ch">The character to check.</param>
		/// <returns>If it is an alphabet, true.</returns>
		public static bool IsAlpha(char ch) {
			// Only ASCII letters count; full-width or accented letters return false.
			return ('A' <= ch && ch <= 'Z') || ('a' <= ch && ch <= 'z');
		}

		/// <summary>
		/// Check if this is a number
		/// </summary>
		/// <param name="ch">The character to check.</param>
		/// <returns>If it is a number, true.</returns>
		public static bool IsDigit(char ch) {
			// Only ASCII 0 to 9 count; other Unicode digits return false.
			return '0' <= ch && ch <= '9';
		}

		/// <summary>
		/// Check if this is a character that can be used as an ID on the web.
		/// </summary>
		/// <param name="ch">The character to check.</param>
		/// <returns>If it is a valid character, true.</returns>
		public static bool IsAlphaOrDigit(char ch) {
			return IsAlpha(ch) || IsDigit(ch);
		}
	}
}
