/*
 * Finds, by walking a PST folder tree recursively, the one folder whose transformed full path
 * equals the selected path, and converts each qualifying message in it into an XPS document. Each
 * message is first saved as an HTML file in outputFolder. That file is opened in a hidden Word
 * instance, prefixed with a header of sender, delivery time, recipients and subject, and saved as
 * XPS under outputRoot plus a path derived from the selection. The HTML is then deleted. Pause,
 * cancel, filter, limit and naming settings come from static fields on ExportState, and the method
 * also writes its counters back there.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Imperial_Export;

namespace PstExport
{
    internal partial class PstFolderExporter
    {
        /// <summary>
        /// Recursive entry point. outputFolder only holds the intermediate HTML files, while the
        /// XPS files go under outputRoot. An empty folder collection does nothing, and recursion
        /// passes all arguments down unchanged except the subfolder collection.
        /// </summary>
        public static void ExportFoldersAsXps(FolderInfoCollection folders, string selectedPath, string outputRoot, PersonalStorage storage, string outputFolder)
        {
            // Both locals are declared once for the whole call and overwritten for every message
            // and every inline shape.
            string[] dateParts;
            Microsoft.Office.Interop.Word.InlineShape shape;

            foreach (FolderInfo current in folders)
            {
                FolderInfo folder = current;
                // Cancellation is checked per folder here, and again per batch and per message
                // inside the matched folder.
                if (ExportState.IsCancelled)
                {
                    break;
                }

                while (ExportState.IsPaused) Application.DoEvents();
                // A folder matches when selectedPath equals a table prefix plus its full path with
                // one separator string swapped for another. A matching folder is exported and then
                // skipped by the continue below, so its subfolders are not visited by this call.
                if (selectedPath == StringTable.GetString(1829) + folder.RetrieveFullPath().Replace(StringTable.GetString(159), StringTable.GetString(156)))
                {
                    // Per-folder counters are reset before paging starts, so readers of
                    // ExportState see progress for this folder only.
                    ExportState.FolderItemCount = 0;
                    ExportState.SavedCount = 0;
                    ExportState.CurrentFolderName = folder.DisplayName;
                    // The output subpath is selectedPath with one table string removed, and it is
                    // later appended directly to outputRoot.
                    string relativePath = selectedPath.Replace(StringTable.GetString(2077), "");
                    // When SanitizeNames is on, six table strings are stripped in order. Any
                    // exception is swallowed, leaving relativePath stripped only as far as it got.
                    if (ExportState.SanitizeNames)
                    {
                        try
                        {
                            relativePath = relativePath.Replace(StringTable.GetString(1844), "");
                            relativePath = relativePath.Replace(StringTable.GetString(1829), "");
                            relativePath = relativePath.Replace(StringTable.GetString(1861), "");
                            relativePath = relativePath.Replace(StringTable.GetString(1892), "");
                            relativePath = relativePath.Replace(StringTable.GetString(1921), "");
                            relativePath = relativePath.Replace(StringTable.GetString(1946), "");
                        }
                        catch
                        {
                        }
                    }
                    // CreateDirectory also creates any missing parent directories and does nothing
                    // if the directory already exists.
                    Directory.CreateDirectory(outputRoot + relativePath);
                    int itemCount = folder.ContentCount;
                    ExportState.FolderItemCount = itemCount;
                    int offset = 0;
                    // Items are paged in blocks of 100 until cancellation, until the offset passes
                    // ContentCount, or, when LimitEnabled is set, until 20 items have been saved.
                    // For example, 250 items give offsets 0, 100 and 200, so three batches are
                    // fetched.
                    while (!ExportState.IsCancelled && (!ExportState.LimitEnabled || ExportState.SavedCount < 20) && offset < itemCount)
                    {
                        // Each call returns at most 100 entries starting at offset, and the offset
                        // advances by the full block size whatever the batch actually holds.
                        var batch = folder.GetContents(offset, 100);
                        offset += 100;
                        foreach (MessageInfo info in batch)
                        {
                            MessageInfo messageInfo = info;
                            // Any exception while handling one message is swallowed and the loop
                            // moves on. ProcessedCount is then not incremented for that message,
                            // because the increment sits at the end of this try.
                            try
                            {
                                if (!ExportState.IsCancelled)
                                {
                                    while (ExportState.IsPaused) Application.DoEvents();
                                    // The cap is rechecked per message because it can be reached
                                    // in the middle of a batch. The break leaves only this
                                    // foreach, and the while condition then stops further paging.
                                    if (ExportState.LimitEnabled && ExportState.SavedCount >= 20)
                                    {
                                        break;
                                    }
                                    // The full MAPI message is loaded here because subject,
                                    // sender, times and recipients are all read from it below.
                                    MapiMessage message = storage.ExtractMessage(messageInfo);
                                    bool include = false;
                                    // With the date filter on, a message is included only when
                                    // some filter string exactly equals
                                    // ClientSubmitTime.ToString(), so the comparison depends on
                                    // the current culture's date format.
                                    if (!ExportState.UseDateFilter) include = true;
                                    else
                                    {
                                        foreach (string filterItem in ExportState.DateFilters)
                                        {
                                            string filterDate = filterItem;
                                            if (filterDate == message.ClientSubmitTime.ToString()) include = true;
                                        }
                                    }
                                    bool isValid = true;
                                    // Validation can only veto inclusion; a message rejected by
                                    // the date filter is never re-included here.
                                    if (ExportState.ValidateItems)
                                    {
                                        isValid = IsWithinDateRange(message);
                                        if (!isValid) include = false;
                                    }
                                    if (include)
                                    {
                                        // The base file name is the cleaned subject, and the date
                                        // and sender may be added to it below.
                                        string fileName = Imperial_Export.StringExtention.clean(message.Subject);
                                        // If an HTML file with this name already exists in
                                        // outputFolder, numbers are probed upward from 1 until a
                                        // probe path is free, and that number with its table
                                        // separator and ending is appended to the name.
                                        if (File.Exists(outputFolder + fileName + StringTable.GetString(1809)))
                                        {
                                            int suffix = 1;
                                            while (File.Exists(outputFolder + fileName + StringTable.GetString(2080) + suffix.ToString() + StringTable.GetString(2083)))
                                            {
                                                suffix++;
                                            }
                                            fileName = fileName + StringTable.GetString(2080) + suffix.ToString() + StringTable.GetString(2096);
                                        }
                                        // The HTML copy is the input that Word opens below, and it
                                        // is deleted after conversion.
                                        message.Save(outputFolder + fileName + StringTable.GetString(1809), Aspose.Email.SaveOptions.DefaultHtml);
                                        FileInfo htmlFile = new FileInfo(outputFolder + fileName + StringTable.GetString(1809));
                                        string deliveryText = message.DeliveryTime.ToString();
                                        DateTime deliveryTime = message.DeliveryTime;
                                        // The date text is the delivery time string up to the
                                        // first occurrence of a table string. If that string is
                                        // absent, IndexOf returns -1, Substring throws, and the
                                        // per-message catch drops the message.
                                        string datePart = deliveryText.Substring(0, deliveryTime.ToString().IndexOf(StringTable.GetString(2099)));
                                        string[] splitParts;
                                        // If the date text contains the 2102 table string it is
                                        // split on '-', otherwise on '/' and '.'. A date printed
                                        // as three fields therefore yields three parts in the
                                        // culture's order.
                                        if (datePart.Contains(StringTable.GetString(2102)))
                                            splitParts = datePart.Split(new char[] { '-' });
                                        else
                                            splitParts = datePart.Split(new char[] { '/', '.' });
                                        dateParts = splitParts;
                                        var sender = Imperial_Export.StringExtention.clean(message.SenderName);
                                        // Each NameFormat value reorders the three date parts,
                                        // joins them with the 2102 string, and places them
                                        // relative to sender and subject. A date with fewer than
                                        // three parts throws here and the message is dropped. A
                                        // format matching none of the branches leaves the name as
                                        // the subject alone.
                                        if (ExportState.NameFormat != StringTable.GetString(2105))
                                        {
                                            if (ExportState.NameFormat == StringTable.GetString(2120))
                                            {
                                                // Date parts in printed order are appended after the
                                                // subject, with no sender.
                                                datePart = dateParts[0] + StringTable.GetString(2102) + dateParts[1] + StringTable.GetString(2102) + dateParts[2];
                                                fileName += datePart;
                                            }
                                            else if (ExportState.NameFormat == StringTable.GetString(2181))
                                            {
                                                // The date parts are reversed and the name becomes
                                                // sender, then subject, then date.
                                                datePart = dateParts[2] + StringTable.GetString(2102) + dateParts[1] + StringTable.GetString(2102) + dateParts[0];
                                                fileName = sender + fileName + datePart;
                                            }
                                            else if (ExportState.NameFormat == StringTable.GetString(2256))
                                            {
                                                datePart = dateParts[0] + StringTable.GetString(2102) + dateParts[1] + StringTable.GetString(2102) + dateParts[2];
                                                // Date parts in printed order come first, then
                                                // sender, then subject.
                                                fileName = datePart + sender + fileName;
                                            }
                                            else if (ExportState.NameFormat == StringTable.GetString(2331))
                                            {
                                                datePart = dateParts[2] + StringTable.GetString(2102) + dateParts[1] + StringTable.GetString(2102) + dateParts[0];
                                                fileName = datePart + sender + fileName;
                                            }
                                            else if (ExportState.NameFormat == StringTable.GetString(2406))
                                            {
                                                // The first two date parts are swapped before being
                                                // placed ahead of sender and subject.
                                                datePart = dateParts[1] + StringTable.GetString(2102) + dateParts[0] + StringTable.GetString(2102) + dateParts[2];
                                                fileName = datePart + sender + fileName;
                                            }
                                            else if (ExportState.NameFormat == StringTable.GetString(2481))
                                            {
                                                datePart = dateParts[2] + StringTable.GetString(2102) + dateParts[1] + StringTable.GetString(2102) + dateParts[0];
                                                // The date parts are reversed and placed ahead of
                                                // the subject, with no sender.
                                                fileName = datePart + fileName;
                                            }
                                        }
                                        FileInfo outputFile = null;
                                        // The XPS path is outputRoot plus relativePath plus a
                                        // separator string plus the name. If that file exists,
                                        // numbered names are probed from 1 until one is free, so
                                        // existing files are never overwritten.
                                        if (!File.Exists(outputRoot + relativePath + StringTable.GetString(159) + fileName + StringTable.GetString(3104)))
                                        {
                                            outputFile = new FileInfo(outputRoot + relativePath + StringTable.GetString(159) + fileName + StringTable.GetString(3104));
                                        }
                                        else
                                        {
                                            int index = 1;
                                            while (File.Exists(outputRoot + relativePath + StringTable.GetString(159) + fileName + StringTable.GetString(2080) + index.ToString() + StringTable.GetString(3113)))
                                            {
                                                index++;
                                            }
                                            outputFile = new FileInfo(outputRoot + relativePath + StringTable.GetString(159) + fileName + StringTable.GetString(2080) + index.ToString() + StringTable.GetString(3113));
                                        }
                                        // A separate Word instance is started for every exported
                                        // message and quit on both the success and the failure
                                        // path.
                                        Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.Application();
                                        Microsoft.Office.Interop.Word.Document document = null;
                                        try
                                        {
                                            Microsoft.Office.Interop.Word.Documents documents = wordApp.Documents;
                                            object arg4 = Type.Missing;
                                            object arg3 = Type.Missing;
                                            object arg2 = Type.Missing;
                                            object arg1 = Type.Missing;
                                            // Word's interop methods take optional arguments as
                                            // ref object, so each one is passed as a ref to
                                            // Type.Missing.
                                            document = documents.Add(ref arg4, ref arg3, ref arg2, ref arg1);
                                            wordApp.Visible = false;
                                            // The blank document is closed before the HTML opens in
                                            // its place.
                                            document.Close(false, Type.Missing, Type.Missing);
                                            var openDocuments = wordApp.Documents;
                                            arg1 = htmlFile.FullName;
                                            arg2 = Type.Missing;
                                            arg3 = Type.Missing;
                                            arg4 = Type.Missing;
                                            object arg5 = Type.Missing;
                                            object arg6 = Type.Missing;
                                            object arg7 = Type.Missing;
                                            object arg8 = Type.Missing;
                                            object arg9 = Type.Missing;
                                            object arg10 = Type.Missing;
                                            object arg11 = Type.Missing;
                                            object arg12 = Type.Missing;
                                            object arg13 = Type.Missing;
                                            object arg14 = Type.Missing;
                                            object arg15 = Type.Missing;
                                            object arg16 = Type.Missing;
                                            // Only the file name is supplied, and the arg1 to arg4
                                            // locals are reused with their new values.
                                            document = openDocuments.Open(ref arg1, ref arg2, ref arg3, ref arg4, ref arg5, ref arg6, ref arg7, ref arg8, ref arg9, ref arg10, ref arg11, ref arg12, ref arg13, ref arg14, ref arg15, ref arg16);
                                            document.Activate();
                                            try
                                            {
                                                // Each linked picture is set to be saved with the
                                                // document and its link is broken, so the image is
                                                // embedded before the XPS is written. Failures on
                                                // single shapes, or while enumerating the shapes,
                                                // are ignored.
                                                foreach (Microsoft.Office.Interop.Word.InlineShape inlineShape in document.InlineShapes)
                                                {
                                                    shape = inlineShape;
                                                    if (shape.LinkFormat != null)
                                                    {
                                                        try
                                                        {
                                                            shape.LinkFormat.SavePictureWithDocument = true;
                                                            shape.LinkFormat.BreakLink();
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            Microsoft.Office.Interop.Word.Range range = document.Content;
                                            // The header is four label-and-value lines followed by
                                            // a blank line. string.Concat formats DeliveryTime
                                            // with the current culture.
                                            object[] args = new object[]
                                            {
                                                StringTable.GetString(2626),
                                                message.SenderEmailAddress,
                                                Environment.NewLine,
                                                StringTable.GetString(2639),
                                                message.DeliveryTime,
                                                Environment.NewLine,
                                                StringTable.GetString(2652),
                                                message.DisplayTo,
                                                Environment.NewLine,
                                                StringTable.GetString(2661),
                                                message.Subject,
                                                Environment.NewLine,
                                                Environment.NewLine
                                            };
                                            // InsertBefore puts the header ahead of the HTML body
                                            // content.
                                            range.InsertBefore(string.Concat(args));
                                            // Print layout view is set before saving.
                                            document.ActiveWindow.View.Type = Microsoft.Office.Interop.Word.WdViewType.wdPrintView;
                                            object obj = outputFile.FullName;
                                            object ref_wdFormatXPS = Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatXPS;
                                            object ref_nu = Type.Missing;
                                            object ref_nul = Type.Missing;
                                            object ref_nu7 = Type.Missing;
                                            object ref_null = Type.Missing;
                                            object ref_nul0 = Type.Missing;
                                            object ref_nu1 = Type.Missing;
                                            object ref_nu2 = Type.Missing;
                                            object ref_nu3 = Type.Missing;
                                            object ref_nu4 = Type.Missing;
                                            object ref_nu5 = Type.Missing;
                                            object ref_nu6 = Type.Missing;
                                            object ref_nu8 = Type.Missing;
                                            object ref_nu9 = Type.Missing;
                                            object ref_System = Type.Missing;
                                            // Saving in the XPS format writes the file at the path
                                            // resolved above, and every other option is left at
                                            // its default.
                                            document.SaveAs(ref obj,
                                                ref ref_wdFormatXPS, ref ref_nu,
                                                ref ref_nul, ref ref_nu7, ref ref_null,
                                                ref ref_nul0, ref ref_nu1, ref ref_nu2,
                                                ref ref_nu3, ref ref_nu4, ref ref_nu5,
                                                ref ref_nu6, ref ref_nu8, ref ref_nu9,
                                                ref ref_System
                                            );
                                            object ref_false = false;
                                            object ref_nu10 = Type.Missing;
                                            object ref_nu11 = Type.Missing;
                                            // The document is closed without saving, so the HTML
                                            // on disk is unchanged before it is deleted.
                                            document.Close(ref ref_false, ref ref_nu10, ref ref_nu11);
                                            object ref_nu12 = Type.Missing;
                                            object ref_nu13 = Type.Missing;
                                            object ref_nu14 = Type.Missing;
                                            wordApp.Quit(ref ref_nu12, ref ref_nu13, ref ref_nu14);
                                        }
                                        catch
                                        {
                                            // After any failure, the method tries to close the
                                            // document and quit Word. document is still null if
                                            // Add failed, and the inner catch absorbs that case.
                                            try
                                            {
                                                object ref_false = false;
                                                object ref_nu10 = Type.Missing;
                                                object ref_nu11 = Type.Missing;
                                                try { document.Close(ref ref_false, ref ref_nu10, ref ref_nu11); } catch { }
                                                object ref_nu15 = Type.Missing;
                                                object ref_nu16 = Type.Missing;
                                                object ref_nu17 = Type.Missing;
                                                wordApp.Quit(ref ref_nu15, ref ref_nu16, ref ref_nu17);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        // The HTML copy is deleted and the message is counted as
                                        // saved even when the Word steps failed, because the catch
                                        // above lets execution continue to these lines.
                                        htmlFile.Delete();
                                        // SavedCount is the value compared with the cap of 20 when
                                        // LimitEnabled is set.
                                        ExportState.SavedCount++;
                                    }
                                    // ProcessedCount counts every message reached here, whether or
                                    // not it was included.
                                    ExportState.ProcessedCount++;
                                }
                                else break;
                            }
                            catch
                            {
                            }
                        }
                    }
                    // The continue skips the recursion test below for the folder that was just
                    // exported.
                    continue;
                }
                // A folder that does not match is descended into when its transformed path occurs
                // anywhere within selectedPath. This is a substring test, not a prefix test, and
                // it applies only when the folder has subfolders.
                if (selectedPath.Contains(folder.RetrieveFullPath().Replace(StringTable.GetString(159), StringTable.GetString(156))))
                    if (folder.HasSubFolders)
                        ExportFoldersAsXps(folder.GetSubFolders(), selectedPath, outputRoot, storage, outputFolder);
            }
        }
    }
}
