/*
 * Immutable holder for one received TrackBack ping: the target content ID, the sender's fields,
 * its IP address and the time it was received. The blogName argument is stored as SiteName.
 */
using System;
using System.Net;

namespace MagSiteLib
{
	/// <summary>
	/// 受け取ったTrackBack ping 1件
	/// </summary>
	public class TrackBackRecord
	{
		public readonly ItemID ItemID;
		public readonly string Title;
		public readonly string Excerpt;
		public readonly string Url;
		public readonly string SiteName;
		public readonly IPAddress IpAddress;
		public readonly DateTime RecievedDateTime;

		public TrackBackRecord(ItemID itemID, string title, string excerpt, string url, string blogName, IPAddress ipAddress, DateTime receivedDateTime)
		{
			ItemID = itemID;
			Title = title;
			Excerpt = excerpt;
			Url = url;
			SiteName = blogName;
			IpAddress = ipAddress;
			RecievedDateTime = receivedDateTime;
		}
	}
}
