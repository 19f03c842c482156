using System;
using System.Xml;

namespace MagSiteLib
{
	public static class XmlWriterExtension
	{
		/// <summary>
		/// 日付を it:date 要素として yyyy年MM月dd日 の形で書く
		/// </summary>
		public static void WriteDateString(this XmlWriter writer, DateTime date)
		{
			writer.WriteElementString("date", "http://www.sellavio.co.jp/xmlns/modulaf/interim", date.ToString("yyyy年MM月dd日"));
		}
	}
}
