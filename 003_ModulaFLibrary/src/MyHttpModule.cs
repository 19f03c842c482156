/*
 * Serves .modf requests inside ASP.NET. At the ResolveRequestCache stage it builds the combined
 * document for the requested file, trims empty and external modules, and splits the document into
 * pages when it is long. It then either returns the intermediate XML or runs the XSLT chosen for
 * the user agent into the response. Namespace holds the two namespace URIs used by the library's
 * XPath queries and writers, and the URI helpers produce the link bases passed to the stylesheet.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Linq;

namespace ModulaFLibrary
{
	class Namespace {
		public static readonly string XHTML = "http://www.w3.org/1999/xhtml";
		public static readonly string MODF = "http://www.sellavio.co.jp/xmlns/modulaf/interim";
	}
	
	public class MyHttpModule : IHttpModule {
#region IHttpModule メンバ
		public void Init(HttpApplication application) {
			Logger.Write("MyHttpModule.Init called");
			// Hooking ResolveRequestCache lets the module answer before the normal handler runs.
			application.ResolveRequestCache += new EventHandler(this.Application_ResolveRequestCache);
		}

		//
		//	URI文字列からApplication URIを切り出し作成し返す
		//	RefererからApplication URIを作成する為にも使う
		//
		static public string CreateMyUri(Uri requestUri) {
			//	Requested URI: "http://localhost/foo/bar.modf"
			//	Application URI: "http://localhost/foo/"
			UriBuilder ub = new UriBuilder(requestUri);
			int lastSlashIndex = ub.Path.LastIndexOf('/');
			if (lastSlashIndex < 0) {
				lastSlashIndex = -1;
			}
			ub.Path = ub.Path.Substring(0, lastSlashIndex + 1);
			ub.Query = "";
			return ub.Uri.AbsoluteUri;
		}

		//
		//	request からhostとapplication pathを除く。
		//	あとフラグメント識別子も除く。
		//
		static public string CreateRelativeUriWithoutFragmentIdentifier(Uri requestUri) {
			string uri = requestUri.ToString();
		
			int queryIndex = uri.IndexOf('?');
			if (queryIndex < 0) {
				queryIndex = uri.Length;
			}
			int lastSlashIndex =  uri.LastIndexOf('/', queryIndex - 1);
			if (lastSlashIndex < 0) {
				return uri;
			}

			int postSlash =  uri.LastIndexOf('#');
			if (postSlash < 0) {
				postSlash = uri.Length;
			}
			return uri.Substring(lastSlashIndex + 1, postSlash - lastSlashIndex - 1);
		}

		bool isXmlOutputMode(HttpRequest request) {
			return(request["output"] == "xml");
		}
		
		void outputByXml(HttpContext context, string xmlDocument) {
			Logger.Write("detected xml output mode");
			context.Response.StatusCode = 200;
			context.Response.StatusDescription = "OK";
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.Output.Write(xmlDocument);
		}

		void fixExternalModule(XmlDocument doc) {
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("it", Namespace.MODF);
			nsmgr.AddNamespace(String.Empty, Namespace.XHTML);
			// Only element children are selected, so text and comments in those modules stay.
			XmlNodeList nl = doc.SelectNodes("/it:modulafContent/it:module[@option='external']/*", nsmgr);
			// Read whole before any removal, since the list may be filled as it is enumerated.
			foreach (XmlNode node in nl.Cast<XmlNode>().ToArray()) {
				//	boneの衛星モジュールがあれば取り除く
				if (node.NamespaceURI != Namespace.MODF || node.LocalName != "title") {
					node.ParentNode.RemoveChild(node);
				}
			}
		}

		//	空っぽmoduleを削除
		//			<module>
		//				<anElement />
		//				<!-- comment here is bad, so strip it -->
		//				<anElement />
		//				<anotherElement />
		//			</module>
		//	みたいな記述は残す。（設定まとめ用）
		//			<module>
		//				<!-- comment here is bad, so strip it -->
		//			</module>
		//	はいらないから1行空行がでる。これを削除。
		//	Must/Shouldを削除したあと。
		void stripEmptyModule(XmlDocument doc) {
			// next is saved first because removing node clears its sibling link; only direct
			// children of the root are checked.
			XmlNode node = doc.DocumentElement.FirstChild;
			while (node != null) {
				XmlNode next = node.NextSibling;
				if (node.NodeType == XmlNodeType.Element && 
				    node.NamespaceURI == Namespace.MODF &&
				    node.LocalName == "module") {
					
					bool hasRealContent = false;
					foreach (XmlNode child in node.ChildNodes) {
						if (child.NodeType == XmlNodeType.Element) {
							hasRealContent = true;
							break;
						}
					}
					if (! hasRealContent) {
						doc.DocumentElement.RemoveChild(node);
					}
				}
				node = next;
			}
		}

		void Application_ResolveRequestCache(object source, EventArgs e) {
			Logger.Write("MyHttpModule.Application_ResolveRequestCache called");
			HttpApplication oHttpApp = (HttpApplication) source;
			HttpContext oHttpCon = oHttpApp.Context;
			
			// Other paths and missing files fall through to normal ASP.NET processing.
			if (!oHttpCon.Request.Path.EndsWith(".modf")) {
				Logger.Write(oHttpCon.Request.Path + " is not .modf file, exit to process");
				return;
			}

			if (! File.Exists(oHttpApp.Request.PhysicalPath)) {
				Logger.Write(oHttpApp.Request.PhysicalPath + " is not exist, exit to process");
				return;
			}
			
			// CompleteRequest makes ASP.NET skip the remaining pipeline stages after this handler,
			// so what is written below is the whole response.
			oHttpApp.CompleteRequest();
			
			// A ua query value overrides the User-Agent header when the transformation is chosen.
			string userAgent = oHttpApp.Request["ua"];
			if (userAgent == null) {
				userAgent = oHttpApp.Request.Headers["User-Agent"];
				if (userAgent == null) {
					userAgent = "(unknown)";
				}
			}

			TransformationInfo transformationInfo = TransfomationSelector.GetTransformationInfo(userAgent);

			string combinedDocument = ModuleProcessor.CreateCombinedDocument(transformationInfo, oHttpApp.Request.PhysicalPath,
				oHttpApp.Request);
			XmlDocument moduleDom = new XmlDocument();
			moduleDom.LoadXml(combinedDocument);
			stripEmptyModule(moduleDom);

			int divideOrder = 0;
			IXPathNavigable divideResult;
			// Division depends on the length of the combined text before empty modules are
			// stripped; in this short branch mf_d is ignored.
			if (combinedDocument.Length <= transformationInfo.DivideInvoke) {
				if (transformationInfo.isModuleExternal) {
					fixExternalModule(moduleDom);
				}
				if (isXmlOutputMode(oHttpApp.Request)) {
					outputByXml(oHttpCon, moduleDom.OuterXml);
					return;
				}
				divideResult = moduleDom;
			} else {
				if (oHttpCon.Request["mf_d"] != null) {
					// mf_d is one-based in the URL; a value that is not a number leaves page one,
					// and out-of-range values are reset to page one by Divide.
					int number;
					if (Int32.TryParse(oHttpCon.Request["mf_d"], out number)) divideOrder = number - 1;
				}
				if (transformationInfo.isModuleExternal) {
					fixExternalModule(moduleDom);
				}
				Divider.Divide(moduleDom, transformationInfo.DivideLength, divideOrder);
				if (isXmlOutputMode(oHttpApp.Request)) {
					outputByXml(oHttpCon, moduleDom.OuterXml);
					return;
				}
				divideResult = moduleDom;
			}

			XslTransform xslTransform = TransfomationSelector.GetXslTransform(transformationInfo);
			Logger.Write("got a transformation");

			oHttpCon.Response.StatusCode = 200;
			oHttpCon.Response.StatusDescription = "OK";
			oHttpCon.Response.ContentType = transformationInfo.ContentType;

			
			XsltArgumentList xsltArgumentList = new XsltArgumentList();
			xsltArgumentList.AddParam("hostUriPath", String.Empty, CreateMyUri(oHttpCon.Request.Url));
			xsltArgumentList.AddParam("thisUri", String.Empty, oHttpCon.Request.Url.ToString());
			xsltArgumentList.AddParam("encodedRelativeURIWithoutFragmentIdentifier",
						  String.Empty,
						  HttpUtility.UrlEncode(CreateRelativeUriWithoutFragmentIdentifier(oHttpCon.Request.Url),
									Encoding.UTF8));
			// mf_addbase is the current URL with mf_d carried as mf_dd, which
			// CreateCombinedDocument turns back into mf_d for the return URI; mf_dbase is built
			// from the unchanged URL for a new mf_d value.
			string strippedUri = Util.RemoveUriParam(oHttpCon.Request.Url.ToString(), "mf_d=");
			if (oHttpCon.Request["mf_d"] != null) {
				strippedUri = Util.BuildUriBaseForTranslation(strippedUri, "mf_dd=")
				               + "mf_dd=" + oHttpCon.Request["mf_d"];
			}
			xsltArgumentList.AddParam("mf_addbase", String.Empty, Util.BuildUriBaseForTranslation(strippedUri, "mf_ext="));
			xsltArgumentList.AddParam("mf_dbase", String.Empty, Util.BuildUriBaseForTranslation(oHttpCon.Request.Url.ToString(), "mf_d="));
			Logger.Write("hostUriPath is " + CreateMyUri(oHttpCon.Request.Url));
			// The XmlUrlResolver resolves any external resources the stylesheet refers to.
			xslTransform.Transform(divideResult, xsltArgumentList, oHttpCon.Response.OutputStream,
				new XmlUrlResolver());
		}

#endregion
		public void Dispose() {
		}
	}
}
