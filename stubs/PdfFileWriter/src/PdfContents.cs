// Stand-in for PdfFileWriter.PdfContents, which no registry here serves.
// The drawing operations of one page, handed on to a PDFsharp XGraphics. The graphics state
// (colours, line width, translation) is kept here and saved and restored as a stack.
using System.Collections.Generic;
using System.Drawing;
using PdfSharp.Drawing;

namespace PdfFileWriter
{
    public enum TextJustify
    {
        Left,
        Center,
        Right
    }

    public enum DrawStyle
    {
        Normal
    }

    public enum PaintOp
    {
        CloseFillStroke
    }

    /// <summary>
    /// What is drawn on one page.
    /// </summary>
    public class PdfContents
    {
        private class State
        {
            public Color Fill = Color.Black;
            public Color Stroke = Color.Black;
            public double LineWidth;
            public double OffsetX;
            public double OffsetY;

            public State Copy()
            {
                return (State)MemberwiseClone();
            }
        }

        private readonly PdfDocument _document;
        private readonly Stack<State> _saved = new Stack<State>();
        private State _state = new State();
        private XGraphics _graphics;

        public PdfContents(PdfPage page)
        {
            _document = page.Document;
            _graphics = XGraphics.FromPdfPage(page.Page);
            _document.Contents.Add(this);
        }

        internal XGraphics Graphics
        {
            get { return _graphics; }
        }

        internal void Close()
        {
            if (_graphics != null)
            {
                _graphics.Dispose();
                _graphics = null;
            }
        }

        public void SetColorNonStroking(Color color)
        {
            _state.Fill = color;
        }

        public void SetColorStroking(Color color)
        {
            _state.Stroke = color;
        }

        public void SetLineWidth(double width)
        {
            _state.LineWidth = width;
        }

        public void SaveGraphicsState()
        {
            _saved.Push(_state.Copy());
        }

        public void RestoreGraphicsState()
        {
            if (_saved.Count > 0)
            {
                _state = _saved.Pop();
            }
        }

        /// <summary>
        /// Moves the origin of what is drawn after it.
        /// </summary>
        public void Translate(double x, double y)
        {
            _state.OffsetX += x;
            _state.OffsetY += y;
        }

        /// <summary>
        /// A rectangle with rounded corners; x, y is its bottom-left corner.
        /// </summary>
        public void DrawRoundedRectangle(double x, double y, double width, double height, double radius, PaintOp paintOp)
        {
            double scale = _document.ScaleFactor;
            XPen pen = new XPen(ToXColor(_state.Stroke), _state.LineWidth * scale);
            XBrush brush = _state.Fill.A == 0 ? null : new XSolidBrush(ToXColor(_state.Fill));
            double corner = 2 * radius * scale;
            _graphics.DrawRoundedRectangle(pen, brush, X(x), Y(y + height), width * scale, height * scale, corner, corner);
        }

        /// <summary>
        /// One line of text in the fill colour; y is its baseline.
        /// </summary>
        public double DrawText(PdfFont font, double fontSize, double posX, double posY, TextJustify justify, string text)
        {
            return DrawText(font, fontSize, posX, posY, justify, DrawStyle.Normal, _state.Fill, text);
        }

        /// <summary>
        /// One line of text in the given colour; returns its width.
        /// </summary>
        public double DrawText(PdfFont font, double fontSize, double posX, double posY, TextJustify justify, DrawStyle drawStyle, Color textColor, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            XFont xfont = font.ToXFont(fontSize);
            XStringFormat format = justify == TextJustify.Center ? XStringFormats.BaseLineCenter
                : justify == TextJustify.Right ? XStringFormats.BaseLineRight : XStringFormats.BaseLineLeft;
            _graphics.DrawString(text, xfont, new XSolidBrush(ToXColor(textColor)), X(posX), Y(posY), format);
            return TextWidth(font, fontSize, text);
        }

        /// <summary>
        /// Draws the lines of textBox from posYTop down, but not below posYBottom. posYTop is moved
        /// below the last line drawn; the return value is the number of lines drawn so far,
        /// counting on from lineNo.
        /// </summary>
        public int DrawText(double posX, ref double posYTop, double posYBottom, int lineNo, double lineExtraSpace, double paragraphExtraSpace, TextBoxJustify justify, TextBox textBox, PdfPage page)
        {
            List<TextBox.Line> lines = textBox.Layout(this);
            for (; lineNo < lines.Count; lineNo++)
            {
                TextBox.Line line = lines[lineNo];
                if (posYTop - line.Height < posYBottom)
                {
                    break;
                }
                double baseline = posYTop - line.Ascent;
                double x = posX + line.Indent;
                double gap = 0;
                if (justify == TextBoxJustify.FitToWidth && !line.EndsParagraph && line.Words.Count > 1)
                {
                    gap = (textBox.Width - line.Indent - line.Width) / (line.Words.Count - 1);
                }
                foreach (TextBox.Word word in line.Words)
                {
                    DrawText(word.Font, word.FontSize, x, baseline, TextJustify.Left, word.Text);
                    x += word.Width + word.SpaceAfter + gap;
                }
                posYTop -= line.Height + lineExtraSpace;
                if (line.EndsParagraph)
                {
                    posYTop -= paragraphExtraSpace;
                }
            }
            return lineNo;
        }

        /// <summary>Width of text, in the document's unit.</summary>
        internal double TextWidth(PdfFont font, double fontSize, string text)
        {
            return _graphics.MeasureString(text, font.ToXFont(fontSize)).Width / _document.ScaleFactor;
        }

        internal void FillRectangle(double x, double y, double width, double height, Color color)
        {
            if (color.A == 0)
            {
                return;
            }
            double scale = _document.ScaleFactor;
            _graphics.DrawRectangle(new XSolidBrush(ToXColor(color)), X(x), Y(y + height), width * scale, height * scale);
        }

        internal void DrawLine(double x1, double y1, double x2, double y2, double width, Color color)
        {
            _graphics.DrawLine(new XPen(ToXColor(color), width * _document.ScaleFactor), X(x1), Y(y1), X(x2), Y(y2));
        }

        private double X(double x)
        {
            return (x + _state.OffsetX) * _document.ScaleFactor;
        }

        private double Y(double y)
        {
            return _document.PageHeight - (y + _state.OffsetY) * _document.ScaleFactor;
        }

        private static XColor ToXColor(Color color)
        {
            return XColor.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
