/*
 * Writes scaled copies of an attached image, one subdirectory per target width, keeping the aspect
 * ratio and the source format. It can also rewrite a JPEG so its pixels follow its Exif
 * orientation tag. GetResizeWidths hands out a copy, so callers cannot alter the private list.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace MagSiteLib
{
	/// <summary>
	/// 添付画像の縮小版を作る。縮小版は resize/<ID>/<幅>/ に置く。
	/// </summary>
	public static class ResizeManager
	{
		/// <summary>
		/// 縮小する幅。小さい順で、先頭はサムネイルの幅。
		/// </summary>
		private static readonly int[] resizeWidths = { 120, 320, 640, 1024 };

		public static int[] GetResizeWidths()
		{
			return (int[])resizeWidths.Clone();
		}

		/// <summary>
		/// 元の幅widthより小さい縮小幅ごとに縮小版を書く。画像でなければ(width 0)何もしない。
		/// </summary>
		public static void GenerateResizedPictures(ItemID id, string fileName, int width)
		{
			// For example, width 700 writes 120, 320 and 640 but not 1024, while width 120 returns
			// here before opening the file.
			if (width <= resizeWidths[0]) return;
			using (Image img = Image.FromFile(FileLayout.GetAttachedFileName(id, fileName)))
			{
				foreach (int w in resizeWidths)
				{
					if (w >= width) break;
					string dir = Path.Combine(FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(id), w.ToString());
					Directory.CreateDirectory(dir);
					// Height uses integer division, so 800x600 at width 320 gives 600*320/800 =
					// 240. Math.Max keeps very wide images at least 1 pixel tall.
					using (Bitmap resized = new Bitmap(img, w, Math.Max(1, img.Height * w / img.Width)))
					{
						// The cached copy is named with the encoded file name.
						resized.Save(Path.Combine(dir, KeywordFileNameEncoder.Encode(fileName)), img.RawFormat);
					}
				}
			}
		}

		/// <summary>
		/// JPEGの向き情報(Exif 0x0112)どおりに画像を回して保存し直す
		/// </summary>
		public static void FixOrientation(string fullFileName)
		{
			const int orientationId = 0x0112;
			RotateFlipType rotate;
			Bitmap rotated;
			using (Image img = Image.FromFile(fullFileName))
			{
				// Images without the tag stay as they are, and so do orientation values other than
				// 3, 6 and 8, which include the mirrored ones.
				if (Array.IndexOf(img.PropertyIdList, orientationId) < 0) return;
				switch (img.GetPropertyItem(orientationId).Value[0])
				{
					case 3: rotate = RotateFlipType.Rotate180FlipNone; break;
					case 6: rotate = RotateFlipType.Rotate90FlipNone; break;
					case 8: rotate = RotateFlipType.Rotate270FlipNone; break;
					default: return;
				}
				// 元のファイルを閉じてから書き戻すため、複製を回す
				rotated = new Bitmap(img);
			}
			using (rotated)
			{
				rotated.RotateFlip(rotate);
				// Always saved as JPEG, whatever the source format.
				rotated.Save(fullFileName, ImageFormat.Jpeg);
			}
		}
	}
}
