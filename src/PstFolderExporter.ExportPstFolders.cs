/*
 * Exports folders from Outlook PST files into a date-stamped output directory, and creates nested
 * folder paths on an Exchange server. The two PST export methods share one flow. They build the
 * export root from ExportState, pick the folders to export, and pass each folder, with its open
 * PersonalStorage and target directory, to an EML export routine. Then they report cancel or
 * finish in a message box and open the root folder. Progress, pause, cancel and the chosen paths
 * all live in the shared static ExportState. CreateExchangeFolderPath walks a slash-separated path
 * one level per call, leaving the deepest matched folder in CurrentFolder.
 */
using System;
using System.IO;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Clients.Exchange.WebService;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PstExport
{
    internal partial class PstFolderExporter
    {
        /// <summary>
        /// Runs on the calling thread and returns only after every folder is handled or the run is
        /// cancelled. Its pause loops pump Windows messages, so it can be called from UI code
        /// without freezing the form.
        /// </summary>
        public static void ExportPstFolders()
        {
            DateTime now;
            string exportFolder;
            ExportState.ProcessedCount = 0;
            string outputPath = ExportState.OutputPath;
            string folderPrefix = StringTable.Get(162);
            // Directory.CreateDirectory also builds any missing parents, so this one call creates
            // both the date-stamped folder and the ExportFolderName folder under it.
            if (!(Directory.Exists(outputPath + folderPrefix + DateTime.Now.ToString(StringTable.Get(181)))))
            {
                now = DateTime.Now;
                Directory.CreateDirectory(ExportState.OutputPath + StringTable.Get(162) + now.ToString(StringTable.Get(181)) + StringTable.Get(159) + ExportState.ExportFolderName+ StringTable.Get(159));
            }
            now = DateTime.Now;
            exportFolder = ExportState.OutputPath + StringTable.Get(162) + now.ToString(StringTable.Get(181)) + StringTable.Get(159) + ExportState.ExportFolderName + StringTable.Get(159);
            // Keeps the root before the PST name is appended to exportFolder in the
            // single-selection branch, so the folder opened at the end is the root, not the
            // per-file subfolder.
            var rootExportFolder = exportFolder;
            if (!(ExportState.UseDateFilter))
            {
                PersonalStorage storage = null;
                string targetFolder = null;
                // DateFilters mixes two kinds of entries, told apart by whether they contain
                // string 159. Entries with it are PST file paths and open a new storage. Entries
                // without it are folder paths inside the most recently opened storage. So each
                // file entry must come before its folder entries, as in [file1, folderA, folderB,
                // file2, folderC].
                for(int i = 0;i < ExportState.DateFilters.Count;i++)
                {
                    if (ExportState.IsCancelled)
                    {
                        break;
                    }
                    while (ExportState.IsPaused) Application.DoEvents();
                    if (!ExportState.DateFilters[i].Contains(StringTable.Get(159)))
                    {
                        var subFolders = storage.RootFolder.GetSubFolders();
                        // Entries containing string 234 or string 439 are skipped here, and the
                        // single-selection branch skips them the same way.
                        // CreateExchangeFolderPath maps those same strings to Contact and
                        // Appointment folder types.
                        if (ExportState.DateFilters[i].Contains(StringTable.Get(234)))
                        {
                            continue;
                        }
                        if (ExportState.DateFilters[i].Contains(StringTable.Get(439)))
                        {
                            continue;
                        }
                        // With SanitizeNames off, every remaining folder entry is exported. With
                        // it on, only entries that also contain string 249 are exported, and the
                        // rest are passed over silently.
                        if (!(ExportState.SanitizeNames))
                        {
                            ExportFoldersAsEml(subFolders, ExportState.DateFilters[i], targetFolder, storage);
                        }
                        else if (ExportState.DateFilters[i].Contains(StringTable.Get(249)))
                        {
                            ExportFoldersAsEml(subFolders, ExportState.DateFilters[i], targetFolder, storage);
                        }

                    }
                    else
                    {
                        // Takes the text after the last string 159, then cuts it at the last
                        // string 222. If string 222 is absent, LastIndexOf returns -1 and
                        // Substring throws ArgumentOutOfRangeException.
                        string fileName = ExportState.DateFilters[i].Substring(ExportState.DateFilters[i].LastIndexOf(StringTable.Get(159)) + 1);
                        fileName = fileName.Substring(0, fileName.LastIndexOf(StringTable.Get(222)));
                        // Appends string 225 to the name and stores it in
                        // ExportState.CurrentFileName.
                        ExportState.CurrentFileName = fileName + StringTable.Get(225);
                        Directory.CreateDirectory(exportFolder + fileName);
                        targetFolder = exportFolder + fileName + StringTable.Get(159);
                        storage?.Dispose();
                        storage = PersonalStorage.FromFile(ExportState.DateFilters[i]);
                    }
                }
                if (storage != null)
                {
                    storage.Dispose();
                }
            }
            else
            {
                // SelectedFolderPath holds the PST path and the folder path joined by the first
                // string 156. For "P" + sep + "F", pstPath is "P" and folderPath is "F", with the
                // separator dropped by the +1. If the separator is missing, IndexOf returns -1 and
                // Substring(0, -1) throws.
                string pstPath = ExportState.SelectedFolderPath.Substring(0, ExportState.SelectedFolderPath.IndexOf(StringTable.Get(156)));
                string folderPath = ExportState.SelectedFolderPath.Substring(ExportState.SelectedFolderPath.IndexOf(StringTable.Get(156)) + 1);
                string pstName = pstPath.Substring(pstPath.LastIndexOf(StringTable.Get(159)) + 1);
                pstName = pstName.Substring(0, pstName.LastIndexOf(StringTable.Get(222)));
                ExportState.CurrentFileName = pstName + StringTable.Get(225);
                Directory.CreateDirectory(exportFolder+pstName);
                // From here exportFolder points at the per-PST subfolder. rootExportFolder still
                // holds the level above it.
                exportFolder = exportFolder + pstName + StringTable.Get(159);
                var selectedStorage = PersonalStorage.FromFile(pstPath);
                var rootSubFolders = selectedStorage.RootFolder.GetSubFolders();

                // Applies the same skip and SanitizeNames rules as the loop branch, but to the one
                // selected folder path.
                if (!(folderPath.Contains(StringTable.Get(234))))
                {
                    if (!(folderPath.Contains(StringTable.Get(439))))
                {
                    if (!(ExportState.SanitizeNames))
                    {
                        ExportFoldersAsEml(rootSubFolders, folderPath, exportFolder, selectedStorage);
                    }
                    else
                    {
                        if (folderPath.Contains(StringTable.Get(249)))
                        {
                            ExportFoldersAsEml(rootSubFolders, folderPath, exportFolder, selectedStorage);
                        }
                    }
                }
               }




                selectedStorage.Dispose();

            }

            // Copies FolderItemCount into SavedCount only after every export call has returned or
            // the loop has broken on cancel.
            ExportState.SavedCount = ExportState.FolderItemCount;
            if (ExportState.IsCancelled)
            {
                MessageBox.Show(StringTable.Get(274), ExportState.AppTitle,
                   MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                MessageBox.Show(StringTable.Get(313), ExportState.AppTitle,
                   MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            // Sets ExportCompleted before the launch below, so the flag is already true when that
            // process starts.
            ExportState.ExportCompleted = true;
            if (Directory.Exists(rootExportFolder))
            {
                // Starts the program named by string 382 with the root export folder as its
                // argument, and only when that folder exists.
                System.Diagnostics.Process.Start(StringTable.Get(382), rootExportFolder);
            }
        }

        /// <summary>
        /// This follows the same steps as ExportPstFolders, but each folder is handed to
        /// ExportMailboxFoldersAsEml instead of ExportFoldersAsEml.
        /// </summary>
        public static void ExportPstFoldersShowingDialog()
        {
            DateTime now;
            string exportFolder;
            ExportState.ProcessedCount = 0;
            string outputPath = ExportState.OutputPath;
            string folderPrefix = StringTable.Get(162);
            if (!(Directory.Exists(outputPath + folderPrefix + DateTime.Now.ToString(StringTable.Get(181)))))
            {
                now = DateTime.Now;
                 Directory.CreateDirectory(ExportState.OutputPath + StringTable.Get(162) + now.ToString(StringTable.Get(181)) + StringTable.Get(159) + ExportState.ExportFolderName + StringTable.Get(159));
            }
            now = DateTime.Now;
            exportFolder = ExportState.OutputPath + StringTable.Get(162) + now.ToString(StringTable.Get(181)) + StringTable.Get(159) + ExportState.ExportFolderName + StringTable.Get(159);
            var rootExportFolder = exportFolder;
            if (!(ExportState.UseDateFilter))
            {
                PersonalStorage storage = null;
                string targetFolder = null;
                for(int i = 0;i < ExportState.DateFilters.Count;i++)
                {
                    if (ExportState.IsCancelled)
                    {
                        break;
                    }
                    while (ExportState.IsPaused) Application.DoEvents();
                    if (!ExportState.DateFilters[i].Contains(StringTable.Get(159)))
                    {
                        var subFolders = storage.RootFolder.GetSubFolders();
                        if (ExportState.DateFilters[i].Contains(StringTable.Get(234)))
                        {
                            continue;
                        }
                        if (ExportState.DateFilters[i].Contains(StringTable.Get(439)))
                        {
                            continue;
                        }
                        if (!(ExportState.SanitizeNames))
                        {
                            ExportMailboxFoldersAsEml(subFolders, ExportState.DateFilters[i], targetFolder, storage);
                        }
                        else if(ExportState.DateFilters[i].Contains(StringTable.Get(249))){
                            ExportMailboxFoldersAsEml(subFolders, ExportState.DateFilters[i], targetFolder, storage);
                        }
                    }
                    else
                    {
                        string fileName = ExportState.DateFilters[i].Substring(ExportState.DateFilters[i].LastIndexOf(StringTable.Get(159)) + 1);
                        fileName = fileName.Substring(0, fileName.LastIndexOf(StringTable.Get(222)));
                        ExportState.CurrentFileName = fileName + StringTable.Get(225);
                        Directory.CreateDirectory(exportFolder+fileName);
                        targetFolder = exportFolder + fileName + StringTable.Get(159);
                        storage?.Dispose();
                        storage = PersonalStorage.FromFile(ExportState.DateFilters[i]);
                    }
                }
                if (storage != null)
                {
                    storage.Dispose();
                }
            }
            else
            {
                string pstPath = ExportState.SelectedFolderPath.Substring(0, ExportState.SelectedFolderPath.IndexOf(StringTable.Get(156)));
                string folderPath = ExportState.SelectedFolderPath.Substring(ExportState.SelectedFolderPath.IndexOf(StringTable.Get(156)) + 1);

                string pstName = pstPath.Substring(pstPath.LastIndexOf(StringTable.Get(159)) + 1);
                pstName = pstName.Substring(0, pstName.LastIndexOf(StringTable.Get(222)));
                ExportState.CurrentFileName = pstName + StringTable.Get(225);
                Directory.CreateDirectory(exportFolder + pstName);
                exportFolder = exportFolder + pstName + StringTable.Get(159);
                var selectedStorage = PersonalStorage.FromFile(pstPath);
                var rootSubFolders = selectedStorage.RootFolder.GetSubFolders();

                if (!(folderPath.Contains(StringTable.Get(234))))
                {
                    if (!(folderPath.Contains(StringTable.Get(439))))
                    {
                        if (!(ExportState.SanitizeNames))
                        {
                            ExportMailboxFoldersAsEml(rootSubFolders, folderPath, exportFolder, selectedStorage);
                        }
                        else
                        {
                            if (folderPath.Contains(StringTable.Get(249)))
                            {
                                ExportMailboxFoldersAsEml(rootSubFolders, folderPath, exportFolder, selectedStorage);
                            }
                        }
                    }
                }
                selectedStorage.Dispose();

            }
            // As in ExportPstFolders, this runs after cancel as well as after a full run, so
            // SavedCount reflects whatever was processed before the break.
            ExportState.SavedCount = ExportState.FolderItemCount;
            if (ExportState.IsCancelled)
            {
                MessageBox.Show(StringTable.Get(274), ExportState.AppTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);


            }
            else
            {
                MessageBox.Show(StringTable.Get(313), ExportState.AppTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);


            }
            ExportState.ExportCompleted = true;
            if (Directory.Exists(rootExportFolder))
            {
                System.Diagnostics.Process.Start(StringTable.Get(382), rootExportFolder);
            }
        }

        /// <summary>
        /// Creates one level of the path per call and recurses into the matching child. For a
        /// trimmed path "A/B" with level 0, it creates "A" under parentFolder, finds "A" among the
        /// listed subfolders and recurses at level 1. There it creates "B" under "A", and because 1
        /// equals Length - 1, it stores "B" in CurrentFolder.
        /// </summary>
        public static void CreateExchangeFolderPath(
            string folderPath, ExchangeFolderInfo parentFolder, int level)
        {
            // Drops one leading character only when it equals string 156, so a path that starts
            // with it does not produce an empty first segment when split.
            string trimmedPath = folderPath.Substring(0, 1) != StringTable.Get(156) ? folderPath : folderPath.Remove(0, 1);

            var folderNames = trimmedPath.Split('/');
            try
            {
                // The folder type comes from substrings of the whole path, not of the current
                // segment. So every level of a path containing string 439 is created as an
                // Appointment folder, and likewise for 234 (Contact) and 456 (Task). Other paths
                // get the default folder type.
                if (folderPath.Contains(StringTable.Get(439)))
                {

                    ExportState.ExchangeClient.CreateFolder(
                        parentFolder.Uri, folderNames[level], ExchangeFolderType.Appointment);
                }
                else if (folderPath.Contains(StringTable.Get(234)))
                {
                    ExportState.ExchangeClient.CreateFolder(
                        parentFolder.Uri, folderNames[level], ExchangeFolderType.Contact);

                }

                else if (!folderPath.Contains(StringTable.Get(456)))
                {

                    ExportState.ExchangeClient.CreateFolder(
                        parentFolder.Uri, folderNames[level]);

                }
                else
                    ExportState.ExchangeClient.CreateFolder(
                        parentFolder.Uri, folderNames[level], ExchangeFolderType.Task);
            }


            catch
            {
            }
            // Runs whether or not creation succeeded, since the empty catch above swallows any
            // creation exception. An existing folder of the same name is therefore still found and
            // descended into.
            foreach (var subFolder in ExportState.ExchangeClient.ListSubFolders(parentFolder.Uri))
            {
                if (ExportState.IsCancelled)
                {
                    break;
                }
                while (ExportState.IsPaused) Application.DoEvents();
                // The else belongs to the inner if. A subfolder whose name matches either becomes
                // CurrentFolder at the last level or is descended into. Non-matching subfolders
                // are ignored. If no name matches, CurrentFolder is left unchanged.
                if (subFolder.DisplayName == folderNames[level])
                    if (level >= folderNames.Length - 1)
                        CurrentFolder = subFolder;
                    else
                        CreateExchangeFolderPath(folderPath, subFolder, level + 1);
            }
        }
    }
}
