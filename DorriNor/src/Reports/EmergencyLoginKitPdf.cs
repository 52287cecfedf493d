/*
 * Builds a one-page Letter-size PDF that shows a header, a block of instructions and the account's
 * user name, email, server and master key, then can open it in a viewer. Create stores the
 * document, page and contents objects in fields and defines the two fonts. It then runs
 * DrawHeader, DrawInstructions and DrawDetails, which all draw onto the shared Contents, and only
 * after that does CreateFile write the file. The draw helpers read those fields, so they only work
 * when called from Create. Coordinates are inches from the bottom-left of the page, so a larger y
 * is higher up.
 */
using System;
using System.IO;
using System.Windows;
using PdfFileWriter;

namespace DorriNor.Reports
{
    public class EmergencyLoginKitPdf {
        PdfFont ArialNormal;
        PdfFont ArialBold;

        /// <summary>
        /// Document, Page and Contents are replaced on each Create call, and one page holds all
        /// output.
        /// </summary>
        PdfDocument Document;
        PdfPage Page;
        PdfContents Contents;

        public string CreatedBy { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string MasterKey { get; set; }
        public string Server { get; set; }
        /// <summary>
        /// Path.Combine throws when KitLocation is null, and Create's catch turns that into the
        /// error message box.
        /// </summary>
        public string KitLocation { get; set; }
        public string ReportName { get; set; }

        /// <summary>
        /// The default name is fixed, so every kit created in the same folder targets the same path
        /// unless ReportName is changed first.
        /// </summary>
        public EmergencyLoginKitPdf() {
            ReportName = "DorriNor Emergency Login.pdf";
        }

        /// <summary>
        /// Any exception is caught and shown as a localized message box, and the caller gets
        /// nothing to tell success from failure. A failure while launching the viewer still shows
        /// the error even though the file has already been written.
        /// </summary>
        public void Create(bool shouldShow = true) {
            try {
                string filename = Path.Combine(KitLocation, ReportName);
                Document = new PdfDocument(PaperType.Letter, false, UnitOfMeasure.Inch, filename) {
                    Debug = false
                };
                // The fonts must exist before drawing starts because every DrawText call below
                // passes ArialNormal or ArialBold.
                DefineFontResources();
                Page = new PdfPage(Document);
                Contents = new PdfContents(Page);

                DrawHeader();
                DrawInstructions();
                DrawDetails();
                // CreateFile must run before the viewer starts, because the viewer opens the file
                // by its path.
                Document.CreateFile();
                if (shouldShow) {
                    // Starting a process on the PDF path hands the file to whatever program the
                    // system associates with its type.
                    System.Diagnostics.Process proc = new System.Diagnostics.Process {
                        StartInfo = new System.Diagnostics.ProcessStartInfo(filename)
                    };
                    proc.Start();
                }
            } catch {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("EmergencyLogonKitErrorCreating"),ResourceStringManager.Instance.ResourceManager.GetString("Title"),MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        void DefineFontResources() {
            string fontName = "Arial";
            ArialNormal = PdfFont.CreatePdfFont(Document, fontName, System.Drawing.FontStyle.Regular, true);
            ArialBold = PdfFont.CreatePdfFont(Document, fontName, System.Drawing.FontStyle.Bold, true);
        }

        void DrawHeader() {
            // This dark blue fill is set outside any save/restore pair, so it applies to all three
            // title lines. The black date below is wrapped in
            // SaveGraphicsState/RestoreGraphicsState so that the fill returns to dark blue
            // afterwards.
            Contents.SetColorNonStroking(System.Drawing.Color.FromArgb(10, 30, 47));
            Contents.DrawText(ArialNormal, 24, 1, 10.25, TextJustify.Left, ResourceStringManager.Instance.ResourceManager.GetString("Title"));
            Contents.DrawText(ArialBold, 36, 1, 9.75, TextJustify.Left, ResourceStringManager.Instance.ResourceManager.GetString("Emergency"));
            Contents.DrawText(ArialBold, 36, 1, 9.28, TextJustify.Left, ResourceStringManager.Instance.ResourceManager.GetString("LoginKit"));
            Contents.SaveGraphicsState();
            Contents.SetColorNonStroking(System.Drawing.Color.Black);
            // At x 6.25 and y 10.5 the date sits at top right, above the title. Today's short date
            // in the current culture fills the localized "Created" format.
            Contents.DrawText(ArialNormal, 12, 6.25, 10.5, TextJustify.Left, string.Format(ResourceStringManager.Instance.ResourceManager.GetString("Created"),DateTime.Today.ToShortDateString()));
            Contents.RestoreGraphicsState();
        }

        void DrawInstructions() {
            Contents.SaveGraphicsState();
            // Moves the origin 1.1 inches right and up, so the text-box position below is measured
            // from that point.
            Contents.Translate(1.1, 1.1);
            TextBox textBox = new TextBox(6.3, 0, 0.5);
            textBox.AddText(ArialNormal, 12, ResourceStringManager.Instance.ResourceManager.GetString("EmergencyLogonKitBackupInfo"));
            double y = 7.9;
            // y is passed by reference so the call can move it, but its new value is not read
            // afterwards. The 6.3-inch box width set above is the width that FitToWidth justifies
            // each line to.
            Contents.DrawText(0, ref y, 0, 0, 0.015, 0.05,TextBoxJustify.FitToWidth,textBox, null);
            
        }

        void DrawDetails() {
            Contents.SaveGraphicsState();
            Contents.Translate(0, 1.1);
            Contents.SetLineWidth(0);
            Contents.SetColorNonStroking(System.Drawing.Color.FromArgb(240, 244, 247));
            Contents.SetColorStroking(System.Drawing.Color.FromArgb(212, 215, 216));
            // Draws the background panel, 6.5 wide by 5 tall, with its lower edge at y -1 in the
            // translated space. It is filled light blue-gray with a light gray outline, and the
            // restore that follows stops these colors reaching later drawing.
            Contents.DrawRoundedRectangle(0, -1, 6.5, 5, 0.05, PaintOp.CloseFillStroke);
            Contents.RestoreGraphicsState();
            Contents.SaveGraphicsState();
            Contents.DrawText(ArialBold, 15, 3.03, 4.60, TextJustify.Center, ResourceStringManager.Instance.ResourceManager.GetString("DorriNorAccount"));
            Contents.RestoreGraphicsState();
            Contents.SaveGraphicsState();
            // Each field row is a small label, a rounded box of height btv, and the value printed
            // inside that box. y tracks text baselines and bty tracks box bottoms. Per row, y
            // drops 0.33 and then vertInc, while bty drops inc.
            double vertStart = 0.30;
            double y = 3.1;
            double smallFontSize = 12;
            double fontSize = 13.0;
            double btx = 0.3;
            double bty = 2.6;
            double btw = 5.9;
            double btv = 0.4;
            double vertOffset = 0.05;
            double vertInc = 0.49;
            double inc = 0.80;
            Contents.Translate(0, 1.1);
            Contents.SetColorNonStroking(System.Drawing.Color.Black);
            // Worked example: the first label is at y 3.1 and its box spans 2.6–3.0, with the
            // value baseline at 2.77 inside it. Next, y becomes 2.28 and bty 1.8, so the email box
            // spans 1.8–2.2 with its value at 1.95.
            Contents.DrawText(ArialNormal, smallFontSize, vertStart, y, TextJustify.Left, ResourceStringManager.Instance.ResourceManager.GetString("UserName"));
            Contents.SetColorNonStroking(System.Drawing.Color.Transparent);
            Contents.SetColorStroking(System.Drawing.Color.FromArgb(212, 215, 216));
            Contents.DrawRoundedRectangle(btx, bty, btw, btv, vertOffset, PaintOp.CloseFillStroke);
            y -= 0.33;
            Contents.SetColorNonStroking(System.Drawing.Color.Black);
            Contents.DrawText(ArialNormal, fontSize, vertStart + 0.1, y, TextJustify.Left, Username);
            y -= vertInc;
            bty -= inc;
            Contents.SetColorNonStroking(System.Drawing.Color.Black);
            Contents.DrawText(ArialNormal, smallFontSize, vertStart, y, TextJustify.Left, ResourceStringManager.Instance.ResourceManager.GetString("EmailLabel"));
            Contents.SetColorNonStroking(System.Drawing.Color.Transparent);
            Contents.SetColorStroking(System.Drawing.Color.FromArgb(212, 215, 216));
            Contents.DrawRoundedRectangle(btx, bty, btw, btv, vertOffset, PaintOp.CloseFillStroke);
            y -= 0.33;
            Contents.SetColorNonStroking(System.Drawing.Color.Black);
            Contents.DrawText(ArialNormal, fontSize,vertStart+0.1, y, TextJustify.Left, Email);
            y -= vertInc;
            bty -= inc;
            Contents.SetColorNonStroking(System.Drawing.Color.Black);
            Contents.DrawText(ArialNormal, smallFontSize, vertStart, y, TextJustify.Left,ResourceStringManager.Instance.ResourceManager.GetString("ServerName"));
            Contents.SetColorNonStroking(System.Drawing.Color.Transparent);
            Contents.SetColorStroking(System.Drawing.Color.FromArgb(212, 215, 216));
            Contents.DrawRoundedRectangle(btx, bty, btw, btv, vertOffset, PaintOp.CloseFillStroke);
            y -= 0.33;
            Contents.SetColorNonStroking(System.Drawing.Color.Black);
            Contents.DrawText(ArialNormal, fontSize, vertStart + 0.1, y, TextJustify.Left, Server);
            y -= vertInc;
            bty -= inc;
            Contents.SetColorNonStroking(System.Drawing.Color.Black);
            // With y at 0.64, the label goes to 0.68 and the box spans 0.2–0.6. After the 0.35
            // step the value sits at 0.33.
            Contents.DrawText(ArialNormal, smallFontSize, vertStart, y + 0.04, TextJustify.Left, ResourceStringManager.Instance.ResourceManager.GetString("MasterEncryptionPassword"));
            Contents.SetColorNonStroking(System.Drawing.Color.Transparent);
            Contents.SetColorStroking(System.Drawing.Color.FromArgb(212, 215, 216));
            Contents.DrawRoundedRectangle(btx, bty, btw, btv, vertOffset, PaintOp.CloseFillStroke);
            y -= 0.35;
            Contents.SetColorNonStroking(System.Drawing.Color.Black);
            Contents.DrawText(ArialNormal, fontSize, vertStart + 0.1, y + 0.04, TextJustify.Left, MasterKey);
            y -= vertInc;
            bty -= inc;
            Contents.SetColorNonStroking(System.Drawing.Color.Black);
            // This last row gets only a label and a box at bty -0.6. No property supplies text for
            // it, so the box prints blank.
            Contents.DrawText(ArialNormal, smallFontSize, vertStart, y + 0.08, TextJustify.Left, ResourceStringManager.Instance.ResourceManager.GetString("LoginPassword"));
            Contents.SetColorNonStroking(System.Drawing.Color.Transparent);
            Contents.SetColorStroking(System.Drawing.Color.FromArgb(212, 215, 216));
            Contents.DrawRoundedRectangle(btx, bty, btw, btv, vertOffset, PaintOp.CloseFillStroke);
            // Matches the SaveGraphicsState taken before the field rows.
            Contents.RestoreGraphicsState();
        }
    }
}
