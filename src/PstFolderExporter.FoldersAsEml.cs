/*
 * Walks a PST folder tree to find the folder whose path matches the selected path, and writes that
 * folder's messages as .eml files under the output directory. Folders whose path is only contained
 * in the selected path are searched recursively through their subfolders. The shared static
 * ExportState object carries cancel, pause, filter, naming and limit settings in, and per-folder
 * and running counters out. Messages are read in batches of 100, optionally filtered by submit
 * time and date range, given a file name built from subject, sender and delivery date, and saved
 * without overwriting existing files.
 */
using System;
using System.Linq;
using Aspose.Email;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using System.IO;
using System.Windows.Forms;
using Imperial_Export;

namespace PstExport {
    internal partial class PstFolderExporter {
        /// <summary>
        /// Recursive search: each call scans one level of folders and descends only into folders
        /// that lie on the selected path, so at most the matching folder is exported per branch.
        /// </summary>
        public static void ExportFoldersAsEml(FolderInfoCollection folders, string selectedPath, string outputPath, PersonalStorage storage) {
            foreach (FolderInfo folder in folders)
            {
                // Cancellation ends the scan at this level; while paused, Application.DoEvents
                // keeps processing window messages so the pause can be lifted, which means this
                // runs on the UI thread.
                if (ExportState.IsCancelled)
                {
                    break;
                }
                while (ExportState.IsPaused) Application.DoEvents();
                // A match needs selectedPath to equal the fixed prefix plus the folder's full
                // path, with its "\Top of Outlook Data File\" segment collapsed to one backslash.
                if (selectedPath == "\\Top of Personal Folders\\" + folder.RetrieveFullPath().Replace("\\Top of Outlook Data File\\", "\\"))
                {
                    // Counters are reset per exported folder, so the 20-item limit and SavedCount
                    // apply to this folder alone.
                    ExportState.FolderItemCount = 0;
                    ExportState.SavedCount = 0;
                    ExportState.CurrentFolderName = folder.DisplayName;
                    // The selected path minus its prefix becomes the subfolder path appended
                    // directly to outputPath.
                    string relativePath = selectedPath.Replace("\\Top of Personal Folders\\", "");
                    if (ExportState.SanitizeNames)
                    {
                        try
                        {
                            // Each Replace removes a segment only where it appears with a
                            // backslash on both sides.
                            relativePath = relativePath.Replace("\\Inbox\\", "");
                            relativePath = relativePath.Replace("\\Top of Outlook Data File\\", "");
                            relativePath = relativePath.Replace("\\Sent Items\\", "");
                            relativePath = relativePath.Replace("\\Outbox\\", "");
                            relativePath = relativePath.Replace("\\Deleted Items\\", "");
                            relativePath = relativePath.Replace("\\Draft\\", "");
                        }
                        catch
                        {
                        }
                    }
                    // CreateDirectory also creates missing parent directories and does nothing if
                    // the directory already exists.
                    DirectoryInfo directory = System.IO.Directory.CreateDirectory(outputPath + relativePath);
                    int contentCount = folder.ContentCount;
                    ExportState.FolderItemCount = contentCount;
                    int offset = 0;
                    // Pages through the folder 100 items at a time; for example, a ContentCount of
                    // 250 reads offsets 0, 100 and 200. The loop also stops on cancellation or
                    // when the limit is enabled and 20 items are saved.
                    while (!ExportState.IsCancelled && (!ExportState.LimitEnabled || ExportState.SavedCount < 20) && offset < contentCount)
                    {
                        MessageInfoCollection messages = folder.GetContents(offset, 100);
                        offset += 100;
                        foreach (MessageInfo messageInfo in messages)
                        {
                            // Any exception while handling one message is swallowed, and the loop
                            // moves on to the next message.
                            try
                            {
                                if (!ExportState.IsCancelled)
                                {
                                    while (ExportState.IsPaused) Application.DoEvents();
                                    // The limit is checked again per message because SavedCount
                                    // grows within a batch; breaking here lets the outer while
                                    // condition end the folder.
                                    if (!ExportState.LimitEnabled || ExportState.SavedCount < 20)
                                    {
                                        MapiMessage message = storage.ExtractMessage(messageInfo);
                                        bool include = false;
                                        // With the date filter on, a message is kept only if
                                        // ClientSubmitTime.ToString() equals one of the filter
                                        // strings exactly, so both sides depend on the same
                                        // culture's date format.
                                        if (!ExportState.UseDateFilter)
                                        {
                                            include = true;
                                        }
                                        else
                                        {
                                            foreach (string filter in ExportState.DateFilters)
                                            {
                                                if (filter == message.ClientSubmitTime.ToString())
                                                {
                                                    include = true;
                                                }
                                            }
                                        }
                                        bool isValid = true;
                                        if (ExportState.ValidateItems)
                                        {
                                            // IsWithinDateRange can only veto inclusion here; it
                                            // never adds a message that the filter rejected.
                                            isValid = IsWithinDateRange(message);
                                            if (!isValid) include = false;
                                        }
                                        if (include)
                                        {
                                            string deliveryText = message.DeliveryTime.ToString();
                                            DateTime date = message.DeliveryTime;
                                            // Takes the text before the first space of the
                                            // delivery time. For example, "aa/bb/cccc 10:00:00"
                                            // gives "aa/bb/cccc".
                                            string datePart = deliveryText.Substring(0, date.ToString().IndexOf(" "));
                                            // Splits on '-' if present, otherwise on '/' or '.',
                                            // so "aa/bb/cccc" yields parts aa, bb and cccc in the
                                            // order the current culture prints them.
                                            string[] dateParts = datePart.Contains("-") ? datePart.Split('-') : datePart.Split('/', '.');
                                            string fileName = message.Subject.clean();
                                            string sender = (message.SenderName ?? "").clean();
                                            // NameFormat "0" or any value not handled below keeps
                                            // the cleaned subject alone. Formats 1 to 6 reorder
                                            // the three date parts and concatenate them with the
                                            // sender and subject, with no separator.
                                            if (ExportState.NameFormat != "0")
                                            {
                                                if (ExportState.NameFormat == "1")
                                                {
                                                    // Format 1 gives subject + p0-p1-p2.
                                                    datePart = dateParts[0] + "-" + dateParts[1] + "-" + dateParts[2];
                                                    fileName = fileName + datePart;
                                                }
                                                else if (ExportState.NameFormat == "2")
                                                {
                                                    // Format 2 gives sender + subject + p2-p1-p0.
                                                    datePart = dateParts[2] + "-" + dateParts[1] + "-" + dateParts[0];
                                                    fileName = sender + fileName + datePart;
                                                }
                                                else if (ExportState.NameFormat == "3")
                                                {
                                                    // Format 3 gives p0-p1-p2 + sender + subject.
                                                    datePart = dateParts[0] + "-" + dateParts[1] + "-" + dateParts[2];
                                                    fileName = datePart + sender + fileName;
                                                }
                                                else if (ExportState.NameFormat == "4")
                                                {
                                                    // Format 4 gives p2-p1-p0 + sender + subject.
                                                    datePart = dateParts[2] + "-" + dateParts[1] + "-" + dateParts[0];
                                                    fileName = datePart + sender + fileName;
                                                }
                                                else if (ExportState.NameFormat == "5")
                                                {
                                                    // Format 5 gives p1-p0-p2 + sender + subject.
                                                    datePart = dateParts[1] + "-" + dateParts[0] + "-" + dateParts[2];
                                                    fileName = datePart + sender + fileName;
                                                }
                                                else if (ExportState.NameFormat == "6")
                                                {
                                                    // Format 6 gives p2-p1-p0 + subject, without the
                                                    // sender.
                                                    datePart = dateParts[2] + "-" + dateParts[1] + "-" + dateParts[0];
                                                    fileName = datePart + fileName;
                                                }
                                            }
                                            try
                                            {
                                                // Existing files are never overwritten.
                                                if (!File.Exists(outputPath + relativePath + "\\" + fileName + ".eml"))
                                                {
                                                    message.Save(outputPath + relativePath + "\\" + fileName + ".eml", SaveOptions.DefaultEml);
                                                }
                                                else
                                                {
                                                    // Probes name(1).eml, name(2).eml and so on until a
                                                    // free name is found. For example, if Report.eml and
                                                    // Report(1).eml exist, the message is saved as
                                                    // Report(2).eml.
                                                    int copyNumber = 1;
                                                    string candidatePath;
                                                    while (true)
                                                    {
                                                        candidatePath = outputPath + relativePath + "\\" + fileName + "(" + copyNumber + ")" + ".eml";
                                                        if (!File.Exists(candidatePath))
                                                        {
                                                            break;
                                                        }
                                                        copyNumber++;
                                                    }
                                                    // Rebuilds the same path that candidatePath held
                                                    // when the loop broke.
                                                    message.Save(outputPath + relativePath + "\\" + fileName + "(" + copyNumber + ")" + ".eml", SaveOptions.DefaultEml);
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            // Runs after the try, so an included message counts
                                            // toward SavedCount and the limit even if its save
                                            // threw.
                                            ExportState.SavedCount++;
                                        }
                                        // ProcessedCount counts included and excluded messages and
                                        // is not reset here, so it accumulates across folders.
                                        ExportState.ProcessedCount++;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                else if (selectedPath.Contains(folder.RetrieveFullPath().Replace("\\Top of Outlook Data File\\", "\\")))
                {
                    // The folder is treated as an ancestor of the selection when its collapsed
                    // path occurs anywhere inside selectedPath; only its subfolders are searched.
                    if (folder.HasSubFolders)
                    {
                        ExportFoldersAsEml(folder.GetSubFolders(), selectedPath, outputPath, storage);
                    }
                }
            }
        }
    }
}
