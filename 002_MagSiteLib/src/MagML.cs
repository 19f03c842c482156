/*
 * Turns MagML source text into an XHTML fragment by passing it through a tokenizer, a parser and
 * an XHTML generator in that order. The generator's results are then copied into the public
 * fields: the rendered body, the error flag, the categories and two ASIN lists. Callers read these
 * fields after Compile returns. The three-argument overload calls the four-argument one with
 * preview set to false.
 */
using System.Collections;
using System.Collections.Generic;

namespace MagSiteLib
{
    public class MagML
    {
        public const string RendererName = "MagML Renderer 0.01 (MagSite1 0.31)";

        public string RenderedBody;
        public bool EncountedError;
        public System.Collections.ArrayList Categories;
        public List<string> EmbeddedAsins;
        public List<string> RepresentAsins;

        public void Compile(string src, MagAttachedFileInformations attahedFileInfomations, bool modulafMode, bool preview)
        {
            MagTokenizer tokenizer;
            MagParser parser;
            MagXHTMLGenerator magXHTMLGenerator;

            tokenizer = new MagTokenizer(src);
            parser = new MagParser(tokenizer);
            // Results are read from the generator's properties straight after construction,
            // because no separate run method is called on any of the three objects.
            magXHTMLGenerator = new MagXHTMLGenerator(parser.MagTree, attahedFileInfomations, modulafMode, preview);

            RenderedBody = magXHTMLGenerator.XhtmlFragmentString;
            EncountedError = magXHTMLGenerator.EncountedError;
            Categories = magXHTMLGenerator.Categories;
            EmbeddedAsins = magXHTMLGenerator.EmbeddedAsins;
            RepresentAsins = magXHTMLGenerator.RepresentAsins;
        }

        // préviewを指定しない場合はプレビュー動作しない。
        public void Compile(string src, MagAttachedFileInformations attahedFileInfomations, bool modulafMode)
        {
            this.Compile(src, attahedFileInfomations, modulafMode, false);
        }
    }
}
