/*
 * Builds the combined XML for a .modf file by walking its cached document and copying it into an
 * XmlWriter. On the way it drops or replaces optional modules, filters down to one module on
 * external calls, and lets assemblies write their own output for modref elements.
 * CreateCombinedDocument loads the document through GetModuleDocument, computes a return URI for
 * external calls, runs walk from the document node and returns the written text.
 * TransfomationParseInterim carries the defaults from which TransformationInfo is built.
 */
using System;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using System.Collections;
using System.Xml.XPath;
using System.IO;
using System.Reflection;

namespace ModulaFLibrary
{
	public class ModuleProcessor {
		/// <summary>
		/// Parsed documents keyed by file path and kept until Reset; all requests share the same
		/// instance, and walk only reads it.
		/// </summary>
		private static Hashtable moduleCache = new Hashtable();

		public static void Reset() {
			lock (moduleCache) {
				moduleCache.Clear();
			}
		}
		
		/// <summary>
		/// Loads the assembly from the resolved path and calls its public static
		/// CheckCondition(condName, parameterList, id); a type without that method keeps the
		/// module.
		/// </summary>
		private static bool callCheckConditionInAssemblyModule(string condName,
								string targetAssembly,
								string targetClass,
								object parameterList,
								string id) {
			Type type = Assembly.LoadFrom(targetAssembly).GetType(targetClass);
			if (type == null) {
				throw new ApplicationException(targetAssembly + "に" + targetClass + "は見付かりません。");
			}

			MethodInfo method
			         = type.GetMethod("CheckCondition", BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Static);
			//	空振りはスルー
			if (method == null) {
				return true;
			}
			return (bool)method.Invoke(null, new object[] { condName, parameterList, id });
		}
		
		/// <summary>
		/// The target must be a public static method taking the writer, the parameters and the id.
		/// It writes straight into xmlWriter, so its output lands where the modref element stood.
		/// </summary>
		private static void callAssemblyModule(XmlWriter xmlWriter,
							string targetAssembly,
							string targetClass,
							string targetMethod,
							object parameterList,
							string id) {
			Type type = Assembly.LoadFrom(targetAssembly).GetType(targetClass);
			if (type == null) {
				throw new ApplicationException(targetAssembly + "に" + targetClass + "は見付かりません。");
			}

			type.InvokeMember(targetMethod, BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Static, null, null,
				new object[] { xmlWriter, parameterList, id });
		}

		//	must または should な省略可能なモジュール部分を配置する。
		//	その省略可能モジュールがキエル代わりに挿入される代替文章を書き込む。
		//	なお、Must や Should の属性値は alter としてなくなる。
		private static void writeAlter(XmlNode node, XmlWriter xmlWriter) {
			// Without alter nothing is written, so the optional module disappears. With alter, an
			// element of the same name replaces it: it keeps the other attributes, is forced to
			// option must, and holds only a body with one XHTML p of the alter text.
			if (node.Attributes["alter"] != null) {
				xmlWriter.WriteStartElement(node.Prefix, node.LocalName, node.NamespaceURI);
				foreach (XmlAttribute attr in node.Attributes) {
					if (attr.LocalName == "option" && attr.NamespaceURI == String.Empty) {
						continue;
					}
					if (attr.LocalName == "alter" && attr.NamespaceURI == String.Empty) {
						continue;
					}
					xmlWriter.WriteAttributeString(attr.Prefix, attr.LocalName, attr.NamespaceURI, attr.Value);
				}
				xmlWriter.WriteAttributeString("option", "must");
				xmlWriter.WriteStartElement("body", Namespace.MODF);
				xmlWriter.WriteElementString("p", Namespace.XHTML, node.Attributes["alter"].Value);
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();
			}
		}
		
		//	flase if modules should be exclunded, else true
		private static bool checkCondition(XmlNode node, object parameterList, string id) {
			XmlElement elem = node as XmlElement;
			if (elem == null) {
				return true;
			}
			
			// Only elements with a condition attribute are checked, and the same node must then
			// carry targetAssembly and targetClass.
			XmlAttribute condition = elem.Attributes["condition"];
			if (condition == null) {
				return true;
			}
			
			return callCheckConditionInAssemblyModule(condition.Value, ModuleFinder.FindModule(node.Attributes["targetAssembly"].Value),
			                                          node.Attributes["targetClass"].Value, parameterList, id);

		}

		/// <summary>
		/// Writes node and, recursively, its children into xmlWriter. A non-null id marks an
		/// external call: only modules with that id are written, forced to option must and layout
		/// main, and marked primary, and a returnURI element closes modulafContent.
		/// </summary>
		private static void walk(XmlNode node, XmlWriter xmlWriter, object parameterList,
		                          TransformationInfo transformationInfo, string id, string returnURI) {
			//	cases that return to enclosing method, need to do nothing.
			if (node.NodeType == XmlNodeType.Element
			    && node.NamespaceURI == Namespace.MODF
			    && node.LocalName == "module")
			{
				// A module without a matching id is skipped together with its whole subtree.
				if (id != null) {
					if (node.Attributes["id"] == null
					    || node.Attributes["id"].Value != id)
					{
						return;
					}
				}
			}
			//	beside, ignore denoted module if denoted should or may be ignored, indeed.
			if (node.NodeType == XmlNodeType.Element
			    && node.NamespaceURI == Namespace.MODF
			    && node.LocalName == "module")
			{
				// Id filtering runs first, so in an external call a matching should or may module
				// can still be replaced by writeAlter.
				if (transformationInfo.ignoreShouldModule
				    && node.Attributes["option"] != null
				    && node.Attributes["option"].Value == "should")
				{
					writeAlter(node, xmlWriter);
					return;
				}
				if (transformationInfo.ignoreMayModule
				    && node.Attributes["option"] != null
				    && node.Attributes["option"].Value == "may")
				{
					writeAlter(node, xmlWriter);
					return;
				}
			}
			//	case that calls assembly
			//	callAssemblyModuleでも行われる処理だが、refidが絡んでいるので、
			//	ここで捌く
			if (node.NodeType == XmlNodeType.Element
			    && node.NamespaceURI == Namespace.MODF
			    && node.LocalName == "modref" && checkCondition(node, parameterList, "")) {

				//	is the attr got any id? it might be an error
				XmlAttribute xa = node.ParentNode.Attributes["id"];
				// The called assembly receives the enclosing element's id, or an empty string when
				// it has none; the condition check above always gets an empty id.
				string nextId = xa == null ? String.Empty : xa.Value;
				
				// Only type assembly is invoked, but in every case the modref element and its
				// children are never copied.
				if (node.Attributes["type"].Value == "assembly") {
					callAssemblyModule(xmlWriter, ModuleFinder.FindModule(node.Attributes["targetAssembly"].Value),
					                   node.Attributes["targetClass"].Value,
					                   node.Attributes["targetMethod"].Value, parameterList,
					                   nextId);
				}
				return;
			}
			
			// Node types with no writing case here, such as the document node, the XML
			// declaration, a document type or an entity reference, emit nothing themselves, but
			// their children are still walked.
			switch (node.NodeType) {
			case XmlNodeType.CDATA:
				xmlWriter.WriteCData(node.Value);
				break;
			case XmlNodeType.Comment:
				xmlWriter.WriteComment(node.Value);
				break;
			case XmlNodeType.Element:
				xmlWriter.WriteStartElement(node.Prefix, node.LocalName, node.NamespaceURI);
				foreach (XmlNode child in node.Attributes) {
					// Namespace declarations are rewritten as xmlns attributes; all other
					// attributes are copied, apart from the option and layout overrides in
					// external calls.
					if (child.Name == "xmlns") {
						xmlWriter.WriteAttributeString("xmlns", null, child.Value);
					} else if (child.Prefix == "xmlns") {
						xmlWriter.WriteAttributeString("xmlns", child.LocalName, null, child.Value);
					} else {
						//	denoted external id, then a module is always required
						if (id != null && node.NamespaceURI == Namespace.MODF
						    && node.LocalName == "module" && child.NamespaceURI == String.Empty
						    && child.Name == "option") {
							xmlWriter.WriteAttributeString(child.Prefix, child.LocalName, child.NamespaceURI, "must");
						
						//	denoted external id, then a module must be placed
						} else if (id != null && node.NamespaceURI == Namespace.MODF
						    && node.LocalName == "module" && child.NamespaceURI == String.Empty
						    && child.Name == "layout") {
							xmlWriter.WriteAttributeString(child.Prefix, child.LocalName, child.NamespaceURI, "main");
						} else {
							xmlWriter.WriteAttributeString(child.Prefix, child.LocalName, child.NamespaceURI, child.Value);
						}
					}
				}
				if (id != null && node.NamespaceURI == Namespace.MODF
				    && node.LocalName == "module") {
					// Divider later finds the requested module through this primary attribute.
					xmlWriter.WriteAttributeString("primary", "true");
				}
				break;
			case XmlNodeType.ProcessingInstruction:
				xmlWriter.WriteProcessingInstruction(node.Name, node.Value);
				break;
			case XmlNodeType.SignificantWhitespace:
				xmlWriter.WriteWhitespace(node.Value);
				break;
			case XmlNodeType.Text:
				xmlWriter.WriteString(node.Value);
				break;
			case XmlNodeType.Whitespace:
				xmlWriter.WriteWhitespace(node.Value);
				break;
			case XmlNodeType.Attribute:
				//	their working may go under walk();
				break;
			case XmlNodeType.EntityReference:
				break;
			case XmlNodeType.Entity:
				break;
			}
			
			foreach (XmlNode child in node.ChildNodes) {
				walk(child, xmlWriter, parameterList, transformationInfo, id, returnURI);
			}


			if (node.NodeType == XmlNodeType.Element) {
				//	append return URI when external call
				if (id != null && node.NamespaceURI == Namespace.MODF
				    && node.LocalName == "modulafContent") {

					// Written after all children, so returnURI is the last child of the root.
					xmlWriter.WriteElementString("returnURI", Namespace.MODF, returnURI);
				}
				xmlWriter.WriteEndElement();
			}
		}

		public static XmlDocument GetModuleDocument(string filepath) {
			// Two requests that miss at the same moment may each load the file; the later store
			// replaces the earlier one.
			XmlDocument result = (XmlDocument)moduleCache[filepath];
			if (result == null) {
				result = new XmlDocument();
				result.Load(filepath);
				lock (moduleCache) {
					moduleCache[filepath] = result;
				}
			}
			return result;
		}

		private static void logText(string logDirectory, string text) {
			int count = 0;
			while (true) {
				// Picks the first free numbered name, such as ModulaF_Interim_Log.000, then .001
				// when that exists, so earlier dumps are not overwritten.
				string filepath = Path.Combine(logDirectory, "ModulaF_Interim_Log." + count.ToString("000"));
				if (! File.Exists(filepath)) {
					using (StreamWriter sw = new StreamWriter(filepath)) {
						sw.Write(text);
					}
					break;
				}
				count++;
			}
		}

		//
		//	return the transformed string.
		//
		public static string CreateCombinedDocument(TransformationInfo transformationInfo, string filepath,
			HttpRequest request) {
			XmlDocument doc = GetModuleDocument(filepath);

			// mf_ext carries the requested module id, and its presence makes this an external
			// call.
			string externalCall = request.Params["mf_ext"];
			string returnURI = null;
			if (externalCall != null) {
				// The return URI drops mf_ext and mf_dd. A mf_dd value becomes mf_d, so the return
				// link reopens that page; otherwise any mf_d is dropped.
				returnURI = Util.RemoveUriParam(request.Url.ToString(), "mf_ext=");
				returnURI = Util.RemoveUriParam(returnURI, "mf_dd=");
				if (request.Params["mf_dd"] != null) {
					returnURI = Util.BuildUriBaseForTranslation(returnURI, "mf_d=") + "mf_d=" + request.Params["mf_dd"];
				} else {
					returnURI = Util.RemoveUriParam(returnURI, "mf_d=");
				}
			}

			using (StringWriter sw = new StringWriter()) {
				XmlTextWriter xtw = new XmlTextWriter(sw);
				try {
					// request.Params is passed as the parameter object to condition checks and
					// assembly modules.
					walk(doc, xtw, request.Params, transformationInfo, externalCall, returnURI);
				} finally {
					xtw.Close();
				}

				// A non-empty saveCombinedDocument attribute on the root names a folder that
				// receives a copy of the written text.
				string id = doc.DocumentElement.GetAttribute("saveCombinedDocument");
				if (id.Length > 0) {
					logText(id, sw.ToString());
				}
				return sw.ToString();
			}

		}

		
	}

	/// <summary>
	/// Mutable holder of transformation settings with defaults, copied into the readonly
	/// TransformationInfo. DivideInvoke is the combined length above which pages are split, and
	/// DivideLength is the page size limit.
	/// </summary>
	internal class TransfomationParseInterim {
		public bool isModuleExternal;
		public bool ignoreShouldModule;
		public bool ignoreMayModule;
		public string RExp = String.Empty;
		public string Filename = String.Empty;
		public string ContentType = "text/html; charset=utf-8";
		public int DivideLength = 2000;
		public int DivideInvoke = 3000;
	}
}
