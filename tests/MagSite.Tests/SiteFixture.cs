using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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
		private readonly Process process;
		private readonly StringBuilder log = new StringBuilder();

		public SiteFixture()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "start.sh"))) {
				dir = Path.GetDirectoryName(dir);
			}
			Top = dir;
			WebRoot = Path.Combine(Top, "001_MagSite", "web");
			DataRoot = Path.Combine(Path.GetTempPath(), "magsite-test-" + Guid.NewGuid().ToString("N"));
			foreach (string f in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), "*.modf")) {
				File.Copy(f, Path.Combine(WebRoot, "test-" + Path.GetFileName(f)), true);
			}
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			BaseUrl = "http://127.0.0.1:" + port + "/";

			ProcessStartInfo info = new ProcessStartInfo("setsid", Path.Combine(Top, "start.sh") + " " + port + " " + DataRoot);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			process = Process.Start(info);
			process.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
			process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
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

		public Response Send(string method, string path, string contentType, byte[] body, string user = null, string password = null, string referer = null)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : BaseUrl + path);
			req.Method = method;
			req.AllowAutoRedirect = false;
			req.Timeout = 120000;
			if (referer != null) req.Referer = referer;
			if (user != null) {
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
				if (e.Response == null) throw;
				res = (HttpWebResponse)e.Response;
			}
			using (res)
			using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) {
				return new Response { Status = (int)res.StatusCode, Body = r.ReadToEnd(), Headers = res.Headers };
			}
		}

		public void Dispose()
		{
			if (!process.HasExited) {
				Process.Start("kill", "-TERM -" + process.Id).WaitForExit();
				process.WaitForExit(30000);
			}
			foreach (string f in Directory.GetFiles(WebRoot, "test-*.modf")) File.Delete(f);
			try { Directory.Delete(DataRoot, true); } catch (IOException) { }
		}
	}

	[CollectionDefinition("site")]
	public class SiteCollection : ICollectionFixture<SiteFixture>
	{
	}
}
