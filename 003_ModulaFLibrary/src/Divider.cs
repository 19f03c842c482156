/*
 * Splits the main-layout modules of a combined document into pages whose text length stays near a
 * limit, and leaves only one chosen page in the document. Divide takes the main modules out of the
 * document and flattens lone XHTML div wrappers in their bodies. It hands them to
 * dividePageWorker, which fills pages in order and cuts an oversized module into several copies.
 * It then re-appends the chosen page's modules, puts back a hidden primary module if that one fell
 * on another page, and adds a page counter element.
 */
using System;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using System.Collections;
using System.Xml.XPath;
using System.Linq;

namespace ModulaFLibrary
{
	public class Divider {
		//
		//	document elementの次に来るmodule群を１ページ目とみなす
		//	ほかにあっても無視する
		//
		private static XmlElement[] pickupMainModules(XmlDocument doc, XmlNamespaceManager nsmgr) {
			ArrayList modules = new ArrayList();
			// Matched modules are detached from the document, so afterwards only non-main content
			// remains under the root until Divide appends one page back.
			XmlNodeList nl = doc.SelectNodes("/it:modulafContent/it:module[@layout='main']", nsmgr);
			// Read whole before any removal, since the list may be filled as it is enumerated.
			foreach (XmlNode node in nl.Cast<XmlNode>().ToArray()) {
				modules.Add(node);
				node.ParentNode.RemoveChild(node);
			}
			return modules.ToArray(typeof(XmlElement)) as XmlElement[];
		}
		
		private static XmlElement[][] divideModules(
		                        XmlDocument doc, XmlElement[] modules, int sizeLimit, XmlNamespaceManager nsmgr) {
			return new dividePageWorker(doc, modules, sizeLimit, nsmgr).Result;
		}

		/// <summary>
		/// Does all the paging in its constructor: pageList holds finished pages, fragmentList
		/// holds the modules of the page being filled, and size is the running text length of that
		/// page. Length means InnerText.Length, so markup and attributes do not count.
		/// </summary>
		private class dividePageWorker {
			private readonly ArrayList pageList = new ArrayList();
			private ArrayList fragmentList= new ArrayList();
			public readonly XmlElement[][] Result;
			
			private readonly int sizeLimit;
			/// <summary>
			/// Always 0 here, so each new page starts empty; resetFragment uses it as the starting
			/// size.
			/// </summary>
			private readonly int temporaryOuterDocumentSize;
			private int size;

			private void resetFragment() {
				fragmentList.Clear();
				size =  temporaryOuterDocumentSize;
			}
			
			private void addFragment(XmlElement module, int increaseSize) {
				fragmentList.Add(module);
				size += increaseSize;
			}
			
			/// <summary>
			/// Copies only the element name and attributes, not the children, so every piece keeps
			/// the module's attributes, layout and primary included, while its content is rebuilt
			/// piece by piece.
			/// </summary>
			private XmlElement duplicateXmlElement(XmlElement oldElement) {
				//新しいElementを作る
				XmlElement newElement = oldElement.OwnerDocument.CreateElement(
						      oldElement.Prefix, oldElement.LocalName, oldElement.NamespaceURI);
				//
				//	Copy the Attribute of old document
				//
				foreach(XmlAttribute oldAttribute in oldElement.Attributes) {
					newElement.Attributes.Append((XmlAttribute)(oldAttribute.Clone()));
				}
				return newElement;
			}
			
			//countableTargetを探し、それ以外の子要素は順序を保持したまま
			//newModuleにCloneしてAppendする。countableTargetに当たる要素は追加しない
			private XmlElement findCountableElementAndCopyChilds(XmlElement newModule, XmlElement oldElement) {
				// Stays null when oldElement has no such child, and the caller then keeps the
				// module whole.
				XmlElement result = null;
				foreach(XmlNode child in oldElement.ChildNodes) {
					//
					//  シーケンス指示された要素が子要素にある場合は
					//  それを打ち切って除き、長さを数えるのはそれ以下から
					//
					//  その最初のものだけを数え、二つ目以降は他の子要素と同じくコピーする
					if(result == null && child.NamespaceURI == Namespace.MODF) {
						if(child.LocalName == "body" || child.LocalName == "referList"
						   || child.LocalName == "trackBackList" || child.LocalName == "trackBackURI"
						   || child.LocalName == "peruList"
						   || child.LocalName == "contentNavigation") {
							result = (XmlElement)child;
							continue;
						}
					}
					newModule.AppendChild(child.Clone());
				}
				return result;
			}
			
			//size確認済み前提
			private bool divideModuleSub(XmlElement newModule, XmlElement countableTargetElement) {
				//
				//新しいCountableElementを作る
				//
				XmlElement newCountableElement = countableTargetElement.OwnerDocument.CreateElement(
						 countableTargetElement.Prefix, countableTargetElement.LocalName,
							countableTargetElement.NamespaceURI);
				// The empty countable element is appended before filling, so newModule.InnerText
				// in the loop condition already includes each moved child.
				newModule.AppendChild(newCountableElement);
				
				//
				//　oldElementについている子要素を新しいCountableElementにmoveしていく
				//
				do {
					// At least one child is moved before the size test, so a piece always holds
					// content even when that one child alone passes sizeLimit. Moving rather than
					// cloning shrinks the original module for the caller's next round.
					XmlNode child = countableTargetElement.ChildNodes[0];
					countableTargetElement.RemoveChild(child);
					newCountableElement.AppendChild(child);
				
					//
					//	countableを抜けたら終り
					//	newModuleの追加は後述コードにて
					//
					if(countableTargetElement.ChildNodes.Count == 0) {
						// false means the source countable is used up and this piece ends the
						// module; true means children remain for another piece.
						return false;
					}
				} while(size + newModule.InnerText.Length <= sizeLimit);
				return true;
			}

			private void addPage() {
				// The current page's modules become one entry of pageList, and the next page
				// starts again from temporaryOuterDocumentSize.
				XmlElement[] contents = (XmlElement[])fragmentList.ToArray(typeof(XmlElement));
				pageList.Add(contents);
				resetFragment();
			}

			public dividePageWorker(XmlDocument doc, XmlElement[] modules, int sizeLimit, XmlNamespaceManager nsmgr) {
				this.sizeLimit = sizeLimit;
				//
				//しとりあえずの仮取得　included module かmain かで大きくは結構かわる
				//だから最初の瞬間には分からない
				//
				this.temporaryOuterDocumentSize = 0;
				resetFragment();
				// Each module is revisited until it is placed whole or its countable content is
				// used up. Example with sizeLimit 2000: after a 1500-character module, size is
				// 1500. An 800-character module gives 2300, which is not below the limit, so it is
				// split, and its first piece takes children until 1500 plus the piece's text
				// passes 2000.
				foreach (XmlElement module in modules) {
					//mod単位の処理。
					//mod分割のループ
					while (true) {
						// Once a piece has filled the page, the next round opens a new page before
						// measuring what remains of the module.
						if (size >= sizeLimit) {
							addPage();
						}
						int increaseSize = module.InnerText.Length;
						//
						//引くだけならここで終わり
						//
						if (size + increaseSize < sizeLimit) {
							addFragment(module, increaseSize);
							break;
						}
						//
						//modを複製して中身を空にする
						//
						XmlElement newModule = duplicateXmlElement(module);
						//
						//CountにあたるMajic要素をみつけ、moduleをcloneしたものに必要部分だけコピーしていく
						//このとき最後の要素は見付ける所までで終わり
						XmlElement countableTargetElement = findCountableElementAndCopyChilds(newModule, module);
						//子要素が一種類なら、いじりようがないのでなんでも良いから１個だけappend
						if (countableTargetElement == null
						    || countableTargetElement.SelectNodes("*", nsmgr).Count <= 1) {
							// With no countable target, or one holding at most one element child,
							// there is nothing to cut. The module goes in whole even if it
							// overruns the limit, and the prepared newModule is discarded.
							addFragment(module, module.InnerText.Length);
							break;
						}
						//
						//divideModuleSub()を読んで分割実施
						//
						bool finish = divideModuleSub(newModule, countableTargetElement);
						//divideModuleSubで得た新しいmodule elementを追加
						//コピー終了時点でのmoduleをsizeに含めて加算
						addFragment(newModule, newModule.InnerText.Length);
						// When children remain, the loop runs again on the same module, which now
						// holds only its unmoved children; each piece carries its own clones of
						// the non-countable children.
						if (! finish) {
							break;
						}
					} /* !modの分割ループ */
				} /* foreach */
				//
				//各modにductを試みた最後のあまりを突っ込んで終り
				//
				if (this.fragmentList.Count > 0) {
					// A trailing, partly filled page is kept; with no modules at all, Result is an
					// empty array.
					addPage();
				}
				
				Result = pageList.ToArray(typeof(XmlElement[])) as XmlElement[][];
			}
		}

		/// <summary>
		/// A single page gets no counter. Otherwise an it:div goes in as the first child of the
		/// root, because InsertAfter with a null reference node inserts at the start. It carries a
		/// one-based number and the total in all: order 1 of 3 pages gives number 2 and all 3.
		/// </summary>
		private static void insertDivElement(XmlDocument doc, int order, int size, XmlNamespaceManager nsmgr) {
			if(size < 2) {
				return;
			}

			XmlElement div = doc.CreateElement("it", "div", Namespace.MODF);
			doc.DocumentElement.InsertAfter(div, null);
			div.SetAttribute("number", (order + 1).ToString());
			div.SetAttribute("all", size.ToString());
		}

		/// <summary>
		/// When a module's it:body has exactly one element child and that child is an XHTML div,
		/// the div's children move up into the body and the div is removed. The outer loop repeats,
		/// so nested single divs are unwrapped one level at a time; only element children are
		/// counted, so surrounding text does not block it.
		/// </summary>
		private static void xhtmlDivElementFixer(XmlElement[] modules, XmlNamespaceManager nsmgr) {
			foreach (XmlElement module in modules) {
				while (true) {
					//	moduleの子供のxhtml部分を取り出すXPath
					XmlNodeList nll = module.SelectNodes("it:body/*", nsmgr);
					if (nll.Count != 1) {
						break;
					}
					XmlElement childBodyElement = nll[0] as XmlElement;
					if (childBodyElement.LocalName != "div"
					    || childBodyElement.NamespaceURI != Namespace.XHTML) {
						break;
					}

					//	子供 body 要素の直下の div 要素は貫通させる
					while (true) {
						if (childBodyElement.ChildNodes.Count == 0) {
							break;
						}
						// AppendChild moves the node out of the div, so ChildNodes[0] is the next
						// remaining child each time.
						childBodyElement.ParentNode.AppendChild(childBodyElement.ChildNodes[0]);
					}
					childBodyElement.ParentNode.RemoveChild(childBodyElement);
				}
			}
		}

		/// <summary>
		/// order is zero-based; a negative or too-large value shows the first page.
		/// </summary>
		public static void Divide(XmlDocument doc, int sizeLimit, int order) {
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("it", Namespace.MODF);
			nsmgr.AddNamespace(String.Empty, Namespace.XHTML);
			
			XmlElement primaryModule
			        = doc.SelectSingleNode("/it:modulafContent/it:module[@primary='true']", nsmgr) as XmlElement;
			
			// The primary module is looked up before the main modules are detached, because a
			// main-layout primary is removed here and may not land on the chosen page.
			XmlElement[] modules = pickupMainModules(doc, nsmgr);

			xhtmlDivElementFixer(modules, nsmgr);

			XmlElement[][] pages = divideModules(doc, modules, sizeLimit, nsmgr);
			// With no main modules, the document is left without them and no counter is added.
			if (pages.Length != 0) {
				if (order < 0 || order >= pages.Length) {
					order = 0;
				}
				foreach (XmlElement module in pages[order]) {
					doc.DocumentElement.AppendChild(module);
				}

				XmlElement primary = doc.SelectSingleNode("/it:modulafContent/it:module[@primary='true']", nsmgr) as XmlElement;
				// Split pieces keep primary='true' through duplicateXmlElement, so any piece on
				// this page counts. Otherwise the original primary is put back with its body and
				// referList removed and its layout set to hidden.
				if (primary == null && primaryModule != null) {
					doc.DocumentElement.AppendChild(primaryModule);

					XmlNode moduleChild = primaryModule.FirstChild;
					while (moduleChild != null) {
						// next is read before removal because a removed node no longer has a
						// sibling link.
						XmlNode next = moduleChild.NextSibling;
						if (moduleChild.NamespaceURI == Namespace.MODF) {
							switch (moduleChild.LocalName) {
							case "body":
							case "referList":
								primaryModule.RemoveChild(moduleChild);
								break;
							}
						}
						moduleChild = next;
					}
					primaryModule.SetAttribute("layout", "hidden");
				}
				insertDivElement(doc, order, pages.Length, nsmgr);
			}
		}
	}
}
