/*
 * Exports the emails or calendar items of the one folder whose path matches a selected path out of
 * an Aspose PST store into a matching directory under an output path. The emails are saved as HTML
 * files and the calendar items as ICS files. Both export methods walk a folder collection,
 * descending only into folders whose path is part of the selected path. Both read the shared
 * ExportState flags between items to honour cancel, pause, an optional 20-item limit and date
 * filters. Both update the per-folder and running counters in ExportState as they go.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using Aspose.Email.Calendar;
using Aspose.Email;
using BelviVel;

namespace PstExport
{
    partial class PstFolderExporter
    {
        /// <summary>
        /// Returns "" for null, so callers can build a file name without a null check.
        /// </summary>
        private static string StripInvalidFileNameChars(string name)
        {
            if (name == null)
                return "";
            var invalid = Path.GetInvalidFileNameChars();
            // Keeps the characters that are not in the platform's invalid file-name set, in order;
            // for example "Re: a?b" becomes "Re ab" on Windows. A name made only of invalid
            // characters comes back empty.
            return new string(name.Where(c => !invalid.Contains(c)).ToArray());
        }

        /// <summary>
        /// Recursive: each call handles one level of the folder tree, and only ancestors of the
        /// selected folder are descended into.
        /// </summary>
        public static void ExportMessageFolders(FolderInfoCollection folders, string selectedPath, string outputPath, PersonalStorage storage)
        {
            foreach (var folderInfo in folders)
            {
                if (ExportState.IsCancelled)
                    break;
                // The switch with only a default label is a block that break can leave. Leaving it
                // after the selected folder is exported skips the recursion check for that folder
                // and moves on to the next sibling.
                switch (1) { default:

                        while (ExportState.IsPaused)
                            Application.DoEvents();

                        // The folder's full path has its backslashes turned into slashes and gets
                        // a leading backslash before an exact comparison; a full path of "A\B" is
                        // compared as "\A/B".
                        if (selectedPath == "\\" + folderInfo.RetrieveFullPath().Replace("\\", "/"))
                        {
                            // The per-folder counters are reset here, while ProcessedCount is left
                            // to keep running across folders.
                            ExportState.FolderItemCount = 0;
                            ExportState.SavedCount = 0;

                            ExportState.CurrentFolderName = folderInfo.DisplayName;

                            // For example, "\Top of Personal Folders/Inbox" becomes "\Inbox",
                            // which is appended to outputPath with no separator added.
                            var folder = selectedPath.Replace("Top of Personal Folders/", "");
                            // With sanitizing on, those separator and wildcard characters are
                            // removed, so "\Inbox" becomes "Inbox" and the path is simply
                            // outputPath + "Inbox".
                            if (ExportState.SanitizeNames)
                            {
                                try
                                {
                                    folder = folder.Replace(@"/", @"");
                                    folder = folder.Replace(@"\", @"");
                                    folder = folder.Replace(@"*", @"");
                                    folder = folder.Replace(@"?", @"");
                                    folder = folder.Replace(@"""", @"");
                                    folder = folder.Replace(@"<", @"");
                                }
                                catch
                                { }
                            }

                            System.IO.DirectoryInfo di = Directory.CreateDirectory(outputPath + folder);
                            int count = folderInfo.ContentCount;
                            ExportState.FolderItemCount = count;
                            var offset = 0;
                            // Items are read in pages of 100 until the folder's ContentCount is
                            // reached. A count of 250 reads pages at offsets 0, 100 and 200. The
                            // loop stops early on cancel, or once 20 items have been saved while
                            // the limit is on.
                            while (!ExportState.IsCancelled && !(ExportState.LimitEnabled && ExportState.SavedCount >= 20) && offset < count)
                            {
                                var mes = folderInfo.GetContents(offset, 100);
                                offset += 100;
                                foreach (var msg in mes)
                                {
                                    try
                                    {
                                        if (ExportState.IsCancelled)
                                            break;
                                        while (ExportState.IsPaused)
                                            Application.DoEvents();
                                        // The same limit is checked again per item, because a
                                        // single page can carry SavedCount past 20.
                                        if (ExportState.LimitEnabled && ExportState.SavedCount >= 20)
                                        {
                                            break;
                                        }
                                        var mapi = storage.ExtractMessage(msg);

                                        var include = false;
                                        // With date filtering on, an item is kept only if the
                                        // ToString() text of its ClientSubmitTime equals one of
                                        // the filter strings exactly, so the text depends on the
                                        // current culture's date format.
                                        if (!ExportState.UseDateFilter)
                                            include = true;
                                        else
                                            foreach (string m in ExportState.DateFilters)
                                                if (m == mapi.ClientSubmitTime.ToString()) include = true;

                                        var isValid = true;
                                        // When validation is on, an item outside the allowed range
                                        // is dropped even if it passed the date filter.
                                        if (ExportState.ValidateItems)
                                        {
                                            isValid = IsWithinDateRange(mapi);
                                            if (!isValid)
                                                include = false;
                                        }

                                        if (include)
                                        {
                                            string DeliveryTime = mapi.DeliveryTime.ToString();
                                            // The date part is the text before the first space of
                                            // the culture-formatted DeliveryTime. It is split on
                                            // '-', or on '/' or '.', and the name formats below
                                            // reorder those three pieces by position.
                                            string datePart = DeliveryTime.Substring(0, mapi.DeliveryTime.ToString().IndexOf(" "));
                                            // For example, "05/03/2024 10:00:00" gives
                                            // "05/03/2024" and the pieces "05", "03" and "2024". A
                                            // DeliveryTime string with no space or with fewer than
                                            // three pieces throws, and the outer catch skips the
                                            // item without counting it.
                                            string[] dates;
                                            if (datePart.Contains("-"))
                                                dates = datePart.Split(new char[] { '-' });
                                            else
                                                dates = datePart.Split(new char[] { '/', '.' });
                                            var subject = mapi.Subject.clean();
                                            var sender = mapi.SenderName;
                                            // An empty or unrecognised NameFormat leaves the file
                                            // name as the cleaned subject alone. The date, sender
                                            // and subject are joined with no separator between
                                            // them.
                                            if (ExportState.NameFormat != "")
                                                if (ExportState.NameFormat == "[Year-Month-Day] Subject")
                                                {
                                                    datePart = dates[0] + "-" + dates[1] + "-" + dates[2];
                                                    subject = datePart + subject;
                                                }
                                                else if (ExportState.NameFormat == "[Day-Month-Year] Subject")
                                                {
                                                    // Using the example pieces, this produces
                                                    // "2024-03-05" in front of the subject.
                                                    datePart = dates[2] + "-" + dates[1] + "-" + dates[0];
                                                    subject = datePart + subject;
                                                }
                                                else if (ExportState.NameFormat == "[Year-Month-Day] Sender Subject")
                                                {
                                                    datePart = dates[0] + "-" + dates[1] + "-" + dates[2];
                                                    subject = datePart + sender + subject;
                                                }
                                                else if (ExportState.NameFormat == "[Day-Month-Year] Sender Subject")
                                                {
                                                    datePart = dates[2] + "-" + dates[1] + "-" + dates[0];
                                                    subject = datePart + sender + subject;
                                                }
                                                else if (ExportState.NameFormat == "[Month-Day-Year] Sender Subject")
                                                {
                                                    datePart = dates[1] + "-" + dates[0] + "-" + dates[2];
                                                    subject = datePart + sender + subject;
                                                }
                                                else if (ExportState.NameFormat == "[Month-Day-Year] Subject")
                                                {
                                                    datePart = dates[1] + "-" + dates[0] + "-" + dates[2];
                                                    subject = datePart + subject;
                                                }
                                            // The whole composed name is stripped after
                                            // formatting, because the date pieces or the sender
                                            // can also contain invalid characters.
                                            subject = StripInvalidFileNameChars(subject);
                                            try
                                            {
                                                // An existing file is never overwritten; a numbered
                                                // copy name is used instead.
                                                if (!File.Exists(outputPath + folder + @"\" + subject + ".html"))
                                                    mapi.Save(outputPath + folder + @"\" + subject + ".html", SaveOptions.DefaultHtml);
                                                else
                                                {
                                                    // This takes the first free number counting up from
                                                    // 1; if "Hi.html" and "Hi(1).html" exist, the save
                                                    // goes to "Hi(2).html".
                                                    int copyNumber = 1;
                                                    while (true)
                                                    {
                                                        if (!File.Exists(outputPath + folder + @"\" + subject + "(" + copyNumber.ToString() + ").html"))
                                                            break;
                                                        copyNumber++;
                                                    }
                                                    mapi.Save(outputPath + folder + @"\" + subject + "(" + copyNumber.ToString() + ").html", SaveOptions.DefaultHtml);
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            // SavedCount is incremented even when the save above
                                            // failed and was silently caught.
                                            ExportState.SavedCount++;

                                        }
                                        // Every item that gets this far is counted, whether it was
                                        // saved or filtered out.
                                        ExportState.ProcessedCount++;
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            break;
                        }
                        // This descends only when the selected path contains this folder's path,
                        // so siblings that are off the selected branch are not walked.
                        if (selectedPath.Contains(folderInfo.RetrieveFullPath().Replace("\\", "/")) && folderInfo.HasSubFolders)
                            ExportMessageFolders(folderInfo.GetSubFolders(), selectedPath, outputPath, storage);
                    break;
                }
            }
        }


        /// <summary>
        /// Works like ExportMessageFolders, but each item is converted to a calendar entry and
        /// saved as an ICS file.
        /// </summary>
        public static void ExportCalendarFolders(FolderInfoCollection folders, string selectedPath, string outputPath, PersonalStorage storage)
        {
            foreach (var folderInfo in folders)
            {
                if (ExportState.IsCancelled)
                    break;
                switch (1) { default:
                        while (ExportState.IsPaused)
                            Application.DoEvents();

                        if (selectedPath == "\\" + folderInfo.RetrieveFullPath().Replace("\\", "/"))
                        {
                            // The whole selected path is used as the folder name here, with no
                            // prefix removed.
                            var folder = selectedPath;
                            if (ExportState.SanitizeNames)
                            {
                                try
                                {
                                    folder = folder.Replace(@"/", @"");
                                    folder = folder.Replace(@"\", @"");
                                    folder = folder.Replace(@"*", @"");
                                    folder = folder.Replace(@"?", @"");
                                    folder = folder.Replace(@"""", @"");
                                    folder = folder.Replace(@"<", @"");
                                    // If sanitizing empties the name, continue moves the foreach
                                    // on to the next folder, and no directory is created and
                                    // nothing is exported.
                                    if (folder.Length == 0)
                                        continue;
                                }
                                catch
                                { }
                            }
                            {
                                ExportState.FolderItemCount = 0;
                                ExportState.SavedCount = 0;
                                ExportState.CurrentFolderName = folderInfo.DisplayName;
                                System.IO.DirectoryInfo di3 = Directory.CreateDirectory(outputPath + folder);
                            }

                            {
                                int count = folderInfo.ContentCount;
                                ExportState.FolderItemCount = count;
                                var offset = 0;
                                // This uses the same 100-item paging, cancel check and 20-save
                                // limit as the message export.
                                while (!ExportState.IsCancelled && !(ExportState.LimitEnabled && ExportState.SavedCount >= 20) && offset < count)
                                {
                                    var mes = folderInfo.GetContents(offset, 100);
                                    offset += 100;
                                    foreach (var msg in mes)
                                    {
                                        try
                                        {
                                            if (ExportState.IsCancelled)
                                                break;
                                            while (ExportState.IsPaused)
                                                Application.DoEvents();
                                            if (ExportState.LimitEnabled && ExportState.SavedCount >= 20)
                                            {
                                                break;
                                            }
                                            var mapi = storage.ExtractMessage(msg);
                                            // An item that does not convert to a MapiCalendar
                                            // throws on the cast and is skipped by the catch below
                                            // without being counted.
                                            MapiCalendar apt = (MapiCalendar)mapi.ToMapiMessageItem();

                                            var include = false;
                                            // Filtering compares the appointment's StartDate text,
                                            // not its submit time, and no range validation is
                                            // applied here.
                                            if (!ExportState.UseDateFilter)
                                                include = true;
                                            else
                                                foreach (string m in ExportState.DateFilters)
                                                    if (m == apt.StartDate.ToString()) include = true;

                                            if (include)
                                            {
                                                // Calendar file names are always just the cleaned
                                                // and stripped subject, whatever NameFormat is set
                                                // to.
                                                var subject = StripInvalidFileNameChars(apt.Subject.clean());

                                                if (!File.Exists(outputPath + folder + @"\" + subject + ".ics"))
                                                    apt.Save(outputPath + folder.Replace(@"/", @"\") + @"\" + subject + ".ics", AppointmentSaveFormat.Ics);
                                                else
                                                {
                                                    // This uses the same first-free-number scheme as the
                                                    // HTML export, giving names such as
                                                    // "Meeting(1).ics".
                                                    int copyNumber = 1;
                                                    while (true)
                                                    {
                                                        if (!File.Exists(outputPath + folder + @"\" + subject + "(" + copyNumber.ToString() + ").ics"))
                                                            break;
                                                        copyNumber++;
                                                    }
                                                    apt.Save(outputPath + folder + @"\" + subject + "(" + copyNumber.ToString() + ").ics", AppointmentSaveFormat.Ics);
                                                }
                                                // Unlike the message export, a failed save here also
                                                // skips this increment and ProcessedCount, because
                                                // the exception goes to the outer catch.
                                                ExportState.SavedCount++;

                                            }
                                            ExportState.ProcessedCount++;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            break;
                        }
                        // As in the message export, only folders on the selected branch that have
                        // subfolders are recursed into.
                        if (selectedPath.Contains(folderInfo.RetrieveFullPath().Replace("\\", "/")))
                            if (folderInfo.HasSubFolders)
                                ExportCalendarFolders(folderInfo.GetSubFolders(), selectedPath, outputPath, storage);

                    break;
                }

            }
        }
    }
}
