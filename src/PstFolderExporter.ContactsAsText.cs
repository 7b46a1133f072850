/*
 * Writes the contacts of one selected PST folder to a text file under an output root. The method
 * walks the folder tree recursively until a folder's full path matches the selected path. For that
 * folder it reads the items in pages of 100 and writes one line per contact that passes the
 * optional display-name filter. It shares cancel, pause, limit and progress state with the caller
 * through ExportState. Each target path is checked with StaysInsideRoot before anything is created
 * on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using System.Timers;
using Aspose.Email;

namespace PstExport
{
    partial class PstFolderExporter
    {
        /// <summary>
        /// When ExportState.LimitEnabled is set, the export stops once SavedCount reaches this
        /// number of written contacts.
        /// </summary>
        private const int UserLimit = 20;

        /// <summary>
        /// Recurses only into folders whose path is contained in selectedPath, so only the branch
        /// leading to the selection is searched. The output file goes under outputRoot, at the
        /// selected folder's parent path, named after its display name.
        /// </summary>
        public static void ExportContactsAsText(FolderInfoCollection folders, string selectedPath, string outputRoot, PersonalStorage pst)
        {
            FolderInfo folderInfo;
            string folderPath;
            string parentPath;
            {  
                int totalCount;
                int startIndex;
                using (List<FolderInfo>.Enumerator folderInfoEnumerator = folders.GetEnumerator())
                    while (folderInfoEnumerator.MoveNext())
                    {
                        folderInfo = folderInfoEnumerator.Current;
                        if (ExportState.IsCancelled)
                            break;
                        {  
                            // DoEvents keeps the UI message loop running, so a handler elsewhere
                            // can clear IsPaused or set IsCancelled while this loop spins.
                            while (ExportState.IsPaused)
                                Application.DoEvents();
                        }
                        // The folder matches when selectedPath equals a fixed prefix plus the
                        // folder's full path with one separator string swapped for another.
                        if (selectedPath == StringTable.Get(1829) + folderInfo.RetrieveFullPath().Replace(StringTable.Get(159), StringTable.Get(156)))
                        {
                            folderPath = selectedPath;
                            if (ExportState.SanitizeNames)
                                try
                                {
                                    folderPath = folderPath.Replace(StringTable.Get(1844), "");
                                    folderPath = folderPath.Replace(StringTable.Get(1829), "");
                                    folderPath = folderPath.Replace(StringTable.Get(1861), "");
                                    folderPath = folderPath.Replace(StringTable.Get(1892), "");
                                    folderPath = folderPath.Replace(StringTable.Get(1921), "");
                                    folderPath = folderPath.Replace(StringTable.Get(1946), "");

                                    // A folder whose sanitized path is empty is skipped. This
                                    // continue runs inside the try, so it leaves the try block as
                                    // well.
                                    if (folderPath.Length == 0)
                                        continue;
                                }
                                catch { }
                            // Resets the per-folder progress counters before the item count is
                            // known.
                            ExportState.FolderItemCount = 0;
                            ExportState.SavedCount = 0;
                            ExportState.CurrentFolderName = folderInfo.DisplayName;

                            // The parent path is everything before the last separator. For
                            // example, "\A\B" gives "\A".
                            parentPath = folderPath.Substring(0,
                                folderPath.LastIndexOf(StringTable.Get(156)));
                            string fileRelativePath = parentPath +
                                StringTable.Get(159) + folderInfo.DisplayName +
                                StringTable.Get(1969);
                            // The folder is skipped if either the directory path or the file path
                            // would resolve outside outputRoot.
                            if (!StaysInsideRoot(outputRoot, parentPath) || !StaysInsideRoot(outputRoot, fileRelativePath))
                                continue;
                            DirectoryInfo createdDirectory = System.IO.Directory.CreateDirectory(outputRoot + parentPath);
                            totalCount = folderInfo.ContentCount;
                            ExportState.FolderItemCount = totalCount;
                            startIndex = 0;
                            // CreateText overwrites any existing file of the same name. The writer
                            // is disposed in the finally block, which also flushes the written
                            // lines.
                            StreamWriter sw = System.IO.File.CreateText(
                                outputRoot + fileRelativePath);
                            try
                            {  
                                sw.WriteLine(StringTable.Get(1978));
                                // Reads one page per pass. With 250 items, pages start at 0, 100
                                // and 200, and the loop ends once startIndex reaches 300.
                                while (true)
                                {
                                    MessageInfoCollection messageInfoCollection;
                                    if (
                                        ExportState.IsCancelled ||
                                        (ExportState.LimitEnabled && ExportState.SavedCount >= UserLimit)
                                        || startIndex >= totalCount)
                                        break;

                                    messageInfoCollection = folderInfo.GetContents(startIndex, 100);
                                    startIndex += 100;
                                    using (List<MessageInfo>.Enumerator messageInfoEnumerator = messageInfoCollection.GetEnumerator())
                                        while (messageInfoEnumerator.MoveNext())
                                        {
                                            MessageInfo msgInfo = messageInfoEnumerator.Current;
                                            try
                                            {
                                                {
                                                    // These breaks leave only the current page's loop.
                                                    // The outer while then sees the same condition and
                                                    // stops.
                                                    if (ExportState.IsCancelled)
                                                        break;
                                                    while (ExportState.IsPaused)
                                                        Application.DoEvents();
                                                    if (ExportState.LimitEnabled && ExportState.SavedCount >= UserLimit)
                                                        break;

                                                    // An item that is not a contact throws on this cast.
                                                    // The outer catch swallows it, so the item is
                                                    // skipped without counting.
                                                    MapiContact mapicontact = (MapiContact)pst.ExtractMessage(msgInfo).ToMapiMessageItem();

                                                    bool writeContact = false;

                                                    if (!ExportState.UseDateFilter)
                                                        writeContact = true;
                                                    else
                                                    {
                                                        // When the filter is on, a contact is written only
                                                        // if its display name exactly matches one of the
                                                        // entries.
                                                        foreach (string contact in ExportState.DateFilters)
                                                        {
                                                            if (contact == mapicontact.NameInfo.DisplayName)
                                                                writeContact = true;
                                                        }

                                                    }
                                                    if (writeContact)
                                                    {
                                                        try
                                                        {
                                                            // The fields are joined with separator strings from
                                                            // StringTable, and one extra separator is added at
                                                            // the end.
                                                            sw.WriteLine(
                                                                mapicontact.NameInfo.DisplayName + StringTable.Get(2069) +
                                                                mapicontact.Telephones.MobileTelephoneNumber + StringTable.Get(2069) +
                                                                mapicontact.Telephones.HomeTelephoneNumber + StringTable.Get(2074) +
                                                                mapicontact.ElectronicAddresses.Email1.EmailAddress + StringTable.Get(2074) +
                                                                StringTable.Get(2074));
                                                            // SavedCount rises only after a successful write.
                                                            // ProcessedCount below rises for every contact that
                                                            // passed the filter, even when the write failed.
                                                            ExportState.SavedCount++;
                                                        }
                                                        catch { }
                                                        ExportState.ProcessedCount++;
                                                    }
                                                }
                                            }
                                            catch { }
                                        }//End For Each in MessageCollection

                                }

                            }
                            finally
                            {  
                                if (sw != null)
                                    sw.Dispose();
                            }
                        }
                        else if (selectedPath.Contains(folderInfo.RetrieveFullPath().Replace(StringTable.Get(159), StringTable.Get(156))))
                            if (folderInfo.HasSubFolders)
                                ExportContactsAsText(folderInfo.GetSubFolders(), selectedPath, outputRoot, pst);
                    }  //End For Each in FolderCollecton
            }
        }

        /// <summary>
        /// Resolves outputRoot plus relativePath to a full path. It then checks that this path
        /// stays under the base formed by the root plus relativePath's leading separators.
        /// </summary>
        private static bool StaysInsideRoot(string outputRoot, string relativePath)
        {
            string root = outputRoot ?? "";
            int prefixLength = 0;
            // Counts the leading separators so they become part of the base. For example, with
            // root "C:\out" and "\a\b.txt", the base is "C:\out\".
            while (prefixLength < relativePath.Length &&
                   (relativePath[prefixLength] == Path.DirectorySeparatorChar ||
                    relativePath[prefixLength] == Path.AltDirectorySeparatorChar))
                prefixLength++;
            string baseText = root + relativePath.Substring(0, prefixLength);
            string baseFull = Path.GetFullPath(baseText.Length == 0 ? "." : baseText);
            // An empty base resolves to the current directory. A trailing separator is added so
            // that a sibling directory whose name shares the prefix does not match.
            if (baseText.Length == 0 &&
                !baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                baseFull += Path.DirectorySeparatorChar;
            string targetText = root + relativePath;
            string targetFull = Path.GetFullPath(targetText.Length == 0 ? "." : targetText);
            // "C:\out\a\b.txt" starts with "C:\out\" and passes, while "\..\x" resolves to "C:\x"
            // and fails. The second test accepts a target equal to the base without its trailing
            // separator.
            return targetFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(targetFull + Path.DirectorySeparatorChar, baseFull, StringComparison.OrdinalIgnoreCase);
        }


    }//EndClass

}
