/*
 * Body formats. Aliases share one value, so any alias name parses back to that value.
 */
namespace MagSiteLib
{
	/// <summary>
	/// 本文の種類。同じ種類の別名は同じ値を持つ。
	/// </summary>
	public enum EBodyType
	{
		NOTSPECIFIED = 0,
		PlaneText = 1,
		PLANE_TEXT = PlaneText,
		Pln = PlaneText,
		MagML = 2,
		MAG_ML = MagML,
		XML = 3,
		XhtmlByText = 4,
		Stx = XhtmlByText,
		Xhtml10StrictFragment = 5,
		ModulaF = 6,
	}
}
