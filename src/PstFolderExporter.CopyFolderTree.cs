/*
 * Copies the messages of one selected folder of a source personal storage into a target storage,
 * rebuilding the selected folder's path there. CopyFolderTree walks a folder collection, recursing
 * into subfolders whose path occurs in selectedPath until it reaches the folder whose path equals
 * it. For that folder it recreates each path segment under targetFolder, or from the storage root
 * when MergeIntoRoot is set, then pages through the messages, filters them and adds them. Shared
 * ExportState supplies the cancel, pause, filter and split settings and receives the progress
 * counters. When the output file grows past the split size, a new numbered file is started and the
 * path is rebuilt in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using Aspose.Email.Storage.Pst;
using Application = System.Windows.Forms.Application;

namespace PstExport
{
    internal partial class PstFolderExporter
    {
        /// <summary>
        /// Each call scans one collection, one level of selectedPath deeper than its caller.
        /// outputFileName, targetFolder and targetStorage are parameters, so reassigning them here
        /// never changes the caller's values.
        /// </summary>
        public static void CopyFolderTree(FolderInfoCollection folders, string selectedPath, FolderInfo targetFolder, PersonalStorage sourceStorage, PersonalStorage targetStorage, string outputDirectory, string outputFileName, string rootFolderName)
        {
            // The caller closes its own storage; a split file started here is closed here.
            PersonalStorage callerStorage = targetStorage;
            foreach (FolderInfo folder in folders)
            {
                // Cancel is checked before each folder and stops the scan of this collection.
                // While paused, the loop calls Application.DoEvents so the thread keeps handling
                // window messages until the flag clears.
                if (ExportState.IsCancelled) { break; }
                while (ExportState.IsPaused) Application.DoEvents();
                // A folder is copied only when its full path, with the "Root - " text removed and
                // a "/" put in front, equals selectedPath exactly.
                if (selectedPath == ("/" + folder.RetrieveFullPath().Replace("Root - ", "")))
                {
                    // Progress counters are kept per folder. They restart here, and
                    // FolderItemCount gets the real content count once the target path is ready.
                    ExportState.FolderItemCount = 0;
                    ExportState.SavedCount = 0;
                    ExportState.CurrentFolderName = folder.DisplayName;
                    // Empty elements, such as the one before the leading "/", name no folder:
                    // "/Inbox/Work" splits into "Inbox", "Work".
                    string[] pathParts = selectedPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    string part;
                    // Without MergeIntoRoot, the whole path is rebuilt beneath the targetFolder
                    // passed in, one segment per level.
                    if (!ExportState.MergeIntoRoot)
                    {
                        foreach (string rawPart in pathParts)
                        {
                            part = rawPart;
                            // With SanitizeNames off, segments are used exactly as split.
                            if (ExportState.SanitizeNames)
                            {
                                try
                                {
                                    // Replace strips these words anywhere in the segment, not only
                                    // whole names. "Deleted Items" becomes empty and is skipped,
                                    // while "Old Outbox" becomes "Old " and that level is created
                                    // under that name.
                                    part = part.Replace("Root - ", "");
                                    part = part.Replace("Deleted Items", "");
                                    part = part.Replace("Outbox", "");
                                    // Skips segments that are empty after stripping.
                                    if (part.Length == 0) { continue; }
                                }
                                catch { }
                            }
                            // An existing subfolder of that name is reused, so exports into one
                            // target share their common path. Otherwise Drafts, Inbox and Sent
                            // Items segments are created with a second argument of "Drafts",
                            // "Inbox" or "Sent".
                            FolderInfo existing = targetFolder.GetSubFolder(part);
                            if (existing != null) { targetFolder = existing; }
                            else if (part.Contains("Drafts")) { targetFolder = targetFolder.AddSubFolder(part, "Drafts"); }
                            else if (part.Contains("Inbox")) { targetFolder = targetFolder.AddSubFolder(part, "Inbox"); }
                            else if (part.Contains("Sent Items")) { targetFolder = targetFolder.AddSubFolder(part, "Sent"); }
                            else if (!part.Contains("Contacts"))
                            {
                                // A Contacts or Calendar segment that does not already exist is
                                // not created. targetFolder stays at its parent, so the items land
                                // one level up.
                                if (!part.Contains("Calendar")) { targetFolder = targetFolder.AddSubFolder(part); }
                            }
                        }
                    }
                    else
                    {
                        // parts is filled only when SanitizeNames is set. With it off, the loop
                        // below runs zero times and targetFolder stays as passed in.
                        List<string> parts = new List<string>();
                        if (ExportState.SanitizeNames)
                        {
                            try
                            {
                                int index = 0;
                                while (index < pathParts.Count())
                                {
                                    string item = pathParts[index];
                                    item = item.Replace("Root - ", "");
                                    item = item.Replace("Deleted Items", "");
                                    item = item.Replace("Outbox", "");
                                    // Segments emptied by the stripping are dropped, not added.
                                    if (item.Length > 0) parts.Add(item);
                                    index++;
                                }
                            }
                            catch { }
                        }
                        for (int j = 0; j < parts.Count; j++)
                        {
                            string partName = parts[j];
                            // The first segment is resolved directly under the storage root, and
                            // every later one under the folder before it.
                            if (j != 0)
                            {
                                // Later segments follow the same reuse-or-create rule as the
                                // unmerged path, except that Contacts is created too. A Calendar
                                // segment leaves targetFolder at its parent.
                                FolderInfo existing = targetFolder.GetSubFolder(partName);
                                if (existing != null) { targetFolder = existing; }
                                else if (partName.Contains("Drafts")) { targetFolder = targetFolder.AddSubFolder(partName, "Drafts"); }
                                else if (partName.Contains("Inbox")) { targetFolder = targetFolder.AddSubFolder(partName, "Inbox"); }
                                else if (partName.Contains("Sent Items")) { targetFolder = targetFolder.AddSubFolder(partName, "Sent"); }
                                else if (partName.Contains("Contacts")) { targetFolder = targetFolder.AddSubFolder(partName, "Contacts"); }
                                else if (!partName.Contains("Calendar")) { targetFolder = targetFolder.AddSubFolder(partName); }
                            }
                            else
                            {
                                // The first segment is looked up at the storage root rather than
                                // under the targetFolder passed in, which places the tree at the
                                // file's top level.
                                targetFolder = targetStorage.RootFolder.GetSubFolder(partName);
                                if (targetFolder == null)
                                {
                                    // When the first segment must be created, a Calendar segment
                                    // falls back to the root folder itself.
                                    if (partName.Contains("Drafts")) { targetFolder = targetStorage.RootFolder.AddSubFolder(partName, "Drafts"); }
                                    else if (partName.Contains("Inbox")) { targetFolder = targetStorage.RootFolder.AddSubFolder(partName, "Inbox"); }
                                    else if (partName.Contains("Sent Items")) { targetFolder = targetStorage.RootFolder.AddSubFolder(partName, "Sent"); }
                                    else if (partName.Contains("Contacts")) { targetFolder = targetStorage.RootFolder.AddSubFolder(partName, "Contacts"); }
                                    else if (!partName.Contains("Calendar")) { targetFolder = targetStorage.RootFolder.AddSubFolder(partName); }
                                    else { targetFolder = targetStorage.RootFolder; }
                                }
                            }
                        }
                    }
                    // The split check further down may replace targetStorage and targetFolder
                    // partway through this folder.
                    int total = folder.ContentCount;
                    ExportState.FolderItemCount = total;
                    // Messages are read in pages of 100 at increasing offsets. For 250 items,
                    // GetContents is called at 0, 100 and 200, and the last page holds 50.
                    for (int offset = 0; offset < total; )
                    {
                        // With LimitEnabled, copying stops once SavedCount reaches 20. SavedCount
                        // is reset for each matched folder, so the cap applies per selected
                        // folder.
                        if (ExportState.IsCancelled || (ExportState.LimitEnabled && ExportState.SavedCount >= 20)) { break; }
                        MessageInfoCollection messages = folder.GetContents(offset, 100);
                        offset += 100;
                        foreach (MessageInfo messageInfo in messages)
                        {
                            // Any exception from extracting, filtering or splitting falls into the
                            // empty catch below. That message is then skipped and not counted as
                            // processed.
                            try
                            {
                                if (!ExportState.IsCancelled)
                                {
                                    while (ExportState.IsPaused) Application.DoEvents();
                                    // This break leaves only the current page; the check at the
                                    // top of the paging loop then ends the folder.
                                    if (ExportState.LimitEnabled && ExportState.SavedCount >= 20) { break; }
                                    var message = sourceStorage.ExtractMessage(messageInfo);
                                    bool include = false;
                                    // With the date filter on, a message is included only when the
                                    // ToString() text of its ClientSubmitTime exactly equals one
                                    // of the DateFilters strings, format included.
                                    if (!ExportState.UseDateFilter) { include = true; }
                                    else
                                    {
                                        foreach (string date in ExportState.DateFilters)
                                        {
                                            if (date == message.ClientSubmitTime.ToString()) { include = true; }
                                        }
                                    }
                                    bool valid = true;
                                    // Validation can only exclude. A message failing
                                    // IsWithinDateRange is dropped even if the date filter
                                    // matched.
                                    if (ExportState.ValidateItems)
                                    {
                                        valid = IsWithinDateRange(message);
                                        if (!valid) include = false;
                                    }
                                    if (include)
                                    {
                                        // The size check runs before every included message and
                                        // reads the current output file's length from disk.
                                        if (ExportState.SplitBySize)
                                        {
                                            // SplitSize is text such as "500MB" or "2GB". The unit
                                            // is removed and the number scaled, giving 524,288,000
                                            // or 2,147,483,648 bytes. With neither unit,
                                            // limitBytes stays 0 and any file length reaches it.
                                            double limitBytes = 0;
                                            FileInfo outputFile = new FileInfo(outputDirectory + outputFileName + ".pst");
                                            if (ExportState.SplitSize.Contains("MB"))
                                            {
                                                limitBytes = Convert.ToDouble(ExportState.SplitSize.Replace("MB", "")) * 1024 * 1024;
                                            }
                                            else if (ExportState.SplitSize.Contains("GB"))
                                            {
                                                limitBytes = Convert.ToDouble(ExportState.SplitSize.Replace("GB", "")) * 1024 * 1024 * 1024;
                                            }
                                            if (Convert.ToDouble(outputFile.Length) >= limitBytes)
                                            {
                                                // The name is cut at its first "(" before the
                                                // counter is added, so "Mail(3)" with
                                                // DatabaseCounter 4 becomes "Mail(4)", not
                                                // "Mail(3)(4)". The counter then advances for the
                                                // next split.
                                                outputFileName = outputFileName.Split('(')[0];
                                                outputFileName = outputFileName + "(" + DatabaseCounter + ")";
                                                DatabaseCounter = DatabaseCounter + 1;
                                                // The new storage and name are local to this call.
                                                // Later items, sibling folders and recursive calls
                                                // made from here use the new file; the caller keeps
                                                // its own. A split file this call started before is
                                                // closed first.
                                                if (targetStorage != callerStorage) targetStorage.Dispose();
                                                // The folder path must be rebuilt in the new file,
                                                // because targetFolder still belongs to the old
                                                // storage.
                                                targetStorage = PersonalStorage.Create(outputDirectory + outputFileName + ".pst", FileFormatVersion.Unicode);
                                                // The rebuild uses the raw, unsanitized segments and
                                                // passes a class only for Drafts and Inbox, so
                                                // Contacts and Calendar segments become plain
                                                // folders here.
                                                if (!ExportState.MergeIntoRoot)
                                                {
                                                    // The unmerged rebuild starts from a top folder
                                                    // named rootFolderName, which is created if missing.
                                                    targetFolder = targetStorage.RootFolder.GetSubFolder(rootFolderName);
                                                    if (targetFolder == null) { targetFolder = targetStorage.RootFolder.AddSubFolder(rootFolderName); }
                                                    foreach (string segment in pathParts)
                                                    {
                                                        var existing = targetFolder.GetSubFolder(segment);
                                                        if (existing != null) { targetFolder = existing; }
                                                        else if (segment.Contains("Drafts")) { targetFolder = targetFolder.AddSubFolder(segment, "Drafts"); }
                                                        else if (segment.Contains("Inbox")) { targetFolder = targetFolder.AddSubFolder(segment, "Inbox"); }
                                                        else { targetFolder = targetFolder.AddSubFolder(segment); }
                                                    }
                                                }
                                                else
                                                {
                                                    foreach (string segment in pathParts)
                                                    {
                                                        // Segments are compared by text, so any later
                                                        // segment equal to the first is also resolved at the
                                                        // storage root.
                                                        if (segment != pathParts[0])
                                                        {
                                                            var existing = targetFolder.GetSubFolder(segment);
                                                            if (existing != null) { targetFolder = existing; }
                                                            else if (segment.Contains("Drafts")) { targetFolder = targetFolder.AddSubFolder(segment, "Drafts"); }
                                                            else if (segment.Contains("Inbox")) { targetFolder = targetFolder.AddSubFolder(segment, "Inbox"); }
                                                            else { targetFolder = targetFolder.AddSubFolder(segment); }
                                                        }
                                                        else
                                                        {
                                                            targetFolder = targetStorage.RootFolder.GetSubFolder(segment);
                                                            if (targetFolder == null)
                                                            {
                                                                if (segment.Contains("Drafts")) { targetFolder = targetStorage.RootFolder.AddSubFolder(segment, "Drafts"); }
                                                                else if (segment.Contains("Inbox")) { targetFolder = targetStorage.RootFolder.AddSubFolder(segment, "Inbox"); }
                                                                else { targetFolder = targetStorage.RootFolder.AddSubFolder(segment); }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // A failed AddMessage is ignored, and SavedCount is still
                                        // incremented after it.
                                        try { targetFolder.AddMessage(message); } catch { }
                                        ExportState.SavedCount++;
                                    }
                                    // ProcessedCount counts every extracted message, included or
                                    // not, and is not reset in this method.
                                    ExportState.ProcessedCount++;
                                }
                                else { break; }
                            }
                            catch { }
                        }
                    }
                    // continue skips the descent check, so the matched folder's own subfolders are
                    // not visited.
                    continue;
                }
                // Any other folder is descended into only when selectedPath contains its stripped
                // path. This is a plain substring test, so it covers ancestors and also any folder
                // whose path text merely occurs inside selectedPath.
                if (selectedPath.Contains(folder.RetrieveFullPath().Replace("Root - ", "")) && folder.HasSubFolders)
                {
                    FolderInfoCollection subFolders = folder.GetSubFolders();
                    // The recursive call receives this call's current targetStorage as its caller
                    // storage, so it never disposes that file, and any split it makes stays inside
                    // that call.
                    CopyFolderTree(subFolders, selectedPath, targetFolder, sourceStorage, targetStorage, outputDirectory, outputFileName, rootFolderName);
                }
            }
            // Only a split file that this call created is disposed here; the storage passed in is
            // left for the caller to close.
            if (targetStorage != callerStorage) targetStorage.Dispose();
        }
    }
}
