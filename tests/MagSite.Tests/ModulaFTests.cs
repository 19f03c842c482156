/*
 * Checks that a .modf document is served as paged HTML, as raw XML with output=xml and as its
 * second division with mf_d=2. It uses the test-paging document, long enough to be split. Page 1
 * shows the first paragraphs and a link to division 2. Division 2 shows the later text without
 * them.
 */
using Xunit;

namespace MagSite.Tests
{
	[Collection("site")]
	public class ModulaFTests
	{
		private readonly SiteFixture site;
		public ModulaFTests(SiteFixture site) { this.site = site; }

		[Fact]
		public void ModfDocumentIsServedAsHtmlAsXmlAndInPages()
		{
			var page1 = site.Get("test-paging.modf");
			Assert.Equal(200, page1.Status);
			Assert.Contains("<h2>Long document</h2>", page1.Body);
			Assert.Contains("Paragraph 01", page1.Body);
			Assert.Contains("Refer one", page1.Body);
			Assert.DoesNotContain("Paragraph 40", page1.Body);
			Assert.Contains("mf_d=2", page1.Body);

			var xml = site.Get("test-paging.modf?output=xml");
			Assert.StartsWith("text/xml", xml.Headers["Content-Type"]);
			// The XML form marks each division with its number and the total count in the "all"
			// attribute.
			Assert.Contains("<it:div number=\"1\" all=\"", xml.Body);

			var page2 = site.Get("test-paging.modf?mf_d=2");
			Assert.DoesNotContain("Paragraph 01", page2.Body);
			Assert.Contains("Side text", page2.Body);
		}
	}
}
