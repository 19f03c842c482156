/*
 * Holds the application's root folder and derives from it the search paths for transformations,
 * modules and selector files. The root comes from the web runtime when one is available, or
 * otherwise from Reset or SetDocumentRootDirectory. Each Get method prefers an appSettings entry
 * and falls back to paths under the root.
 */
using System;
using System.IO;
using System.Configuration;
using System.Web;
using System.Xml.Xsl;

namespace ModulaFLibrary
{	public class FileLayout {
		/// <summary>
		/// Outside a web application this lookup throws, and the root stays null until Reset or
		/// SetDocumentRootDirectory sets it.
		/// </summary>
		static FileLayout() {
			//	ModulaF is used as a HttpModule
			try {
				documentRootDirectory = HttpRuntime.AppDomainAppPath;
			} catch(Exception) {
				//	ModulaF is used as not HttpModule
			}
		}

		public static void Reset(string documentRootDirectoryForOverwrite) {
			documentRootDirectory = documentRootDirectoryForOverwrite;
		}
		
		private static string documentRootDirectory;
		
		public static string DocumentRootDirectory {
			get {
				//
				//	名指しで設定されたものを使う
				//	そうでない場合は具合がわるいので作る
				//
				if (! Directory.Exists(documentRootDirectory)) {
					Directory.CreateDirectory(documentRootDirectory);
				}
				return documentRootDirectory;
			}
		}

		//	DocumentRootDirectory プロパティをセットする。
		//	ModulaF を通常の用法と異なり、コンソールモードで起動する際には、HttpModuleに関連づけられた
		//	物理パスの解決手段は利用できない。そのときは、明示的にルートフォルダを文字列で指定する。
		public static void SetDocumentRootDirectory(string directory) {
			documentRootDirectory = directory;
		}

		public static string[] GetTransformationPath() {
			string transformationPath = ConfigurationSettings.AppSettings.Get("transformationPath");
			if (transformationPath == null) {
				// The default is quoted like a configured value, so it goes through the same
				// Util.PathExtractor parsing.
				transformationPath = String.Concat("\"", DocumentRootDirectory, "\"");
			}
			return Util.PathExtractor(transformationPath);
		}

		public static string[] GetModulePath() {
			string modulePath = ConfigurationSettings.AppSettings.Get("modulePath");
			if (modulePath == null) {
				modulePath = String.Concat("\"", Path.Combine(DocumentRootDirectory, "bin"), "\"");
			}
			return Util.PathExtractor(modulePath);
		}

		public static string[] GetTransformationSelectorFile() {
			string selector = ConfigurationSettings.AppSettings.Get("transformationSelectorFile");
			if (selector == null) {
				// Two defaults, the user selector first and the system selector second, written as
				// quoted paths with a semicolon between them.
				selector = String.Concat("\"",
							  Path.Combine(DocumentRootDirectory, "userTransformationSelector.xml"),
							  "\";\"",
							  Path.Combine(DocumentRootDirectory, "systemTransformationSelector.xml"),
							  "\"");
			}
			return Util.PathExtractor(selector);
		}
	}	/* !class FileLayout */
}	/* !namespace ModulaFLibrary */
