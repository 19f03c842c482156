/*
 * Picks an XSLT stylesheet for a request by matching its User-Agent against regular expressions
 * read from selector XML files, then loads and caches the XslTransform for the chosen file. The
 * static fields are filled from FileLayout when the type is first used, and Reset replaces the
 * search paths, empties the cache and reloads the selector entries. GetTransformationInfo returns
 * the first entry whose pattern matches. GetXslTransform then finds that entry's file in the
 * search directories and keeps the loaded transform for later calls.
 */
using System;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections;

namespace ModulaFLibrary
{
	/// <summary>
	/// TransfomationSelector の概要の説明です。
	/// </summary>
	public class TransfomationSelector
	{
		/// <summary>
		/// Maps a lower-cased stylesheet filename to its loaded XslTransform, so names differing
		/// only in case share one entry.
		/// </summary>
		private static Hashtable transformationCache = new Hashtable();

		private static string[ ] transformationPaths = FileLayout.GetTransformationPath();

		/// <summary>
		/// Entry order is load order: files in the order given, items in document order, and
		/// GetTransformationInfo relies on it.
		/// </summary>
		private static TransformationInfo[] transformationSelectorInfos = LoadTransformationSelectorFiles(FileLayout.GetTransformationSelectorFile());

		public static void Reset(string transformationPath, string transformationSelectorFile)
		{
			// Both arguments are semicolon-separated lists split by Util.PathExtractor.
			transformationPaths = Util.PathExtractor(transformationPath);
			lock (transformationCache)
			{
				// Dropping cached transforms makes the next lookup reload from the new search
				// paths.
				transformationCache.Clear();
			}
			transformationSelectorInfos = TransfomationSelector.LoadTransformationSelectorFiles(Util.PathExtractor(transformationSelectorFile));
		}

		public static string FindXslTransform(string filename)
		{
			// The first directory holding the file wins; with paths {"a","b"} and the file in
			// both, the one in "a" is returned.
			foreach (string prefix in transformationPaths)
			{
				string compiledFilename = Path.Combine(prefix, filename);
				if (File.Exists(compiledFilename))
				{
					return compiledFilename;
				}
			}
			// Empty string means not found; rawGetXslTransform turns it into an exception.
			return String.Empty;
		}

		private static XslTransform rawGetXslTransform(string filename)
		{
			XslTransform cachedTransformation
				= (XslTransform)transformationCache[filename.ToLower()];
			
			if (cachedTransformation == null) 
			{
				string compiledFilename = FindXslTransform(filename);
				if (compiledFilename == String.Empty)
				{
					throw new ApplicationException(filename + "が見付かりません。");
				}
				Logger.Write("try to load " + compiledFilename);
				cachedTransformation = new XslTransform();
				cachedTransformation.Load(compiledFilename);
				lock (transformationCache)
				{
					transformationCache[filename.ToLower()] = cachedTransformation;
				}
			}
			return cachedTransformation;
		}

		/// <summary>
		/// Only FormatException is caught, so an out-of-range number still throws; a non-numeric
		/// value keeps the field's previous value.
		/// </summary>
		private static int intParserWithIgnoreFormatException(string s, int defaultValue)
		{
			try
			{
				return int.Parse(s);
			} 
			catch (FormatException)
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Streams one selector file: text and CDATA pile up in contentValue, each child start
		/// element in the user-agents namespace clears it, and its end element stores it in the
		/// current interim. A closing item adds a TransformationInfo to the list.
		/// </summary>
		private static void loadTransformationSelectorFiles(string selectorPath, ArrayList list)
		{
			XmlValidatingReader reader
				= new XmlValidatingReader(new XmlTextReader(selectorPath));
			
			try
			{
				// With no resolver and no validation, external DTDs and entities are not resolved.
				reader.XmlResolver = null;
				reader.ValidationType = ValidationType.None;
				StringBuilder contentValue = new StringBuilder();
				TransfomationParseInterim interim = new TransfomationParseInterim();

				while (reader.Read())
				{
					if (reader.NamespaceURI == Util.XmlnsUserAgents)
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							if (reader.LocalName == "item")
							{
								// A fresh interim per item keeps values from the previous item
								// from carrying over.
								interim = new TransfomationParseInterim();
							}
							else
							{
								contentValue.Length = 0;
							}
						}
						else if (reader.NodeType == XmlNodeType.EndElement)
						{
							switch (reader.LocalName)
							{
								case "rexp":
									interim.RExp = contentValue.ToString();
									break;
								case "filename":
									interim.Filename = contentValue.ToString();
									break;
								case "contentType":
									interim.ContentType = contentValue.ToString();
									break;
								case "divideLength":
									interim.DivideLength
										= intParserWithIgnoreFormatException(contentValue.ToString(), interim.DivideLength);
									break;
								case "divideInvoke":
									interim.DivideInvoke
										= intParserWithIgnoreFormatException(contentValue.ToString(), interim.DivideInvoke);
									break;
								case "externalModule":
									interim.isModuleExternal
										= contentValue.ToString() == "external";
									break;
								case "shouldModule":
									interim.ignoreShouldModule
										= contentValue.ToString() == "ignore";
									break;
								case "mayModule":
									interim.ignoreMayModule
										= contentValue.ToString() == "ignore";
									break;	
								case "item":
									Logger.Write("adding rexp=" + interim.RExp + " filename=" + interim.Filename);
									list.Add(new TransformationInfo(interim));
									break;
							}
						}
					}
					// This test sits outside the namespace check, so text under elements in other
					// namespaces is also collected.
					if (reader.NodeType == XmlNodeType.Text ||
						reader.NodeType == XmlNodeType.CDATA)
					{
						contentValue.Append(reader.Value);
					}
				}
				Logger.Write("load completed");
			}
			finally
			{
				// Closing in finally releases the file even when parsing throws.
				reader.Close();
				Logger.Write("load closed");
			}
		}

		public static TransformationInfo[] LoadTransformationSelectorFiles(string[] selectorPaths)
		{
			ArrayList list = new ArrayList();
			foreach (string selectorPath in selectorPaths)
			{
				Logger.Write("try to load " + selectorPath + " as transformation");
				// Missing files are only logged and skipped, so the result can be empty.
				if (File.Exists(selectorPath))
				{
					loadTransformationSelectorFiles(selectorPath, list);
				}
			}
			return (TransformationInfo[]) list.ToArray(typeof(TransformationInfo));
		}

		public static XslTransform GetXslTransform(TransformationInfo info)
		{
			return rawGetXslTransform(info.FileName);
		}

		public static TransformationInfo GetTransformationInfo(string userAgent)
		{
			// The Regex match is a search, not a full match, unless the pattern anchors itself; an
			// earlier broad pattern hides later ones.
			foreach (TransformationInfo info in transformationSelectorInfos)
			{
				Match match = info.CompiledRExp.Match(userAgent);
				if (match.Success)
				{
					return info;
				}
			}
			// Also reached when no selector entries were loaded.
			throw new ApplicationException("User-Agent: " + userAgent + "に対応する変換が見付かりませんでした。");
		}
	}
}
