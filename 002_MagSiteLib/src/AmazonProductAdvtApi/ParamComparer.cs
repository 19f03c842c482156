/*
 * Orders parameter names by ordinal character code, so culture rules play no part and uppercase
 * sorts before lowercase.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace AmazonProductAdvtApi {
	/// <summary>
	/// パラメータ名を序数比較する
	/// </summary>
	class ParamComparer : IComparer<string> {
		public int Compare(string p1, string p2) {
			return string.CompareOrdinal(p1, p2);
		}
	}
}
