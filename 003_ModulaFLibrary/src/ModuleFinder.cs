/*
 * Resolves a module file name to a full path by checking each search path in order, and caches
 * hits by lower-cased name; a name found nowhere throws ApplicationException.
 */
using System;
using System.IO;
using System.Collections;

namespace ModulaFLibrary
{
	public class ModuleFinder {
		private static Hashtable modulePathCache;
		private static string[] modulePaths;

		public static void Reset(string modulePath) {
			modulePaths = Util.PathExtractor(modulePath);
			lock (modulePathCache) {
				modulePathCache.Clear();
			}
		}
		
		/// <summary>
		/// Any first use, Reset included, runs this initializer, which reads
		/// FileLayout.GetModulePath. With no modulePath setting, that depends on FileLayout's root
		/// already being set.
		/// </summary>
		static ModuleFinder() {
			modulePathCache = new Hashtable();
			modulePaths = FileLayout.GetModulePath();
		}
		
		public static string FindModule(string filename) {
			string cachedPath = (string)modulePathCache[filename.ToLower()];
			if (cachedPath != null) {
				return cachedPath;
			}
			foreach (string modulePath in modulePaths) {
				string result = Path.Combine(modulePath, filename);
				if (File.Exists(result)) {
					lock (modulePathCache) {
						modulePathCache[filename.ToLower()] = result;
					}
					return result;
				}
			}
			throw new ApplicationException("モジュール、" + filename + "は指定された検索パスより見付かりません。");
		}
	}
}
