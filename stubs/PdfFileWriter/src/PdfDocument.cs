// Stand-in for PdfFileWriter (PDF documents), which no registry here serves.
// Only the members the client's reports use; the PDF itself is written by PDFsharp.
// Positions are in the document's unit of measure, from the page's bottom-left corner.
using System.Collections.Generic;
using PdfSharp.Drawing;

namespace PdfFileWriter
{
    public enum PaperType
    {
        Letter,
        A4
    }

    public enum UnitOfMeasure
    {
        Inch
    }

    /// <summary>
    /// One PDF file: its pages and their contents, written out by CreateFile.
    /// </summary>
    public class PdfDocument
    {
        private readonly string _fileName;

        internal readonly PdfSharp.Pdf.PdfDocument Pdf = new PdfSharp.Pdf.PdfDocument();
        internal readonly List<PdfContents> Contents = new List<PdfContents>();

        /// <summary>
        /// Starts a document of the given paper, upright or landscape, with positions in unit.
        /// </summary>
        public PdfDocument(PaperType paper, bool landscape, UnitOfMeasure unit, string fileName)
        {
            _fileName = fileName;
            ScaleFactor = 72.0;
            double width = paper == PaperType.A4 ? 595.28 : 612.0;
            double height = paper == PaperType.A4 ? 841.89 : 792.0;
            PageWidth = landscape ? height : width;
            PageHeight = landscape ? width : height;
        }

        /// <summary>
        /// When true the page contents are written uncompressed, so the file can be read as text.
        /// </summary>
        public bool Debug { get; set; }

        /// <summary>Points per unit of measure.</summary>
        internal double ScaleFactor { get; }

        /// <summary>Page size in points.</summary>
        internal double PageWidth { get; }
        internal double PageHeight { get; }

        /// <summary>
        /// Writes the document to its file.
        /// </summary>
        public void CreateFile()
        {
            foreach (PdfContents contents in Contents)
            {
                contents.Close();
            }
            Pdf.Options.CompressContentStreams = !Debug;
            Pdf.Save(_fileName);
        }
    }

    /// <summary>
    /// A page added at the end of its document.
    /// </summary>
    public class PdfPage
    {
        public PdfPage(PdfDocument document)
        {
            Document = document;
            Page = document.Pdf.AddPage();
            Page.Width = XUnit.FromPoint(document.PageWidth);
            Page.Height = XUnit.FromPoint(document.PageHeight);
        }

        internal PdfDocument Document { get; }
        internal PdfSharp.Pdf.PdfPage Page { get; }
    }
}
