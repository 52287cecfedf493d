/*
 * Exports AuditData to a one-sheet .xlsx in the client report folder, opens it, logs the export
 * and shows a dialog linking to the file. Print first decides between four and five columns by
 * checking whether a user audit targets the signed-in user. It then writes a styled header and one
 * row per event, and saves, opens, logs and confirms in that order. Mode, AssetId and AssetName
 * pick the columns, the sheet name and the file name, so they must be set before Print.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using DorriNor.MessageWindows;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace DorriNor.Reports
{
    public class Excel {

        /// <summary>
        /// Filled by the caller before Print and read in collection order, one worksheet row per
        /// item from row 2.
        /// </summary>
        public ObservableCollection<EventRow> AuditData = new ObservableCollection<EventRow>();



        public Window Parent { get; set; }
        public int AssetId { get; set; }
        public String AssetName { get; set; }
        public AuditMode Mode { get; set; }

        /// <summary>
        /// The directory and last extension are stripped from AssetName and a timestamp to the
        /// second is added. For example, "db.main" gives "db_audit_" plus 14 digits plus ".xlsx".
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        String GetDocumentFileName() {
            string filename = string.Format("{0}_audit_{1}.xlsx", Path.GetFileNameWithoutExtension(AssetName), DateTime.Now.ToString("yyyyMMddHHmmss"));
            Directory.CreateDirectory(Application.Context.Instance.ProgramInfo.ClientReportFolder);
            return Path.Combine(Application.Context.Instance.ProgramInfo.ClientReportFolder, filename);
        }

        public void Print() {
            bool isOwnRecords = false;
            // When a user audit targets the signed-in user, the User column is left out and Client
            // and Notes shift left to columns C and D.
            if (Mode == AuditMode.Users && Application.Context.Instance.UserContext.User.Id == AssetId) {
                isOwnRecords = true;
            }

            using (var pkg = new ExcelPackage()) {
                var sheet = pkg.Workbook.Worksheets.Add(AssetName);

                // Write header row:
                sheet.Cells[1, 1].Value = ResourceStringManager.Instance.ResourceManager.GetString("Date");
                sheet.Cells[1, 2].Value = ResourceStringManager.Instance.ResourceManager.GetString("Event");
                if (isOwnRecords) {
                    sheet.Cells[1, 3].Value = ResourceStringManager.Instance.ResourceManager.GetString("ClientComputer");
                    sheet.Cells[1, 4].Value = ResourceStringManager.Instance.ResourceManager.GetString("Details");
                } else {
                    sheet.Cells[1, 3].Value = ResourceStringManager.Instance.ResourceManager.GetString("User");
                    sheet.Cells[1, 4].Value = ResourceStringManager.Instance.ResourceManager.GetString("ClientComputer");
                    sheet.Cells[1, 5].Value = ResourceStringManager.Instance.ResourceManager.GetString("Details");
                }

                // After the loop, row is one past the last data row. Three events fill rows 2–4
                // and leave row at 5, so row - 1 is the last used row.
                int row = 2;
                foreach (EventRow eventRow in AuditData) {
                    sheet.Cells[string.Format("A{0}", row)].Value = eventRow.TimeStamp;
                    sheet.Cells[string.Format("B{0}", row)].Value = eventRow.Event;
                    if (isOwnRecords) {
                        sheet.Cells[string.Format("C{0}", row)].Value = eventRow.Client;
                        sheet.Cells[string.Format("D{0}", row)].Value = eventRow.Notes;
                    } else {
                        sheet.Cells[string.Format("C{0}", row)].Value = eventRow.User;
                        sheet.Cells[string.Format("D{0}", row)].Value = eventRow.Client;
                        sheet.Cells[string.Format("E{0}", row)].Value = eventRow.Notes;
                    }
                    row++;
                }

                // Make the header bold:
                using (var range = sheet.Cells[1, 1, 1, 5]) {
                    range.Style.Font.Bold = true;
                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(255, 10, 30, 47);
                    range.Style.Font.Color.SetColor(Color.White);
                }

                // AutoFit runs after every value is written, so the widths reflect the content.
                sheet.Cells.AutoFitColumns();
                // The filter spans the header through the last data row, ending at D or E. With
                // empty AuditData it covers only the header row.
                sheet.Cells[1, 1, row - 1, isOwnRecords ? 4 : 5].AutoFilter = true;
                string reportFileName = GetDocumentFileName();
                // The save must come before OpenReport. There is no catch here, so a failure in
                // save, open or logging reaches the caller and skips the dialog.
                pkg.SaveAs(new FileInfo(reportFileName));
                OpenReport(reportFileName);
                var rMan = new Reports.ReportManager();
                rMan.LogAuditAction(Mode, AssetName);

                new SuccessWithLink(ResourceStringManager.Instance.ResourceManager.GetString("ReportCreated"), ResourceStringManager.Instance.ResourceManager.GetString("YouReportHasBeenCreated"), reportFileName) {
                    Owner = Parent
                }.ShowDialog();
            }
        }

        /// <summary>
        /// Opens the workbook with the program the system associates with .xlsx files.
        /// </summary>
        void OpenReport(string filePath) {
            Process proc = new Process {
                StartInfo = new ProcessStartInfo(filePath)
            };
            proc.Start();
        }
    }
}
