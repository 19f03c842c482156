using System;

namespace MagSiteLib {
	/// <summary>
	/// 点数と対象対の2要素を表す構造体
	/// </summary>
	public class PointTargetPair : IComparable {
		/// <summary>
		/// 点数
		/// </summary>
		public long Count;

		/// <summary>
		/// 対象
		/// </summary>
		public readonly object Target;

		/// <summary>
		/// 陰性対象（削除しなければならない対象を示す点数謹製の対象）であるか？
		/// </summary>
		public bool IsNonTaregt() {
			// A negative Count marks a target that must be removed.
			return Count < 0;
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="count">点数</param>
		/// <param name="target">対象</param>
		public PointTargetPair(long count, object target) {
			Count = count;
			Target = target;
		}

		/// <summary>
		/// 大小比較(IComparable::CompareTo)
		/// </summary>
		public int CompareTo(object obj) {
			// Only Count is compared and Target is ignored, so pairs with equal Count compare as
			// 0. The cast throws InvalidCastException for any other type.
			long diff = Count - ((PointTargetPair)obj).Count;

			if( diff < 0) {
				return -1;
			} else if (diff == 0) {
				return 0;
			}

			return 1;
		}
	}
}
