/*
 * Runs a PST conversion or a PDF folder export for the paths chosen in the shared ExportState,
 * writing under a time-stamped folder below ExportState.OutputRoot. Both methods read
 * ExportState.DateFilters as source files, each followed by its folder names, or, when
 * UseDateFilter is set, one SelectedItemPath of the form "file!folder". IsCancelled and IsPaused
 * are checked before each entry. ConvertPstFiles creates a "-Converted.pst" store for each source
 * and hands folder entries to CopyContactFolders, while ConvertPstFilesToFolder passes the opened
 * source and a cleared temp folder to ExportFoldersAsPdf. Each ends by setting SavedCount, showing
 * a result message, setting IsCompleted and opening the output folder in Explorer.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using Aspose.Email.Storage.Pst;

namespace PstExport
{
    partial class PstFolderExporter
    {
        public static void ConvertPstFiles()
        {
            string destDir = null;
            ExportState.ProcessedCount = 0;
            // The folder name carries the time to the second, so a run at 14:05:09 on 7 March 2023
            // writes under "OST_PST\07032023-140509". The time is read once, so the folder made
            // here is the one used below.
            string runTime = DateTime.Now.ToString("ddMMyyyy-HHmmss");
            if (!Directory.Exists(ExportState.OutputRoot + "OST_PST" + "\\" + runTime))
            {
                // CreateDirectory makes every missing level, so the run folder and the
                // ExportSubFolder below it appear in one call.
                Directory.CreateDirectory(ExportState.OutputRoot + "OST_PST" + "\\" + runTime + "\\" + ExportState.ExportSubFolder + "\\");
            }
            destDir = ExportState.OutputRoot + "OST_PST" + "\\" + runTime + "\\" + ExportState.ExportSubFolder + "\\";
            // objFolderPath keeps the run's root destination, because the selected-item branch
            // later extends destDir with the store name.
            string objFolderPath = destDir;
            // Both stores outlive single loop passes, so the folder entries that follow a file
            // entry use the stores that entry opened.
            PersonalStorage objLoadPS = null, objCreatePS = null;
            if (!ExportState.UseDateFilter)
            {
                // Entries that name an existing file are source files and the rest are folder
                // names. A file entry must come before its folder entries, because each folder
                // entry uses the stores opened by the latest file entry.
                foreach (String path in ExportState.DateFilters)
                {
                    /* If Cancel Is Pressed -> Hance The Process */
                    if (ExportState.IsCancelled) { break; }

                    /* If Pause is Pressed -> Pause The Process */
                    while (ExportState.IsPaused)
                        Application.DoEvents();

                    /* File Path */
                    if (File.Exists(path))
                    {
                        // For "C:\Mail\archive.pst" this gives "archive.pst", and the next store
                        // is created as "archive-Converted.pst"; the name must contain a dot,
                        // since LastIndexOf returns -1 otherwise and Substring throws.
                        string strPath = path.Substring(path.LastIndexOf(@"\") + 1);
                        ExportState.CurrentFileName = strPath;
                        // The stores of the previous file entry are closed first, which writes
                        // its converted store.
                        objCreatePS?.Dispose();
                        objLoadPS?.Dispose();
                        objLoadPS = PersonalStorage.FromFile(path);
                        objCreatePS = PersonalStorage.Create(destDir + strPath.Substring(0, strPath.LastIndexOf(@".")) + "-Converted.pst", FileFormatVersion.Unicode);
                    }
                    /* Folder Path */
                    else if (path.Contains(@"Inbox"))
                    {
                        // Only folder entries containing "Inbox" reach this point, and the
                        // SanitizeNames branch then makes the same call, since its condition
                        // already holds.
                        Aspose.Email.Storage.Pst.FolderInfoCollection objLoadSubFo = objLoadPS.RootFolder.GetSubFolders();
                        if (!ExportState.SanitizeNames)
                            CopyContactFolders(objLoadSubFo, path, destDir, objLoadPS, objCreatePS);
                        else
                        {
                            if (path.Contains(@"Inbox"))
                                CopyContactFolders(objLoadSubFo, path, destDir, objLoadPS, objCreatePS);
                        }
                    }
                }
            }
            else
            {
                // The selection is split at its first "!": "C:\Mail\archive.pst!Inbox\Sub" gives
                // the store path "C:\Mail\archive.pst", the folder path "Inbox\Sub" and the name
                // "archive"; a selection without "!" makes Substring throw.
                string strFolderPath = ExportState.SelectedItemPath.Substring(0, ExportState.SelectedItemPath.IndexOf("!"));
                string strPath = ExportState.SelectedItemPath.Substring(ExportState.SelectedItemPath.IndexOf("!") + 1);
                string strnewPath = strFolderPath.Substring(strFolderPath.LastIndexOf(@"\") + 1);
                strnewPath = strnewPath.Substring(0, strnewPath.LastIndexOf(@"."));
                ExportState.CurrentFileName = strnewPath + "-Converted";
                var objCreateFolder = Directory.CreateDirectory(destDir + strnewPath);
                // From here destDir is the store's own subfolder, so the converted store lands at
                // "...\archive\archive-Converted.pst".
                destDir = destDir + strnewPath + @"\";
                objLoadPS = PersonalStorage.FromFile(strFolderPath);
                Aspose.Email.Storage.Pst.FolderInfoCollection objLoadSubFo = objLoadPS.RootFolder.GetSubFolders();
                {
                    // When the selected folder path lacks "Inbox", no store is created and
                    // objCreatePS stays null.
                    if (strPath.Contains(@"Inbox"))
                    {
                        objCreatePS = PersonalStorage.Create(destDir + strnewPath + "-Converted.pst", FileFormatVersion.Unicode);
                        if (!ExportState.SanitizeNames)
                            CopyContactFolders(objLoadSubFo, strPath, destDir, objLoadPS, objCreatePS);
                        else
                        {
                            if (strPath.Contains(@"Inbox"))
                                CopyContactFolders(objLoadSubFo, strPath, destDir, objLoadPS, objCreatePS);
                        }
                    }
                }
            }

            // Disposing the last created store writes it; the null checks cover a list with no
            // file entry and a selection outside "Inbox".
            if (objCreatePS != null)
                objCreatePS.Dispose();
            if (objLoadPS != null)
                objLoadPS.Dispose();
            // SavedCount takes FolderItemCount, which this method does not change.
            ExportState.SavedCount = ExportState.FolderItemCount;
            if (ExportState.IsCancelled)
            {
                DialogResult resultHTML = MessageBox.Show("Opertaion Cancelled By User !", ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                DialogResult resultOST = MessageBox.Show("Operation Completed Successfully.", ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            // MessageBox.Show is modal, so IsCompleted is set only after the user closes the
            // message.
            ExportState.IsCompleted = true;
            // Explorer opens the run's root folder, not the per-store subfolder.
            if (Directory.Exists(objFolderPath))
            {
                // Quoted and without the trailing separator, the folder reaches Explorer as one argument.
                Process.Start("explorer.exe", "\"" + objFolderPath.TrimEnd('\\') + "\"");
            }

        }

        /// <summary>
        /// Unlike ConvertPstFiles, no new PST is created: the store opened from each source is what
        /// ExportFoldersAsPdf receives as its store.
        /// </summary>
        public static void ConvertPstFilesToFolder()
        {
            string destDir = null;
            string runTime = DateTime.Now.ToString("ddMMyyyy-HHmmss");
            if (!Directory.Exists(ExportState.OutputRoot + "OST_PST" + "\\" + runTime))
            {
                Directory.CreateDirectory(ExportState.OutputRoot + "OST_PST" + "\\" + runTime + "\\" + ExportState.ExportSubFolder + "\\");
            }
            destDir = ExportState.OutputRoot + "OST_PST" + "\\" + runTime + "\\" + ExportState.ExportSubFolder + "\\";
            string dest = destDir;
            // An existing temp folder is emptied file by file; files that cannot be deleted are
            // skipped silently and subfolders are left in place.
            if (Directory.Exists(OutputFolder + @"\temp"))
            {
                // OutputFolder now points at the temp folder that ExportFoldersAsPdf receives.
                OutputFolder = OutputFolder + @"\temp\";
                foreach (string file in Directory.GetFiles(OutputFolder))
                    try { System.IO.File.Delete(file); }
                    catch { }
            }
            else
            {
                Directory.CreateDirectory((OutputFolder + @"\temp"));
                OutputFolder = OutputFolder + @"\temp\";
            }

            ExportState.ProcessedCount = 0;
            if (!ExportState.UseDateFilter)
            {
                // These hold the latest file entry's store and its output folder, which the folder
                // entries after it use.
                PersonalStorage objCreatePS = null;
                string objCreateFolderPath = null;

                foreach (String path in ExportState.DateFilters)
                {
                    /* If Cancel Is Pressed -> Hance The Process */
                    if (ExportState.IsCancelled) { break; }
                    /* If Pause is Pressed -> Pause The Process */
                    while (ExportState.IsPaused)
                        Application.DoEvents();
                    /* If Folder Path Is Selected */
                    if (!File.Exists(path))
                    {
                        // Every entry that is not an existing file counts as a folder entry and
                        // needs a file entry before it, since objCreatePS is null until then;
                        // without SanitizeNames each one is exported, with it only those
                        // containing "Inbox".
                        Aspose.Email.Storage.Pst.FolderInfoCollection objCreateSubFo = objCreatePS.RootFolder.GetSubFolders();
                        if (!ExportState.SanitizeNames)
                            ExportFoldersAsPdf(objCreateSubFo, path, objCreateFolderPath, objCreatePS, OutputFolder);
                        else
                        {
                            if (path.Contains(@"Inbox"))
                                ExportFoldersAsPdf(objCreateSubFo, path, objCreateFolderPath, objCreatePS, OutputFolder);
                        }
                    }
                    /* If File Path Is Selected */
                    else
                    {
                        // "C:\Mail\archive.pst" becomes "archive", whose folder "...\archive\"
                        // receives this store's exports.
                        string strPath = path.Substring(path.LastIndexOf(@"\") + 1);
                        strPath = strPath.Substring(0, strPath.LastIndexOf(@"."));
                        ExportState.CurrentFileName = strPath + "-Converted";
                        var objCreateFolder = System.IO.Directory.CreateDirectory(destDir + strPath);
                        objCreateFolderPath = destDir + strPath + @"\";
                        // The previous source store is closed before the next one is opened, so at
                        // most one is held here.
                        objCreatePS?.Dispose();
                        objCreatePS = PersonalStorage.FromFile(path);

                    }

                }
                // The store of the last file entry is still open after the loop and is closed
                // here.
                if (objCreatePS != null)
                    objCreatePS.Dispose();
            }
            else
            {
                string strFolderPath = ExportState.SelectedItemPath.Substring(0, ExportState.SelectedItemPath.IndexOf("!"));
                string strPath = ExportState.SelectedItemPath.Substring(ExportState.SelectedItemPath.IndexOf("!") + 1);
                string strnewPath = strFolderPath.Substring(strFolderPath.LastIndexOf(@"\") + 1);
                strnewPath = strnewPath.Substring(0, strnewPath.LastIndexOf(@"."));
                ExportState.CurrentFileName = strnewPath + "-Converted";
                var objCreateFolder = Directory.CreateDirectory(destDir + strnewPath);
                destDir = destDir + strnewPath + @"\";
                // The selected store is opened and its root subfolders are searched for the part
                // after "!", with output going to the store's own subfolder.
                PersonalStorage objCreatePS = PersonalStorage.FromFile(strFolderPath);
                Aspose.Email.Storage.Pst.FolderInfoCollection objCreateSubFo = objCreatePS.RootFolder.GetSubFolders();
                if (!ExportState.SanitizeNames)
                    ExportFoldersAsPdf(objCreateSubFo, strPath, destDir, objCreatePS, OutputFolder);
                else
                {
                    if (strPath.Contains(@"Inbox"))
                        ExportFoldersAsPdf(objCreateSubFo, strPath, destDir, objCreatePS, OutputFolder);
                }
                // objCreatePS is always assigned in this branch, so it is disposed without a null
                // check.
                objCreatePS.Dispose();
            }

            // SavedCount takes FolderItemCount, which this method does not change.
            ExportState.SavedCount = ExportState.FolderItemCount;
            if (ExportState.IsCancelled)
                MessageBox.Show("Opertaion Cancelled By User !", ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            else
            {
                DialogResult resultPDF = MessageBox.Show("Operation Completed Successfully.", ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }


            ExportState.IsCompleted = true;
            // dest still holds the run's root folder, so Explorer opens that folder rather than a
            // per-store subfolder.
            if (Directory.Exists(dest))
            {
                // Quoted and without the trailing separator, the folder reaches Explorer as one argument.
                Process.Start("explorer.exe", "\"" + dest.TrimEnd('\\') + "\"");
            }
        }

    }
}
