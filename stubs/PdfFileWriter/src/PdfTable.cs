// Stand-in for PdfFileWriter.PdfTable, which no registry here serves.
// A table drawn row by row: the header starts the table on each page, a row that does not fit
// moves to a new page, and borders frame the rows of each page.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfFileWriter
{
    /// <summary>
    /// Called when the table starts on a page; tableStartPos is the top of its header.
    /// </summary>
    public delegate void PdfTableStart(PdfTable table, double tableStartPos);

    /// <summary>
    /// A rectangle by its edges, in the document's unit.
    /// </summary>
    public class PdfRectangle
    {
        public PdfRectangle(double left, double bottom, double right, double top)
        {
            Left = left;
            Bottom = bottom;
            Right = right;
            Top = top;
        }

        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
    }

    /// <summary>
    /// How a cell's value is shown. An empty BackgroundColor leaves the cell unfilled.
    /// </summary>
    public class PdfTableStyle
    {
        public ContentAlignment Alignment { get; set; } = ContentAlignment.TopLeft;
        public Color BackgroundColor { get; set; } = Color.Empty;
        public Color ForegroundColor { get; set; } = Color.Black;

        /// <summary>A format for values that take one; null shows the value as it is.</summary>
        public string Format { get; set; }

        /// <summary>When true the value is broken into lines that fit the column.</summary>
        public bool MultiLineText { get; set; }

        internal PdfTableStyle Copy()
        {
            return (PdfTableStyle)MemberwiseClone();
        }
    }

    /// <summary>
    /// One header or row cell; with no style of its own it takes the table's default.
    /// </summary>
    public class PdfTableCell
    {
        private readonly Func<PdfTableStyle> _defaultStyle;
        private PdfTableStyle _style;

        internal PdfTableCell(Func<PdfTableStyle> defaultStyle)
        {
            _defaultStyle = defaultStyle;
        }

        public object Value { get; set; }

        public PdfTableStyle Style
        {
            get { return _style ?? _defaultStyle(); }
            set { _style = value; }
        }

        internal string Text
        {
            get
            {
                var formattable = Value as IFormattable;
                if (formattable != null && Style.Format != null)
                {
                    return formattable.ToString(Style.Format, null);
                }
                return Value == null ? string.Empty : Value.ToString();
            }
        }
    }

    /// <summary>
    /// The outer frame and the inner grid lines of a table.
    /// </summary>
    public class PdfTableBorder
    {
        internal double FrameWidth;
        internal Color FrameColor = Color.Black;
        internal double GridWidth;
        internal Color GridColor = Color.Black;

        public void SetAllBorders(double frameWidth, Color frameColor, double gridWidth, Color gridColor)
        {
            FrameWidth = frameWidth;
            FrameColor = frameColor;
            GridWidth = gridWidth;
            GridColor = gridColor;
        }
    }

    /// <summary>
    /// A table of columns set by SetColumnWidth; fill Cell and call DrawRow for each row, then
    /// Close.
    /// </summary>
    public class PdfTable
    {
        private readonly PdfDocument _document;
        private readonly PdfFont _font;
        private readonly double _fontSize;
        private readonly double _padding;
        private double[] _widths = new double[0];
        private bool _started;
        private double _pageTop;
        private double _rowTop;

        /// <summary>
        /// A table on page, drawn in contents with font at fontSize. Its area is the page less a
        /// one inch margin, with room above it for a title.
        /// </summary>
        public PdfTable(PdfPage page, PdfContents contents, PdfFont font, double fontSize)
        {
            _document = page.Document;
            Contents = contents;
            _font = font;
            _fontSize = fontSize;
            double inch = 72.0 / _document.ScaleFactor;
            _padding = 0.05 * inch;
            double width = _document.PageWidth / _document.ScaleFactor;
            double height = _document.PageHeight / _document.ScaleFactor;
            TableArea = new PdfRectangle(inch, inch, width - inch, height - 1.5 * inch);
            Borders = new PdfTableBorder();
            Header = new PdfTableCell[0];
            Cell = new PdfTableCell[0];
        }

        public event PdfTableStart TableStartEvent;

        public PdfRectangle TableArea { get; set; }

        /// <summary>The contents of the page the table is on now.</summary>
        public PdfContents Contents { get; private set; }

        public PdfTableBorder Borders { get; }
        public PdfTableStyle DefaultHeaderStyle { get; } = new PdfTableStyle();
        public PdfTableStyle DefaultCellStyle { get; } = new PdfTableStyle();

        /// <summary>A new style copied from DefaultHeaderStyle.</summary>
        public PdfTableStyle HeaderStyle
        {
            get { return DefaultHeaderStyle.Copy(); }
        }

        /// <summary>A new style copied from DefaultCellStyle.</summary>
        public PdfTableStyle CellStyle
        {
            get { return DefaultCellStyle.Copy(); }
        }

        public PdfTableCell[] Header { get; private set; }
        public PdfTableCell[] Cell { get; private set; }

        /// <summary>
        /// Sets the number of columns and their widths, from the left of the table area.
        /// </summary>
        public void SetColumnWidth(double[] columnWidth)
        {
            _widths = (double[])columnWidth.Clone();
            Header = new PdfTableCell[_widths.Length];
            Cell = new PdfTableCell[_widths.Length];
            for (int i = 0; i < _widths.Length; i++)
            {
                Header[i] = new PdfTableCell(() => DefaultHeaderStyle);
                Cell[i] = new PdfTableCell(() => DefaultCellStyle);
            }
        }

        /// <summary>
        /// Draws the cells as the next row. A row that does not fit above the bottom of the table
        /// area, or any row when newPage is true, goes to a new page.
        /// </summary>
        public void DrawRow(bool newPage)
        {
            if (!_started)
            {
                StartPage();
            }
            double height = RowHeight(Cell);
            if (newPage || _rowTop - height < TableArea.Bottom)
            {
                EndPage();
                Contents = new PdfContents(new PdfPage(_document));
                StartPage();
            }
            DrawCells(Cell, height);
        }

        /// <summary>
        /// Ends the table; a table with no rows still shows its header.
        /// </summary>
        public void Close()
        {
            if (!_started)
            {
                StartPage();
            }
            EndPage();
        }

        private void StartPage()
        {
            _started = true;
            _pageTop = TableArea.Top;
            _rowTop = _pageTop;
            TableStartEvent?.Invoke(this, _pageTop);
            DrawCells(Header, RowHeight(Header));
        }

        private void EndPage()
        {
            double right = TableArea.Left + Total(_widths.Length);
            double frame = Borders.FrameWidth;
            Contents.DrawLine(TableArea.Left, _pageTop, right, _pageTop, frame, Borders.FrameColor);
            Contents.DrawLine(TableArea.Left, _rowTop, right, _rowTop, frame, Borders.FrameColor);
            Contents.DrawLine(TableArea.Left, _pageTop, TableArea.Left, _rowTop, frame, Borders.FrameColor);
            Contents.DrawLine(right, _pageTop, right, _rowTop, frame, Borders.FrameColor);
        }

        private double Total(int columns)
        {
            double total = 0;
            for (int i = 0; i < columns; i++)
            {
                total += _widths[i];
            }
            return total;
        }

        private List<string> Lines(PdfTableCell cell, int column)
        {
            var lines = new List<string>();
            string text = cell.Text;
            if (!cell.Style.MultiLineText)
            {
                lines.Add(text);
                return lines;
            }
            double width = _widths[column] - 2 * _padding;
            foreach (string paragraph in text.Replace("\r", "").Split('\n'))
            {
                string line = string.Empty;
                foreach (string word in paragraph.Split(' '))
                {
                    string longer = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && Contents.TextWidth(_font, _fontSize, longer) > width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = longer;
                    }
                }
                lines.Add(line);
            }
            return lines;
        }

        private double RowHeight(PdfTableCell[] cells)
        {
            int lines = 1;
            for (int i = 0; i < cells.Length; i++)
            {
                lines = Math.Max(lines, Lines(cells[i], i).Count);
            }
            return lines * _font.LineSpacing(_fontSize) + 2 * _padding;
        }

        private void DrawCells(PdfTableCell[] cells, double height)
        {
            double bottom = _rowTop - height;
            double left = TableArea.Left;
            double lineSpacing = _font.LineSpacing(_fontSize);
            for (int i = 0; i < cells.Length; i++)
            {
                PdfTableStyle style = cells[i].Style;
                double width = _widths[i];
                if (!style.BackgroundColor.IsEmpty)
                {
                    Contents.FillRectangle(left, bottom, width, height, style.BackgroundColor);
                }
                List<string> lines = Lines(cells[i], i);
                string name = style.Alignment.ToString();
                double textHeight = lines.Count * lineSpacing;
                double top = name.StartsWith("Top") ? _rowTop - _padding
                    : name.StartsWith("Bottom") ? bottom + _padding + textHeight
                    : bottom + (height + textHeight) / 2;
                TextJustify justify = name.EndsWith("Center") ? TextJustify.Center : name.EndsWith("Right") ? TextJustify.Right : TextJustify.Left;
                double x = justify == TextJustify.Center ? left + width / 2 : justify == TextJustify.Right ? left + width - _padding : left + _padding;
                foreach (string line in lines)
                {
                    double baseline = top - _font.Ascent(_fontSize);
                    Contents.DrawText(_font, _fontSize, x, baseline, justify, DrawStyle.Normal, style.ForegroundColor, line);
                    top -= lineSpacing;
                }
                if (i > 0)
                {
                    Contents.DrawLine(left, _rowTop, left, bottom, Borders.GridWidth, Borders.GridColor);
                }
                left += width;
            }
            Contents.DrawLine(TableArea.Left, bottom, left, bottom, Borders.GridWidth, Borders.GridColor);
            _rowTop = bottom;
        }
    }
}
