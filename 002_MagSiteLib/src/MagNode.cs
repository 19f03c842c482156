using System;
using System.Linq;

namespace MagSiteLib
{
	/// <summary>
	/// MagNode の概要の説明
	/// </summary>
	public class MagNode
	{
		public readonly EMagNodeType	Type;
		public readonly MagNode[]		Children;
		public readonly string			Value;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="type">このノードの型情報</param>
		/// <param name="children">下位ノード情報</param>
		public MagNode(EMagNodeType type, System.Collections.ArrayList children, string nodeValue)
		{
			this.Type		= type;
			// Copies the list into a new array, so later changes to the list don't affect the
			// node. A non-MagNode element throws InvalidCastException.
			this.Children	= (MagNode[])children.ToArray(typeof(MagNode));
			this.Value		= nodeValue;
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="type">このノードの型情報</param>
		/// <param name="children">下位ノード情報</param>
		public MagNode(EMagNodeType type, System.Collections.ArrayList children) : this(type, children, String.Empty)
		{
		}
	}
}
