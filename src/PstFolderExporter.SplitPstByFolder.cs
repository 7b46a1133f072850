/*
 * Splits mailbox store files into per-folder exports under a dated output root, opening each file
 * with Aspose.Email's PersonalStorage. All three static methods follow one shape. Each builds the
 * root from ExportState.OutputRoot, a formatted current date and ExportFolderName. It then either
 * walks ExportState.DateFilters, where file entries open a store and folder entries are exported
 * into that store's subfolder, or handles the single file/folder pair in SelectedPath when
 * UseDateFilter is set. The methods differ in which entries they pass on and to which routine:
 * ExportMessageFolders, ExportCalendarFolders, or ExportFoldersAsMbox with a working folder.
 * ExportState carries the shared state: ProcessedCount is reset, IsCancelled and IsPaused are
 * polled between entries, and SavedCount and IsCompleted are set before a message box appears and
 * the root is opened.
 */
namespace PstExport
{
    partial class PstFolderExporter
    {
        /// <summary>
        /// Builds a dated export root under the base path, exports message folders from one or more
        /// mailbox files into per-file subfolders of that root, reports the outcome and then opens
        /// the root. With UseDateFilter off it walks the DateFilters list; with it on it handles
        /// the single file/subfolder pair held in SelectedPath.
        /// </summary>
        public static void SplitPstByFolder()
        {
            string exportFolder = null;
            ExportState.ProcessedCount = 0;

            string outputRoot = ExportState.OutputRoot;
            string folderPrefix = StringTable.Get(162);

            // The existence test looks only at the dated level. When that level is absent,
            // CreateDirectory builds it and the nested ExportFolderName level in one call, because
            // it creates every missing directory on the path.
            if (!System.IO.Directory.Exists(outputRoot + folderPrefix + System.DateTime.Now.ToString(StringTable.Get(181))))
            {
                string[] datedFolderParts = { ExportState.OutputRoot, StringTable.Get(162), System.DateTime.Now.ToString(StringTable.Get(181)), StringTable.Get(159), ExportState.ExportFolderName, StringTable.Get(159) };
                System.IO.Directory.CreateDirectory(string.Concat(datedFolderParts));
            }

            // The root ends with the separator, so appending a store name plus the separator gives
            // a child folder path. rootExportFolder keeps this value even if exportFolder is later
            // extended.
            string[] exportFolderParts = { ExportState.OutputRoot, StringTable.Get(162), System.DateTime.Now.ToString(StringTable.Get(181)), StringTable.Get(159), ExportState.ExportFolderName, StringTable.Get(159)}; exportFolder = string.Concat(exportFolderParts); string rootExportFolder = exportFolder;
            if (!ExportState.UseDateFilter)
            {
                Aspose.Email.Storage.Pst.PersonalStorage pst = null;
                string storeFolder = null;
                // The order of entries matters. An entry containing the separator is a mailbox
                // file: it opens a new store and sets storeFolder. Any other entry is a folder name
                // exported against the most recently opened store, so a file entry must come
                // before its folder names.
                foreach (string entry in ExportState.DateFilters)
                {
                    // Cancellation is checked once per entry, so an entry already being exported
                    // runs to the end. While paused, DoEvents keeps pumping window messages so the
                    // UI stays responsive and can clear the flag.
                    if (ExportState.IsCancelled) break;
                    while (ExportState.IsPaused) System.Windows.Forms.Application.DoEvents();

                    if (!entry.Contains(StringTable.Get(159)))
                    {
                        Aspose.Email.Storage.Pst.FolderInfoCollection folderInfoCollection = pst.RootFolder.GetSubFolders();
                        // The else binds to the nearest if, the SanitizeNames test. Entries
                        // containing marker 234 or 439 are always skipped. Otherwise, with
                        // SanitizeNames off every remaining entry is exported; with it on, only
                        // entries that also contain marker 249 are. For example, with
                        // SanitizeNames on, an entry holding neither 234 nor 439 but lacking 249
                        // is passed over.
                        if (!entry.Contains(StringTable.Get(234)) && !entry.Contains(StringTable.Get(439)))
                            if (!ExportState.SanitizeNames) ExportMessageFolders(folderInfoCollection, entry, storeFolder, pst);
                            else if (entry.Contains(StringTable.Get(249))) ExportMessageFolders(folderInfoCollection, entry, storeFolder, pst);
                    }
                    else
                    {
                        // The store name is the text after the last separator, cut at the last
                        // occurrence of marker 222. The file name must contain that marker, or
                        // LastIndexOf returns -1 and Substring throws ArgumentOutOfRangeException.
                        string storeName = entry.Substring(entry.LastIndexOf(StringTable.Get(159)) + 1); storeName = storeName.Substring(0, storeName.LastIndexOf(StringTable.Get(222)));
                        // CurrentFileName is set before the store opens, so whatever reads
                        // ExportState sees the new file name from the first folder of that file.
                        ExportState.CurrentFileName = storeName + StringTable.Get(225);
                        // storeFolder, not exportFolder, carries the per-file destination, so each
                        // new file entry starts again from the dated root.
                        System.IO.Directory.CreateDirectory(exportFolder + storeName); storeFolder = exportFolder + storeName + StringTable.Get(159);
                        // The previous store is released before the next one opens, so at most one
                        // file is held open inside the loop.
                        pst?.Dispose();
                        pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(entry);
                    }
                }
                // This releases the store from the last file entry, which the loop leaves open.
                pst?.Dispose();
            }
            else
            {
                // SelectedPath must contain marker 156. The text before its first occurrence is
                // the mailbox file path, and the text after it is the folder path. Without the
                // marker, IndexOf returns -1 and Substring(0, -1) throws.
                string pstPath = ExportState.SelectedPath.Substring(0, ExportState.SelectedPath.IndexOf(StringTable.Get(156)));
                string folderPath = ExportState.SelectedPath.Substring(ExportState.SelectedPath.IndexOf(StringTable.Get(156)) + 1);

                // Same naming rule as in the loop. For a path A<sep>B<222>C, storeName becomes B:
                // the text after the last separator, cut at the last marker 222.
                string storeName = pstPath.Substring(pstPath.LastIndexOf(StringTable.Get(159)) + 1);
                storeName = storeName.Substring(0, storeName.LastIndexOf(StringTable.Get(222)));
                ExportState.CurrentFileName = storeName + StringTable.Get(225);
                System.IO.Directory.CreateDirectory(exportFolder + storeName);

                // Only exportFolder is extended. rootExportFolder still holds the dated root, and that
                // root is what gets opened at the end.
                exportFolder = exportFolder + storeName + StringTable.Get(159);
                Aspose.Email.Storage.Pst.PersonalStorage pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstPath);
                Aspose.Email.Storage.Pst.FolderInfoCollection folderInfoCollection = pst.RootFolder.GetSubFolders();

                // Same filter as in the loop: skip 234 and 439, then export everything, or only
                // entries containing 249 when SanitizeNames is on.
                if (!folderPath.Contains(StringTable.Get(234)) && !folderPath.Contains(StringTable.Get(439)))
                    if (!ExportState.SanitizeNames) ExportMessageFolders(folderInfoCollection, folderPath, exportFolder, pst);
                    else if (folderPath.Contains(StringTable.Get(249))) ExportMessageFolders(folderInfoCollection, folderPath, exportFolder, pst);

                pst.Dispose();
            }

            // SavedCount is copied from FolderItemCount only after every export call has returned,
            // so it reflects the whole run, including a cancelled one.
            ExportState.SavedCount = ExportState.FolderItemCount;

            // MessageBox.Show blocks until the user closes it, so IsCompleted turns true only
            // after the cancel or finish message is dismissed.
            if (ExportState.IsCancelled) { System.Windows.Forms.MessageBox.Show(StringTable.Get(274), ExportState.AppTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk); }
            else { System.Windows.Forms.MessageBox.Show(StringTable.Get(313), ExportState.AppTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk); }
            ExportState.IsCompleted = true;

            // The dated root is opened rather than any per-file subfolder. StringTable entry 382
            // is the program started, and the root path is its argument.
            if (System.IO.Directory.Exists(rootExportFolder)) { System.Diagnostics.Process.Start(StringTable.Get(382), rootExportFolder); }
        }

        /// <summary>
        /// Calendar counterpart of SplitPstByFolder. Only entries containing marker 439 are
        /// exported, through ExportCalendarFolders, which is the reverse of the other two methods,
        /// where 439 entries are skipped. Here exportFolder itself is reset to each file's
        /// subfolder instead of a separate storeFolder variable.
        /// </summary>
        public static void SplitPstByFolderForEach()
        {
            string exportFolder = null;
            ExportState.ProcessedCount = 0;

            string outputRoot = ExportState.OutputRoot;
            string folderPrefix = StringTable.Get(162);

            if (!System.IO.Directory.Exists(outputRoot + folderPrefix + System.DateTime.Now.ToString(StringTable.Get(181))))
            {
                string[] datedFolderParts = { ExportState.OutputRoot, StringTable.Get(162), System.DateTime.Now.ToString(StringTable.Get(181)), StringTable.Get(159), ExportState.ExportFolderName, StringTable.Get(159) };
                System.IO.Directory.CreateDirectory(string.Concat(datedFolderParts));
            }

            string[] exportFolderParts = { ExportState.OutputRoot, StringTable.Get(162), System.DateTime.Now.ToString(StringTable.Get(181)), StringTable.Get(159), ExportState.ExportFolderName, StringTable.Get(159)}; exportFolder = string.Concat(exportFolderParts); string rootExportFolder = exportFolder;

            // pst is declared outside both branches, so the single Dispose after the branches
            // closes the store in either mode.
            Aspose.Email.Storage.Pst.PersonalStorage pst = null;

            if (!ExportState.UseDateFilter)
            {
                foreach (string entry in ExportState.DateFilters)
                {
                    if (ExportState.IsCancelled) break;
                    while (ExportState.IsPaused) System.Windows.Forms.Application.DoEvents();
                    
                    // Here file entries are tested first. Entries without the separator reach the
                    // export only when they contain 439, and all others are passed over silently.
                    if (entry.Contains(StringTable.Get(159)))
                    {
                        string storeName = entry.Substring(entry.LastIndexOf(StringTable.Get(159)) + 1); storeName = storeName.Substring(0, storeName.LastIndexOf(StringTable.Get(222)));
                        ExportState.CurrentFileName = storeName + StringTable.Get(225);
                        // Each file entry's folder is made under the dated root, rootExportFolder.
                        System.IO.Directory.CreateDirectory(rootExportFolder + storeName); exportFolder = rootExportFolder + storeName + StringTable.Get(159);
                        pst?.Dispose();
                        pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(entry);
                    }
                    else if(entry.Contains(StringTable.Get(439)))
                    {
                        Aspose.Email.Storage.Pst.FolderInfoCollection folderInfoCollection = pst.RootFolder.GetSubFolders();
                        // As in the other methods, the else pairs with the SanitizeNames test.
                        // With SanitizeNames on, a 439 entry must also contain 249 to be exported.
                        if (!ExportState.SanitizeNames) ExportCalendarFolders(folderInfoCollection, entry, exportFolder, pst);
                        else if (entry.Contains(StringTable.Get(249))) ExportCalendarFolders(folderInfoCollection, entry, exportFolder, pst);
                    }
                }
            }
            else
            {
                string pstPath = ExportState.SelectedPath.Substring(0, ExportState.SelectedPath.IndexOf(StringTable.Get(156)));
                string folderPath = ExportState.SelectedPath.Substring(ExportState.SelectedPath.IndexOf(StringTable.Get(156)) + 1);

                string storeName = pstPath.Substring(pstPath.LastIndexOf(StringTable.Get(159)) + 1);
                storeName = storeName.Substring(0, storeName.LastIndexOf(StringTable.Get(222)));
                ExportState.CurrentFileName = storeName + StringTable.Get(225);
                System.IO.Directory.CreateDirectory(exportFolder + storeName);

                exportFolder = exportFolder + storeName + StringTable.Get(159);
                pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstPath);
                Aspose.Email.Storage.Pst.FolderInfoCollection folderInfoCollection = pst.RootFolder.GetSubFolders();

                // The single-pair mode uses the same 439 test, and the store it opens is released
                // by the shared Dispose below.
                if (folderPath.Contains(StringTable.Get(439)))
                    if (!ExportState.SanitizeNames) ExportCalendarFolders(folderInfoCollection, folderPath, exportFolder, pst);
                    else if (folderPath.Contains(StringTable.Get(249))) ExportCalendarFolders(folderInfoCollection, folderPath, exportFolder, pst);
            }
            // This covers both modes: the last file opened in the loop or the file named by
            // SelectedPath.
            pst?.Dispose();
            ExportState.SavedCount = ExportState.FolderItemCount;

            if (ExportState.IsCancelled) { System.Windows.Forms.MessageBox.Show(StringTable.Get(274), ExportState.AppTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk); }
            else { System.Windows.Forms.MessageBox.Show(StringTable.Get(313), ExportState.AppTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk); }
            ExportState.IsCompleted = true;

            if (System.IO.Directory.Exists(rootExportFolder)) { System.Diagnostics.Process.Start(StringTable.Get(382), rootExportFolder); }
        }

        /// <summary>
        /// EML counterpart of SplitPstByFolder. Before exporting, it empties or creates a working
        /// folder under OutputFolder, and every ExportFoldersAsMbox call receives OutputFolder as
        /// its last argument.
        /// </summary>
        public static void SplitPstFromOutputDirectory()
        {
            string exportFolder = null;
            ExportState.ProcessedCount = 0;

            string outputRoot = ExportState.OutputRoot;
            string folderPrefix = StringTable.Get(162);

            if (!System.IO.Directory.Exists(outputRoot + folderPrefix + System.DateTime.Now.ToString(StringTable.Get(181))))
            {
                string[] datedFolderParts = { ExportState.OutputRoot, StringTable.Get(162), System.DateTime.Now.ToString(StringTable.Get(181)), StringTable.Get(159), ExportState.ExportFolderName, StringTable.Get(159) };
                System.IO.Directory.CreateDirectory(string.Concat(datedFolderParts));
            }

            string[] exportFolderParts = { ExportState.OutputRoot, StringTable.Get(162), System.DateTime.Now.ToString(StringTable.Get(181)), StringTable.Get(159), ExportState.ExportFolderName, StringTable.Get(159)}; exportFolder = string.Concat(exportFolderParts); string rootExportFolder = exportFolder;

            // When the working folder exists, each file returned by GetFiles is deleted. GetFiles
            // lists only the top level, so subdirectories and their contents are left in place.
            // Either way OutputFolder then names the working folder.
            if (System.IO.Directory.Exists(OutputFolder + StringTable.Get(407)))
            {
                // The existence check uses entry 407, while the listing and the reassignment use
                // entry 422. The files listed are those directly inside the OutputFolder plus 422
                // path.
                string[] tempFiles = System.IO.Directory.GetFiles(OutputFolder + StringTable.Get(422));
                foreach (string tempFile in tempFiles)
                    System.IO.File.Delete(tempFile);
                // OutputFolder is a member, not a local, so it keeps the extended path after this
                // method returns. Every ExportFoldersAsMbox call in both branches receives this
                // extended value.
                OutputFolder = OutputFolder + StringTable.Get(422);
            }
            else { System.IO.Directory.CreateDirectory(OutputFolder + StringTable.Get(407)); OutputFolder = OutputFolder + StringTable.Get(422); }

            if (!ExportState.UseDateFilter)
            {
                // pst and storeFolder stay null until the first file entry, so DateFilters must
                // start with a file entry before any folder entry is exported.
                Aspose.Email.Storage.Pst.PersonalStorage pst = null;
                string storeFolder = null;
                foreach (string entry in ExportState.DateFilters)
                {
                    if (ExportState.IsCancelled) break;
                    while (ExportState.IsPaused) System.Windows.Forms.Application.DoEvents();
                    
                    if (!entry.Contains(StringTable.Get(159)))
                    {
                        Aspose.Email.Storage.Pst.FolderInfoCollection folderInfoCollection = pst.RootFolder.GetSubFolders();
                        // The three nested ifs equal the combined test in SplitPstByFolder: skip
                        // 234 and 439, then export all or, with SanitizeNames on, only entries
                        // containing 249. The else binds to the SanitizeNames if.
                        if (!entry.Contains(StringTable.Get(234))) if (!entry.Contains(StringTable.Get(439))) if (!ExportState.SanitizeNames) ExportFoldersAsMbox(folderInfoCollection, entry, storeFolder, pst, OutputFolder);
                            else if (entry.Contains(StringTable.Get(249))) ExportFoldersAsMbox(folderInfoCollection, entry, storeFolder, pst, OutputFolder);
                    }
                    else
                    {
                        string storeName = entry.Substring(entry.LastIndexOf(StringTable.Get(159)) + 1); storeName = storeName.Substring(0, storeName.LastIndexOf(StringTable.Get(222)));
                        ExportState.CurrentFileName = storeName + StringTable.Get(225);
                        // Each file entry creates its own folder under the dated root and points
                        // storeFolder at it for the folder entries that follow.
                        System.IO.Directory.CreateDirectory(exportFolder + storeName); storeFolder = exportFolder + storeName + StringTable.Get(159);
                        pst?.Dispose();
                        pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(entry);
                    }
                }
                // This releases the store from the last file entry. The Dispose inside the loop
                // only handles the switch between files.
                pst?.Dispose();
            }
            else
            {
                // As in SplitPstByFolder, SelectedPath must contain marker 156 to split into file
                // path and folder path.
                string pstPath = ExportState.SelectedPath.Substring(0, ExportState.SelectedPath.IndexOf(StringTable.Get(156)));
                string folderPath = ExportState.SelectedPath.Substring(ExportState.SelectedPath.IndexOf(StringTable.Get(156)) + 1);

                string storeName = pstPath.Substring(pstPath.LastIndexOf(StringTable.Get(159)) + 1);
                storeName = storeName.Substring(0, storeName.LastIndexOf(StringTable.Get(222)));
                ExportState.CurrentFileName = storeName + StringTable.Get(225);
                System.IO.Directory.CreateDirectory(exportFolder + storeName);

                // The working folder in OutputFolder is not changed here. Only the per-file
                // destination in exportFolder is extended, and rootExportFolder stays the folder
                // opened at the end.
                exportFolder = exportFolder + storeName + StringTable.Get(159);
                Aspose.Email.Storage.Pst.PersonalStorage pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstPath);
                Aspose.Email.Storage.Pst.FolderInfoCollection folderInfoCollection = pst.RootFolder.GetSubFolders();

                // Same nested filter as in the loop, applied to the single selected folder path.
                if (!folderPath.Contains(StringTable.Get(234))) if (!folderPath.Contains(StringTable.Get(439))) if (!ExportState.SanitizeNames) ExportFoldersAsMbox(folderInfoCollection, folderPath, exportFolder, pst, OutputFolder);
                    else if (folderPath.Contains(StringTable.Get(249))) ExportFoldersAsMbox(folderInfoCollection, folderPath, exportFolder, pst, OutputFolder);

                pst.Dispose();
            }

            // The completion steps below match the other two methods: copy the count, show the
            // cancel or finish message, set IsCompleted, then open the root if it exists.
            ExportState.SavedCount = ExportState.FolderItemCount;

            if (ExportState.IsCancelled) { System.Windows.Forms.MessageBox.Show(StringTable.Get(274), ExportState.AppTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk); }
            else { System.Windows.Forms.MessageBox.Show(StringTable.Get(313), ExportState.AppTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk); }
            ExportState.IsCompleted = true;

            if (System.IO.Directory.Exists(rootExportFolder)) { System.Diagnostics.Process.Start(StringTable.Get(382), rootExportFolder); }
        }
    }
}
