// Stand-in for the outside NestedHtmlWriter library, which is not in the repository and no
// registry serves: only the types and members the site calls. Each element writes its start tag
// when created, keeps it open for attributes until its first content, and writes its end tag on
// Dispose. Text and attribute values are escaped; the writer itself is never closed.
using System;
using System.IO;
using System.Text;

namespace NestedHtmlWriter
{
	public enum NhDocumentType
	{
		Xhtml10Transitional = 0
	}

	public static class NhUtil
	{
		/// <summary>
		/// Escapes text for HTML and XML alike, quotes included.
		/// </summary>
		public static string QuoteText(string text)
		{
			if (text == null) return String.Empty;
			StringBuilder sb = new StringBuilder(text.Length);
			foreach (char c in text) {
				switch (c) {
				case '&': sb.Append("&amp;"); break;
				case '<': sb.Append("&lt;"); break;
				case '>': sb.Append("&gt;"); break;
				case '"': sb.Append("&quot;"); break;
				case '\'': sb.Append("&#39;"); break;
				default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}
	}

	public abstract class NhElement : IDisposable
	{
		protected readonly TextWriter writer;
		private readonly NhElement parent;
		private readonly string tag;
		private bool startTagOpen;
		private bool closed;
		private NhElement openChild;

		internal NhElement(TextWriter writer, NhElement parent, string tag)
		{
			this.writer = writer;
			this.parent = parent;
			this.tag = tag;
			if (parent != null) {
				parent.beginContent();
				parent.openChild = this;
			}
			writer.Write("<" + tag);
			startTagOpen = true;
		}

		/// <summary>
		/// Closes the start tag before any content; a child still open is an error.
		/// </summary>
		internal void beginContent()
		{
			if (closed || (openChild != null && !openChild.closed)) {
				throw new InvalidOperationException("<" + tag + "> cannot take content now");
			}
			if (startTagOpen) {
				writer.Write(">");
				startTagOpen = false;
			}
		}

		private bool isVoid { get { return tag == "img" || tag == "input"; } }

		private bool isBlock
		{
			get {
				switch (tag) {
				case "p": case "div": case "form": case "table": case "tr": case "td": case "th": case "body":
					return true;
				}
				return tag.Length == 2 && tag[0] == 'h';
			}
		}

		public void WriteAttribute(string name, string value)
		{
			if (!startTagOpen) {
				throw new InvalidOperationException("the start tag of <" + tag + "> is already closed");
			}
			writer.Write(" " + name + "=\"" + NhUtil.QuoteText(value).Replace("\r", "&#13;").Replace("\n", "&#10;") + "\"");
		}

		public void WriteClassAttr(string className)
		{
			WriteAttribute("class", className);
		}

		public void WriteIDAttr(string id)
		{
			WriteAttribute("id", id);
		}

		public void WriteRawString(string raw)
		{
			beginContent();
			writer.Write(raw);
		}

		public void Dispose()
		{
			if (closed) return;
			if (openChild != null) openChild.Dispose();
			if (isVoid) {
				writer.Write(" />");
			} else {
				if (startTagOpen) writer.Write(">");
				writer.Write("</" + tag + ">");
			}
			startTagOpen = false;
			closed = true;
			if (isBlock) writer.Write("\r\n");
		}
	}

	public abstract class NhInline : NhElement
	{
		internal NhInline(TextWriter writer, NhElement parent, string tag) : base(writer, parent, tag) { }

		public void WriteText(string text)
		{
			beginContent();
			writer.Write(NhUtil.QuoteText(text));
		}

		public void WriteAText(string href, string text)
		{
			using (NhA a = CreateA()) {
				a.WriteAttribute("href", href);
				a.WriteText(text);
			}
		}

		public void WriteImg(string src, string alt)
		{
			using (NhImg img = CreateImg()) {
				img.WriteAttribute("src", src);
				img.WriteAttribute("alt", alt);
			}
		}

		public void WriteBr()
		{
			beginContent();
			writer.Write("<br />");
		}

		public NhA CreateA() { return new NhA(writer, this); }
		public NhSpan CreateSpan() { return new NhSpan(writer, this); }
		public NhImg CreateImg() { return new NhImg(writer, this); }
		public NhInput CreateInput() { return new NhInput(writer, this); }
	}

	public class NhBlock : NhElement
	{
		internal NhBlock(TextWriter writer, NhElement parent, string tag) : base(writer, parent, tag) { }

		public void WriteHxText(int level, string text)
		{
			using (NhHx hx = CreateHx(level)) {
				hx.WriteText(text);
			}
		}

		public void WritePText(string text)
		{
			using (NhP p = CreateP()) {
				p.WriteText(text);
			}
		}

		public NhP CreateP() { return new NhP(writer, this); }

		public NhHx CreateHx(int level)
		{
			if (level < 1 || level > 6) throw new ArgumentOutOfRangeException("level");
			return new NhHx(writer, this, level);
		}

		public NhTable CreateTable() { return new NhTable(writer, this); }
		public NhDiv CreateDiv() { return new NhDiv(writer, this); }

		public NhForm CreateForm(string action)
		{
			NhForm form = new NhForm(writer, this);
			form.WriteAttribute("action", action);
			return form;
		}
	}

	public class NhP : NhInline { internal NhP(TextWriter w, NhElement p) : base(w, p, "p") { } }
	public class NhHx : NhInline { internal NhHx(TextWriter w, NhElement p, int level) : base(w, p, "h" + level) { } }
	public class NhA : NhInline { internal NhA(TextWriter w, NhElement p) : base(w, p, "a") { } }
	public class NhSpan : NhInline { internal NhSpan(TextWriter w, NhElement p) : base(w, p, "span") { } }
	public class NhTdInline : NhInline { internal NhTdInline(TextWriter w, NhElement p) : base(w, p, "td") { } }
	public class NhThInline : NhInline { internal NhThInline(TextWriter w, NhElement p) : base(w, p, "th") { } }
	public class NhImg : NhElement { internal NhImg(TextWriter w, NhElement p) : base(w, p, "img") { } }
	public class NhInput : NhElement { internal NhInput(TextWriter w, NhElement p) : base(w, p, "input") { } }
	public class NhTdBlock : NhBlock { internal NhTdBlock(TextWriter w, NhElement p) : base(w, p, "td") { } }

	public class NhDiv : NhBlock
	{
		public NhDiv(TextWriter writer, NhElement parent) : base(writer, parent, "div") { }
	}

	public class NhForm : NhBlock
	{
		internal NhForm(TextWriter w, NhElement p) : base(w, p, "form") { }

		public void WriteGetMethod()
		{
			WriteAttribute("method", "get");
		}
	}

	public class NhTable : NhElement
	{
		public NhTable(TextWriter writer, NhElement parent) : base(writer, parent, "table") { }

		public NhTr CreateTr() { return new NhTr(writer, this); }
	}

	public class NhTr : NhElement
	{
		internal NhTr(TextWriter w, NhElement p) : base(w, p, "tr") { }

		public NhTdInline CreateTdInline() { return new NhTdInline(writer, this); }
		public NhTdBlock CreateTdBlock() { return new NhTdBlock(writer, this); }
		public NhThInline CreateThInline() { return new NhThInline(writer, this); }
	}

	/// <summary>
	/// A whole XHTML page: doctype and head in the constructor, the body through B, the end on Dispose.
	/// </summary>
	public class NhQuickDocument : IDisposable
	{
		private readonly TextWriter writer;
		private readonly NhBlock body;
		private bool disposed;

		public NhQuickDocument(TextWriter writer, string title)
			: this(writer, title, NhDocumentType.Xhtml10Transitional, null, null)
		{
		}

		protected NhQuickDocument(TextWriter writer, string title, NhDocumentType documentType,
			string languageCode, string styleSheetUri)
		{
			this.writer = writer;
			string charset = (writer.Encoding == null || writer is StringWriter) ? "utf-8" : writer.Encoding.WebName;
			writer.Write("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">\r\n");
			writer.Write("<html xmlns=\"http://www.w3.org/1999/xhtml\"");
			if (!String.IsNullOrEmpty(languageCode)) {
				string lang = NhUtil.QuoteText(languageCode);
				writer.Write(" xml:lang=\"" + lang + "\" lang=\"" + lang + "\"");
			}
			writer.Write(">\r\n<head>\r\n<meta http-equiv=\"Content-Type\" content=\"text/html; charset=" + charset + "\" />\r\n");
			writer.Write("<title>" + NhUtil.QuoteText(title) + "</title>\r\n");
			if (!String.IsNullOrEmpty(styleSheetUri)) {
				writer.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + NhUtil.QuoteText(styleSheetUri) + "\" />\r\n");
			}
			writer.Write("</head>\r\n");
			body = new NhBlock(writer, null, "body");
		}

		public NhBlock B { get { return body; } }

		public void Dispose()
		{
			if (disposed) return;
			disposed = true;
			body.Dispose();
			writer.Write("</html>\r\n");
		}
	}
}
