/*
 * Runs the site as a child process for one test collection and drives it over HTTP. The
 * constructor finds the directory holding start.sh, copies .modf test data into the web root under
 * a test- prefix, picks a free loopback port and launches start.sh with that port and a private
 * data root. It then polls one page until it answers 200. Get and Send share one cookie container,
 * PostBack scrapes a page's form fields and resubmits them, and NewDraft and Publish build article
 * workflows on top. Dispose stops the process and removes the copied files and the private root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Xunit;

namespace MagSite.Tests
{
	/// <summary>
	/// Starts the site once for the run through start.sh, on a free loopback port and a fresh
	/// data root, and talks to it over HTTP as a browser would.
	/// </summary>
	public class SiteFixture : IDisposable
	{
		public readonly string Top;
		public readonly string WebRoot;
		public readonly string DataRoot;
		public readonly string BaseUrl;
		private readonly string privateRoot;
		private readonly Process process;
		private readonly StringBuilder log = new StringBuilder();
		private readonly CookieContainer cookies = new CookieContainer();
		/// <summary>
		/// Defaults for GetAsMaster and PostBack credentials.
		/// </summary>
		public const string Master = "Administrator", MasterPassword = "admin-pass";
		public const string Writer = "writer1", WriterPassword = "writer-pass";

		public SiteFixture()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries' directory until a directory containing start.sh is
			// reached; that becomes Top.
			while (!File.Exists(Path.Combine(dir, "start.sh"))) {
				dir = Path.GetDirectoryName(dir);
			}
			Top = dir;
			WebRoot = Path.Combine(Top, "001_MagSite", "web");
			// inside a folder that only this user can read, as a home directory is
			privateRoot = Path.Combine(Path.GetTempPath(), "magsite-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(privateRoot);
			// Mode 700 leaves the folder readable only by the current user.
			Process.Start("chmod", "700 " + privateRoot).WaitForExit();
			DataRoot = Path.Combine(privateRoot, "data");
			// Existing copies are overwritten; the test- prefix lets Dispose find and delete
			// exactly these files.
			foreach (string f in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), "*.modf")) {
				File.Copy(f, Path.Combine(WebRoot, "test-" + Path.GetFileName(f)), true);
			}
			// Binding to port 0 makes the OS choose a free port, which is read back and released
			// so start.sh can bind it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			BaseUrl = "http://127.0.0.1:" + port + "/";

			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Top, "start.sh"), port + " " + DataRoot);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			process = Process.Start(info);
			// The handlers run on other threads, so appends to log are locked; the log is shown if
			// startup fails.
			process.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
			process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			// Up to 600 tries, 500 ms apart, about five minutes; a WebException just means the
			// site is not listening yet, and an exited process ends the wait early.
			for (int i = 0; i < 600; i++) {
				if (process.HasExited) break;
				try {
					if (Get("systemTransformationSelector.xml").Status == 200) return;
				} catch (WebException) {
				}
				Thread.Sleep(500);
			}
			throw new ApplicationException("the site did not start:\n" + log);
		}

		public class Response
		{
			public int Status;
			public string Body;
			public WebHeaderCollection Headers;
		}

		public Response Get(string path, string user = null, string password = null)
		{
			return Send("GET", path, null, null, user, password);
		}

		public Response Send(string method, string path, string contentType, byte[] body, string user = null, string password = null, string referer = null, string soapAction = null)
		{
			// Absolute URLs pass through unchanged; "AdminWrite.aspx" becomes BaseUrl plus that
			// path.
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : BaseUrl + path);
			req.Method = method;
			// Redirects are not followed so callers can assert 302 and read Location.
			req.AllowAutoRedirect = false;
			// All requests in the run share these cookies, so session state carries across tests.
			req.CookieContainer = cookies;
			req.Timeout = 120000;
			if (referer != null) req.Referer = referer;
			if (soapAction != null) req.Headers["SOAPAction"] = soapAction;
			if (user != null) {
				// Basic credentials are "user:password" in UTF-8, then Base64.
				req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
			}
			if (body != null) {
				req.ContentType = contentType;
				using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
			}
			HttpWebResponse res;
			try {
				res = (HttpWebResponse)req.GetResponse();
			} catch (WebException e) {
				// Error statuses still carry a response and are returned like success; only
				// failures without a response propagate.
				if (e.Response == null) throw;
				res = (HttpWebResponse)e.Response;
			}
			using (res)
			using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) {
				// The body is always decoded as UTF-8, whatever charset the response declares.
				return new Response { Status = (int)res.StatusCode, Body = r.ReadToEnd(), Headers = res.Headers };
			}
		}

		public Response GetAsMaster(string path)
		{
			return Get(path, Master, MasterPassword);
		}

		/// <summary>
		/// Posts a WebForms page back as a browser would: its own fields, the changes, the button.
		/// A file, when given, goes as multipart/form-data under fileField.
		/// </summary>
		public Response PostBack(string path, Response page, IDictionary<string, string> changes, string button,
			string user = Master, string password = MasterPassword, string fileField = null, string fileName = null, byte[] fileData = null, string referer = null)
		{
			Dictionary<string, string> fields = new Dictionary<string, string>();
			foreach (Match m in Regex.Matches(page.Body, "<input([^>]*)>")) {
				string a = m.Groups[1].Value;
				string type = attr(a, "type"), name = attr(a, "name");
				// Mimics a browser: unnamed inputs, submit and file inputs and unchecked
				// checkboxes are not sent.
				if (name == null || type == "submit" || type == "file" || (type == "checkbox" && !a.Contains("checked"))) continue;
				// An input without a value attribute posts an empty string.
				fields[name] = HttpUtility.HtmlDecode(attr(a, "value") ?? "");
			}
			foreach (Match m in Regex.Matches(page.Body, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline)) {
				// A browser drops the newline right after the opening textarea tag, so the scraped
				// value does the same.
				fields[m.Groups[1].Value] = HttpUtility.HtmlDecode(m.Groups[2].Value).TrimStart('\r', '\n');
			}
			foreach (Match m in Regex.Matches(page.Body, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline)) {
				// Takes the option marked selected, else the first option; the pattern needs
				// selected to come before value.
				Match o = Regex.Match(m.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
				if (!o.Success) o = Regex.Match(m.Groups[2].Value, "<option[^>]*value=\"([^\"]*)\"");
				if (o.Success) fields[m.Groups[1].Value] = HttpUtility.HtmlDecode(o.Groups[1].Value);
			}
			// Changes override scraped values and may add fields the page lacks.
			foreach (KeyValuePair<string, string> c in changes) fields[c.Key] = c.Value;
			// The button's name posted as its own value is how the page learns which button was
			// clicked.
			if (button != null) fields[button] = button;
			if (fileField == null) {
				StringBuilder sb = new StringBuilder();
				foreach (KeyValuePair<string, string> f in fields) {
					sb.Append(sb.Length > 0 ? "&" : "").Append(HttpUtility.UrlEncode(f.Key)).Append('=').Append(HttpUtility.UrlEncode(f.Value));
				}
				// Only this url-encoded branch forwards referer.
				return Send("POST", path, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(sb.ToString()), user, password, referer);
			}
			string boundary = "----magsitetest" + Guid.NewGuid().ToString("N");
			MemoryStream body = new MemoryStream();
			Action<string> write = t => { byte[] b = Encoding.UTF8.GetBytes(t); body.Write(b, 0, b.Length); };
			foreach (KeyValuePair<string, string> f in fields) {
				// Multipart field values are written raw, without escaping.
				write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + f.Key + "\"\r\n\r\n" + f.Value + "\r\n");
			}
			write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
			// fileData must be non-null whenever fileField is given.
			body.Write(fileData, 0, fileData.Length);
			write("\r\n--" + boundary + "--\r\n");
			return Send("POST", path, "multipart/form-data; boundary=" + boundary, body.ToArray(), user, password);
		}

		private static string attr(string attributes, string name)
		{
			// The \b keeps a longer name such as "subtype" from matching "type"; only
			// double-quoted values are found.
			Match m = Regex.Match(attributes, "\\b" + name + "=\"([^\"]*)\"");
			return m.Success ? m.Groups[1].Value : null;
		}

		/// <summary>
		/// Opens a new draft through AdminWrite.aspx (query names the keyword) and returns its URL.
		/// </summary>
		public string NewDraft(string query = "")
		{
			Response r = GetAsMaster("AdminWrite.aspx" + query);
			// Opening AdminWrite.aspx creates the draft and redirects to it; the leading slash is
			// trimmed so the path is relative to BaseUrl.
			Assert.Equal(302, r.Status);
			return r.Headers["Location"].TrimStart('/');
		}

		/// <summary>
		/// Writes and publishes an article dated date; returns its ID.
		/// </summary>
		public string Publish(string title, string body, DateTime date, string query = "", string bodyType = "PlaneText")
		{
			string draft = NewDraft(query);
			// The draft page is fetched first so its hidden WebForms fields are posted back along
			// with title, body, body type and each date part.
			Response r = PostBack(draft, GetAsMaster(draft), new Dictionary<string, string> {
				{ "TextBoxTitle", title }, { "TextBoxBody", body }, { "DropDownListBodyType", bodyType },
				{ "TextBoxYear", date.Year.ToString() }, { "TextBoxMonth", date.Month.ToString() }, { "TextBoxDay", date.Day.ToString() },
				{ "TextBoxHour", date.Hour.ToString() }, { "TextBoxMinute", date.Minute.ToString() }, { "TextBoxSecond", date.Second.ToString() },
			}, "ButtonWrite");
			// A successful write redirects; otherwise the page body becomes the failure message.
			Assert.True(r.Status == 302, r.Body);
			// The ID is the date as 14 digits: year, month, day, hour, minute, second.
			return date.ToString("yyyyMMddHHmmss");
		}

		public void Dispose()
		{
			if (!process.HasExited) {
				// SIGTERM lets the site shut down, then up to 30 seconds are allowed for it to
				// exit.
				Process.Start("kill", "-TERM " + process.Id).WaitForExit();
				process.WaitForExit(30000);
			}
			foreach (string f in Directory.GetFiles(WebRoot, "test-*.modf")) File.Delete(f);
			// Cleanup failures are ignored so disposal does not fail the run.
			try { Directory.Delete(privateRoot, true); } catch (IOException) { }
		}
	}

	/// <summary>
	/// Binds the "site" collection name to one shared SiteFixture, so its test classes share a
	/// single site and do not run in parallel with each other.
	/// </summary>
	[CollectionDefinition("site")]
	public class SiteCollection : ICollectionFixture<SiteFixture>
	{
	}
}
