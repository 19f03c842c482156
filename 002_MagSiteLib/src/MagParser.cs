/*
 * Builds a Document node whose children are Line nodes, each carrying its starting source line
 * number as text. A MarkupStart pushes onto a stack, and content goes into the innermost open
 * markup, or into the current line when none is open. MarkupEnd closes the innermost markup, and a
 * line end closes every markup still open, so markup never spans lines. A MarkupEnd with nothing
 * open becomes an Error node in the line instead of an exception.
 */
using System.Collections;

namespace MagSiteLib
{
	/// <summary>
	/// トークン列から、行の列を子に持つ木を作る。マークアップは$$!(一番内側を閉じる)か行末で閉じる。
	/// 誤りは例外にせず、Error節として木に残す。
	/// </summary>
	public class MagParser
	{
		public readonly MagNode MagTree;

		private class OpenMarkup
		{
			public string Name;
			public ArrayList Children = new ArrayList();
		}

		public MagParser(MagTokenizer tokenizer)
		{
			ArrayList lines = new ArrayList();
			ArrayList line = new ArrayList();
			Stack open = new Stack();
			int lineNumber = 1;
			// lineStart is the source line where the current Line began, and it becomes that
			// Line's value; after a multi-line XHTML fragment it lags behind lineNumber.
			int lineStart = 1;
			while (true)
			{
				MagToken token = tokenizer.GetNextToken();
				// Recomputed for each token, so content always lands in whatever markup is
				// innermost at that moment.
				ArrayList current = open.Count == 0 ? line : ((OpenMarkup)open.Peek()).Children;
				switch (token.Type)
				{
					case EMagTokenType.Text:
						current.Add(new MagNode(EMagNodeType.Text, new ArrayList(), token.Value));
						break;
					case EMagTokenType.NoCookText:
						current.Add(new MagNode(EMagNodeType.NoCookText, new ArrayList(), token.Value));
						break;
					case EMagTokenType.XhtmlFragment:
						// Split gives one more piece than there are '\n' characters, so a fragment
						// holding two newlines adds 3 here, on top of the 1 added when its line
						// ends.
						current.Add(new MagNode(EMagNodeType.XhtmlFragment, new ArrayList(), token.Value));
						// 終わりの$$xhtmlまでの行を数える
						lineNumber += token.Value.Split('\n').Length;
						break;
					case EMagTokenType.MarkupStart:
						OpenMarkup m = new OpenMarkup();
						m.Name = token.Value;
						open.Push(m);
						break;
					case EMagTokenType.MarkupEnd:
						if (open.Count == 0)
							line.Add(new MagNode(EMagNodeType.Error, new ArrayList(), "閉じるマークアップの無い $$! があります。"));
						else
							closeMarkup(open, line);
						break;
					case EMagTokenType.Newline:
					case EMagTokenType.EOF:
						while (open.Count > 0) closeMarkup(open, line);
						// A Newline always stores a Line, even an empty one, because blank lines
						// matter to the generator. EOF stores one only if the last line has
						// content, so a trailing newline adds no extra empty Line.
						if (token.Type == EMagTokenType.Newline || line.Count > 0)
							lines.Add(new MagNode(EMagNodeType.Line, line, lineStart.ToString()));
						line = new ArrayList();
						lineNumber++;
						lineStart = lineNumber;
						break;
				}
				// The switch has already handled EOF, so open markup is closed and the last line
				// stored before the loop exits.
				if (token.Type == EMagTokenType.EOF) break;
			}
			MagTree = new MagNode(EMagNodeType.Document, lines);
		}

		/// <summary>
		/// Needs a non-empty stack: pops the innermost markup and appends it as a Markup node to
		/// the markup now on top, or to the line.
		/// </summary>
		private static void closeMarkup(Stack open, ArrayList line)
		{
			OpenMarkup m = (OpenMarkup)open.Pop();
			ArrayList parent = open.Count == 0 ? line : ((OpenMarkup)open.Peek()).Children;
			parent.Add(new MagNode(EMagNodeType.Markup, m.Children, m.Name));
		}
	}
}
