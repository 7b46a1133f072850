/*
 * Exports the messages of one PST folder to .eml files by walking the folder tree until it finds
 * the folder whose full path, prefixed with a backslash, equals folderPath. It descends only into
 * folders whose path appears inside folderPath. Cancellation, pausing, filters, the 20-item limit
 * and the name format all come from the static ExportState, which this code also updates as
 * progress counters and the current folder name. Messages are read in pages of 100, extracted from
 * the PersonalStorage, filtered, named from subject, sender and delivery date, and saved without
 * overwriting existing files.
 */
namespace PstExport
{
    using Aspose.Email;
    using Aspose.Email.Storage.Pst;
    using BelviVel;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal partial class PstFolderExporter
    {
        /// <summary>
        /// Recursive: each call scans one level of folders. Once the matching folder is exported,
        /// the loop moves on to that folder's siblings and never descends into it.
        /// </summary>
        public static void ExportMailboxFoldersAsEml(FolderInfoCollection folderInfos, string folderPath, string exportPath, PersonalStorage pstFile)
        {
            foreach (FolderInfo info in folderInfos)
            {
                // Cancellation is checked before each folder and each message. Breaking here ends
                // only this level, but each caller sees IsCancelled again at its next folder and
                // stops too.
                if (ExportState.IsCancelled)
                {
                    break;
                }
                // Busy-waits while paused, pumping the Windows Forms message loop so the UI stays
                // responsive and can clear IsPaused.
                while (ExportState.IsPaused)
                {
                    System.Windows.Forms.Application.DoEvents();
                }
                if (folderPath == (@"\" + info.RetrieveFullPath().Replace(@"\", @"\")))
                {
                    // The counters are reset for each exported folder, so the 20-item limit, which
                    // reads SavedCount, applies per folder.
                    ExportState.FolderItemCount = 0;
                    ExportState.SavedCount = 0;
                    ExportState.CurrentFolderName = info.DisplayName;
                    // Strips the mailbox root prefix, e.g. "\Root - Mailbox\Inbox\Work" becomes
                    // "\Inbox\Work".
                    string str = folderPath.Replace(@"\Root - Mailbox", "");
                    // Sanitizing also removes backslashes, which flattens nested paths:
                    // "\Inbox\Work" becomes "InboxWork", a single directory name.
                    if (ExportState.SanitizeNames)
                    {
                        try
                        {
                            str = str.Replace("<", "");
                            str = str.Replace(@"\", "");
                            str = str.Replace(">", "");
                            str = str.Replace(":", "");
                            str = str.Replace("\"", "");
                            str = str.Replace("?", "");
                        }
                        catch
                        {
                        }
                    }
                    // The directory path is exportPath and str joined by plain concatenation.
                    // Unsanitized, str keeps its leading backslash and CreateDirectory creates
                    // every missing level.
                    System.IO.DirectoryInfo directoryInfo = System.IO.Directory.CreateDirectory(exportPath + str);
                    int contentCount = info.ContentCount;
                    ExportState.FolderItemCount = contentCount;
                    int offset = 0;
                    // Pages through the folder 100 items at a time, so 250 items are read at
                    // offsets 0, 100 and 200. These checks end the paging after an inner break for
                    // cancel or limit.
                    while (!(ExportState.IsCancelled || (ExportState.LimitEnabled && (ExportState.SavedCount >= 20))) && (offset < contentCount))
                    {
                        using (List<MessageInfo>.Enumerator enumerator2 = info.GetContents(offset, 100).GetEnumerator())
                        {
                            while (enumerator2.MoveNext())
                            {
                                MessageInfo current = enumerator2.Current;
                                try
                                {
                                    if (ExportState.IsCancelled)
                                    {
                                        break;
                                    }
                                    while (ExportState.IsPaused)
                                    {
                                        System.Windows.Forms.Application.DoEvents();
                                    }
                                    // With LimitEnabled, no more messages are read once 20 have
                                    // been saved in this folder.
                                    if (ExportState.LimitEnabled && (ExportState.SavedCount >= 20))
                                    {
                                        break;
                                    }
                                    var message = pstFile.ExtractMessage(current);
                                    bool matches = false;
                                    // Without the date filter every message matches. Otherwise a
                                    // message matches only if its ClientSubmitTime, formatted by
                                    // ToString, exactly equals one of the DateFilters strings.
                                    if (!ExportState.UseDateFilter)
                                    {
                                        matches = true;
                                    }
                                    else
                                    {
                                        using (List<string>.Enumerator enumerator3 = ExportState.DateFilters.GetEnumerator())
                                        {
                                            while (enumerator3.MoveNext())
                                            {
                                                string filter = enumerator3.Current;
                                                if (filter == message.ClientSubmitTime.ToString())
                                                {
                                                    matches = true;
                                                }
                                            }
                                        }
                                    }
                                    bool flag = true;
                                    // ValidateItems adds a second test: if IsWithinDateRange
                                    // fails, the message is rejected even when the date filter
                                    // matched.
                                    if (ExportState.ValidateItems)
                                    {
                                        flag = IsWithinDateRange(message);
                                        if (!flag)
                                        {
                                            matches = false;
                                        }
                                    }
                                    if (matches)
                                    {
                                        string[] strArray;
                                        string s = message.DeliveryTime.ToString();
                                        DateTime dateTime = message.DeliveryTime;
                                        // Keeps the text before the first space and splits it on
                                        // '-', '/' or '.', e.g. "21/03/2024 14:05:00" gives "21", "03"
                                        // and "2024"; the formats below reorder these three parts.
                                        string date = s.Substring(0, dateTime.ToString().IndexOf(" "));
                                        // Dash-separated dates are split on '-', any other date on
                                        // '/' or '.'.
                                        if (date.Contains("-"))
                                        {
                                            strArray = date.Split(new char[] { '-' });
                                        }
                                        else
                                        {
                                            strArray = date.Split(new char[] { '/', '.' });
                                        }
                                        string[] strArray2 = strArray;
                                        string newSubject = message.Subject.clean();
                                        string senderName = message.SenderName;
                                        // Formats 1 to 6 join subject, sender and date with no
                                        // separators between them. With the parts "21", "03",
                                        // "2024", format 1 gives subject + "21-03-2024", 2 gives
                                        // sender + subject + "2024-03-21", and 5 gives
                                        // "03-21-2024" + sender + subject. Any other value keeps
                                        // just the cleaned subject. If the date yields fewer than
                                        // three parts, the indexing throws and the outer catch
                                        // skips the message without counting it as processed.
                                        if (ExportState.NameFormat == "1")
                                        {
                                            date = strArray2[0] + "-" + strArray2[1] + "-" + strArray2[2];
                                            newSubject = newSubject + date;
                                        }
                                        else if (ExportState.NameFormat == "2")
                                        {
                                            date = strArray2[2] + "-" + strArray2[1] + "-" + strArray2[0];
                                            newSubject = ((senderName + newSubject) + date);
                                        }
                                        else if (ExportState.NameFormat == "3")
                                        {
                                            date = strArray2[0] + "-" + strArray2[1] + "-" + strArray2[2];
                                            newSubject = date + senderName + newSubject;
                                        }
                                        else if (ExportState.NameFormat == "4")
                                        {
                                            date = strArray2[2] + "-" + strArray2[1] + "-" + strArray2[0];
                                            newSubject = date + senderName + newSubject;
                                        }
                                        else if (ExportState.NameFormat == "5")
                                        {
                                            date = strArray2[1] + "-" + strArray2[0] + "-" + strArray2[2];
                                            newSubject = date + senderName + newSubject;
                                        }
                                        else if (ExportState.NameFormat == "6")
                                        {
                                            date = strArray2[2] + "-" + strArray2[1] + "-" + strArray2[0];
                                            newSubject = date + newSubject;
                                        }
                                        // Removes every character that is invalid in a file name
                                        // by splitting on those characters and joining the pieces
                                        // back together.
                                        newSubject = string.Concat(newSubject.Split(System.IO.Path.GetInvalidFileNameChars()));
                                        // Save failures are swallowed, yet SavedCount still
                                        // increases below, so it counts every message that passed
                                        // the filters.
                                        try
                                        {
                                            // Never overwrites an existing file. If "Name.eml"
                                            // exists, it tries "Name 1.eml", "Name 2.eml" and so
                                            // on, and saves to the first free name.
                                            if (!System.IO.File.Exists(exportPath + str + @"\" + newSubject + ".eml"))
                                            {
                                                message.Save(exportPath + str + @"\" + newSubject + ".eml", SaveOptions.DefaultEml);
                                            }
                                            else
                                            {
                                                int i = 1;
                                                while (System.IO.File.Exists(exportPath + str + @"\" + newSubject + " " + i.ToString() + ".eml"))
                                                {
                                                    i++;
                                                }
                                                message.Save(exportPath + str + @"\" + newSubject + " " + i.ToString() + ".eml", SaveOptions.DefaultEml);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                        ExportState.SavedCount++;
                                    }
                                    // Counts every message that reaches this point, matched or
                                    // not. Unlike the other counters it is not reset for each
                                    // folder.
                                    ExportState.ProcessedCount++;
                                }
                                catch
                                {
                                }
                            }
                        }
                        // The offset advances by a full page even after an early break; the outer
                        // while condition then decides whether paging goes on.
                        offset += 100;
                    }
                    // Skips the descent check below, so the matched folder's own subfolders are
                    // not exported.
                    continue;
                }
                // Descends only into folders whose path occurs as a substring of folderPath, so
                // the search follows the branch that leads to the target folder.
                if (folderPath.Contains(info.RetrieveFullPath().Replace(@"\", @"\")) && info.HasSubFolders)
                {
                    ExportMailboxFoldersAsEml(info.GetSubFolders(), folderPath, exportPath, pstFile);
                }
            }
        }
    }
}
