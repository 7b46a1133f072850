/*
 * Exports mailbox folders from the source files named in ExportState, either into new PST files
 * built with Aspose.Email or, through ExportFoldersAsPdfThroughWord, into per-source directories.
 * Both methods build a dated output directory under ExportState.OutputRoot. When UseDateFilter is
 * false they walk ExportState.DateFilters, where an entry containing StringTable.Get(159) opens a
 * new source and any other entry names a folder in the source opened last. When it is true they
 * take a single source and folder from ExportState.SelectedPath. Each run copies FolderItemCount
 * into SavedCount, shows a message, sets IsCompleted and starts the program named by
 * StringTable.Get(382) on the output directory.
 */
using Aspose.Email.Storage.Pst;
using System;
using System.IO;
using System.Windows.Forms;
namespace PstExport
{
    partial class PstFolderExporter
    {
        /// <summary>
        /// Copies folders into one combined PST or, when ExportState.SplitByFile is set, into one
        /// PST per source file, all written into the dated split directory.
        /// </summary>
        public static void SplitToPst()
        {
            DateTime now = DateTime.Now;
            string splitFolder = null;
            string outputRoot = ExportState.OutputRoot;
            string folderPrefix = StringTable.Get(162);
            // The checked, created and later used paths share one reading of DateTime.Now, so they
            // name the same directory, which the new mailbox files below need.
            if (!Directory.Exists(outputRoot + folderPrefix + now.ToString(StringTable.Get(181))))
            {
                string rootPath = ExportState.OutputRoot;
                // Directory.CreateDirectory also creates any missing parent directories, so
                // neither OutputRoot nor the prefix directory has to exist beforehand.
                DirectoryInfo createdDirectory = Directory.CreateDirectory(rootPath + StringTable.Get(162) + now.ToString(StringTable.Get(181)) + StringTable.Get(159));
            }
            string basePath = ExportState.OutputRoot;
            // splitFolder ends with the StringTable.Get(159) piece, so each PST path below is
            // formed by appending a bare name and StringTable.Get(944) to it.
            splitFolder = basePath + StringTable.Get(162) + now.ToString(StringTable.Get(181)) + StringTable.Get(159);
            // outputDirectory keeps this path for the final existence check and for starting the
            // program at the end.
            string outputDirectory = splitFolder;
            string pstName = null;
            ExportState.ProcessedCount = 0;
            FolderInfo targetFolder = null;
            string sourceName = null;
            PersonalStorage sourcePst = null;
            PersonalStorage targetPst = null;
            // With UseDateFilter false the entries of ExportState.DateFilters drive the export;
            // otherwise a single source and folder come from ExportState.SelectedPath.
            if (!ExportState.UseDateFilter)
            {
                // In combined mode one target PST is created before the loop, and each source file
                // later gets its own subfolder in it.
                if (!ExportState.SplitByFile)
                {
                    // now is read again, so the timestamp in the PST name can be later than the
                    // one already fixed in splitFolder; the directory path is unaffected because
                    // splitFolder was built first.
                    now = DateTime.Now;
                    pstName = StringTable.Get(1163) + now.ToString(StringTable.Get(864));
                    targetPst = PersonalStorage.Create(splitFolder + pstName + StringTable.Get(944), FileFormatVersion.Unicode);
                    // Each CreatePredefinedFolder call overwrites targetFolder, so after this
                    // block it holds the SentItems folder from the last call until a file entry
                    // points it at a per-file subfolder.
                    targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1192), StandardIpmFolder.Calendar);
                    targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1203), StandardIpmFolder.Contacts);
                    targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1220), StandardIpmFolder.DeletedItems);
                    targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1237), StandardIpmFolder.Drafts);
                    targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1250), StandardIpmFolder.Inbox);
                    targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1265), StandardIpmFolder.Journal);
                    targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1276), StandardIpmFolder.Notes);
                    targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1289), StandardIpmFolder.Outbox);
                    targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1308), StandardIpmFolder.SentItems);
                }
                foreach (String sourceFile in ExportState.DateFilters)
                {
                    // Cancellation is checked once per entry, so a folder tree already being
                    // copied finishes before the loop stops.
                    if (ExportState.IsCancelled)
                    {
                        break;
                    }
                    while (ExportState.IsPaused) Application.DoEvents();
                    // Entries containing StringTable.Get(159) are source file paths; all others
                    // are folder names within the last opened source.
                    if (!sourceFile.Contains(StringTable.Get(159)))
                    {
                        // A folder entry is copied from the source opened by the most recent file
                        // entry. Entries before the first file, or after a file that failed to
                        // open, are skipped.
                        if (sourcePst == null) continue;
                        FolderInfoCollection subFolders = sourcePst.RootFolder.GetSubFolders();
                        // With SanitizeNames off every folder entry is copied; with it on, only
                        // entries containing StringTable.Get(249) are.
                        if (!ExportState.SanitizeNames) CopyFolderTree(subFolders, sourceFile, targetFolder, sourcePst, targetPst, splitFolder, pstName, sourceName);
                        else if (sourceFile.Contains(StringTable.Get(249))) CopyFolderTree(subFolders, sourceFile, targetFolder, sourcePst, targetPst, splitFolder, pstName, sourceName);
                    }
                    else
                    {
                        // The source name is the text after the last StringTable.Get(159), cut at
                        // the last StringTable.Get(222); if that second piece is absent,
                        // LastIndexOf returns -1 and Substring throws.
                        String fileName = sourceFile.Substring(sourceFile.LastIndexOf(StringTable.Get(159)) + 1);
                        fileName = fileName.Substring(0, fileName.LastIndexOf(StringTable.Get(222)));
                        // CurrentFileName takes the same StringTable.Get(944) suffix that the
                        // target PST paths use.
                        ExportState.CurrentFileName = fileName + StringTable.Get(944);
                        if (!ExportState.SplitByFile)
                        {
                            sourceName = fileName;
                            // The subfolder is added only when missing, so a source listed twice
                            // reuses the same subfolder.
                            if (targetPst.RootFolder.GetSubFolder(fileName) == null)
                            {
                                targetPst.RootFolder.AddSubFolder(fileName);
                            }
                            targetFolder = targetPst.RootFolder.GetSubFolder(fileName);
                        }
                        else
                        {
                            // The target is named after the source, so two sources with the same
                            // file name give the same PST path.
                            pstName = fileName;
                            sourceName = fileName;
                            // The previous source's target is disposed before the next is created;
                            // the last one is disposed after the loop.
                            targetPst?.Dispose();
                            targetPst = PersonalStorage.Create(splitFolder + pstName + StringTable.Get(944), FileFormatVersion.Unicode);
                            // As in the combined setup, targetFolder ends on the SentItems folder
                            // from the last call.
                            targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1192), StandardIpmFolder.Calendar);
                            targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1203), StandardIpmFolder.Contacts);
                            targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1220), StandardIpmFolder.DeletedItems);
                            targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1237), StandardIpmFolder.Drafts);
                            targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1250), StandardIpmFolder.Inbox);
                            targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1265), StandardIpmFolder.Journal);
                            targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1276), StandardIpmFolder.Notes);
                            targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1289), StandardIpmFolder.Outbox);
                            targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1308), StandardIpmFolder.SentItems);
                        }
                        // The previous source is released and sourcePst cleared before opening, so
                        // a failed open leaves it null rather than holding the disposed store.
                        sourcePst?.Dispose();
                        sourcePst = null;
                        try
                        {
                            sourcePst = PersonalStorage.FromFile(sourceFile);
                        }
                        catch (Exception)
                        {
                            // A source that fails to open is skipped, and sourcePst stays null,
                            // so the folder entries that follow are skipped too.
                            continue;
                        }
                    }
                }
            }
            else
            {
                // SelectedPath holds the source path and folder path joined at the first
                // StringTable.Get(156); if that piece is absent, IndexOf returns -1 and
                // Substring(0, -1) throws.
                String sourcePath = ExportState.SelectedPath.Substring(0, ExportState.SelectedPath.IndexOf(StringTable.Get(156)));
                String folderPath = ExportState.SelectedPath.Substring(ExportState.SelectedPath.IndexOf(StringTable.Get(156)) + 1);
                String fileName = sourcePath.Substring(sourcePath.LastIndexOf(StringTable.Get(159)) + 1);
                fileName = fileName.Substring(0, fileName.LastIndexOf(StringTable.Get(222)));
                // Here CurrentFileName uses StringTable.Get(225) rather than the
                // StringTable.Get(944) suffix of the loop branch.
                ExportState.CurrentFileName = fileName + StringTable.Get(225);
                // Unlike the loop branch, a failure to open this source is not caught and leaves
                // the method.
                sourcePst = PersonalStorage.FromFile(sourcePath);
                FolderInfoCollection subFolders = sourcePst.RootFolder.GetSubFolders();
                // Split mode names the single target after the source; combined mode uses the
                // timestamped name and a per-file subfolder.
                if (ExportState.SplitByFile)
                {
                    pstName = fileName;
                    targetPst = PersonalStorage.Create(splitFolder + pstName + StringTable.Get(944), FileFormatVersion.Unicode);
                }
                else
                {
                    now = DateTime.Now;
                    pstName = StringTable.Get(1163) + now.ToString(StringTable.Get(864));
                    targetPst = PersonalStorage.Create(splitFolder + pstName + StringTable.Get(944), FileFormatVersion.Unicode);
                    if (targetPst.RootFolder.GetSubFolder(fileName) == null)
                    {
                        targetPst.RootFolder.AddSubFolder(fileName);
                    }
                    targetFolder = targetPst.RootFolder.GetSubFolder(fileName);
                }
                // In combined mode these calls run after the per-file subfolder is looked up, so
                // targetFolder is pointed at that subfolder again after them.
                targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1192), StandardIpmFolder.Calendar);
                targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1203), StandardIpmFolder.Contacts);
                targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1220), StandardIpmFolder.DeletedItems);
                targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1237), StandardIpmFolder.Drafts);
                targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1250), StandardIpmFolder.Inbox);
                targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1265), StandardIpmFolder.Journal);
                targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1276), StandardIpmFolder.Notes);
                targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1289), StandardIpmFolder.Outbox);
                targetFolder = targetPst.CreatePredefinedFolder(StringTable.Get(1308), StandardIpmFolder.SentItems);
                // In split mode targetFolder stays on the SentItems folder created last.
                if (!ExportState.SplitByFile) targetFolder = targetPst.RootFolder.GetSubFolder(fileName);
                sourceName = fileName;
                // The same SanitizeNames filter as in the loop is applied to the selected folder
                // path.
                if (!ExportState.SanitizeNames) CopyFolderTree(subFolders, folderPath, targetFolder, sourcePst, targetPst, splitFolder, pstName, sourceName);
                else if (folderPath.Contains(StringTable.Get(249))) CopyFolderTree(subFolders, folderPath, targetFolder, sourcePst, targetPst, splitFolder, pstName, sourceName);
                sourcePst.Dispose();
            }
            // The last opened source and target are disposed here; either is null when no source
            // file was opened.
            sourcePst?.Dispose();
            targetPst?.Dispose();
            // SavedCount takes FolderItemCount as it stands after all copies.
            ExportState.SavedCount = ExportState.FolderItemCount;
            if (ExportState.IsCancelled)
            {
                // The message depends only on IsCancelled, so a cancelled run reports cancellation
                // even if some folders were written.
                DialogResult cancelResult = MessageBox.Show(StringTable.Get(274), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                DialogResult doneResult = MessageBox.Show(StringTable.Get(313), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            // IsCompleted is set only after the message box is closed, since MessageBox.Show
            // blocks until then.
            ExportState.IsCompleted = true;
            // The program named by StringTable.Get(382) is started with the split directory as its
            // argument, only when that directory exists.
            if (Directory.Exists(outputDirectory))
            {
                System.Diagnostics.Process explorerProcess = System.Diagnostics.Process.Start(StringTable.Get(382), outputDirectory);
            }
        }

        /// <summary>
        /// Exports the listed folders through ExportFoldersAsPdfThroughWord into a per-source directory under the
        /// dated export directory, then reports the outcome and opens that directory.
        /// </summary>
        public static void SplitToDirectories()
        {
            string exportFolder = null;
            ExportState.ProcessedCount = 0;
            string outputRoot = ExportState.OutputRoot;
            string folderPrefix = StringTable.Get(162);
            // The test looks at the dated directory alone, while the create call adds
            // ExportState.ExportFolderName, and CreateDirectory makes the dated directory as part
            // of that path.
            if (!Directory.Exists(outputRoot + folderPrefix + DateTime.Now.ToString(StringTable.Get(181))))
            {
                string newDirectory = String.Concat(ExportState.OutputRoot, StringTable.Get(162), DateTime.Now.ToString(StringTable.Get(181)), StringTable.Get(159), ExportState.ExportFolderName, StringTable.Get(159));
                Directory.CreateDirectory(newDirectory);
            }
            // exportFolder is the ExportFolderName directory inside the dated one, ending with
            // StringTable.Get(159) so per-source names can be appended.
            string basePath = String.Concat(ExportState.OutputRoot, StringTable.Get(162), DateTime.Now.ToString(StringTable.Get(181)), StringTable.Get(159), ExportState.ExportFolderName, StringTable.Get(159));
            exportFolder = basePath;
            // outputDirectory keeps this shared folder; the per-source path built in the
            // selected-path branch does not change it.
            string outputDirectory = exportFolder;
            // The test and creation use OutputFolder plus StringTable.Get(407), while deletion and
            // the stored path use StringTable.Get(422); after either branch OutputFolder has the
            // StringTable.Get(422) piece appended, and it keeps that after the method returns.
            if (Directory.Exists(OutputFolder + StringTable.Get(407)))
            {
                String[] oldFiles = Directory.GetFiles(OutputFolder + StringTable.Get(422));
                // Files already in the folder are deleted before this run writes; GetFiles lists
                // files only, so subdirectories stay.
                foreach (String oldFile in oldFiles) File.Delete(oldFile);
                OutputFolder += StringTable.Get(422);
            }
            else
            {
                DirectoryInfo createdDirectory = Directory.CreateDirectory(OutputFolder + StringTable.Get(407));
                OutputFolder += StringTable.Get(422);
            }
            if (!ExportState.UseDateFilter)
            {
                PersonalStorage sourcePst = null;
                String sourceName = null;
                foreach (String sourceFile in ExportState.DateFilters)
                {
                    if (ExportState.IsCancelled)
                    {
                        break;
                    }
                    while (ExportState.IsPaused) Application.DoEvents();
                    if (!sourceFile.Contains(StringTable.Get(159)))
                    {
                        // sourcePst is used without a null check, so a folder entry has to come
                        // after a file entry in the list.
                        FolderInfoCollection subFolders = sourcePst.RootFolder.GetSubFolders();
                        // Folder entries containing StringTable.Get(234) or StringTable.Get(439)
                        // are skipped; the rest pass the same SanitizeNames filter as in
                        // SplitToPst.
                        if (!sourceFile.Contains(StringTable.Get(234)))
                            if (!sourceFile.Contains(StringTable.Get(439)))
                                if (!ExportState.SanitizeNames) ExportFoldersAsPdfThroughWord(subFolders, sourceFile, sourceName, sourcePst, OutputFolder);
                                else if (sourceFile.Contains(StringTable.Get(249))) ExportFoldersAsPdfThroughWord(subFolders, sourceFile, sourceName, sourcePst, OutputFolder);
                    }
                    else
                    {
                        String fileName = sourceFile.Substring(sourceFile.LastIndexOf(StringTable.Get(159)) + 1);
                        fileName = fileName.Substring(0, fileName.LastIndexOf(StringTable.Get(222)));
                        ExportState.CurrentFileName = fileName + StringTable.Get(225);
                        // A directory named after the source is created inside exportFolder, and
                        // sourceName holds its path with a trailing StringTable.Get(159) as the
                        // destination for that source's folders.
                        DirectoryInfo fileDirectory = Directory.CreateDirectory(exportFolder + fileName);
                        sourceName = exportFolder + fileName + StringTable.Get(159);
                        // The previous source is disposed before the next opens; a failure to open
                        // is not caught here.
                        sourcePst?.Dispose();
                        sourcePst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(sourceFile);
                    }
                }
                // Disposes the last opened source; it is null when no file entry was reached.
                sourcePst?.Dispose();
            }
            else
            {
                String sourcePath = ExportState.SelectedPath.Substring(0, ExportState.SelectedPath.IndexOf(StringTable.Get(156)));
                String folderPath = ExportState.SelectedPath.Substring(ExportState.SelectedPath.IndexOf(StringTable.Get(156)) + 1);
                String fileName = sourcePath.Substring(sourcePath.LastIndexOf(StringTable.Get(159)) + 1);
                fileName = fileName.Substring(0, fileName.LastIndexOf(StringTable.Get(222)));
                ExportState.CurrentFileName = fileName + StringTable.Get(225);
                // The per-source directory is created and exportFolder is moved into it, and the
                // export call receives that path as its destination.
                DirectoryInfo fileDirectory = Directory.CreateDirectory(exportFolder + fileName);
                exportFolder = exportFolder + fileName + StringTable.Get(159);
                PersonalStorage sourcePst = PersonalStorage.FromFile(sourcePath);
                FolderInfoCollection subFolders = sourcePst.RootFolder.GetSubFolders();
                if (!folderPath.Contains(StringTable.Get(234)))
                    if (!folderPath.Contains(StringTable.Get(439)))
                        if (!ExportState.SanitizeNames) ExportFoldersAsPdfThroughWord(subFolders, folderPath, exportFolder, sourcePst, OutputFolder);
                        else if (folderPath.Contains(StringTable.Get(249))) ExportFoldersAsPdfThroughWord(subFolders, folderPath, exportFolder, sourcePst, OutputFolder);
                sourcePst.Dispose();
            }
            // The count, message, completion flag and program start follow the same order as at
            // the end of SplitToPst.
            ExportState.SavedCount = ExportState.FolderItemCount;

            if (ExportState.IsCancelled)
            {
                DialogResult cancelResult = MessageBox.Show(StringTable.Get(274), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                DialogResult doneResult = MessageBox.Show(StringTable.Get(313), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }

            ExportState.IsCompleted = true;
            // The shared ExportFolderName directory is opened, not the per-source one.
            if (Directory.Exists(outputDirectory))
            {
                System.Diagnostics.Process explorerProcess = System.Diagnostics.Process.Start(StringTable.Get(382), outputDirectory);
            }
        }
    }
}
