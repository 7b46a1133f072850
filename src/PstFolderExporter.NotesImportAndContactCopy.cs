/*
 * Walks a PST folder tree to find the folder whose path matches a selected path, then either
 * imports that folder's messages into a Notes database as memo documents or copies its contacts
 * into a second PST. Both methods descend only through folders whose path appears inside the
 * selected path, and they process a folder only on an exact match. They share ExportState: they
 * read its cancel, pause, limit, filter and naming flags, and they write the per-folder counters
 * and the running ProcessedCount. Items are fetched in pages of 100. Each imported message goes
 * through a temporary HTML file and saved attachment files, and these are deleted once the Notes
 * document has been saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using System.Windows.Forms;
using System.IO.Compression;

using Domino;

using System.Security.Cryptography;

using Imperial_Export;

namespace PstExport
{
    internal partial class PstFolderExporter
    {
        /// <summary>
        /// Recurses with the same arguments into the subfolders of any folder whose slash-converted
        /// path is a substring of selectedPath, and imports only a folder that matches exactly. For
        /// example, a folder whose full path converts to "Inbox/Sub" matches the selected path
        /// "-SVR-\Inbox/Sub". The database and databaseName parameters can be reassigned when a
        /// split happens. Those reassignments stay local to this call and to the recursive calls it
        /// makes after them, and they never reach the caller.
        /// </summary>
        public static void ImportFoldersToNotes(FolderInfoCollection folders, string selectedPath, string databaseDirectory, PersonalStorage pst, NotesSession session, NotesDatabase database, string outputFolder, NotesDatabase templateDatabase, string databaseName)
        {
            foreach (FolderInfo folder in folders)
            {
                // Cancellation stops the remaining sibling folders. The pause loop after it keeps
                // pumping window messages so that the UI can still clear IsPaused.
                if (ExportState.IsCancelled == true) { break; }
                
                while (ExportState.IsPaused) Application.DoEvents();

                // An exact match is required to import a folder. A partial match only leads to the
                // recursive descent in the else branch.
                if (selectedPath == "-SVR-\\" + folder.RetrieveFullPath().Replace("\\", "/"))
                {
                    string folderPath = selectedPath;
                    try
                    {
                        // Strips the server marker, the backslashes and a few reserved characters,
                        // so "-SVR-\Inbox/Sub" becomes "Inbox/Sub". If nothing is left, the
                        // continue skips this folder entirely.
                        if (ExportState.SanitizeNames == true)
                        {
                            try
                            {
                                 folderPath = folderPath.Replace("-SVR-\\", "");
                                 folderPath = folderPath.Replace("\\", "");
                                 folderPath = folderPath.Replace("//", "");
                                 folderPath = folderPath.Replace(":", "");
                                 folderPath = folderPath.Replace("*", "");
                                 folderPath = folderPath.Replace("?", "");
                                 if (folderPath.Length == 0) { continue; }
                            }
                            catch { }
                        }
                        

                        // Counters are reset per folder, so SavedCount and the 20-item limit apply
                        // to each folder separately rather than to the whole run.
                        ExportState.FolderItemCount = 0;
                        ExportState.SavedCount = 0;
                        ExportState.CurrentFolderName = folder.DisplayName;

                        NotesMIMEEntity mimeEntity = null;
                        NotesStream stream = null;
                        int itemCount = folder.ContentCount;
                        ExportState.FolderItemCount = itemCount;
                        int offset = 0;
                        // Pages through the folder by offset. With 250 items, the pages start at
                        // 0, 100 and 200, and the loop stops once offset reaches 300. The loop
                        // also stops on cancel, or once 20 items have been saved when LimitEnabled
                        // is on.
                        while (true)
                        {
                            if (ExportState.IsCancelled == true || ((ExportState.LimitEnabled == true) && (ExportState.SavedCount >= 20))) { break; }
                            if (offset >= itemCount) { break; }
                            Aspose.Email.Storage.Pst.MessageInfoCollection messages = folder.GetContents(offset, 100);
                            offset += 100;
                            foreach (MessageInfo messageInfo in messages)
                            {
                                try
                                {
                                    if (ExportState.IsCancelled == false)
                                    {
                                        while (ExportState.IsPaused) Application.DoEvents();
                                        // This break leaves only the current page. The enclosing
                                        // while loop then sees the same limit and stops paging.
                                        if ((ExportState.LimitEnabled == true) && (ExportState.SavedCount >= 20)) { break; }

                                        MapiMessage message = pst.ExtractMessage(messageInfo);

                                        bool include = false;

                                        // With the date filter on, a message is included only if
                                        // the default ToString text of its ClientSubmitTime equals
                                        // one of the filter strings exactly, so the comparison
                                        // depends on the current culture's date format.
                                        if (ExportState.UseDateFilter == false)
                                            include = true;
                                        else
                                            foreach (string date in ExportState.DateFilters) if (date == message.ClientSubmitTime.ToString()) include = true;
                                        bool isValid = true;
                                        // IsWithinDateRange can only exclude a message here. It
                                        // never includes one that the date filter has already
                                        // rejected.
                                        if (ExportState.ValidateItems == true)
                                        {
                                            isValid = IsWithinDateRange(message);
                                            if (isValid == false)
                                                include = false;
                                        }
                                        if (include == true)
                                        {
                                            // The size limit is parsed from a string with an Mb or
                                            // Gb suffix. For example, "500Mb" gives 524,288,000
                                            // bytes and "2Gb" gives 2,147,483,648 bytes. The
                                            // current database file's length is compared against
                                            // that limit before each included message.
                                            if (ExportState.SplitDatabase)
                                            {
                                                double maxSize = 0;
                                                System.IO.FileInfo databaseFile = new System.IO.FileInfo(databaseDirectory + "\\" + databaseName + ".nsf");

                                                if (ExportState.MaxDatabaseSize.Contains("Mb")) maxSize = (Convert.ToDouble((ExportState.MaxDatabaseSize.Replace("Mb", "")))) * 1024 * 1024;
                                                else if (ExportState.MaxDatabaseSize.Contains("Gb")) maxSize = (Convert.ToDouble((ExportState.MaxDatabaseSize.Replace("Gb", "")))) * 1024 * 1024 * 1024;

                                                if (Convert.ToDouble(databaseFile.Length) >= maxSize)
                                                {
                                                    // Creates the next database from the template, gives
                                                    // one ACL entry reader access, and reopens the new
                                                    // file through the directory. databaseName then
                                                    // takes the counter suffix, so later size checks
                                                    // look at the new file. For example, "Mail" with
                                                    // counter 1 becomes "Mail1.nsf", and the next split
                                                    // then appends 2 to make "Mail12.nsf".
                                                    NotesDbDirectory directory = session.GetDbDirectory("");
                                                    database = templateDatabase.CreateFromTemplate("", databaseDirectory + "\\" + databaseName + DatabaseCounter + ".nsf", true, 0);
                                                    database.Title = "Imperial Traveler Message";
                                                    database.GrantAccess("CN=Jane Sample/O=Sample Organization", ACLLEVEL.ACLLEVEL_READER);

                                                    database = directory.OpenDatabase(databaseDirectory + "\\" + databaseName + DatabaseCounter + ".nsf", true);
                                                    databaseName = databaseName + DatabaseCounter;
                                                    DatabaseCounter++;
                                                }
                                            }

                                            // Picks a unique name for the temporary HTML file. If
                                            // "Report.html" exists, it tries "Report(1).html",
                                            // then "Report(2).html" and so on, and takes the first
                                            // one that is free.
                                            string fileName = message.Subject.clean();

                                            if (System.IO.File.Exists(outputFolder + fileName + ".html") == true)
                                            {
                                                for (int index = 1; ; index++)
                                                {
                                                    if (System.IO.File.Exists(outputFolder + fileName + "(" + index.ToString() + ")" + ".html") == false)
                                                    { fileName = fileName + "(" + index.ToString() + ")"; break; }
                                                }
                                            }

                                            try
                                            {
                                                // Writes the message to disk as HTML so that it can
                                                // be streamed into the document's MIME body. The
                                                // subject, recipients and sender are added as MIME
                                                // headers, and the delivery time goes into the Date
                                                // item.
                                                message.Save(outputFolder + fileName + ".html", Aspose.Email.SaveOptions.DefaultHtml);
                                                String subject = message.Subject.clean();

                                                stream = session.CreateStream();

                                                NotesDocument document = database.CreateDocument();
                                                NotesItem formItem = document.ReplaceItemValue("Form", "Memo");

                                                mimeEntity = document.CreateMIMEEntity("Body");
                                                bool subjectSet = mimeEntity.CreateHeader(("Subject")).SetHeaderVal(subject);
                                                NotesMIMEHeader header = mimeEntity.CreateHeader(("Sent_To"));
                                                bool sentToSet = header.SetHeaderVal(message.DisplayTo);

                                                header = mimeEntity.CreateHeader(("Sent_From"));
                                                header.SetHeaderVal(message.SenderEmailAddress.ToString());

                                                NotesItem dateItem = document.ReplaceItemValue("Date", message.DeliveryTime);

                                                // Uses the saved HTML file as the Body content,
                                                // declared as ISO-8859-1. ConvertMime is set on the
                                                // session, so it affects the whole session and not
                                                // just this document.
                                                bool streamOpened = stream.Open(outputFolder + fileName + ".html", "");
                                                mimeEntity.SetContentFromText(stream, "text/html;charset=ISO-8859-1", 0);
                                                session.ConvertMime = true;
                                                // Only attachments whose LongFileName contains a dot
                                                // are saved, to an Attachments subfolder with '*'
                                                // removed from the name, and then embedded in the
                                                // rich text Body. The same stripped path is used
                                                // both to save and to embed, so the two calls must
                                                // stay in step.
                                                NotesRichTextItem body = document.CreateRichTextItem("Body");
                                                Aspose.Email.Mapi.MapiAttachmentCollection attachments = pst.ExtractAttachments(messageInfo);
                                                if (attachments.Count != 0)
                                                {
                                                    foreach (MapiAttachment item in attachments)
                                                    {
                                                        MapiAttachment attachment = item;

                                                        if (string.IsNullOrEmpty(attachment.LongFileName) == false)

                                                            if (attachment.LongFileName.Contains(".") == true)
                                                            {
                                                                System.IO.Directory.CreateDirectory(outputFolder + "Attachments");

                                                                attachment.Save(outputFolder + "Attachments" + "\\" + attachment.LongFileName.Replace(@"*", ""));

                                                                NotesEmbeddedObject embedded = body.EmbedObject(EMBED_TYPE.EMBED_ATTACHMENT, "", outputFolder + "Attachments" + "\\" + attachment.LongFileName.Replace(@"*", ""), "Body");

                                                            }
                                                    }
                                                }

                                                // The folder path is converted to backslash
                                                // separators because Notes uses backslashes to nest
                                                // folders, so "Inbox/Sub" files the document under
                                                // Sub inside Inbox.
                                                bool saved = document.Save(true, true, false);


                                                document.PutInFolder(folderPath.Replace("/", "\\"), true);
                                                
                                                // The stream must be closed before the HTML file it
                                                // reads can be deleted. Every file left in the
                                                // Attachments folder is then removed, ready for the
                                                // next message.
                                                stream.Close();
                                                System.IO.File.Delete(outputFolder + fileName + ".html");
                                                foreach (string file in System.IO.Directory.GetFiles(outputFolder + "Attachments")) System.IO.File.Delete(file);
                                            }
                                            catch { }

                                            // This increments for every included message, even
                                            // when the import above threw and its exception was
                                            // swallowed, so a failed item still counts towards the
                                            // limit.
                                            ExportState.SavedCount++;
                                        }

                                        // Counts every message examined while the export was not
                                        // cancelled, whether or not the filters included it.
                                        ExportState.ProcessedCount++;
                                    }

                                    else break;
                                }
                                catch { }
                            }//end foreach
                        }
                    }
                    catch
                    { continue; }


                }//end if

                else if (selectedPath.Contains(folder.RetrieveFullPath().Replace("\\", "/")))

                    if (folder.HasSubFolders) { ImportFoldersToNotes(folder.GetSubFolders(), selectedPath, databaseDirectory, pst, session, database, outputFolder, templateDatabase, databaseName); }


            }//end recurrence loop
        }

        /// <summary>
        /// Uses the same traversal and exact-match rule as the message import, but copies each
        /// contact item from sourcePst into a matching folder path rebuilt inside targetPst.
        /// databaseDirectory is only passed on down the recursion.
        /// </summary>
        public static void CopyContactFolders(FolderInfoCollection folders, string selectedPath, string databaseDirectory, PersonalStorage sourcePst, PersonalStorage targetPst)
        {
            foreach (FolderInfo folder in folders)
            {

                if (ExportState.IsCancelled == true) { break; }

                while (ExportState.IsPaused) Application.DoEvents();

                // Only an exact path match is copied. Partial matches recurse into subfolders
                // through the trailing else-if branch.
                if (selectedPath == "-SVR-\\" + folder.RetrieveFullPath().Replace("\\", "/"))
                {

                    string folderPath = selectedPath;
                    // Uses the same sanitizing as the import. An empty result skips the folder.
                    if (ExportState.SanitizeNames == true)
                    {
                        try
                        {
                            folderPath = folderPath.Replace("-SVR-\\", "");
                            folderPath = folderPath.Replace("\\", "");
                            folderPath = folderPath.Replace("//", "");
                            folderPath = folderPath.Replace(":", "");
                            folderPath = folderPath.Replace("*", "");
                            folderPath = folderPath.Replace("?", "");
                            if (folderPath.Length == 0) { continue; }
                        }
                        catch { }
                    }

                    // Resets the per-folder counters so that the 20-item limit and the progress
                    // figures restart for this folder.
                    ExportState.FolderItemCount = 0;
                    ExportState.SavedCount = 0;
                    ExportState.CurrentFolderName = folder.DisplayName;

                    int itemCount = folder.ContentCount;
                    ExportState.FolderItemCount = itemCount;
                    int offset = 0;

                    // The folder's path without the server marker, which SanitizeNames may have
                    // removed already.
                    string relativePath = folderPath.Replace("-SVR-\\", "");

                    // Resolves or creates the destination folder in targetPst before any items are
                    // read, so every item on every page goes to the same folder.
                    FolderInfo targetFolder = null;

                    // For a nested path such as "Clients/Europe/Paris", the first part is found or
                    // added under the root. Each later part is looked up under the folder before
                    // it and added if it is missing. When the last part is new, it is created as a
                    // Contacts-typed folder, while new intermediate parts are created as plain
                    // folders.
                    if (relativePath.Contains("/"))
                    {
                        FolderInfo subFolder = null;
                        string[] parts = relativePath.Split('/');

                        foreach (string part in parts)
                        if (part != parts[0])
                        {
                            subFolder = targetFolder.GetSubFolder(part);

                            if (subFolder != null)
                                targetFolder = subFolder;

                            else
                                targetFolder = (part != parts[parts.Length - 1]) ? targetFolder.AddSubFolder(part) : targetFolder.AddSubFolder(part, Aspose.Email.Storage.Pst.StandardIpmFolder.Contacts);
                        }

                        else
                            targetFolder = targetPst.RootFolder.GetSubFolder(part) ?? targetPst.RootFolder.AddSubFolder(part);
                    }

                    else if (relativePath == "Contacts")
                    {
                        // A top-level folder named exactly "Contacts" is created as the predefined
                        // contacts folder. If that call throws, the existing root subfolder of
                        // that name is used instead.
                        try
                        {
                            targetFolder = targetPst.CreatePredefinedFolder("Contacts", Aspose.Email.Storage.Pst.StandardIpmFolder.Contacts);
                        }
                        catch
                        {
                            targetFolder = targetPst.RootFolder.GetSubFolder(relativePath);
                        }
                    }

                    else
                    {
                        // Any other single-level name is added as a Contacts-typed folder under
                        // the root. If adding throws, the existing subfolder of that name is
                        // looked up instead.
                        try
                        {
                            targetFolder = targetPst.RootFolder.AddSubFolder(relativePath, Aspose.Email.Storage.Pst.StandardIpmFolder.Contacts);
                        }
                        catch
                        {
                            targetFolder = targetPst.RootFolder.GetSubFolder(relativePath);
                        }
                    }

                    // Uses the same 100-item paging and per-folder limit as the message import,
                    // with the end-of-folder check folded into a single condition.
                    while (true)
                    {
                        if (ExportState.IsCancelled == true || ((ExportState.LimitEnabled == true) && (ExportState.SavedCount >= 20)) || offset >= itemCount) { break; }

                        Aspose.Email.Storage.Pst.MessageInfoCollection messages = folder.GetContents(offset, 100);
                        offset += 100;
                        foreach (MessageInfo messageInfo in messages)
                        {
                            try
                            {
                                if (ExportState.IsCancelled == false)
                                {
                                    while (ExportState.IsPaused) Application.DoEvents();
                                    if ((ExportState.LimitEnabled == true) && (ExportState.SavedCount >= 20)) { break; }


                                    // The cast throws for any item that is not a contact. The
                                    // per-item catch then skips that item before ProcessedCount is
                                    // incremented.
                                    MapiContact contact = (MapiContact)sourcePst.ExtractMessage(messageInfo).ToMapiMessageItem();
                                    bool include = false;

                                    // With the filter on, the DateFilters entries are compared
                                    // against the contact's display name rather than against a
                                    // date.
                                    if (ExportState.UseDateFilter == false)
                                        include = true;
                                    else
                                        foreach (string name in ExportState.DateFilters) if (name == contact.NameInfo.DisplayName) include = true;



                                    if (include == true)
                                    {
                                        // A failed copy is swallowed, but the contact is still
                                        // counted in SavedCount and so still counts towards the
                                        // limit.
                                        try
                                        {
                                            targetFolder.AddMapiMessageItem(contact);
                                        }
                                        catch { }
                                        ExportState.SavedCount++;
                                    }

                                    ExportState.ProcessedCount++;
                                }
                                else break;
                            }
                            catch { }
                        }

                    }


                }//end if

                else if (selectedPath.Contains(folder.RetrieveFullPath().Replace("\\", "/"))) if (folder.HasSubFolders) { CopyContactFolders(folder.GetSubFolders(), selectedPath, databaseDirectory, sourcePst, targetPst); }

            }//end recurrence loop
        }
    }
}
