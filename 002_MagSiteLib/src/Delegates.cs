/*
 * Declares delegate types: two callbacks MagSiteLib uses to read ranking entries and fetch product
 * documents, and three the procedure framework uses to write pages and add response headers.
 */
using System.Xml;

namespace MagSiteLib
{
	/// <summary>
	/// ランキングファイルの文字列から対象を作る
	/// </summary>
	public delegate object FromString(string s);

	/// <summary>
	/// ASINの商品情報文書を取得する。失敗はnullまたは空の文書。
	/// </summary>
	public delegate XmlDocument GetPeruAsinDocument(SectionDef def, string peruAsinCode, string associateID);
}

namespace AWebProcedureFramework
{
	public delegate void WriteNotifyPage(System.IO.TextWriter writer, object optionalParameter);
	public delegate void WriteResultPage(System.IO.TextWriter writer, object optionalParameter);
	public delegate void AppendHttpResponseHeader(string name, string value);
}
