/*
 * Caches Category objects by name through weak references. Callers asking for the same name while
 * that object is still alive share one instance and its lock; otherwise a new Category is loaded
 * from its file. Clear empties the cache and deletes the files matching the category remove-path
 * mask.
 */
using System;
using System.Collections;
using System.IO;

namespace MagSiteLib
{

	public class CategoryManager
	{
		public Category GetCategory(string categoryName)
		{
			lock (this)
			{
				WeakReference reference = (WeakReference)cache[categoryName];
				if (reference != null)
				{
					Category t = (Category)reference.Target;
					if (t != null)
					{
						return t;
					}
				}

				Category c = new Category(categoryName);
				cache[categoryName] = new WeakReference(c);
				return c;
			}
		}

		public void Clear()
		{
			lock (this)
			{
				cache.Clear();
				foreach (string fileName in Directory.GetFiles(Path.GetDirectoryName(FileLayout.GetCategoryRemovePath()), Path.GetFileName(FileLayout.GetCategoryRemovePath())))
				{
					File.Delete(fileName);
				}
			}
		}

		private Hashtable cache = new Hashtable();

		static public CategoryManager OnlyOneCache = new CategoryManager();
	}
}
