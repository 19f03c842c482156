/*
 * Fetches book records from the openBD API with one GET request for all ISBNs joined by commas,
 * and deserializes the JSON array into OpenBDRecord objects; only summary's isbn, title and cover
 * are mapped.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace MagSiteLib
{
	/// <summary>
	/// openBDの書誌情報1件(使う所だけ)
	/// </summary>
	public class OpenBDRecord
	{
		public class Summary
		{
			public string isbn;
			public string title;
			public string cover;
		}

		public Summary summary;
	}

	/// <summary>
	/// openBDのAPI(get?isbn=a,b,...)に問い合わせる。アドレスはappSettingsのopenBDBaseAddress。
	/// </summary>
	public static class OpenBD
	{
		private const string defaultBaseAddress = "https://api.openbd.jp/v1/";

		/// <summary>
		/// キーの順に1件ずつ。無いISBNはnull。
		/// </summary>
		public static OpenBDRecord[] Query(IEnumerable<string> isbn13s)
		{
			string[] keys = isbn13s.ToArray();
			// An empty input returns without any request.
			if (keys.Length == 0) return new OpenBDRecord[0];
			// "get" is appended directly, so a configured address must end with '/'. The default
			// applies when the appSettings key is absent.
			string baseAddress = ConfigurationManager.AppSettings["openBDBaseAddress"] ?? defaultBaseAddress;
			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				string json = wc.DownloadString(baseAddress + "get?isbn=" + string.Join(",", keys));
				return new JavaScriptSerializer().Deserialize<OpenBDRecord[]>(json);
			}
		}
	}
}
