/*
 * Converts files from a working directory to PDF and imports one PST folder's items into Exchange.
 * ConvertFiles picks its source directory from ExportState.UseOutputFolder and handles each file
 * by extension: Word, Excel or PowerPoint automation, an HTML-to-PDF converter, or a plain copy or
 * move. ImportFoldersToExchange walks the PST folder tree recursively to the folder whose path
 * equals folderPath. It creates the matching Exchange folder path, reads the folder's contents in
 * pages of 100 and sends each included item to ExportState.ExchangeClient as a contact,
 * appointment, task or message. Both methods read shared flags on ExportState; the import also
 * resets and increments its counters and honours cancel, pause and a 20-item limit.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using Aspose.Email.Storage.Pst;
using System.Windows.Forms;
using Aspose.Email.Clients.Exchange;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace PstExport
{
    internal partial class PstFolderExporter
    {
        /// <summary>
        /// Each branch below builds the target by replacing the extension with string 130 and then
        /// swapping the directory part of the path. Failures in the Word, Excel and PowerPoint
        /// branches are swallowed, while the HTML and copy or move branches have no catch, so their
        /// exceptions leave this method.
        /// </summary>
        public static void ConvertFiles(string basePath, string folderPath, string outputFolder)
        {
            // files stays null when the chosen directory does not exist, and the method then does
            // nothing.
            string[] files = null;
            if (ExportState.UseOutputFolder)
            {
                // With UseOutputFolder the files are listed under outputFolder; otherwise they are
                // listed under basePath + folderPath.
                if (Directory.Exists(outputFolder + StringTable.GetString(1319)))
                    files = Directory.GetFiles(outputFolder + StringTable.GetString(1342));
            }
            else if (Directory.Exists(basePath + folderPath + StringTable.GetString(1367)))
                files = Directory.GetFiles(basePath + folderPath + StringTable.GetString(1392));

            if (files != null)
            {
                foreach (string filePath in files)
                {
                    // A file without an extension is not a document to convert.
                    if (filePath.LastIndexOf(StringTable.GetString(222)) < 0) continue;
                    // The extension runs from the last occurrence of string 222 to the end of the
                    // path, so it includes that separator.
                    string extension = filePath.Substring(filePath.LastIndexOf(StringTable.GetString(222)));
                    // Runs once per file; CreateDirectory does nothing when the directory already
                    // exists, so repeated calls are harmless.
                    Directory.CreateDirectory(basePath + folderPath + StringTable.GetString(1419));
                    // These three tests use Contains rather than equality, and the first match
                    // wins in the order Word, Excel, PowerPoint, then the exact-match branches.
                    if (extension.Contains(StringTable.GetString(1450)))
                    {
                        Microsoft.Office.Interop.Word.Application word = null;
                        try
                        {
                            // Starts a fresh Word instance through COM from a CLSID for every
                            // file, so each conversion starts and quits its own process.
                            word = (Microsoft.Office.Interop.Word.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid(StringTable.GetString(1459))));
                            object missing = Missing.Value;
                            FileInfo fileInfo = new FileInfo(filePath);
                            word.Visible = false;
                            word.ScreenUpdating = false;
                            object source = fileInfo.FullName;
                            // Only the file name is given; every optional Open parameter is
                            // Missing.Value.
                            Microsoft.Office.Interop.Word.Document document = word.Documents.Open(ref source, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                            document.Activate();
                            Object target = null;
                            // String.Replace changes every occurrence, so the extension text is
                            // also rewritten if it appears elsewhere in the path.
                            target = (!ExportState.UseOutputFolder)
                                ? fileInfo.FullName.Replace(extension, StringTable.GetString(130)).Replace(StringTable.GetString(1319), StringTable.GetString(1543))
                                : fileInfo.FullName.Replace(extension, StringTable.GetString(130)).Replace(outputFolder + StringTable.GetString(1319), basePath + folderPath + StringTable.GetString(1419));
                            // wdFormatPDF makes the SaveAs below write a PDF rather than a Word
                            // document.
                            object saveFormat = Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF;
                            document.SaveAs(ref target, ref saveFormat, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                            // The document is closed without saving, so the source file on disk is
                            // left as it was.
                            object saveOptions = Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges;
                            ((Microsoft.Office.Interop.Word._Document)document).Close(ref saveOptions, ref missing, ref missing);
                            document = null;
                            ((Microsoft.Office.Interop.Word._Application)word).Quit(ref missing, ref missing, ref missing);
                            word = null;
                        }
                        catch
                        {
                            // A failed open or save still quits Word, which closes the document
                            // without saving it.
                            try
                            {
                                // If creating Word failed, word is still null, so the Quit below
                                // throws and the empty inner catch swallows it.
                                object doNotSave = Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges, none = Missing.Value;
                                ((Microsoft.Office.Interop.Word._Application)word).Quit(ref doNotSave, ref none, ref none);
                            }
                            catch
                            {
                            }
                        }
                    }
                    else if (extension.Contains(StringTable.GetString(1572)))
                    {
                        Microsoft.Office.Interop.Excel.Application excel = null;
                        Microsoft.Office.Interop.Excel.Workbook workbook = null;
                        try
                        {
                            string source = filePath;
                            Object target = null;
                            target = (!ExportState.UseOutputFolder)
                                ? filePath.Replace(extension, StringTable.GetString(130)).Replace(StringTable.GetString(1319), StringTable.GetString(1543))
                                : filePath.Replace(extension, StringTable.GetString(130)).Replace(outputFolder + StringTable.GetString(1319), basePath + folderPath + StringTable.GetString(1419));
                            // The target is computed before Excel is started, so a failure there
                            // never starts an Excel instance.
                            excel = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid(StringTable.GetString(1581))));
                            // With alerts off, Excel shows no prompts while the hidden instance
                            // opens and exports.
                            excel.DisplayAlerts = false;
                            // The third argument, true, opens the workbook read-only.
                            workbook = excel.Workbooks.Open(source, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                            // Exports as PDF at standard quality; true includes document
                            // properties and false keeps print areas in effect.
                            workbook.ExportAsFixedFormat(Microsoft.Office.Interop.Excel.XlFixedFormatType.xlTypePDF, target, Microsoft.Office.Interop.Excel.XlFixedFormatQuality.xlQualityStandard, true, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                            if (workbook != null)
                                ((Microsoft.Office.Interop.Excel._Workbook)workbook).Close(Type.Missing, Type.Missing, Type.Missing);
                            if (excel != null)
                                excel.Quit();
                        }
                        catch
                        {
                            // A failed open or export still closes the workbook and quits Excel.
                            try
                            {
                                if (workbook != null)
                                    ((Microsoft.Office.Interop.Excel._Workbook)workbook).Close(false, Type.Missing, Type.Missing);
                                if (excel != null)
                                    excel.Quit();
                            }
                            catch
                            {
                            }
                        }
                    }
                    else if (extension.Contains(StringTable.GetString(1654)))
                    {
                        try
                        {
                            string source = filePath;
                            string target = null;
                            target = (!ExportState.UseOutputFolder)
                                ? filePath.Replace(extension, StringTable.GetString(130)).Replace(StringTable.GetString(1319), StringTable.GetString(1543))
                                : filePath.Replace(extension, StringTable.GetString(130)).Replace(outputFolder + StringTable.GetString(1319), basePath + folderPath + StringTable.GetString(1419));
                            // Created outside the inner try but inside the outer one, so a failure
                            // here is caught by the outer catch and nothing needs quitting.
                            Microsoft.Office.Interop.PowerPoint.Application powerPoint = (Microsoft.Office.Interop.PowerPoint.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid(StringTable.GetString(1663))));
                            powerPoint.DisplayDocumentInformationPanel = false;
                            powerPoint.DisplayAlerts = Microsoft.Office.Interop.PowerPoint.PpAlertLevel.ppAlertsNone;
                            Microsoft.Office.Interop.PowerPoint.Presentation presentation = null;
                            Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType saveType = Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPDF;
                            try
                            {
                                // Inside the try, so PowerPoint is quit below if this fails.
                                presentation = (Microsoft.Office.Interop.PowerPoint.Presentation)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid(StringTable.GetString(1736))));
                                // Opens read-only (msoTrue), not untitled (msoFalse) and without a
                                // window (msoFalse).
                                presentation = powerPoint.Presentations.Open(source, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);
                                // The third argument, msoTrue, embeds TrueType fonts in the saved
                                // PDF.
                                presentation.SaveAs(target, saveType, MsoTriState.msoTrue);
                            }
                            catch
                            {
                            }
                            finally
                            {
                                // The finally runs whether or not Open or SaveAs failed, so
                                // whatever was created is closed and PowerPoint is quit.
                                if (presentation != null)
                                {
                                    presentation.Close();
                                    presentation = null;
                                }
                                if (powerPoint != null)
                                {
                                    powerPoint.Quit();
                                    powerPoint = null;
                                }
                                // Two rounds of collect and wait finalize COM wrappers that are no
                                // longer referenced, releasing their references to the PowerPoint
                                // process.
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                            }
                        }
                        catch
                        {
                        }
                    }
                    else if (extension == StringTable.GetString(1809) || extension == StringTable.GetString(1820))
                    {
                        // Exact equality with string 1809 or 1820, unlike the Contains tests of
                        // the Office branches.
                        string source = filePath;
                        string target = null;
                        target = (!ExportState.UseOutputFolder)
                            ? filePath.Replace(extension, StringTable.GetString(130)).Replace(StringTable.GetString(1319), StringTable.GetString(1543))
                            : filePath.Replace(extension, StringTable.GetString(130)).Replace(outputFolder + StringTable.GetString(1319), basePath + folderPath + StringTable.GetString(1419));
                        // The whole file is read as text and converted in memory; the PDF bytes
                        // from NReco's HtmlToPdfConverter are written to the target, replacing any
                        // existing file.
                        string html = File.ReadAllText(source);
                        File.WriteAllBytes(target, new NReco.PdfGenerator.HtmlToPdfConverter().GeneratePdf(html));
                    }
                    else if (extension == StringTable.GetString(130))
                    {
                        // Files that already carry extension 130 need no conversion: they are
                        // copied within the basePath tree, or moved out of outputFolder into it.
                        if (!ExportState.UseOutputFolder)
                            File.Copy(filePath, filePath.Replace(StringTable.GetString(1319), StringTable.GetString(1543)));
                        else
                            File.Move(filePath, filePath.Replace(outputFolder + StringTable.GetString(1319), basePath + folderPath + StringTable.GetString(1419)));
                    }
                }
            }
        }

        /// <summary>
        /// Only one folder is imported: the one whose full path, prefixed with string 1829 and with
        /// string 159 replaced by string 156, equals folderPath. A folder whose path is contained
        /// in folderPath is an ancestor and is searched recursively; all other folders are skipped.
        /// </summary>
        public static void ImportFoldersToExchange(FolderInfoCollection folders, string folderPath, ExchangeFolderInfo parentFolder, PersonalStorage storage, string outputFolder)
        {
            for (int folderIndex = 0; folderIndex < folders.Count; folderIndex++)
            {
                // Cancelling stops this level; each recursive caller checks the flag again in its
                // own loop and stops too.
                if (ExportState.IsCancelled)
                    break;
                // Busy-waits while paused, pumping Windows messages so the UI stays responsive and
                // can clear the pause or set cancel.
                while (ExportState.IsPaused)
                    Application.DoEvents();

                if (folderPath == StringTable.GetString(1829) + folders[folderIndex].RetrieveFullPath().Replace(StringTable.GetString(159), StringTable.GetString(156)))
                {
                    // The name starts as the whole folderPath, not the folder's display name.
                    string folderName = folderPath;
                    if (ExportState.SanitizeNames)
                    {
                        try
                        {
                            // Removes each listed string; if nothing is left, continue skips this
                            // folder and moves on to the next sibling without importing anything.
                            folderName = folderName.Replace(StringTable.GetString(1844), "");
                            folderName = folderName.Replace(StringTable.GetString(1829), "");
                            folderName = folderName.Replace(StringTable.GetString(1861), "");
                            folderName = folderName.Replace(StringTable.GetString(1892), "");
                            folderName = folderName.Replace(StringTable.GetString(1921), "");
                            folderName = folderName.Replace(StringTable.GetString(1946), "");
                            if (folderName.Length == 0)
                                continue;
                        }
                        catch
                        {
                        }
                    }
                    int folderLevel = 0;
                    // The Exchange folder path is created only when the name does not contain
                    // string 234, the same string that routes items to CreateContact below.
                    if (!folderName.Contains(StringTable.GetString(234)))
                        CreateExchangeFolderPath(folderName, parentFolder, folderLevel);
                    // Per-folder counters are reset; FolderItemCount is set to the folder's
                    // ContentCount.
                    ExportState.FolderItemCount = 0;
                    ExportState.SavedCount = 0;
                    ExportState.CurrentFolderName = folders[folderIndex].DisplayName;
                    int contentCount = folders[folderIndex].ContentCount;
                    ExportState.FolderItemCount = contentCount;
                    // Pages until cancelled, until LimitEnabled and 20 saved items, or until
                    // offset passes contentCount; for example, 250 items give offsets 0, 100 and
                    // 200, three pages.
                    for (int offset = 0; !(ExportState.IsCancelled || ExportState.LimitEnabled && ExportState.SavedCount >= 20) && offset < contentCount; )
                    {
                        // Fetches at most 100 message infos starting at offset; the last page may
                        // hold fewer.
                        MessageInfoCollection messages = folders[folderIndex].GetContents(offset, 100);
                        offset += 100;
                        foreach (MessageInfo messageInfo in messages)
                        {
                            try
                            {
                                if (!ExportState.IsCancelled)
                                {
                                    while (ExportState.IsPaused)
                                        Application.DoEvents();
                                    // Checking the limit inside the page stops mid-page; break
                                    // leaves the foreach, and the outer loop condition then ends
                                    // paging.
                                    if (ExportState.LimitEnabled && ExportState.SavedCount >= 20)
                                        break;
                                    // The full message is extracted before filtering, so
                                    // filtered-out items are still read from the PST.
                                    Aspose.Email.Mapi.MapiMessage message = storage.ExtractMessage(messageInfo);
                                    bool include = false;
                                    // With the date filter on, an item is included only if some
                                    // filter string equals ClientSubmitTime.ToString() exactly, so
                                    // the format of both strings must match.
                                    if (!ExportState.UseDateFilter)
                                        include = true;
                                    else
                                    {
                                        foreach (string dateFilter in ExportState.DateFilters)
                                        {
                                            if (dateFilter == message.ClientSubmitTime.ToString())
                                                include = true;
                                        }
                                    }
                                    bool isValid = true;
                                    // Validation can only exclude an item: a message outside
                                    // IsWithinDateRange is dropped even when the date filter
                                    // matched.
                                    if (ExportState.ValidateItems)
                                    {
                                        isValid = IsWithinDateRange(message);
                                        if (!isValid)
                                            include = false;
                                    }
                                    if (include)
                                    {
                                        try
                                        {
                                            // Routing uses the folder's display name: string 234
                                            // means contacts, 439 appointments and 1308 tasks; any
                                            // other folder appends plain messages.
                                            if (folders[folderIndex].DisplayName.Contains(StringTable.GetString(234)))
                                            {
                                                // A mismatched item makes the cast throw; it is
                                                // swallowed below, and is still counted.
                                                Aspose.Email.Mapi.MapiContact contact = (Aspose.Email.Mapi.MapiContact)message.ToMapiMessageItem();
                                                string contactId = ExportState.ExchangeClient.CreateContact(contact);
                                            }
                                            else if (folders[folderIndex].DisplayName.Contains(StringTable.GetString(439)))
                                            {
                                                Aspose.Email.Mapi.MapiCalendar appointment = (Aspose.Email.Mapi.MapiCalendar)message.ToMapiMessageItem();
                                                ExportState.ExchangeClient.CreateAppointment(appointment, CurrentFolder.Uri);
                                            }
                                            else if (!folders[folderIndex].DisplayName.Contains(StringTable.GetString(1308)))
                                            {
                                                string messageId = ExportState.ExchangeClient.AppendMessage(CurrentFolder.Uri, message, true);
                                            }
                                            else
                                            {
                                                Aspose.Email.Mapi.MapiTask task = (Aspose.Email.Mapi.MapiTask)message.ToMapiMessageItem();
                                                string taskId = ExportState.ExchangeClient.CreateTask(CurrentFolder.Uri, task);
                                            }
                                            message.Dispose();
                                        }
                                        catch
                                        {
                                        }
                                        // SavedCount, which drives the 20-item limit, rises for
                                        // every included item. ProcessedCount below rises for
                                        // every item reached before cancel, filtered or not.
                                        ExportState.SavedCount++;
                                    }
                                    ExportState.ProcessedCount++;
                                }
                                else
                                    break;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                else if (folderPath.Contains(folders[folderIndex].RetrieveFullPath().Replace(StringTable.GetString(159), StringTable.GetString(156))))
                {
                    // Only ancestors of the target are descended into, and only when they have
                    // subfolders; the same folderPath and parentFolder are passed down.
                    if (folders[folderIndex].HasSubFolders)
                        ImportFoldersToExchange(folders[folderIndex].GetSubFolders(), folderPath, parentFolder, storage, outputFolder);
                }
            }
        }
    }
}
