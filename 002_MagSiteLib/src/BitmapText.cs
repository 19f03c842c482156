/*
 * Draws a string as a small white-on-black image, saves it as both PNG and GIF, and returns a URL
 * for it under the external document root. Each format has its own cache from text to URL, guarded
 * by a lock on the class. On a cache miss, both files are drawn and saved, and then the URL is
 * stored. The URL names the file after the text's UTF-8 Base64 form, with the URL-unsafe
 * characters replaced. Reset empties both caches, so later requests draw the files again.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;

namespace MagSiteLib
{
	public class BitmapText
    {
        private static Hashtable tablePng = new Hashtable();
        private static Hashtable tableGif = new Hashtable();

        /// <summary>
        /// Maps the Base64 characters +, / and = to !, $ and -, leaving all others unchanged; for
        /// example, "+/8=" becomes "!$8-".
        /// </summary>
        public static string SpecialCharacterFixer(string text)
        {
            // URL 中の記号を変換する
            StringBuilder b = new StringBuilder();
            foreach (char c in text)
            {
                switch (c)
                {
                case '+':
                    b.Append('!');
                    break;
                case '/':
                    b.Append('$');
                    break;
                case '=':
                    b.Append('-');
                    break;
                default:
                    b.Append(c);
                    break;
                }
            }
            return b.ToString();
        }

        public static string EncodeText(string text)
        {
            return SpecialCharacterFixer(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)));
        }

        private static void createBitmapTextFile(string text)
        {
            using (Font font = new Font(FontFamily.GenericSansSerif.Name, 12))
            {
                using (Bitmap t0 = new Bitmap(1, 1))
                {
                    using (Graphics g0 = Graphics.FromImage(t0))
                    {
                        // A 1×1 bitmap supplies a Graphics object only for measuring. The real
                        // bitmap is sized from that measurement, and the int casts drop any
                        // fractions.
                        SizeF sz = g0.MeasureString(text, font);

                        using (Bitmap image = new Bitmap((int)sz.Width, (int)sz.Height))
                        {
                            using (Graphics g = Graphics.FromImage(image))
                            {
                                g.Clear(Color.Black);
                                using (Brush brush = new SolidBrush(Color.White))
                                {
                                    g.DrawString(text, font, brush, 0, 0);
                                }
                            }

                            image.Save(FileLayout.GetBitmapTextFilenamePng(text), ImageFormat.Png);
                            image.Save(FileLayout.GetBitmapTextFilenameGif(text), ImageFormat.Gif);
                        }
                    }
                }
            }
        }

        private static string getPictureUrl(string text, string extention, Hashtable table)
        {
            lock (typeof(BitmapText))
            {
                // Only the first request for a given text draws files; later requests reuse the
                // stored URL until Reset.
                if (table[text] != null)
                {
                    return (string)(table[text]);
                }

                // Both images are rewritten even though only one format's cache gets the entry, so
                // a later request in the other format draws them once more.
                createBitmapTextFile(text);
                string result = FileLayout.ExternalDocumentRootURLHeader + "text/" + EncodeText(text) + extention;
                table.Add(text, result);
                return result;
            }
        }

        public static string GetPictureUrlPng(string text)
        {
            return BitmapText.getPictureUrl(text, ".png", tablePng);
        }

        public static string GetPictureUrlGif(string text)
        {
            return BitmapText.getPictureUrl(text, ".gif", tableGif);
        }

        public static void Reset()
        {
            lock (typeof(BitmapText))
            {
                tablePng.Clear();
                tableGif.Clear();
            }
        }
    }
}
