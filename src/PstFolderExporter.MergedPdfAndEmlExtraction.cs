/*
 * Merges the PDF files of one folder into a single PDF, rebuilds a PDF so that it carries the
 * other files of an attachment folder as embedded attachments, and exports folders from PST stores
 * through two near-identical drivers. RebuildPdfWithAttachments reads folderPath\documentName.pdf,
 * the same path MergePdfFiles writes, so a merge followed by a rebuild gives one PDF with those
 * files embedded. The export drivers read their options and report progress through the static
 * ExportState. They open each store with Aspose.Email's PersonalStorage and hand its top-level
 * folders to ExportFoldersAsMhtml or ExportFoldersAsMsg. Each run ends with a message box and sets
 * ExportState.IsCompleted.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Aspose.Email;
using Aspose.Email.Storage.Pst;
using System.IO;
using System.Diagnostics;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PstExport
{
    partial class PstFolderExporter
    {
        /// <summary>
        /// Reads a working copy of folderPath\documentName.pdf and rebuilds it page by page in
        /// memory, embedding every other file in attachmentFolder, then writes the result over the
        /// original. attachmentFolder is joined to file names with no separator, so it must end in
        /// one: "C:\Out\Att\" gives "C:\Out\Att\tempfile.pdf". The whole body sits in a try whose
        /// catch is empty, so any failure just ends the method.
        /// </summary>
        public static void RebuildPdfWithAttachments(string folderPath, string documentName, string attachmentFolder)
        {
            try
            {


                // File.Copy does not overwrite, so a tempfile.pdf already in attachmentFolder
                // makes it throw, and the method ends with nothing changed. When the source PDF is
                // missing, the copy is skipped and opening tempfile.pdf below fails unless an
                // older copy is there.
                if (File.Exists(folderPath + "\\" + documentName + ".pdf"))
                    File.Copy(folderPath + "\\" + documentName + ".pdf", attachmentFolder + "tempfile.pdf");

                PdfReader reader =
        new PdfReader(attachmentFolder + "tempfile.pdf");

                Document doc = new Document();
                // The new PDF is built in memory, and nothing is written to the original path
                // until both documents are closed.
                MemoryStream ms = new MemoryStream();


                PdfWriter writer = PdfWriter.GetInstance(doc, ms);

                doc.Open();

                doc.AddDocListener(writer);

                // The listing is taken once and reused for the cleanup below, so it holds
                // tempfile.pdf and every attachment present at this moment.
                string[] filePaths = Directory.GetFiles(attachmentFolder);
                foreach (string filePath in filePaths)
                {
                    if (filePath != attachmentFolder + "tempfile.pdf")
                    {
                        // The full path serves both as the file to read and as the attachment's
                        // displayed name; with a null byte array, the content is read from that
                        // path.
                        writer.AddFileAttachment(
                            PdfFileSpecification.FileEmbedded(writer, filePath,
                                                              filePath,
                                                              null));
                    }
                }

                int n = reader.NumberOfPages;
                // iTextSharp numbers pages from 1, so the loop runs from 1 through NumberOfPages
                // inclusive.
                for (int p = 1; p <= n; p++)
                {
                    // The size is set before NewPage because it applies to the page that call
                    // starts. Using the rotated size means a source page turned 90 degrees gets an
                    // output page with its width and height swapped.
                    doc.SetPageSize(reader.GetPageSizeWithRotation(p));
                    doc.NewPage();

                    PdfContentByte cb = writer.DirectContent;

                    PdfImportedPage page = writer.GetImportedPage(reader, p);
                    int rotation = reader.GetPageRotation(p);
                    if (rotation == 90 || rotation == 270)
                    {
                        // The matrix (0, -1, 1, 0) turns the page a quarter turn, and the offset
                        // lifts it back onto the page. A 612x792 page at 90 degrees has a rotated
                        // size of 792x612, the size of the new page, so the offset is 612.
                        cb.AddTemplate(page, 0, -1f, 1f, 0, 0, reader.GetPageSizeWithRotation(p).Height);
                    }
                    else
                    {
                        // Any rotation other than 90 or 270, including 180, gets the identity
                        // matrix, which places the page unchanged at the origin.
                        cb.AddTemplate(page, 1f, 0, 0, 1f, 0, 0);
                    }



                }

                // Closing the document completes the PDF held in ms. The reader is closed next, so
                // the copy it holds can be deleted.
                doc.Close();
                reader.Close();

                // MemoryStream.ToArray still returns the bytes after the stream has been closed,
                // so this works even if closing the document closed ms.
                File.WriteAllBytes(folderPath + "\\" + documentName + ".pdf", ms.ToArray());
                ms.Close();

                if (!ExportState.KeepAttachmentFiles)
                {
                    // filePaths includes tempfile.pdf, so this loop deletes the working copy too.
                    // The separate delete below covers the case where attachments are kept.
                    foreach (string filePath in filePaths)
                    {
                        File.Delete(filePath);
                    }
                }

                // File.Delete does not throw when the file is already gone, so this line does no
                // harm after the loop above.
                File.Delete(attachmentFolder + "tempfile.pdf");
            }
            catch
            { }

        }



        /// <summary>
        /// Appends every page of each PDF in sourceFolder to a new folderPath\documentName.pdf, in
        /// the order Directory.GetFiles returns them, then deletes those source PDFs. If
        /// sourceFolder holds no PDFs, nothing is created or deleted. FileMode.Create replaces an
        /// existing file of the same name.
        /// </summary>
        public static void MergePdfFiles(string sourceFolder, string documentName, string folderPath)
        {



            string[] filePaths = Directory.GetFiles(sourceFolder, "*.pdf");

            if (filePaths.Count() != 0)
            {
                Document document = new Document();

                FileStream output = new FileStream(folderPath + "\\" + documentName + ".pdf", FileMode.Create);
                PdfCopy writer = new PdfCopy(document, output);
                if (writer != null)
                {
                    try
                    {
                        document.Open();
                        foreach (string file in filePaths)
                        {
                            PdfReader reader = new PdfReader(file);
                            // Named destinations are turned into explicit ones before the pages
                            // are copied, so links that refer to them by name still resolve in the
                            // merged file.
                            reader.ConsolidateNamedDestinations();
                            for (int j = 1; j <= reader.NumberOfPages; j++)

                            {
                                PdfImportedPage page = writer.GetImportedPage(reader, j);
                                writer.AddPage(page);
                            }

                            reader.Close();
                        }
                        writer.Close();
                        document.Close();
                        // The PDF library leaves the file open, and RebuildPdfWithAttachments
                        // rewrites it next.
                        output.Close();



                        // Source PDFs are deleted only after the merged file is complete. An
                        // exception during the merge skips this step and leaves them in place.
                        if (Directory.Exists(sourceFolder))
                        {


                            DirectoryInfo di = new DirectoryInfo(sourceFolder);
                            foreach (FileInfo file in di.GetFiles("*.pdf"))
                            {
                                file.Delete();
                            }






                        }
                        // Directory.Delete without the recursive flag removes only an empty
                        // folder. Otherwise it throws, and the empty catch below hides that.
                        if (ExportState.RemoveMessageFolder)
                            Directory.Delete(folderPath + "\\" + documentName);
                    }
                    catch
                    {

                    }
                }
            }

        }

        /// <summary>
        /// Hands the folders chosen in ExportState to ExportFoldersAsMhtml, writing under
        /// DestinationPath\Extracted Data_EML_dd-MM-yyyy\SourceFileName\storeName\. When
        /// UseDateFilter is false, it walks ExportState.DateFilters, which may hold several stores.
        /// Otherwise it exports the one store and folder named in SelectedFolderPath.
        /// </summary>
        public static void ExportPstFolders2()
        {
            string exportFolder = null;
            ExportState.ProcessedCount = 0;

            string baseFolder = ExportState.DestinationPath;
            string FolderName = "\\Extracted Data_EML_";
            // CreateDirectory builds missing parents. When the dated folder already exists this is
            // skipped, and the per-store CreateDirectory calls below create the rest.
            if (!Directory.Exists(baseFolder + FolderName + DateTime.Now.ToString("dd-MM-yyyy")))
            {
                Directory.CreateDirectory(ExportState.DestinationPath + "\\" + "Extracted Data_EML_" + DateTime.Now.ToString("dd-MM-yyyy") + "\\" + ExportState.SourceFileName + "\\");
            }
            // The path always ends with a separator, so store names are appended to it directly.
            exportFolder = ExportState.DestinationPath + "\\" + "Extracted Data_EML_" + DateTime.Now.ToString("dd-MM-yyyy") + "\\" + ExportState.SourceFileName + "\\";
            // rootExportFolder keeps this level because the selected-folder branch moves
            // exportFolder down into a store subfolder.
            string rootExportFolder = exportFolder;

            if (!ExportState.UseDateFilter)
            {
                Aspose.Email.Storage.Pst.PersonalStorage pst = null;
                string storeFolder = null;

                // Entries that name an existing file are store files that open a store and set
                // the output folder. Other entries are folder names exported from the store opened
                // last, so a path must come before its folder names or pst is still null.
                foreach (string folderName in ExportState.DateFilters)
                {
                    // Cancellation is checked only between entries, so a folder already being
                    // exported runs to its end.
                    if (ExportState.IsCancelled)
                    {
                        break;
                    }


                    // While paused, the loop keeps calling Application.DoEvents, which processes
                    // this thread's window messages. The wait ends only when IsPaused is cleared;
                    // setting IsCancelled alone does not end it.
                    while (ExportState.IsPaused)
                        Application.DoEvents();


                    if (!File.Exists(folderName))
                    {

                        // All top-level folders of the current store are fetched again for each
                        // folder-name entry and passed along with the name.
                        var subfolder = pst.RootFolder.GetSubFolders();
                        
                        
                            // Names containing Recoverable Items or Public Folders are never
                            // exported. With SanitizeNames set, only names containing Inbox pass:
                            // "Inbox\Orders" is exported and "Sent Items" is not. The checks are
                            // case-sensitive.
                            if (!folderName.Contains("Recoverable Items"))
                                if (!folderName.Contains("Public Folders"))
                                    if (!ExportState.SanitizeNames)
                                        ExportFoldersAsMhtml(subfolder, folderName, storeFolder, pst);
                                    else
                                    {
                                        if (folderName.Contains("Inbox"))
                                            ExportFoldersAsMhtml(subfolder, folderName, storeFolder, pst);
                                    }
                            
                        




                    }
                    else
                    {

                        // "D:\Data\Sales Backup.pst" becomes "Sales Backup.pst" and then "Sales".
                        // A name without " Backup" loses only its extension: "Sales.pst" gives "Sales".
                        string storeName = folderName.Substring(folderName.LastIndexOf(@"\") + 1);
                        storeName = storeName.Contains(" Backup") ? storeName.Substring(0, storeName.LastIndexOf(" Backup")) : Path.GetFileNameWithoutExtension(storeName);
                        // CurrentOutputName follows the store opened last, so it names the store
                        // whose folders come next.
                        ExportState.CurrentOutputName = storeName + ".eml";
                        Directory.CreateDirectory(exportFolder + storeName);
                        storeFolder = exportFolder + storeName + @"\";
                       
                        // The previous store is disposed before the next one opens, so at most one
                        // store is open at a time. The ?. covers the first store entry, when pst
                        // is still null.
                        pst?.Dispose();
                        pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(folderName);

                    }

                }
                // Disposes the store opened last; if no entry was a file, pst is null and ?. skips
                // the call.
                pst?.Dispose();
            }
            else
            {
                // The value is split at the first colon after a drive letter's, so the rest of the
                // store path must contain no colon.
                string pstpath = ExportState.SelectedFolderPath.Substring(0, ExportState.SelectedFolderPath.IndexOf(":", 2));
                // "C:\Mail\Sales.pst:Inbox" gives pstpath "C:\Mail\Sales.pst" and folder "Inbox".
                // If there is no colon at index 2 or later, IndexOf returns -1 and Substring
                // throws, and nothing in this method catches it.
                string folder = ExportState.SelectedFolderPath.Substring(ExportState.SelectedFolderPath.IndexOf(":", 2) + 1);
                string storeName = pstpath.Substring(pstpath.LastIndexOf(@"\") + 1);
                storeName = storeName.Contains(" Backup") ? storeName.Substring(0, storeName.LastIndexOf(" Backup")) : Path.GetFileNameWithoutExtension(storeName);
                ExportState.CurrentOutputName = storeName + ".eml";
                Directory.CreateDirectory(exportFolder + storeName);
                // From here on, exportFolder is the store's own folder, while rootExportFolder
                // still holds the level above it.
                exportFolder = exportFolder + storeName + @"\";

                Aspose.Email.Storage.Pst.PersonalStorage pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstpath);
                var allsubfolders = pst.RootFolder.GetSubFolders();
                if (!folder.Contains("Recoverable Items"))
                    if (!folder.Contains("Public Folders"))
                        if (!ExportState.SanitizeNames)
                            ExportFoldersAsMhtml(allsubfolders, folder, exportFolder, pst);
                        else
                        {
                            if (folder.Contains("Inbox"))
                                ExportFoldersAsMhtml(allsubfolders, folder, exportFolder, pst);
                        }
                        
                    
                pst.Dispose();
            }

            ExportState.SavedCount = ExportState.FolderItemCount;

            if (ExportState.IsCancelled)
                MessageBox.Show("Extraction Cancelled", ExportState.MessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
            {
                MessageBox.Show("Extraction Completed Successfully", ExportState.MessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // MessageBox.Show blocks until the user closes the dialog, so IsCompleted becomes true
            // only after that.
            ExportState.IsCompleted = true;

            if (Directory.Exists(rootExportFolder))
            {

                // Opens the source-name folder that holds every store's folder, not a single store's.
                // Quoted and without the trailing separator, the folder reaches Explorer as one argument.
                Process.Start("explorer.exe", "\"" + rootExportFolder.TrimEnd('\\') + "\"");
            }
        }

        /// <summary>
        /// Same flow as ExportPstFolders2, but exports through ExportFoldersAsMsg.
        /// </summary>
        public static void ExportPstFoldersAndNotify()
        {
            string exportFolder = null;
            ExportState.ProcessedCount = 0;

            string baseFolder = ExportState.DestinationPath;
            string FolderName = "\\Extracted Data_EML_";

            if (!Directory.Exists(baseFolder + FolderName + DateTime.Now.ToString("dd-MM-yyyy")))
            {
                Directory.CreateDirectory(ExportState.DestinationPath + "\\" + "Extracted Data_EML_" + DateTime.Now.ToString("dd-MM-yyyy") + "\\" + ExportState.SourceFileName + "\\");
            }
            exportFolder = ExportState.DestinationPath + "\\" + "Extracted Data_EML_" + DateTime.Now.ToString("dd-MM-yyyy") + "\\" + ExportState.SourceFileName + "\\";
            string rootExportFolder = exportFolder;

            if (!ExportState.UseDateFilter)
            {
                Aspose.Email.Storage.Pst.PersonalStorage pst = null;
                string storeFolder = null;

                // Entries follow the same rule as in ExportPstFolders2: a store file path must
                // come before the folder names exported from it.
                foreach (string folderName in ExportState.DateFilters)
                {
                    if (ExportState.IsCancelled)
                    {
                        break;
                    }




                    // Same wait as in ExportPstFolders2: window messages keep being processed, and
                    // only clearing IsPaused ends the loop.
                    while (ExportState.IsPaused)
                        Application.DoEvents();


                    if (!File.Exists(folderName))
                    {

                        var subfolder = pst.RootFolder.GetSubFolders();
                       
                           
                            // Same filter as in ExportPstFolders2: Recoverable Items and Public
                            // Folders are skipped, and with SanitizeNames only Inbox names pass.
                            if (!folderName.Contains("Recoverable Items"))
                                if (!folderName.Contains("Public Folders"))
                                    if (!ExportState.SanitizeNames)
                                        ExportFoldersAsMsg(subfolder, folderName, storeFolder, pst);
                                    else
                                    {
                                        if (folderName.Contains("Inbox"))
                                            ExportFoldersAsMsg(subfolder, folderName, storeFolder, pst);
                                    }

                        
                    }
                    else
                    {

                        string storeName = folderName.Substring(folderName.LastIndexOf(@"\") + 1);
                        // A file name without " Backup" loses only its extension.
                        storeName = storeName.Contains(" Backup") ? storeName.Substring(0, storeName.LastIndexOf(" Backup")) : Path.GetFileNameWithoutExtension(storeName);
                        ExportState.CurrentOutputName = storeName + ".eml";
                        Directory.CreateDirectory(exportFolder + storeName);

                        storeFolder = exportFolder + storeName + @"\";
                        // At most one store stays open; the previous one is released before the
                        // next file is opened.
                        pst?.Dispose();
                        pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(folderName);

                    }

                }
                pst?.Dispose();
            }
            else
            {
                // As in ExportPstFolders2, the value is split at the first colon at index 2 or
                // later, which skips the drive letter's colon.
                string pstpath = ExportState.SelectedFolderPath.Substring(0, ExportState.SelectedFolderPath.IndexOf(":", 2));
                string folder = ExportState.SelectedFolderPath.Substring(ExportState.SelectedFolderPath.IndexOf(":", 2) + 1);
                string storeName = pstpath.Substring(pstpath.LastIndexOf(@"\") + 1);
                storeName = storeName.Contains(" Backup") ? storeName.Substring(0, storeName.LastIndexOf(" Backup")) : Path.GetFileNameWithoutExtension(storeName);
                ExportState.CurrentOutputName = storeName + ".eml";
                Directory.CreateDirectory(exportFolder + storeName);
                exportFolder = exportFolder + storeName + @"\";

                Aspose.Email.Storage.Pst.PersonalStorage pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstpath);

                var allsubfolders = pst.RootFolder.GetSubFolders();
                if (!folder.Contains("Recoverable Items"))
                    if (!folder.Contains("Public Folders"))
                        if (!ExportState.SanitizeNames)
                            ExportFoldersAsMsg(allsubfolders, folder, exportFolder, pst);
                        else
                        {
                            if (folder.Contains("Inbox"))
                                ExportFoldersAsMsg(allsubfolders, folder, exportFolder, pst);
                        }
                        
                    
                // This store is disposed only when ExportFoldersAsMsg returns normally.
                pst.Dispose();
            }

            ExportState.SavedCount = ExportState.FolderItemCount;

            if (ExportState.IsCancelled)
            {
                MessageBox.Show("Extraction Cancelled", ExportState.MessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
                MessageBox.Show("Extraction Completed Successfully", ExportState.MessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);


            // Set only after the completion or cancellation dialog has been closed.
            ExportState.IsCompleted = true;

            // Opens the root export folder, not the store subfolder that exportFolder may point to
            // in the selected-folder branch.
            if (Directory.Exists(rootExportFolder))
                Process.Start("explorer.exe", rootExportFolder);
        }
    }
}
