/*
 * Exports one selected folder of a PST store, opened with Aspose.Email, either as a single MBOX
 * file or as one MHTML file per message. Both methods walk a folder collection recursively,
 * descend only into folders whose path occurs within selectedPath, and export the folder whose
 * path matches it exactly. Messages are read in pages of 100, filtered by optional date rules,
 * capped at 20 saved per folder when the limit is on, and counted in the shared ExportState, whose
 * cancel and pause flags are checked between folders and between messages.
 */
using System;
using System.Windows.Forms;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using Aspose.Email;
using Aspose.Email.Storage.Mbox;
using System.IO;

namespace PstExport
{
    internal partial class PstFolderExporter
    {
        /// <summary>
        /// Writes every included message of the matching folder into "&lt;DisplayName&gt;.mbox",
        /// placed under destinationRoot plus the selected path's parent. outputFolder only holds a
        /// temporary EML copy of each message during the conversion.
        /// </summary>
        public static void ExportFoldersAsMbox(FolderInfoCollection folders, string selectedPath, string destinationRoot, PersonalStorage storage, string outputFolder)
        {
            foreach (FolderInfo folder in folders)
            {
                if (ExportState.IsCancelled)
                    break;

                // Busy-waits while paused. Application.DoEvents keeps the Windows Forms message
                // loop running so the UI can still respond, including clearing the pause flag.
                while (ExportState.IsPaused)
                    Application.DoEvents();

                // Builds the folder's path in the same form as selectedPath: backslashes become
                // '/', and a single leading backslash is added. For example, a folder with full
                // path A\B matches only the selectedPath "\A/B".
                if (selectedPath == ("\\" + folder.RetrieveFullPath().Replace("\\", "/")))
                {
                    // The per-folder counters are reset here, so the 20-item limit applies to each
                    // exported folder separately.
                    ExportState.FolderItemCount = 0;
                    ExportState.SavedCount = 0;
                    ExportState.CurrentFolderName = folder.DisplayName;

                    // Keeps everything before the last '/', which is the parent path. "\A/B"
                    // becomes "\A", so the mbox file is written beside the folder's siblings
                    // rather than inside a directory of its own.
                    string relativePath = selectedPath.Substring(0, selectedPath.LastIndexOf("/"));


                    if (ExportState.SanitizeNames)
                    {
                        try
                        {
                            relativePath = relativePath.Replace("*", "");
                            // Removing backslashes also strips the leading "\" from the parent
                            // path, so "\A" becomes "A".
                            relativePath = relativePath.Replace("\\", "");
                            relativePath = relativePath.Replace(":", "");
                            relativePath = relativePath.Replace("?", "");
                            relativePath = relativePath.Replace("|", "");
                            relativePath = relativePath.Replace("\"", "");
                            if (relativePath.Length == 0)
                            {
                                // If sanitizing leaves nothing, the folder is skipped entirely: no
                                // file is written and its subfolders are not searched.
                                continue;
                            }
                        }
                        catch { }
                    }

                    // Plain string concatenation with no separator added, so destinationRoot must
                    // already end with a path separator for the directory to land inside it.
                    System.IO.DirectoryInfo folderInfo = System.IO.Directory.CreateDirectory(destinationRoot + relativePath);


                    try
                    {
                        // FileMode.Create replaces any existing mbox file of the same name, so
                        // exporting the same folder twice overwrites the first result.
                        using (Stream stream = new FileStream(destinationRoot + relativePath + "\\" + folder.DisplayName + ".mbox", FileMode.Create))
                        using (Aspose.Email.Storage.Mbox.MboxStorageWriter writer = new MboxrdStorageWriter(stream, true))
                        {
                            int itemCount = folder.ContentCount;
                            ExportState.FolderItemCount = itemCount;
                            // Pages through the folder in blocks of 100. For example, 250 items
                            // gives GetContents calls at starts 0, 100 and 200.
                            for (int start = 0; start < itemCount; start += 100)
                            {
                                if (ExportState.IsCancelled)
                                    break;
                                // This check stops further pages. The matching check inside the
                                // message loop only ends the current page, so both are needed to
                                // stop at 20 saved.
                                if (ExportState.LimitEnabled)
                                    if (ExportState.SavedCount >= 20)
                                        break;

                                Aspose.Email.Storage.Pst.MessageInfoCollection messages =
                                                folder.GetContents(start, 100);

                                foreach (Aspose.Email.Storage.Pst.MessageInfo messageInfo in messages)
                                {
                                    try
                                    {
                                        if (ExportState.IsCancelled)
                                            break;

                                        while (ExportState.IsPaused)
                                            Application.DoEvents();

                                        if (ExportState.LimitEnabled)
                                            if (ExportState.SavedCount >= 20)
                                                break;


                                        MapiMessage message =
                                             storage.ExtractMessage(messageInfo);



                                        bool include = false;

                                        if (!ExportState.UseDateFilter)
                                            include = true;
                                        else
                                        {
                                            // An exact string match against the culture-formatted
                                            // ClientSubmitTime. Both date and time must equal a
                                            // filter entry character for character.
                                            foreach (string filterDate in ExportState.DateFilters)
                                                if (filterDate == message.ClientSubmitTime.ToString())
                                                    include = true;
                                        }


                                        bool isValid = true;
                                        if (ExportState.ValidateItems)
                                        {
                                            // IsWithinDateRange can only exclude a message here;
                                            // it never includes one that the date filter rejected.
                                            isValid = IsWithinDateRange(message);
                                            if (!isValid)
                                                include = false;
                                        }

                                        if (include)
                                        {
                                            try
                                            {
                                                // The subject, passed through
                                                // BelviVel.StringExtention.clean, becomes the
                                                // temporary file name. Messages with equal cleaned
                                                // subjects reuse the same path, which is safe only
                                                // because each file is deleted before the next
                                                // message is handled.
                                                string subject = BelviVel.StringExtention.clean(message.Subject);

                                                // Converts MapiMessage to MailMessage through a
                                                // round trip on disk: save as EML, load it back,
                                                // write it to the mbox, then delete the file. If any
                                                // step throws, the temporary file may be left
                                                // behind.
                                                message.Save(outputFolder + subject + ".eml", SaveOptions.DefaultEml);

                                                MailMessage mail = Aspose.Email.MailMessage.Load(outputFolder + subject + ".eml");
                                                writer.WriteMessage(mail);
                                                mail.Dispose();
                                                File.Delete(outputFolder + subject + ".eml");
                                            }
                                            catch
                                            {
                                            }
                                            // Sits outside the inner try, so SavedCount counts
                                            // included messages, whether or not the write
                                            // succeeded.
                                            ExportState.SavedCount++;
                                        }
                                        // ProcessedCount is never reset in this method, so it
                                        // accumulates across folders. It is skipped when
                                        // extraction or filtering throws.
                                        ExportState.ProcessedCount++;
                                    }
                                    catch
                                    {
                                    }

                                }

                            }
                            // Flushes buffered data to the file before the writer and stream are
                            // disposed.
                            stream.Flush();
                        }
                    }


                    catch (Exception)
                    {

                    }

                    // A matched folder's own subfolders are not searched.
                    continue;

                }
                // Recurses only into folders whose converted path appears as a substring of
                // selectedPath, narrowing the walk toward the target folder.
                if (selectedPath.Contains(folder.RetrieveFullPath().Replace("\\", "/")))
                    if (folder.HasSubFolders)
                        ExportFoldersAsMbox(folder.GetSubFolders(), selectedPath, destinationRoot, storage, outputFolder);


            }

        }
        /// <summary>
        /// Saves each included message of the matching folder as its own .mhtml file, in a
        /// directory that mirrors the selected path under destinationRoot.
        /// </summary>
        public static void ExportFoldersAsMhtml(FolderInfoCollection folders, string selectedPath, string destinationRoot, PersonalStorage storage)
        {

            // Declared outside the loops and assigned again for each included message before it is
            // read.
            string[] dateParts;
            foreach (FolderInfo folder in folders)
            {
                if (ExportState.IsCancelled)
                    break;

                while (ExportState.IsPaused)
                    Application.DoEvents();

                if (selectedPath == ("\\" + folder.RetrieveFullPath().Replace("\\", "/")))
                {
                    ExportState.FolderItemCount = 0;
                    ExportState.SavedCount = 0;
                    ExportState.CurrentFolderName = folder.DisplayName;

                    // Unlike the MBOX export, this keeps the folder's own name in the path, so
                    // each message file goes into a directory for the folder itself. There is also
                    // no empty-path check.
                    string relativePath = selectedPath.Replace("\\Top of Personal Folders", "");

                    if (ExportState.SanitizeNames)
                    {
                        try
                        {
                            relativePath = relativePath.Replace("*", "");
                            relativePath = relativePath.Replace("\\", "");
                            relativePath = relativePath.Replace(":", "");
                            relativePath = relativePath.Replace("?", "");
                            relativePath = relativePath.Replace("|", "");
                            relativePath = relativePath.Replace("\"", "");
                        }
                        catch { }
                    }

                    System.IO.DirectoryInfo folderInfo = System.IO.Directory.CreateDirectory(destinationRoot + relativePath);

                    // Uses the same paging by 100 and the same 20-item limit as the MBOX export.
                    int itemCount = folder.ContentCount;
                    ExportState.FolderItemCount = itemCount;
                    for (int start = 0; start < itemCount; start += 100)
                    {
                        if (ExportState.IsCancelled)
                            break;
                        if (ExportState.LimitEnabled)
                            if (ExportState.SavedCount >= 20)
                                break;

                        Aspose.Email.Storage.Pst.MessageInfoCollection messages =
                                        folder.GetContents(start, 100);

                        foreach (Aspose.Email.Storage.Pst.MessageInfo messageInfo in messages)
                        {
                            try
                            {
                                if (ExportState.IsCancelled)
                                    break;

                                while (ExportState.IsPaused)
                                    Application.DoEvents();

                                if (ExportState.LimitEnabled)
                                    if (ExportState.SavedCount >= 20)
                                        break;

                                MapiMessage message =
                                     storage.ExtractMessage(messageInfo);

                                bool include = false;

                                if (!ExportState.UseDateFilter)
                                    include = true;
                                else
                                {
                                    foreach (string filterDate in ExportState.DateFilters)
                                        if (filterDate == message.ClientSubmitTime.ToString())
                                            include = true;
                                }

                                bool isValid = true;
                                if (ExportState.ValidateItems)
                                {
                                    isValid = IsWithinDateRange(message);
                                    if (!isValid)
                                        include = false;
                                }

                                if (include)
                                {

                                    // Takes the text before the first space of the
                                    // culture-formatted delivery time and splits it into three
                                    // parts. For example, "a/b/c hh:mm:ss" gives ["a","b","c"]. If
                                    // the string has no space, Substring throws, and the outer
                                    // catch skips the message.
                                    string deliveryTime = message.DeliveryTime.ToString();

                                    string datePart = deliveryTime.Substring(0, deliveryTime.IndexOf(" "));

                                    if (datePart.Contains("-"))
                                        dateParts = datePart.Split('-');
                                    else
                                        dateParts = datePart.Split('/', '.');


                                    string fileName = BelviVel.StringExtention.clean(message.Subject);

                                        // A null sender becomes an empty string before cleaning,
                                        // so the sender-based formats can still build a name.
                                        string sender = BelviVel.StringExtention.clean(message.SenderName ?? string.Empty);
                                        // NameFormat "2", or any value other than "3" to "8",
                                        // keeps the bare subject as the file name. The formats
                                        // join their parts with no separator. For example, "3"
                                        // gives subject+p0-p1-p2, "5" gives
                                        // p0-p1-p2+sender+subject, and "7" swaps the first two
                                        // date parts.
                                        if (ExportState.NameFormat != "2")
                                        {
                                            if (ExportState.NameFormat == "3")
                                            {
                                                // If the date split gave fewer than three parts,
                                                // this indexing throws. The outer catch then skips
                                                // the message without counting it as saved or
                                                // processed.
                                                datePart = dateParts[0] + "-" + dateParts[1] + "-" + dateParts[2];
                                                fileName = fileName + datePart;
                                            }
                                            else if (ExportState.NameFormat == "4")
                                            {
                                                datePart = dateParts[2] + "-" + dateParts[1] + "-" + dateParts[0];
                                                fileName = sender + fileName + datePart;
                                            }
                                            else if (ExportState.NameFormat == "5")
                                            {
                                                datePart = dateParts[0] + "-" + dateParts[1] + "-" + dateParts[2];
                                                fileName = datePart + sender + fileName;
                                            }
                                            else if (ExportState.NameFormat == "6")
                                            {
                                                datePart = dateParts[2] + "-" + dateParts[1] + "-" + dateParts[0];
                                                fileName = datePart + sender + fileName;
                                            }
                                            else if (ExportState.NameFormat == "7")
                                            {
                                                datePart = dateParts[1] + "-" + dateParts[0] + "-" + dateParts[2];
                                                fileName = datePart + sender + fileName;
                                            }
                                            else if (ExportState.NameFormat == "8")
                                            {
                                                datePart = dateParts[2] + "-" + dateParts[1] + "-" + dateParts[0];
                                                fileName = datePart + fileName;
                                            }
                                        }
                                        try
                                        {
                                            // Avoids overwriting earlier files. If "X.mhtml" and
                                            // "X-1.mhtml" both exist, the loop checks "-1", moves
                                            // on to "-2", and saves "X-2.mhtml".
                                            if (!File.Exists(destinationRoot + relativePath + "\\" + fileName + ".mhtml"))

                                                message.Save(destinationRoot + relativePath + "\\" + fileName + ".mhtml", SaveOptions.DefaultMhtml);
                                            else
                                            {
                                                int count = 1;

                                                while (true)
                                                {
                                                    if (!File.Exists(destinationRoot + relativePath + "\\" + fileName + "-" + count.ToString() + ".mhtml"))
                                                        break;

                                                    count++;
                                                }

                                                message.Save(destinationRoot + relativePath + "\\" + fileName + "-" + count.ToString() + ".mhtml", SaveOptions.DefaultMhtml);
                                            }
                                        }
                                        catch { }
                                    // Counted even when the save above failed, because that
                                    // exception is swallowed.
                                    ExportState.SavedCount++;
                                }
                                ExportState.ProcessedCount++;

                           
                            }
                            catch
                            {
                            }

                        }

                    }
                    // As in the MBOX export, the matched folder's subfolders are not searched.
                    continue;
                }
                // Recurses only into folders whose path occurs within selectedPath.
                if (selectedPath.Contains(folder.RetrieveFullPath().Replace("\\", "/")))
                    if (folder.HasSubFolders)
                        ExportFoldersAsMhtml(folder.GetSubFolders(), selectedPath, destinationRoot, storage);


            
            }
        }
    }
}
