/*
 * Result row that ChileManager fills, one per requested ID, from whichever source answered.
 */
namespace MagSiteLib
{
	public class ChileRecord
	{
		public ChileId IdType;
		public string PurchaseUri;
		public string ImageUri;
		public string title;
		public string price1;
		public string price2;
		public string price3;
		public string InformationFrom;
	}
}
