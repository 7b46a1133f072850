/*
 * Exports folders of PST storage files into a dated output folder under
 * ExportState.DestinationPath, driven by the shared static ExportState settings, then reports the
 * outcome and opens that folder. ExtractPstFiles and ExtractPstFilesFromTemp either walk
 * ExportState.DateFilters or split ExportState.SelectedPath to find a storage file and a folder
 * within it. They then hand matching folders to ExportContactsAsText or ExportFoldersAsDoc.
 * EmbedAttachmentsInPdf rebuilds a PDF with a folder's files attached, and CreateTarGz packs one
 * file into a gzip-compressed tar. Static OutputFolder is the working folder these methods share,
 * and ExtractPstFilesFromTemp extends it.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using iTextSharp.text.pdf;
using iTextSharp.text;

using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.GZip;

using Aspose.Email;
using Aspose.Email.Clients;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Storage.Mbox;
using Aspose.Email.Clients.Exchange;

namespace PstExport
{
    internal partial class PstFolderExporter
    {
        /// <summary>
        /// Working folder for temporary copies. Path.GetTempPath returns a path ending in a
        /// separator, so file and folder names are appended to it by plain concatenation.
        /// </summary>
        public static string OutputFolder;
        public static int DatabaseCounter;
        public static ExchangeFolderInfo CurrentFolder;

        /// <summary>
        /// Runs once before the first use of the class, so OutputFolder is never null when the
        /// export methods build paths from it.
        /// </summary>
        static PstFolderExporter()
        {
            OutputFolder = Path.GetTempPath();
            DatabaseCounter = 1;
        }

        /// <summary>
        /// Rebuilds the PDF at pdfPath plus the StringTable(130) suffix from a temp copy: every
        /// page is imported at its rotated size, and each file in attachmentFolder is embedded. The
        /// result is written back over the same file, then optionally converted. Exceptions from
        /// any step are caught and discarded, so the caller gets no signal, and the steps after the
        /// failing one do not run.
        /// </summary>
        public static void EmbedAttachmentsInPdf(string pdfPath, string attachmentFolder)
        {
            try
            {
                // The reader works on a copy in OutputFolder, so the original path is free to be
                // overwritten with the rebuilt bytes below. A copy left by an earlier failed call
                // is overwritten.
                File.Copy(pdfPath + StringTable.Get(130), OutputFolder + StringTable.Get(139), true);

                PdfReader reader = new PdfReader(OutputFolder + StringTable.Get(139));

                Document document = new Document();

                MemoryStream output = new MemoryStream();

                PdfWriter writer = PdfWriter.GetInstance(document, output);

                document.Open();
                document.AddDocListener(writer);

                // Only files directly in attachmentFolder are listed. The same array is reused
                // below to delete them, so files added during the call are neither embedded nor
                // deleted. Each file's full path serves as both its source and its display name.
                string[] attachments = Directory.GetFiles(attachmentFolder);
                foreach (string attachment in attachments)
                    writer.AddFileAttachment(PdfFileSpecification.FileEmbedded(writer, attachment, attachment, null));

                // PdfReader numbers pages from 1 to NumberOfPages inclusive.
                for (int page = 1; page <= reader.NumberOfPages; page++)
                {
                    // For a 612 by 792 page with rotation 90, pageSize is 792 by 612, and that
                    // height of 612 is the shift used in the rotating transform below.
                    Rectangle pageSize = reader.GetPageSizeWithRotation(page);
                    // SetPageSize applies to the next page, so it has to come before NewPage for
                    // each imported page to get its own size.
                    document.SetPageSize(pageSize);
                    document.NewPage();

                    PdfContentByte content = writer.DirectContent;

                    PdfImportedPage importedPage = writer.GetImportedPage(reader, page);
                    int rotation = reader.GetPageRotation(page);

                    // Pages rotated by 90 or 270 are drawn with a rotating transform. The
                    // transform is shifted up by the rotated height so the page lands inside the
                    // new page box, which has the rotated size.
                    if (rotation == 90 || rotation == 270)
                        content.AddTemplate(importedPage, 0, -1.0F, 1.0F, 0, 0, reader.GetPageSizeWithRotation(page).Height);
                    else
                        content.AddTemplate(importedPage, 1.0F, 0, 0, 1.0F, 0, 0);
                }

                // Closing the document finishes writing the PDF into the MemoryStream, so ToArray
                // must come after Close to get complete bytes.
                document.Close();
                File.WriteAllBytes(pdfPath + StringTable.Get(130), output.ToArray());
                reader.Close();

                output.Close();

                // pdfPath is split at the first StringTable(156) marker: the part before it
                // becomes sourcePath for ConvertFiles, and the part after it, cut at its last
                // StringTable(159) marker, becomes targetName. If the 156 marker is absent,
                // IndexOf gives -1 and Substring throws. The catch then absorbs that, leaving the
                // temp copy and attachments in place.
                string sourcePath = pdfPath.Substring(0, pdfPath.IndexOf(StringTable.Get(156)));
                string targetName = pdfPath.Substring(pdfPath.IndexOf(StringTable.Get(156)) + 1);
                targetName = targetName.Substring(0, targetName.LastIndexOf(StringTable.Get(159)));

                if (ExportState.ConvertOutput)
                    ConvertFiles(sourcePath, targetName, OutputFolder);

                // The temp copy is deleted only after conversion, and the attachments only after
                // the rebuilt file has been written.
                File.Delete(OutputFolder + StringTable.Get(139));


                foreach (string attachment in attachments)
                    File.Delete(attachment);
            }
            catch { }
        }

        /// <summary>
        /// Writes the single file at sourcePath into a new gzip-compressed tar at archivePath.
        /// File.Create replaces any existing archive. The entry name is overwritten with the bare
        /// file name, so the archive holds one entry with no directory part.
        /// </summary>
        public static void CreateTarGz(string archivePath, string sourcePath)
        {
            using (FileStream output = File.Create(archivePath))
            {
                GZipOutputStream gzipStream = new GZipOutputStream(output);
                try
                {
                    using (TarArchive archive = TarArchive.CreateOutputTarArchive(gzipStream))
                    {
                        archive.RootPath = Path.GetDirectoryName(sourcePath);

                        TarEntry entry = TarEntry.CreateEntryFromFile(sourcePath);
                        entry.Name = Path.GetFileName(sourcePath);
                        archive.WriteEntry(entry, true);
                    }
                }
                finally
                {
                    // Disposing the gzip stream in finally releases it even if writing the entry
                    // throws. The outer using then closes the file stream last.
                    if (gzipStream != null)
                        gzipStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Exports into DestinationPath + StringTable(162) + today's date (format StringTable(181))
        /// + FormatName, with StringTable(159) markers between the parts. Folders go through
        /// ExportContactsAsText, followed by a message box and opening of the result folder.
        /// CreateDirectory also creates any missing parent folders on the way.
        /// </summary>
        public static void ExtractPstFiles()
        {
            string outputPath = null;
            ExportState.ProcessedCount = 0;

            if (!Directory.Exists(ExportState.DestinationPath + StringTable.Get(162) + DateTime.Now.ToString(StringTable.Get(181))))
                Directory.CreateDirectory(ExportState.DestinationPath + StringTable.Get(162) + DateTime.Now.ToString(StringTable.Get(181)) + StringTable.Get(159) + ExportState.FormatName + StringTable.Get(159));

            outputPath = ExportState.DestinationPath + StringTable.Get(162) + DateTime.Now.ToString(StringTable.Get(181)) + StringTable.Get(159) + ExportState.FormatName + StringTable.Get(159);

            string resultFolder = outputPath;
            PersonalStorage storage = null;
            string storageFolder = null;

            // DateFilters is read in order as a stream. An entry containing the 159 marker is
            // opened as a storage file, replacing and disposing the previous one. Later entries
            // containing the 234 marker are folders exported from the storage opened last. A
            // folder entry must therefore follow at least one storage entry, because storage is
            // null until then.
            if (!ExportState.UseDateFilter)
                foreach (string entry in ExportState.DateFilters)
                {
                    if (ExportState.IsCancelled)
                        break;

                    // Spins while paused, pumping window messages with Application.DoEvents so
                    // IsPaused can be cleared. Cancellation is only checked once per entry, before
                    // this wait.
                    while (ExportState.IsPaused)
                        Application.DoEvents();

                    if (entry.Contains(StringTable.Get(159)))
                    {
                        string pstName;
                        // pstName is the text after the last 159 marker, cut before the last 222
                        // marker. Each storage gets its own subfolder, and storageFolder receives
                        // the exports of the folder entries that follow.
                        pstName = entry.Substring(entry.LastIndexOf(StringTable.Get(159)) + 1);
                        pstName = pstName.Substring(0, pstName.LastIndexOf(StringTable.Get(222)));
                        ExportState.CurrentFileName = pstName + StringTable.Get(225);

                        Directory.CreateDirectory(outputPath + pstName);

                        storageFolder = outputPath + pstName + StringTable.Get(159);

                        storage?.Dispose();
                        storage = PersonalStorage.FromFile(entry);
                    }
                    else if (entry.Contains(StringTable.Get(234)))
                    {
                        FolderInfoCollection subFolders = storage.RootFolder.GetSubFolders();
                        // With SanitizeNames off, every 234 entry is exported. With it on, only
                        // those that also contain the 249 marker are.
                        if (!ExportState.SanitizeNames)
                            ExportContactsAsText(subFolders, entry, storageFolder, storage);
                        else
                        {
                            if (entry.Contains(StringTable.Get(249)))
                                ExportContactsAsText(subFolders, entry, storageFolder, storage);
                        }
                    }
                }
            else
            {
                // SelectedPath holds the storage file path and a folder path, joined at the first
                // 156 marker. Only that one storage is opened, and the same 234 and 249 tests
                // decide whether the folder is exported.
                string pstPath = ExportState.SelectedPath.Substring(0, ExportState.SelectedPath.IndexOf(StringTable.Get(156)));
                string folderPath = ExportState.SelectedPath.Substring(ExportState.SelectedPath.IndexOf(StringTable.Get(156)) + 1);

                string pstName = pstPath.Substring(pstPath.LastIndexOf(StringTable.Get(159)) + 1);
                pstName = pstName.Substring(0, pstName.LastIndexOf(StringTable.Get(222)));
                ExportState.CurrentFileName = pstName + StringTable.Get(225);
                Directory.CreateDirectory(outputPath + pstName);

                outputPath = outputPath + pstName + StringTable.Get(159);

                storage = PersonalStorage.FromFile(pstPath);

                FolderInfoCollection subFolders = storage.RootFolder.GetSubFolders();
                if (folderPath.Contains(StringTable.Get(234)))
                    if (!ExportState.SanitizeNames)
                        ExportContactsAsText(subFolders, folderPath, outputPath, storage);
                    else
                    {
                        if (folderPath.Contains(StringTable.Get(249)))
                            ExportContactsAsText(subFolders, folderPath, outputPath, storage);
                    }
            }

            storage?.Dispose();

            // SavedCount takes whatever FolderItemCount holds when the run ends.
            ExportState.SavedCount = ExportState.FolderItemCount;

            // MessageBox.Show is modal, so IsCompleted is only set after the user dismisses the
            // cancelled or finished message.
            if (ExportState.IsCancelled)
            {
                MessageBox.Show(StringTable.Get(274), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                MessageBox.Show(StringTable.Get(313), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }

            ExportState.IsCompleted = true;
            // The opened folder is the format-level resultFolder, not a per-storage subfolder. It
            // is opened only if it exists.
            if (Directory.Exists(resultFolder))
                Process.Start(StringTable.Get(382), resultFolder);
        }

        /// <summary>
        /// Same flow as ExtractPstFiles, except that folders are exported through ExportFoldersAsDoc
        /// using a cleared temp working folder.
        /// </summary>
        public static void ExtractPstFilesFromTemp()
        {
            string outputPath = null;
            ExportState.ProcessedCount = 0;

            string basePath = ExportState.DestinationPath;
            string separator = StringTable.Get(162);

            if (!Directory.Exists(basePath + separator + DateTime.Now.ToString(StringTable.Get(181))))
                Directory.CreateDirectory(basePath + separator + DateTime.Now.ToString(StringTable.Get(181)) + StringTable.Get(159) + ExportState.FormatName + StringTable.Get(159));

            string[] pathParts = new string[] { ExportState.DestinationPath, StringTable.Get(162), DateTime.Now.ToString(StringTable.Get(181)), StringTable.Get(159), ExportState.FormatName, StringTable.Get(159) };
            outputPath = string.Concat(pathParts);

            string resultFolder = outputPath;
            // Prepares the working folder. If the StringTable(407) folder already exists, the
            // files in OutputFolder + StringTable(422) are deleted; otherwise the 407 folder is
            // created. Either way, 422 is appended to the static OutputFolder and nothing here
            // restores it, so a later call, and later use of OutputFolder by other methods, starts
            // from the extended path.
            if (Directory.Exists(OutputFolder + StringTable.Get(407)))
            {
                string[] tempFiles = Directory.GetFiles(OutputFolder + StringTable.Get(422));
                foreach (string tempFile in tempFiles)
                    File.Delete(tempFile);
                OutputFolder += StringTable.Get(422);
            }
            else
            {
                Directory.CreateDirectory(OutputFolder + StringTable.Get(407));
                OutputFolder += StringTable.Get(422);
            }

            if (!ExportState.UseDateFilter)
            {
                PersonalStorage storage = null;
                string storageFolder = null;

                foreach (string entry in ExportState.DateFilters)
                {
                    if (ExportState.IsCancelled)
                        break;

                    while (ExportState.IsPaused)
                        Application.DoEvents();

                    // The branch order is the reverse of ExtractPstFiles: entries without the 159
                    // marker are folders, and entries with it are storage files. A folder is
                    // exported only if it contains neither the 234 nor the 439 marker, subject to
                    // the same SanitizeNames and 249 test. As before, it must follow a storage
                    // entry.
                    if (!entry.Contains(StringTable.Get(159)))
                    {
                        FolderInfoCollection subFolders = storage.RootFolder.GetSubFolders();
                        if (!entry.Contains(StringTable.Get(234)))
                            if (!entry.Contains(StringTable.Get(439)))
                                if (!ExportState.SanitizeNames)
                                    ExportFoldersAsDoc(subFolders, entry, storageFolder, storage, OutputFolder);
                                else
                                {
                                    if (entry.Contains(StringTable.Get(249)))
                                        ExportFoldersAsDoc(subFolders, entry, storageFolder, storage, OutputFolder);
                                }
                    }
                    else
                    {
                        string pstName;
                        pstName = entry.Substring(entry.LastIndexOf(StringTable.Get(159)) + 1);
                        pstName = pstName.Substring(0, pstName.LastIndexOf(StringTable.Get(222)));
                        ExportState.CurrentFileName = pstName + StringTable.Get(225);

                        Directory.CreateDirectory(outputPath + pstName);

                        storageFolder = outputPath + pstName + StringTable.Get(159);
                        storage?.Dispose();
                        storage = PersonalStorage.FromFile(entry);
                    }
                }
                // Releases the last storage opened in the loop. Earlier ones were disposed when
                // the next storage entry replaced them.
                storage?.Dispose();
            }
            else
            {
                string pstPath = ExportState.SelectedPath.Substring(0, ExportState.SelectedPath.IndexOf(StringTable.Get(156)));
                string folderPath = ExportState.SelectedPath.Substring(ExportState.SelectedPath.IndexOf(StringTable.Get(156)) + 1);

                string pstName = pstPath.Substring(pstPath.LastIndexOf(StringTable.Get(159)) + 1);
                pstName = pstName.Substring(0, pstName.LastIndexOf(StringTable.Get(222)));
                ExportState.CurrentFileName = pstName + StringTable.Get(225);
                Directory.CreateDirectory(outputPath + pstName);

                outputPath = outputPath + pstName + StringTable.Get(159);

                PersonalStorage storage = PersonalStorage.FromFile(pstPath);

                FolderInfoCollection subFolders = storage.RootFolder.GetSubFolders();
                // Same 234, 439 and 249 filtering as the DateFilters loop, applied to the single
                // selected folder, with the prepared OutputFolder passed as the working folder.
                if (!folderPath.Contains(StringTable.Get(234)))
                    if (!folderPath.Contains(StringTable.Get(439)))
                        if (!ExportState.SanitizeNames)
                            ExportFoldersAsDoc(subFolders, folderPath, outputPath, storage, OutputFolder);
                        else
                        {
                            if (folderPath.Contains(StringTable.Get(249)))
                                ExportFoldersAsDoc(subFolders, folderPath, outputPath, storage, OutputFolder);
                        }
                storage.Dispose();
            }

            // Ends the same way as ExtractPstFiles: counts are copied, a modal message reports
            // cancellation or completion, and only then is IsCompleted set and the result folder
            // opened.
            ExportState.SavedCount = ExportState.FolderItemCount;

            if (ExportState.IsCancelled)
                MessageBox.Show(StringTable.Get(274), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            else
            {
                MessageBox.Show(StringTable.Get(313), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }

            ExportState.IsCompleted = true;
            if (Directory.Exists(resultFolder))
            {
                Process.Start(StringTable.Get(382), resultFolder);
            }
        }
    }
}
