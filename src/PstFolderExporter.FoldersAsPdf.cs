/*
 * Walks a PST folder tree to find the one folder whose full path equals the selected path, then
 * renders each of its messages to HTML and converts that HTML to PDF. Shared ExportState flags
 * drive cancel, pause, a 20-item limit, date filters, the output file naming and attachment
 * handling. Messages are read in pages of 100 through temporary .tmp1 and .pdf files in
 * tempFolder, which are cleared after each page. In merge mode the per-message PDFs are combined
 * by MergePdfFiles. Otherwise each PDF is written under outputPath plus the folder's relative
 * path.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using NReco.PdfGenerator;
using BelviVel;

namespace PstExport
{
    partial class PstFolderExporter
    {
        /// <summary>
        /// Recursive entry point: selectedPath is compared against "\Top of Personal Folders\" plus
        /// each folder's path with '/' turned into '\'. Only the matching folder is exported.
        /// tempFolder is used as a prefix joined without a separator, so it must end in a
        /// backslash.
        /// </summary>
        public static void ExportFoldersAsPdf(FolderInfoCollection folders, string selectedPath, string outputPath, PersonalStorage pst, string tempFolder)
        {
            foreach (FolderInfo folder in folders)
            {
                // Checked before every folder; while paused, DoEvents keeps the UI responsive so
                // the pause flag can be cleared.
                if (ExportState.IsCancelled) break;
                while (ExportState.IsPaused) Application.DoEvents();

                if (selectedPath == "\\Top of Personal Folders\\" + folder.RetrieveFullPath().Replace("/", "\\"))
                {
                    try
                    {
                        // With SanitizeNames off, the output keeps the full PST path, e.g. "\Top
                        // of Personal Folders\Inbox" becomes a folder chain of that name under
                        // outputPath.
                        string relativePath = selectedPath;
                        if (ExportState.SanitizeNames) {
                            try
                            {
                                // Stripping these segments turns "\Top of Personal Folders\Inbox"
                                // into "\Inbox". A path made only of stripped segments becomes
                                // empty, and the folder is skipped by the continue below.
                                relativePath = relativePath.Replace("\\Top of Personal Folders", "");
                                relativePath = relativePath.Replace("\\Top-of-PST\\", "");
                                relativePath = relativePath.Replace("\\Recoverable Items", "");
                                relativePath = relativePath.Replace("\\Versions", "");
                                relativePath = relativePath.Replace("\\Purges", "");
                                relativePath = relativePath.Replace("\\Deletions", "");
                                if (relativePath.Length == 0)
                                {
                                    continue;
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Per-folder counters are reset here so progress reflects only the folder
                        // now being exported.
                        ExportState.FolderItemCount = 0;
                        ExportState.SavedCount = 0;
                        ExportState.CurrentFolderName = folder.DisplayName;
                        DirectoryInfo di = Directory.CreateDirectory(outputPath + relativePath);
                        // The shared attachment staging folder is emptied once per folder, so
                        // embedding only picks up this folder's attachments; delete failures are
                        // ignored.
                        if (Directory.Exists(tempFolder + @"One Attachment\"))
                        {
                            foreach (String str in Directory.GetFiles(tempFolder + @"One Attachment\"))
                            {
                                try
                                {
                                    File.Delete(str);
                                }catch{
                                }
                            }
                        }
                        // ContentCount is read once, and paging stops against this value. With 250
                        // items, pages start at 0, 100 and 200, and the loop ends when i reaches
                        // 300.
                        int contentCount = folder.ContentCount;
                        ExportState.FolderItemCount = contentCount;
                        int i = 0;
                        while (!ExportState.IsCancelled)
                        {
                            if (ExportState.LimitEnabled)
                            {
                                // With the limit on, export stops after 20 saved messages, both
                                // here per page and inside the message loop.
                                if (ExportState.SavedCount >= 20) break;
                            }
                            if (i >= contentCount) break;
                            MessageInfoCollection messages = folder.GetContents(i, 100);
                            i += 100;
                            foreach (MessageInfo messageInfo in messages)
                            {
                                try
                                {
                                    if (ExportState.IsCancelled) break;
                                    if (ExportState.LimitEnabled && ExportState.SavedCount >= 20) break;
                                    while (ExportState.IsPaused) Application.DoEvents();
                                    // Each message is extracted in full before filtering, so
                                    // filtered-out messages still cost a read.
                                    MapiMessage message = pst.ExtractMessage(messageInfo);
                                    bool found = false;
                                    // With the date filter on, a message passes only if
                                    // ClientSubmitTime's ToString text, including the time part,
                                    // equals one of the DateFilters strings exactly.
                                    if (!ExportState.UseDateFilter) found = true;
                                    else
                                    {
                                        foreach (String st in ExportState.DateFilters)
                                        {
                                            if (st == message.ClientSubmitTime.ToString()) found = true;
                                        }
                                    }

                                    bool group = true;
                                    // The range check can only clear a match, never create one;
                                    // both filters must agree for the message to be exported.
                                    if (ExportState.ValidateItems)
                                    {
                                        group = IsWithinDateRange(message);
                                        if (!group) found = false;
                                    }
                                    if (found)
                                    {
                                        // The date text is taken up to the first space of the
                                        // current culture's DateTime text. It is split on '-' if
                                        // present, otherwise on '/' and '.'. dateParts therefore
                                        // holds the date pieces in whatever order the culture
                                        // prints them.
                                        string deliveryText = message.DeliveryTime.ToString();
                                        string[] dateParts;
                                        DateTime dt = message.DeliveryTime;
                                        string datePart = deliveryText.Substring(0, dt.ToString().IndexOf(" "));
                                        if (datePart.Contains("-"))
                                        {
                                            dateParts = datePart.Split('-');
                                        }
                                        else
                                        {
                                            dateParts = datePart.Split('/', '.');
                                        }

                                        string fileName = message.Subject.clean();
                                        string senderName = message.SenderName;
                                        // Avoids overwriting an earlier temp render with the same
                                        // cleaned subject: the first free "_(n)" suffix is chosen,
                                        // starting at 1.
                                        if (File.Exists(tempFolder + fileName + ".tmp1"))
                                        {
                                            int copyNumber = 1;
                                            while (true)
                                            {
                                                if (!File.Exists(tempFolder + fileName + "_(" + copyNumber + ").tmp1"))
                                                {
                                                    break;
                                                }
                                                copyNumber++;
                                            }
                                            fileName = fileName + "_(" + copyNumber + ")";
                                        }
                                        try
                                        {
                                            message.Save(tempFolder + fileName + ".tmp1", Aspose.Email.SaveOptions.DefaultHtml);
                                        }
                                        catch
                                        {
                                            // On a save failure the name is cut at its first space
                                            // and the save is retried once; a second failure falls
                                            // to the outer catch and skips the message.
                                            fileName = fileName.Substring(0, fileName.IndexOf(" "));
                                            message.Save(tempFolder + fileName + ".tmp1", Aspose.Email.SaveOptions.DefaultHtml);
                                        }
                                        string htmlall = File.ReadAllText(tempFolder + fileName + ".tmp1");
                                        // Attachments are saved separately from the HTML. Entries
                                        // with no long file name, or whose name contains
                                        // "Winmail.dat", are ignored.
                                        MapiAttachmentCollection atts = pst.ExtractAttachments(messageInfo);
                                        if (atts.Count != 0)
                                        {
                                            foreach (MapiAttachment at in atts)
                                            {
                                                if (!String.IsNullOrEmpty(at.LongFileName))
                                                    if (!at.LongFileName.Contains("Winmail.dat"))
                                                        if (!ExportState.EmbedAttachments)
                                                        {
                                                            // Without embedding, attachments go to an
                                                            // "Attachment" subfolder beside the PDFs. A later
                                                            // attachment with the same file name replaces the
                                                            // earlier one.
                                                            DirectoryInfo dai = Directory.CreateDirectory(outputPath + relativePath + @"\" + "Attachment");
                                                            at.Save(outputPath + relativePath + @"\Attachment\" + Path.GetFileName(at.LongFileName.Replace(".tmp1", "")));
                                                        }
                                                        else if (ExportState.EmbedAttachments)
                                                        {
                                                            // With embedding, attachments are staged in "One
                                                            // Attachment\" so EmbedAttachmentsInPdf or
                                                            // RebuildPdfWithAttachments can attach them
                                                            // afterwards.
                                                            DirectoryInfo dai = Directory.CreateDirectory(tempFolder + @"One Attachment\");
                                                            at.Save(tempFolder + @"One Attachment\" + Path.GetFileName(at.LongFileName.Replace(".tmp1", "")));
                                                        }
                                            }

                                        }

                                        var htmlToPdf = new HtmlToPdfConverter();
                                        try
                                        {
                                            // The HTML text read back from the temp file is
                                            // converted to PDF bytes in memory. Any failure in
                                            // conversion or writing is swallowed by the empty
                                            // catch below.
                                            var pdfBytes = htmlToPdf.GeneratePdf(htmlall);
                                            if (!ExportState.MergeIntoSinglePdf)
                                            {
                                                // NameFormat "IDID", or any value not listed, keeps
                                                // the cleaned subject alone. The listed formats
                                                // reorder the date pieces and combine them with
                                                // sender and subject, with no separators between the
                                                // parts.
                                                if (ExportState.NameFormat != "IDID")
                                                {
                                                    if (ExportState.NameFormat == "DD-MM-YYYY")
                                                    {
                                                        datePart = dateParts[0] + "-" + dateParts[1] + "-" + dateParts[2];
                                                        fileName = fileName + datePart;
                                                    }
                                                    else if (ExportState.NameFormat == "YYYY-MM-DD")
                                                    {
                                                        // For text printed as day/month/year, pieces
                                                        // [2]-[1]-[0] yield year-month-day. This result is
                                                        // appended after sender and subject.
                                                        datePart = dateParts[2] + "-" + dateParts[1] + "-" + dateParts[0];
                                                        fileName = senderName + fileName + datePart;
                                                    }
                                                    else if (ExportState.NameFormat == "IDD-MM-YYYY")
                                                    {
                                                        datePart = dateParts[0] + "-" + dateParts[1] + "-" + dateParts[2];
                                                        fileName = datePart + senderName + fileName;
                                                    }
                                                    else if (ExportState.NameFormat == "IYYYY-MM-DD")
                                                    {
                                                        datePart = dateParts[2] + "-" + dateParts[1] + "-" + dateParts[0];
                                                        fileName = datePart + senderName + fileName;
                                                    }
                                                    else if (ExportState.NameFormat == "MM-DD-YYYY")
                                                    {
                                                        datePart = dateParts[1] + "-" + dateParts[0] + "-" + dateParts[2];
                                                        fileName = datePart + senderName + fileName;
                                                    }
                                                    else if (ExportState.NameFormat == "MM-YYYY-DD")
                                                    {
                                                        // This branch builds the same [2]-[1]-[0] order as
                                                        // "YYYY-MM-DD" but places it before the subject and
                                                        // omits the sender.
                                                        datePart = dateParts[2] + "-" + dateParts[1] + "-" + dateParts[0];
                                                        fileName = datePart + fileName;
                                                    }
                                                }
                                                // Existing PDFs in the output folder are never
                                                // overwritten; the first free "_(n)" suffix is used
                                                // instead.
                                                if (!File.Exists(outputPath + relativePath + @"\" + fileName + ".pdf"))
                                                {
                                                    File.WriteAllBytes(outputPath + relativePath + @"\" + fileName + ".pdf", pdfBytes);
                                                }
                                                else
                                                {
                                                    int copyNumber = 1;
                                                    while (true)
                                                    {
                                                        if (!File.Exists(outputPath + relativePath + @"\" + fileName + "_(" + copyNumber + ").pdf"))
                                                        {
                                                            break;
                                                        }
                                                        copyNumber++;
                                                    }
                                                    File.WriteAllBytes(outputPath + relativePath + @"\" + fileName + "_(" + copyNumber + ").pdf", pdfBytes);
                                                    // fileName is updated to the suffixed name so that
                                                    // attachment embedding targets the file actually
                                                    // written.
                                                    fileName = fileName + "_(" + copyNumber + ")";
                                                }
                                                // The path is passed without the ".pdf" extension.
                                                if (ExportState.EmbedAttachments) EmbedAttachmentsInPdf(outputPath + relativePath + @"\" + fileName, tempFolder + @"One Attachment\");
                                            }
                                            else
                                            {
                                                // In merge mode each message PDF stays in tempFolder
                                                // until the page's PDFs are merged below.
                                                if (!File.Exists(tempFolder + fileName + ".pdf"))
                                                    File.WriteAllBytes(tempFolder + fileName + ".pdf", pdfBytes);
                                                else
                                                {
                                                    int copyNumber = 1;
                                                    while (true)
                                                    {
                                                        if (!File.Exists(tempFolder + fileName + "_(" + copyNumber + ").pdf"))
                                                        {
                                                            break;
                                                        }
                                                        copyNumber++;
                                                    }
                                                    File.WriteAllBytes(tempFolder + fileName + "_(" + copyNumber + ").pdf", pdfBytes);
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }

                                        // Counted for every message that passed the filters, after
                                        // the conversion block whatever its outcome; this count
                                        // drives the 20-item limit.
                                        ExportState.SavedCount++;
                                    }
                                    // Counts every message extracted, filtered or not; an
                                    // exception earlier in the block skips it.
                                    ExportState.ProcessedCount++;
                                }
                                catch
                                {

                                }
                            }
                            // The check counts every file in tempFolder, .tmp1 renders included.
                            // The merged PDF is named after the folder's display name and written
                            // to the parent of relativePath. For "\Inbox" that parent is
                            // outputPath itself.
                            if (ExportState.MergeIntoSinglePdf)
                                if (Directory.GetFiles(tempFolder, "*.*").Count() > 0)
                                {
                                    MergePdfFiles(tempFolder, folder.DisplayName, outputPath + relativePath.Substring(0, relativePath.LastIndexOf("\\")));
                                    if (ExportState.EmbedAttachments) RebuildPdfWithAttachments(outputPath + relativePath.Substring(0, relativePath.LastIndexOf("\\")), folder.DisplayName, tempFolder + @"One Attachment\");
                                }
                            // Runs once per page of up to 100 messages, like the merge above.
                            if (ExportState.ConvertOutput) ConvertFiles(outputPath, relativePath, tempFolder);

                            // Clears the page's temp renders and PDFs so the next page starts
                            // empty. GetFiles is not recursive, so the "One Attachment" staging
                            // folder is left in place.
                            foreach (String str in Directory.GetFiles(tempFolder))
                            {
                                try
                                {
                                    File.Delete(str);
                                }
                                catch
                                {
                                }
                            }
                        }
                        // After handling the matching folder, this skips the subfolder recursion
                        // below for it.
                        continue;
                    }
                    catch
                    {
                        // Any other failure abandons this folder and moves on to the next sibling.
                        continue;
                    }
                }

                // Recursion descends only into folders whose path appears inside selectedPath, so
                // only branches leading to the selected folder are searched.
                if (selectedPath.Contains(folder.RetrieveFullPath().Replace("/", "\\")))
                    if (folder.HasSubFolders)
                        ExportFoldersAsPdf(folder.GetSubFolders(), selectedPath, outputPath, pst, tempFolder);
            }
        }
        /// <summary>
        /// Compares the delivery day, times ignored, with the ExportState start and end days. The
        /// start day is inclusive and the end day is exclusive: delivery on the start day passes,
        /// delivery on the end day fails. checks is incremented before anything can throw, so the
        /// method returns true only when the range test counted a hit. If reading the dates throws,
        /// it returns false.
        /// </summary>
        private static Boolean IsWithinDateRange(MapiMessage message) // minmax
        {
            DateTime deliveryDate = new DateTime();
            deliveryDate = message.DeliveryTime.Date;
            int checks = 0;
            int hits = 0;
            try
            {
                try
                {
                    checks++; var value1 = ExportState.StartDate.Date;
                    var value2 = ExportState.EndDate.Date;
                    // The dates are rebuilt from year, month and day only, so any time component
                    // of the settings cannot shift the comparison.
                    DateTime value1NoTime = new DateTime(value1.Year, value1.Month, value1.Day);
                    DateTime dd1 = new DateTime(deliveryDate.Year, deliveryDate.Month, deliveryDate.Day);
                    var value1Value = DateTime.Compare(dd1, value1NoTime);
                    if (value1Value >= 0)
                    {

                        DateTime value2NoTime = new DateTime(value2.Year, value2.Month, value2.Day);
                        value1Value = System.DateTime.Compare(dd1, value2NoTime);
                        if (value1Value < 0) hits++;
                    }
                }
                catch
                {

                }
            }
            catch
            {

            }
            // Both counters reach at most 1 here, so true requires exactly one recorded hit.
            if (checks == 0) return true;
            else
                if (hits > 0 && checks == hits) return true;
            return false;
        }
    }
}
