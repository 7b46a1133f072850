/*
 * Exports the messages of one selected PST folder to individual MSG files. The function walks the
 * folder tree, recursing into any folder whose path is contained in the selected path until it
 * finds an exact match. It then creates an output directory, pages through the folder's contents,
 * and optionally filters each message by date. It names each file from the subject, sender and
 * delivery date and saves it without overwriting existing files. Progress, pause, cancel and limit
 * settings are shared through the static ExportState.
 */
using System;
using System.IO;
using Aspose.Email;
using Aspose.Email.Storage.Pst;

namespace PstExport;

internal partial class PstFolderExporter
{
    public static void ExportFoldersAsMsg(FolderInfoCollection folders, string selectedPath, string outputPath, PersonalStorage storage)
    {
        string[] array = default(string[]);
        foreach (FolderInfo folderInfo in folders)
        {
            // Cancellation stops the walk over sibling folders; an export already underway in a
            // matched folder is stopped by its own checks below.
            if (ExportState.IsCancelled)
            {
                break;
            }
            // DoEvents keeps processing window messages while paused, so UI handlers can clear
            // IsPaused or set IsCancelled; without it this loop would never end.
            while (ExportState.IsPaused)
            {
                System.Windows.Forms.Application.DoEvents();
            }
            // Only an exact match exports a folder. The folder's full path has its separator
            // replaced and a fixed prefix added so it can be compared with selectedPath.
            if (selectedPath == StringTable.Get(1829) + folderInfo.RetrieveFullPath().Replace(StringTable.Get(159), StringTable.Get(156)))
            {
                ExportState.FolderItemCount = 0;
                ExportState.SavedCount = 0;
                ExportState.CurrentFolderName = folderInfo.DisplayName;
                // The subdirectory name comes from selectedPath, not from the folder's display
                // name, so nested selections recreate their path under outputPath.
                string arg = selectedPath.Replace(StringTable.Get(2077), "");
                if (ExportState.SanitizeNames)
                {
                    try
                    {
                        // Any exception during removal is swallowed, leaving arg with whatever
                        // replacements had already been made.
                        arg = arg.Replace(StringTable.Get(1844), "");
                        arg = arg.Replace(StringTable.Get(1829), "");
                        arg = arg.Replace(StringTable.Get(1861), "");
                        arg = arg.Replace(StringTable.Get(1892), "");
                        arg = arg.Replace(StringTable.Get(1921), "");
                        arg = arg.Replace(StringTable.Get(1946), "");
                    }
                    catch
                    {
                    }
                }
                DirectoryInfo directoryInfo = Directory.CreateDirectory(outputPath + arg);
                int contentCount = folderInfo.ContentCount;
                ExportState.FolderItemCount = contentCount;
                int i = 0;
                // Contents are read in pages of 100 starting at i. For example, ContentCount 250
                // gives reads at 0, 100 and 200. When LimitEnabled is set, paging stops once 20
                // messages have been saved.
                while (!ExportState.IsCancelled && (!ExportState.LimitEnabled || ExportState.SavedCount < 20) && i < contentCount)
                {
                    MessageInfoCollection contents = folderInfo.GetContents(i, 100);
                    i += 100;
                    foreach (MessageInfo item in contents)
                    {
                        try
                        {
                            if (ExportState.IsCancelled)
                            {
                                // This break only leaves the current page; the enclosing while
                                // then sees IsCancelled and stops.
                                break;
                            }
                            while (ExportState.IsPaused)
                            {
                                System.Windows.Forms.Application.DoEvents();
                            }
                            if (ExportState.LimitEnabled && ExportState.SavedCount >= 20)
                            {
                                break;
                            }
                            var message = storage.ExtractMessage(item);
                            bool include = false;
                            // With date filtering on, a message is included only if some filter
                            // string exactly equals ClientSubmitTime.ToString(), so the filter
                            // text must match that formatting.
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
                                // A false result here excludes the message even when a date filter
                                // matched it.
                                isValid = IsWithinDateRange(message);
                                if (!isValid)
                                {
                                    include = false;
                                }
                            }
                            if (include)
                            {
                                string text = message.DeliveryTime.ToString();
                                // The date part is the text before the first occurrence of
                                // StringTable.Get(2099). It is split on '-' if it contains
                                // StringTable.Get(2102), otherwise on '/' or '.'. At least three
                                // parts are needed by the formats below.
                                string str = text.Substring(0, message.DeliveryTime.ToString().IndexOf(StringTable.Get(2099)));
                                string[] array2 = str.Contains(StringTable.Get(2102)) ? str.Split('-') : str.Split('/', '.');
                                array = array2;
                                string str2 = Imperial_Export.StringExtention.clean(message.Subject);
                                // A null sender stays null, and string concatenation below treats
                                // it as empty.
                                string senderName = message.SenderName != null ? Imperial_Export.StringExtention.clean(message.SenderName) : message.SenderName;
                                // The format StringTable.Get(2105), or any value not listed,
                                // leaves the file name as the cleaned subject alone.
                                if (ExportState.NameFormat != StringTable.Get(2105))
                                {
                                    if (ExportState.NameFormat == StringTable.Get(2120))
                                    {
                                        str = array[0] + StringTable.Get(2102) + array[1] + StringTable.Get(2102) + array[2];
                                        str2 = str2 + str;
                                    }
                                    else if (ExportState.NameFormat == StringTable.Get(2181))
                                    {
                                        // The date parts are reversed here. For example, parts
                                        // ["14","03","2024"] become "2024", "03", "14" joined by
                                        // StringTable.Get(2102), followed by sender and subject.
                                        str = array[2] + StringTable.Get(2102) + array[1] + StringTable.Get(2102) + array[0];
                                        str2 = senderName + str2 + str;
                                    }
                                    else if (ExportState.NameFormat == StringTable.Get(2256))
                                    {
                                        str = array[0] + StringTable.Get(2102) + array[1] + StringTable.Get(2102) + array[2];
                                        str2 = str + senderName + str2;
                                    }
                                    else if (ExportState.NameFormat == StringTable.Get(2331))
                                    {
                                        str = array[2] + StringTable.Get(2102) + array[1] + StringTable.Get(2102) + array[0];
                                        str2 = str + senderName + str2;
                                    }
                                    else if (ExportState.NameFormat == StringTable.Get(2406))
                                    {
                                        str = array[1] + StringTable.Get(2102) + array[0] + StringTable.Get(2102) + array[2];
                                        str2 = str + senderName + str2;
                                    }
                                    else if (ExportState.NameFormat == StringTable.Get(2481))
                                    {
                                        str = array[2] + StringTable.Get(2102) + array[1] + StringTable.Get(2102) + array[0];
                                        str2 = str + str2;
                                    }
                                }
                                try
                                {
                                    // The first choice of path is outputPath + arg + separator +
                                    // name + StringTable.Get(2775).
                                    if (!File.Exists(outputPath + arg + StringTable.Get(159) + str2 + StringTable.Get(2775)))
                                    {
                                        message.Save(outputPath + arg + StringTable.Get(159) + str2 + StringTable.Get(2775), SaveOptions.DefaultMsg);
                                    }
                                    else
                                    {
                                        // If that name is taken, counters 1, 2, ... are tried with
                                        // a different suffix until a free name is found, so
                                        // existing files are never overwritten.
                                        int num = 1;
                                        while (true)
                                        {
                                            if (!File.Exists(outputPath + arg + StringTable.Get(159) + str2 + StringTable.Get(2080) + num + StringTable.Get(2784)))
                                            {
                                                break;
                                            }
                                            num++;
                                        }
                                        message.Save(outputPath + arg + StringTable.Get(159) + str2 + StringTable.Get(2080) + num + StringTable.Get(2784), SaveOptions.DefaultMsg);
                                    }
                                }
                                catch
                                {
                                }
                                // Save errors are swallowed above, so SavedCount grows after every
                                // attempt on an included message, and the limit of 20 counts
                                // attempts.
                                ExportState.SavedCount++;
                            }
                            // ProcessedCount counts every message that got this far, whether or
                            // not it was included. An exception earlier in the item skips both
                            // counters.
                            ExportState.ProcessedCount++;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            else if (selectedPath.Contains(folderInfo.RetrieveFullPath().Replace(StringTable.Get(159), StringTable.Get(156))) && folderInfo.HasSubFolders)
            {
                // Recursion descends only into folders on the way to the selected path, passing
                // the same output root and storage along.
                ExportFoldersAsMsg(folderInfo.GetSubFolders(), selectedPath, outputPath, storage);
            }
        }
    }
}
