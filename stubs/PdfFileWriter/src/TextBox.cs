// Stand-in for PdfFileWriter.TextBox, which no registry here serves.
// Text that is broken into lines of a set width when it is drawn.
using System.Collections.Generic;

namespace PdfFileWriter
{
    public enum TextBoxJustify
    {
        /// <summary>Every line but the last of a paragraph is stretched to the box's width.</summary>
        FitToWidth
    }

    /// <summary>
    /// Paragraphs of text to be drawn within a width; a new line character starts a paragraph.
    /// </summary>
    public class TextBox
    {
        internal class Word
        {
            public string Text;
            public PdfFont Font;
            public double FontSize;
            public double Width;
            public double SpaceAfter;
        }

        internal class Line
        {
            public readonly List<Word> Words = new List<Word>();
            public double Indent;
            public double Width;
            public double Height;
            public double Ascent;
            public bool EndsParagraph;
        }

        private readonly List<KeyValuePair<PdfFont, KeyValuePair<double, string>>> _texts = new List<KeyValuePair<PdfFont, KeyValuePair<double, string>>>();

        /// <summary>
        /// A box width wide whose paragraphs start firstLineIndent in. lineBreakFactor is kept for
        /// callers; lines break between words.
        /// </summary>
        public TextBox(double width, double firstLineIndent, double lineBreakFactor)
        {
            Width = width;
            FirstLineIndent = firstLineIndent;
        }

        public double Width { get; }
        public double FirstLineIndent { get; }

        public void AddText(PdfFont font, double fontSize, string text)
        {
            _texts.Add(new KeyValuePair<PdfFont, KeyValuePair<double, string>>(font, new KeyValuePair<double, string>(fontSize, text ?? string.Empty)));
        }

        internal List<Line> Layout(PdfContents contents)
        {
            var lines = new List<Line>();
            Line line = NewLine(lines, FirstLineIndent);
            foreach (var text in _texts)
            {
                PdfFont font = text.Key;
                double size = text.Value.Key;
                double space = contents.TextWidth(font, size, " ");
                string[] paragraphs = text.Value.Value.Replace("\r", "").Split('\n');
                for (int p = 0; p < paragraphs.Length; p++)
                {
                    if (p > 0)
                    {
                        line.EndsParagraph = true;
                        line = NewLine(lines, FirstLineIndent);
                    }
                    foreach (string part in paragraphs[p].Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        var word = new Word { Text = part, Font = font, FontSize = size, Width = contents.TextWidth(font, size, part), SpaceAfter = space };
                        double needed = line.Words.Count == 0 ? word.Width : line.Width + line.Words[line.Words.Count - 1].SpaceAfter + word.Width;
                        // A word is never split here: a word wider than Width is placed alone on a
                        // new line and runs past the box, where PdfFileWriter can break a long
                        // word inside it.
                        if (line.Words.Count > 0 && line.Indent + needed > Width)
                        {
                            line = NewLine(lines, 0);
                            needed = word.Width;
                        }
                        line.Words.Add(word);
                        line.Width = needed;
                        line.Height = System.Math.Max(line.Height, font.LineSpacing(size));
                        line.Ascent = System.Math.Max(line.Ascent, font.Ascent(size));
                    }
                    if (line.Height == 0)
                    {
                        line.Height = font.LineSpacing(size);
                        line.Ascent = font.Ascent(size);
                    }
                }
            }
            line.EndsParagraph = true;
            return lines;
        }

        private static Line NewLine(List<Line> lines, double indent)
        {
            var line = new Line { Indent = indent };
            lines.Add(line);
            return line;
        }
    }
}
