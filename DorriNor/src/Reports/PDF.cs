/*
 * Builds an A4 audit report PDF, measured in inches, from the rows in AuditData, opens it in the
 * shell's default viewer, records the run in the user history and shows a success dialog with the
 * file path. Print is the entry point and must create Document before CreateReportTable runs,
 * because the page, contents, fonts and table are all built on it. CreateReportTable fills the
 * shared Page, Contents and font fields. The table then calls AuditTableStart through its start
 * event, which reads TableTitleFont, NormalFont and ContentTitle to draw the heading.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using DorriNor.MessageWindows;
using PdfFileWriter;
using FontStyle = System.Drawing.FontStyle;

namespace DorriNor.Reports
{
    public class PDF
    {
        /// <summary>
        /// Set by Print; every page, font and table in the report is created against it.
        /// </summary>
        PdfDocument Document;
        PdfPage Page;
        PdfContents Contents;
        /// <summary>
        /// Assigned in both Print and CreateReportTable, and the later assignment is the one the
        /// table and heading use.
        /// </summary>
        PdfFont NormalFont;
        /// <summary>
        /// Used only by AuditTableStart, at size 16, for the report title.
        /// </summary>
        PdfFont TableTitleFont;
        
        public Window Parent { get; set; }
        public int AssetId { get; set; }
        public string AssetName { get; set; }
        public AuditMode Mode { get; set; }
        public string ContentTitle { get; set; }
        /// <summary>
        /// Each entry becomes one table row, drawn in collection order.
        /// </summary>
        public ObservableCollection<EventRow> AuditData = new ObservableCollection<EventRow>();
        
        /// <summary>
        /// Picks four or five columns from Mode and from whether the report is about the signed-in
        /// user, then draws one row per AuditData entry.
        /// </summary>
        public void CreateReportTable()
        {
            // Column positions in the five-column layout; the four-column layout moves both one
            // place to the left.
            int ClientComputerIndex = 3;
            int DetailsIndex = 4;
            
            Page = new PdfPage(Document);
            Contents = new PdfContents(Page);

            Contents.SetColorNonStroking(Color.Black);

            NormalFont = PdfFont.CreatePdfFont(Document, "Arial", FontStyle.Regular, true);
            PdfFont BoldFont = PdfFont.CreatePdfFont(Document, "Arial", FontStyle.Bold, true);
            PdfFont ItalicFont = PdfFont.CreatePdfFont(Document, "Arial", FontStyle.Italic, true);
            TableTitleFont = PdfFont.CreatePdfFont(Document, "Arial", FontStyle.Bold, true);
            
            // Body text is size 9, and the start handler is attached before any row is drawn.
            PdfTable AuditTable = new PdfTable(Page, Contents, NormalFont, 9);
            AuditTable.TableStartEvent += new PdfTableStart(AuditTableStart);

            // Position table
            AuditTable.TableArea.Top += 0.9;
            // The net change to Top is 0.9 − 0.2 = 0.7 inch, and the rectangle is assigned back so
            // the table uses it.
            PdfRectangle newTableArea = AuditTable.TableArea;
            newTableArea.Top -= 0.2;
            AuditTable.TableArea = newTableArea;

            // If a user is viewing their own audit, remove the manager column
            if (Mode == AuditMode.Users)
            {
                // True when the signed-in user's Id equals AssetId; the header and row code repeat
                // this test and must stay in step with it.
                if (Application.Context.Instance.UserContext.User.Id == AssetId)
                {
                    // These widths sum to 6.9 inches, and the five-column widths below sum to 7.0.
                    AuditTable.SetColumnWidth(new double[] { 1.2, 1.6, 1.0, 3.1 });
                    ClientComputerIndex = 2;
                    DetailsIndex = 3;
                } 
                else
                {
                    AuditTable.SetColumnWidth(new double[] { 1.2, 1.6, 0.7, 1.0, 2.5 });
                }
            } 
            else
            {
                AuditTable.SetColumnWidth(new double[] { 1.2, 1.6, 0.7, 1.0, 2.5 });
            }

            // Set default table style
            Color grayColor = Color.FromArgb(212, 215, 216);
            AuditTable.Borders.SetAllBorders(0.012, grayColor, 0.0025, grayColor);

            // Header cell default style
            AuditTable.DefaultHeaderStyle.Alignment = ContentAlignment.MiddleLeft;
            AuditTable.DefaultHeaderStyle.BackgroundColor = Color.FromArgb(42, 54, 59);
            AuditTable.DefaultHeaderStyle.ForegroundColor = Color.FromArgb(255, 255, 255);
            AuditTable.Header[0].Style = AuditTable.HeaderStyle;
            AuditTable.Header[0].Style.Alignment = ContentAlignment.MiddleLeft;
            AuditTable.Header[1].Style = AuditTable.HeaderStyle;
            AuditTable.Header[1].Style.Alignment = ContentAlignment.MiddleLeft;

            // Data cell default style
            AuditTable.DefaultCellStyle.ForegroundColor = Color.Black;
            
            // Set Headers
            AuditTable.Header[0].Value = ResourceStringManager.Instance.ResourceManager.GetString("Date");
            AuditTable.Header[1].Value = ResourceStringManager.Instance.ResourceManager.GetString("Event");
            // The third column is titled Manager for another user's report and User for any other
            // mode, and it is left out for a user's own report.
            if (Mode == AuditMode.Users)
            {
                if (Application.Context.Instance.UserContext.User.Id != AssetId)
                {
                    AuditTable.Header[2].Value = ResourceStringManager.Instance.ResourceManager.GetString("Manager");
                }
                
            } 
            else
            {
                AuditTable.Header[2].Value = ResourceStringManager.Instance.ResourceManager.GetString("User");
            }
            // In the four-column layout ClientComputerIndex is 2, so this overwrites nothing set
            // above because header 2 was skipped.
            AuditTable.Header[ClientComputerIndex].Value = ResourceStringManager.Instance.ResourceManager.GetString("ClientComputer");
            AuditTable.Header[DetailsIndex].Value = ResourceStringManager.Instance.ResourceManager.GetString("Details");
            
            // Set cell alignment
            AuditTable.DefaultCellStyle.Alignment = ContentAlignment.MiddleLeft;
            AuditTable.Cell[0].Style = AuditTable.CellStyle;
            AuditTable.Cell[0].Style.Alignment = ContentAlignment.MiddleLeft;
            AuditTable.Cell[0].Style.Format = null;
            // Lets long notes wrap onto several lines within the details column.
            AuditTable.Cell[DetailsIndex].Style.MultiLineText = true;

            // Output cells
            int rowNum = 0;
            Color AlternatingRow = Color.FromArgb(244, 247, 249);
            Color NormalRow = Color.FromArgb(255, 255, 255);
            // rowNum starts at 0, so the first row gets the tinted color and the second white;
            // only the date and event cells get a background here.
            foreach (var Log in AuditData)
            {
                // Set alternating colors for rows
                if (rowNum % 2 == 1)
                {
                    AuditTable.Cell[0].Style.BackgroundColor = NormalRow;
                    AuditTable.Cell[1].Style.BackgroundColor = NormalRow;
                }
                else
                {
                    AuditTable.Cell[0].Style.BackgroundColor = AlternatingRow;
                    AuditTable.Cell[1].Style.BackgroundColor = AlternatingRow;
                }
                rowNum++;

                AuditTable.Cell[0].Value = Log.TimeStamp;
                AuditTable.Cell[1].Value = Log.Event;
                if (Mode == AuditMode.Users)
                {
                    if (Application.Context.Instance.UserContext.User.Id != AssetId)
                    {
                        AuditTable.Cell[2].Value = Log.User;
                    }
                } 
                else
                {
                    AuditTable.Cell[2].Value = Log.User;
                }
                AuditTable.Cell[ClientComputerIndex].Value = Log.Client;
                AuditTable.Cell[DetailsIndex].Value = Log.Notes;
                
                // Writes the values set above as one row, and the next pass reuses the same cells.
                AuditTable.DrawRow(false);
            }

            // Close
            AuditTable.Close();
        }

        /// <summary>
        /// The table calls this with its vertical start position. It draws the title 0.3 inch above
        /// that in 16-point text, then the creation date one font descent plus 0.15 inch lower in
        /// 10-point, from the ReportCreatedDate resource with today's long date.
        /// </summary>
        private void AuditTableStart(PdfTable AuditTable, double TableStartPos)
        {
            double AuditTableX, AuditTableY;
            AuditTableX = AuditTable.TableArea.Left;
            AuditTableY = TableStartPos + 0.3;
            
            AuditTable.Contents.DrawText(TableTitleFont, 16, AuditTableX, AuditTableY, TextJustify.Left, DrawStyle.Normal, Color.Black, ContentTitle);
            AuditTableY -= TableTitleFont.Descent(16) + 0.15;
            AuditTable.Contents.DrawText(NormalFont, 10, AuditTableX, AuditTableY, TextJustify.Left, DrawStyle.Normal, Color.Black, string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ReportCreatedDate"), DateTime.Now.ToLongDateString()));
        }

        /// <summary>
        /// Keeps the last maxLength characters and prefixes three dots, so the result can be three
        /// longer than maxLength: "C:\abc\def.txt" with 7 gives "...def.txt". Null and empty pass
        /// through unchanged, and a negative maxLength makes Substring throw.
        /// </summary>
        public string TruncateString(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Length <= maxLength ? value : "..." + value.Substring(value.Length - maxLength);
        }
        
        /// <summary>
        /// Creates the report folder if it is absent, then writes the file, opens it with the
        /// shell, logs the run and shows a modal dialog owned by Parent. An exception while writing
        /// or launching ends the method before the log entry is added.
        /// </summary>
        public void Print()
        {
            // The stamp has year, month, day, hours, minutes and seconds, for example
            // 20240315143007.
            var DocumentName = $"{Path.GetFileNameWithoutExtension(AssetName)}_audit_{DateTime.Now.ToString("yyyyMMddHHmmss")}.pdf";
            Directory.CreateDirectory(Application.Context.Instance.ProgramInfo.ClientReportFolder);
            string DocumentPath = Path.Combine(Application.Context.Instance.ProgramInfo.ClientReportFolder, DocumentName);

            // Create report
            Document = new PdfDocument(PaperType.A4, true, UnitOfMeasure.Inch, DocumentPath);
            NormalFont = PdfFont.CreatePdfFont(Document, "Arial", FontStyle.Regular, true);
            CreateReportTable();

            // Create file and launch report
            Document.CreateFile();
            new Process { StartInfo = new ProcessStartInfo(DocumentPath) { UseShellExecute = true } }.Start();

            // Save report record
            var Manager = new ReportManager();
            Manager.LogAuditAction(Mode, AssetName);

            // Show dialog
            new SuccessWithLink(ResourceStringManager.Instance.ResourceManager.GetString("ReportCreated"), ResourceStringManager.Instance.ResourceManager.GetString("YouReportHasBeenCreated"), DocumentPath) { Owner = Parent }.ShowDialog();
        }
    }
}
