/*
 * Opens a FileStream in up to six attempts with 100 ms waits between them. A missing file is
 * retried only while a .$$$ file with the same base name exists; any other IOException is always
 * retried.
 */
using System.IO;
using System.Threading;

namespace MagSiteLib
{
	/// <summary>
	/// 書き手が .$$$ → 本体 と置き換える隙間や共有違反に当たっても、少し待って開き直す。
	/// 本当にファイルが無ければ FileNotFoundException。
	/// </summary>
	public static class SafeFileStream
	{
		public static FileStream CreateFileStream(string path, FileMode mode, FileAccess access, FileShare share)
		{
			for (int retry = 0; ; retry++)
			{
				try
				{
					return new FileStream(path, mode, access, share);
				}
				catch (FileNotFoundException)
				{
					// 書き手が置き換えている最中(.$$$がある)のときだけ待つ
					if (retry >= 5 || !File.Exists(Path.ChangeExtension(path, ".$$$"))) throw;
					Thread.Sleep(100);
				}
				catch (IOException)
				{
					if (retry >= 5) throw;
					Thread.Sleep(100);
				}
			}
		}
	}
}
