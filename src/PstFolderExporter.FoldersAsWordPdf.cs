/*
 * Walks a PST folder tree to find the one folder whose path matches the selected path, and
 * converts each of its messages into a PDF by way of Word. Each matching message is saved as a
 * temporary HTML file, opened in a hidden Word instance with a short header of message fields, and
 * saved as PDF under the output root. Messages are read in pages of 100 and can be filtered by
 * exact submit-time strings and by a date-range check. The shared ExportState drives cancel,
 * pause, the item limit and naming options, and collects the counters that other code can read.
 */
using System;
using System.IO;
using System.Linq;
using iTextSharp;
using Aspose.Email.Storage;
using Aspose.Email.Mapi;
using Word = Microsoft.Office.Interop.Word;
namespace PstExport
{
    partial class PstFolderExporter
    {
        /// <summary>
        /// Recurses into a folder's subfolders when the selected path contains that folder's path.
        /// A folder that matches exactly is exported and not descended into.
        /// </summary>
        public static void ExportFoldersAsPdfThroughWord(Aspose.Email.Storage.Pst.FolderInfoCollection folders, string selectedPath, string outputRoot, Aspose.Email.Storage.Pst.PersonalStorage storage, string tempFolder)
        {
            foreach (Aspose.Email.Storage.Pst.FolderInfo folder in folders)
            {
                // Cancelling stops the walk at this level. Pausing spins on DoEvents so the UI
                // stays responsive until the pause is lifted.
                if (ExportState.IsCancelled)
                    break;
                while (ExportState.IsPaused) System.Windows.Forms.Application.DoEvents();
                // The folder's full path has its backslashes turned to forward slashes and gets a
                // "Calendar\" prefix before an exact comparison. For example, a path "Top\Cal"
                // becomes "Calendar\Top/Cal".
                if (selectedPath == @"Calendar\" + folder.RetrieveFullPath().Replace(@"\", @"/"))
                {
                    // The counters are reset for each matched folder, so the 20-item limit checked
                    // below applies per folder.
                    ExportState.FolderItemCount = 0;
                    ExportState.SavedCount = 0;
                    ExportState.CurrentFolderName = folder.DisplayName;
                    // Only the literal text "Calendar / Calendar/" is removed. Any other selected
                    // path keeps its full text as the relative path.
                    string relativePath = selectedPath.Replace(@"Calendar / Calendar/", "");
                    // Removing slashes and backslashes collapses a nested path into one directory
                    // name. Removing the other characters drops ones that Windows rejects in file
                    // names.
                    if (ExportState.SanitizeNames)
                    {
                        try
                        {
                            relativePath = relativePath.Replace(@"/", "");
                            relativePath = relativePath.Replace(@"\", "");
                            relativePath = relativePath.Replace(@":", "");
                            relativePath = relativePath.Replace(@"*", "");
                            relativePath = relativePath.Replace(@"?", "");
                            relativePath = relativePath.Replace(@"""", "");
                        }
                        catch
                        {
                        }
                    }
                    // The root and relative path are joined with no separator. The directory lands
                    // inside outputRoot only if outputRoot ends with one.
                    System.IO.DirectoryInfo createdDirectory = System.IO.Directory.CreateDirectory(outputRoot + relativePath);
                    int contentCount = folder.ContentCount;
                    ExportState.FolderItemCount = contentCount;
                    // Pages through the folder 100 items at a time. With 250 items, the offsets
                    // are 0, 100 and 200, and then 300 ends the loop.
                    for (int offset = 0; ; )
                    {
                        // Checked before each page. This is what ends the paging after the inner
                        // loop breaks on the limit or on cancel.
                        if (ExportState.IsCancelled || ExportState.LimitEnabled && ExportState.SavedCount >= 20 || offset >= contentCount) break;
                        Aspose.Email.Storage.Pst.MessageInfoCollection messages = folder.GetContents(offset, 100);
                        offset += 100;
                        foreach (Aspose.Email.Storage.Pst.MessageInfo messageInfo in messages)
                        {
                            try
                            {
                                if (!ExportState.IsCancelled)
                                {
                                    while (ExportState.IsPaused) System.Windows.Forms.Application.DoEvents();
                                    // This break leaves only the current page. The check at the
                                    // top of the paging loop then stops further pages.
                                    if (ExportState.LimitEnabled && ExportState.SavedCount >= 20) break;
                                    // Extracts the full message from storage, because the listing
                                    // entry does not carry the body or the fields used below.
                                    Aspose.Email.Mapi.MapiMessage message = storage.ExtractMessage(messageInfo);
                                    bool include = false;
                                    // With date filtering on, a message is included only when its
                                    // ClientSubmitTime, formatted by the current culture, equals
                                    // one of the filter strings exactly.
                                    if (!ExportState.UseDateFilter) include = true;
                                    else
                                    {
                                        foreach (string dateFilter in ExportState.DateFilters)
                                        {
                                            if (dateFilter == message.ClientSubmitTime.ToString())
                                                include = true;
                                        }
                                    }
                                    bool isValid = true;
                                    // The range check can only exclude a message. It never
                                    // includes one that the filter rejected.
                                    if (ExportState.ValidateItems)
                                    {
                                        isValid = IsWithinDateRange(message);
                                        if (!isValid) include = false;
                                    }
                                    if (include)
                                    {
                                        string baseName;
                                        baseName = Imperial_Export.StringExtention.clean(message.Subject);
                                        // Picks the first free temporary HTML name. If "Hi.htm"
                                        // exists, it tries "Hi(1).htm", "Hi(2).htm" and so on.
                                        if (System.IO.File.Exists(tempFolder + baseName + @".htm"))
                                        {
                                            int counter = 1;
                                            while (File.Exists(tempFolder + baseName + @"(" + counter.ToString() + @")" + @".htm"))
                                            {
                                                counter++;
                                            }
                                            baseName = baseName + @"(" + counter.ToString() + @")";
                                        }
                                        // The HTML copy is what Word opens below. It is deleted
                                        // only after the Word step has finished.
                                        message.Save(tempFolder + baseName + @".htm", Aspose.Email.SaveOptions.DefaultHtml);
                                        var htmlFile = new System.IO.FileInfo(tempFolder + baseName + @".htm");
                                        String deliveryTime = message.DeliveryTime.ToString();
                                        // Keeps the text before the first space of the
                                        // culture-formatted delivery time. If there is no space,
                                        // Substring throws, the outer catch swallows it, and the
                                        // message is skipped.
                                        String datePart = deliveryTime.Substring(0, message.DeliveryTime.ToString().IndexOf(@" "));
                                        String[] dateParts;
                                        // Splits on '-' if present, otherwise '/' or '.'. Fewer than
                                        // three parts makes the indexing below throw, which also
                                        // skips the message.
                                        if (datePart.Contains(@"-")) dateParts = datePart.Split(new char[] { '-' });
                                        else dateParts = datePart.Split(new char[] { '/', '.' });
                                        // The sender name is cleaned by the same helper as the
                                        // subject, so both can be used in a file name.
                                        String senderName = Imperial_Export.StringExtention.clean(message.SenderName);

                                        // "DDMMYYYY" and any unlisted format leave the name as the
                                        // subject alone. The branches join the parts with no
                                        // separators. For example, with date parts "05", "03" and
                                        // "2024", "Subject YYYYMMDD" gives "2024-03-05" followed
                                        // by the subject.
                                        if (ExportState.NameFormat != "DDMMYYYY")
                                            if (ExportState.NameFormat == "YYYYMMDD")
                                            {
                                                datePart = dateParts[0] + '-' + dateParts[1] + '-' + dateParts[2];
                                                baseName = baseName + datePart;
                                            }
                                            else if (ExportState.NameFormat == @"YYYYMMDD Sender")
                                            {
                                                datePart = dateParts[2] + '-' + dateParts[1] + '-' + dateParts[0];
                                                baseName = senderName + baseName + datePart;
                                            }
                                            else if (ExportState.NameFormat == "Sender YYYYMMDD")
                                            {
                                                datePart = dateParts[0] + '-' + dateParts[1] + '-' + dateParts[2];
                                                baseName = datePart + senderName + baseName;
                                            }
                                            else if (ExportState.NameFormat == "Sender Subject YYYYMMDD")
                                            {
                                                datePart = dateParts[2] + '-' + dateParts[1] + '-' + dateParts[0];
                                                baseName = datePart + senderName + baseName;
                                            }
                                            else if (ExportState.NameFormat == "Subject Sender YYYYMMDD")
                                            {
                                                datePart = dateParts[1] + '-' + dateParts[0] + '-' + dateParts[2];
                                                baseName = datePart + senderName + baseName;
                                            }
                                            else if (ExportState.NameFormat == "Subject YYYYMMDD")
                                            {
                                                datePart = dateParts[2] + '-' + dateParts[1] + '-' + dateParts[0];
                                                baseName = datePart + baseName;
                                            }
                                        // The same numbering scheme as the HTML name is used, so
                                        // an existing PDF is never overwritten. If "Hi.pdf"
                                        // exists, the next free "Hi(n).pdf" is used.
                                        System.IO.FileInfo outputFile = null;
                                        if (!File.Exists(outputRoot + relativePath + @"/" + baseName + @".pdf"))
                                        {
                                            outputFile = new FileInfo(outputRoot + relativePath + @"/" + baseName + @".pdf");
                                        }
                                        else
                                        {
                                            int counter = 1;
                                            while (File.Exists(outputRoot + relativePath + @"/" + baseName + @"(" + counter.ToString() + @")" + @".pdf"))
                                            {
                                                counter++;
                                            }
                                            outputFile = new FileInfo(outputRoot + relativePath + @"/" + baseName + @"(" + counter.ToString() + @")" + @".pdf");
                                        }
                                        #region Print Using Word
                                        // A new Word process is started and quit for each message,
                                        // so nothing carries over between messages.
                                        Word.Application wordApp = new Word.Application();
                                        Word.Document aDoc = null;
                                        try
                                        {
                                            Word.Documents wordDocs = wordApp.Documents;
                                            Object oMissing = System.Reflection.Missing.Value;

                                            // A blank document is added and the window hidden
                                            // before the real file opens.
                                            aDoc = wordDocs.Add(ref oMissing, ref oMissing, ref oMissing, ref oMissing);
                                            wordApp.Visible = false;
                                            // The blank document is closed before the HTML opens in
                                            // its place.
                                            aDoc.Close(false, oMissing, oMissing);

                                            Word.Documents wordDocuments = wordApp.Documents;
                                            object pathToOpen = htmlFile.FullName;
                                            // Word opens the HTML file by its full path. Every
                                            // optional argument is passed as Missing, so Word's
                                            // defaults apply.
                                            aDoc = wordDocuments.Open(ref pathToOpen, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing);

                                            aDoc.Activate();
                                            try
                                            {
                                                Word.InlineShape tmpImages;
                                                // Linked pictures are embedded and their links
                                                // broken, so images from the HTML end up inside the
                                                // saved PDF. Shapes that fail are skipped
                                                // individually, and the outer catch covers the whole
                                                // loop.
                                                foreach (var tmpI in aDoc.InlineShapes)
                                                {
                                                    tmpImages = tmpI as Word.InlineShape;
                                                    if (tmpImages.LinkFormat != null)
                                                    {
                                                        try
                                                        {
                                                            tmpImages.LinkFormat.SavePictureWithDocument = true;
                                                            tmpImages.LinkFormat.BreakLink();
                                                        }
                                                        catch
                                                        { }
                                                    }
                                                }
                                            }
                                            catch
                                            { }
                                            var range = aDoc.Content;
                                            // Prepends four labelled lines and a blank line before
                                            // the message content. These hold the sender address,
                                            // delivery time, recipients and subject.
                                            range.InsertBefore("SenderEmailAddress: " + message.SenderEmailAddress + System.Environment.NewLine +
                                            "DeliveryTime" + ": " + message.DeliveryTime + System.Environment.NewLine +
                                            "DisplayTo" + ": " + message.DisplayTo + System.Environment.NewLine +
                                            "Subject" + ": " + message.Subject + System.Environment.NewLine + System.Environment.NewLine);
                                            // Switches to print layout before saving as PDF.
                                            aDoc.ActiveWindow.View.Type = Word.WdViewType.wdPrintView;
                                            object missing1 = System.Type.Missing;
                                            object fileName = outputFile.FullName;
                                            object fileFormat = Word.WdSaveFormat.wdFormatPDF;
                                            // SaveAs with wdFormatPDF writes the PDF to the unique
                                            // path chosen above.
                                            aDoc.SaveAs(ref fileName, ref fileFormat, ref missing1,
    ref missing1, ref missing1, ref missing1, ref missing1,
    ref missing1, ref missing1, ref missing1, ref missing1,
    ref missing1, ref missing1, ref missing1, ref missing1,
    ref missing1);
                                            // The document is closed without saving changes back
                                            // to the HTML file, and then Word is quit.
                                            aDoc.Close(false, missing1, missing1);
                                            wordApp.Quit(ref missing1, ref missing1, ref missing1);
                                        }
                                        catch
                                        {
                                            // On any failure, the code tries to close the document
                                            // and quit Word, ignoring further errors so that one
                                            // message cannot stop the export. The catch also skips
                                            // the save, but execution continues to the delete and
                                            // count below.
                                            try
                                            {
                                                object missing1 = Type.Missing;
                                                try { aDoc.Close(false, missing1, missing1); } catch { }
                                                wordApp.Quit(ref missing1, ref missing1, ref missing1);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        #endregion
                                        // Runs whether or not the conversion succeeded, so
                                        // SavedCount also counts messages whose PDF step failed
                                        // inside the Word block.
                                        htmlFile.Delete();
                                        ExportState.SavedCount++;
                                    }
                                    // Counts every message that reaches this point, whether
                                    // included or not. Messages that throw earlier are not
                                    // counted.
                                    ExportState.ProcessedCount++;

                                }
                                else
                                    break;
                            }
                            catch
                            { }
                        }
                    }
                    // A matched folder's subfolders are not searched.
                    continue;
                }
                // Descends only when the selected path contains this folder's slash-converted path
                // and the folder has subfolders. The same arguments are passed down, so the match
                // rule is the same at every depth.
                if (selectedPath.Contains(folder.RetrieveFullPath().Replace(@"\", @"/")) && folder.HasSubFolders) ExportFoldersAsPdfThroughWord(folder.GetSubFolders(), selectedPath, outputRoot, storage, tempFolder);
            }
        }
    }
}
