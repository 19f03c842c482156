/*
 * Appends timestamped lines to one UTF-8 file per day under a fixed folder, and does nothing if
 * that folder did not exist when the type was initialized.
 */
using System;
using System.IO;
using System.Text;

namespace ModulaFLibrary
{
	public class Logger {
		private static bool logEnabled;
		private const string logDirectory = @"c:\modulaf_log";

		public static void Write(string msg) {
			if (! logEnabled) {
				return;
			}
			// Locking on the type serializes writers, so concurrent requests do not open the same
			// daily file at once.
			lock (typeof(Logger)) {
				DateTime time = DateTime.Now;
				using (StreamWriter sw = new StreamWriter(Path.Combine(logDirectory, time.ToString("yyyyMMdd") + ".log"),
									  true,
									  Encoding.UTF8)) {
					sw.WriteLine(time.ToString("yyyy/MM/dd HH:mm:ss") + " : " + msg);
				}
			}
		}
		
		static Logger() {
			if(Directory.Exists(logDirectory)) {
				logEnabled = true;
			}
		}
	}
}
