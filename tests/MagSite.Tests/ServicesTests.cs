/*
 * Tests that the product-API signer builds a correctly signed URL, and that ChileManager turns
 * auto-detected IDs into filled book and ValueCommerce records through the site that the "site"
 * collection shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using MagSiteLib;
using Xunit;

namespace MagSite.Tests
{
	public class SigningTests
	{
		[Fact]
		public void SignedUrlCarriesSortedParametersTimestampAndSignature()
		{
			var helper = new AmazonProductAdvtApi.SignedRequestHelper("AKID", "known-secret", "ecs.amazonaws.jp");
			// Keywords holds a space and a slash so that the percent-encoding of both can be
			// checked.
			string url = helper.Sign(new Dictionary<string, string> { { "Operation", "ItemLookup" }, { "ItemId", "4101010013" }, { "Keywords", "a b/c" } });

			Assert.StartsWith("http://ecs.amazonaws.jp/onca/xml?", url);
			string query = url.Substring(url.IndexOf('?') + 1);
			string signed = query.Substring(0, query.IndexOf("&Signature="));
			string[] names = signed.Split('&').Select(c => c.Split('=')[0]).ToArray();
			// Sign must add AWSAccessKeyId and Timestamp and order all names ordinally; everything
			// before &Signature= is the string that was signed.
			Assert.Equal(new[] { "AWSAccessKeyId", "ItemId", "Keywords", "Operation", "Timestamp" }, names);
			Assert.Contains("Keywords=a%20b%2Fc", signed);
			// In that order Timestamp is fifth, hence index 4.
			DateTime stamp = DateTime.Parse(HttpUtility.UrlDecode(signed.Split('&')[4].Split('=')[1])).ToUniversalTime();
			Assert.True(Math.Abs((DateTime.UtcNow - stamp).TotalMinutes) < 5);

			// 11 is the length of "&Signature="; what follows is the escaped Base64 signature.
			string signature = Uri.UnescapeDataString(query.Substring(query.IndexOf("&Signature=") + 11));
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("known-secret"))) {
				// Recomputes HMAC-SHA256 with the secret over method, host, path and canonical
				// query, joined by newlines.
				Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("GET\necs.amazonaws.jp\n/onca/xml\n" + signed))), signature);
			}
		}
	}

	[Collection("site")]
	public class ServiceStandInTests
	{
		private readonly SiteFixture site;
		public ServiceStandInTests(SiteFixture site) { this.site = site; }

		[Fact]
		public void ChileManagerSortsIdsAndFillsBooksFromOpenBD()
		{
			// The root section is given ValueCommerce credentials before the lookup.
			RawSectionDef raw = SectionDefManager.GetSectionDef(FullKeyword.RootKeyword).GetRawSectionDef();
			raw.ValueCommerceSiteId = "site1";
			raw.ValueCommerceToken = "token1";
			raw.Update();

			ChileRecord[] records = ChileManager.GetInfo(new[] {
				new ChileId { ChileType = ChileTypes.AutoDetect, Id = "4101010013" },
				new ChileId { ChileType = ChileTypes.AutoDetect, Id = "abcde,CD-0001" },
				new ChileId { ChileType = ChileTypes.AutoDetect, Id = "9784003101018" },
			}, FullKeyword.RootKeyword);

			// The 10-digit ISBN comes back in its 13-digit form, and the "abcde,CD-0001" ID is
			// detected as ValueCommerce with EcCode taken from the part before the comma.
			Assert.Equal(ChileTypes.Isbn, records[0].IdType.ChileType);
			Assert.Equal("9784101010014", records[0].IdType.Id);
			Assert.Equal("こころ", records[0].title);
			Assert.Contains("kinokuniya", records[0].PurchaseUri);
			Assert.Equal(ChileTypes.ValueCommerce, records[1].IdType.ChileType);
			Assert.Equal("abcde", records[1].IdType.EcCode);
			Assert.Equal("交響曲第9番", records[1].title);
			Assert.Equal("https://music.example/9", records[1].PurchaseUri);
			Assert.Equal("吾輩は猫である", records[2].title);
		}
	}
}
