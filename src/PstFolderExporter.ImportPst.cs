/*
 * Imports Outlook PST stores either into Notes databases or into an Exchange mailbox, using the
 * shared ExportState settings. Each method resets ProcessedCount and then takes one of two paths.
 * Without UseDateFilter it walks the DateFilters list, where an entry containing separator 159
 * names a PST file that becomes the current store, and any other entry is a folder path imported
 * from the store opened most recently. For that reason a file entry has to come before its folder
 * entries. With UseDateFilter it splits SingleSource into one file and one folder, then both
 * methods record SavedCount, show a message and set IsCompleted.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Aspose.Email.Storage.Pst;
using Domino;
using Aspose.Email.Clients.Exchange;


namespace PstExport
{
    partial class PstFolderExporter
    {
        /// <summary>
        /// Notes target: finds a usable template first, makes new databases from it, and passes
        /// each database with its store to ImportFoldersToNotes.
        /// </summary>
        public static void ImportPstToNotes()
        {

            // dt is taken once so that the folder check, the creation and databaseFolder all use
            // the same timestamp; the later reassignments affect only database names.
            DateTime dt = DateTime.Now;
            string databaseFolder = null;
            // The processed counter is reset so counts from an earlier run do not carry over.
            ExportState.ProcessedCount = 0;
            // Each run writes into a subfolder of WorkingFolder named from the current time in
            // format 181, read once. databaseFolder below rebuilds the same name with the trailing
            // separator 159, so the databases are made in the folder created here.
            if (!Directory.Exists(ExportState.WorkingFolder + StringTable.GetString(162) + dt.ToString(StringTable.GetString(181))))
            {
                string rootPath;
                rootPath = ExportState.WorkingFolder;

                Directory.CreateDirectory(rootPath + StringTable.GetString(162) + dt.ToString(StringTable.GetString(181)) + StringTable.GetString(159));
            }
            string basePath = ExportState.WorkingFolder;

            databaseFolder = basePath + StringTable.GetString(162) + dt.ToString(StringTable.GetString(181)) + StringTable.GetString(159);
            // outputPath keeps the run folder so it can be opened in a new process once the import
            // finishes.
            string outputPath = databaseFolder;
            // If the output folder already exists, only its files are deleted and subfolders stay.
            // Otherwise it is created. Either way OutputFolder gains the 422 suffix.
            if (Directory.Exists(OutputFolder + StringTable.GetString(407)))
            {
                var files = Directory.GetFiles(OutputFolder + StringTable.GetString(422));
                foreach (var file in files)
                {
                    File.Delete(file);
                }
                // OutputFolder is appended to rather than rebuilt, so each call adds the 422
                // suffix to whatever value the previous call left.
                OutputFolder += StringTable.GetString(422);
            }
            else
            {

                Directory.CreateDirectory(OutputFolder + StringTable.GetString(407));
                OutputFolder += StringTable.GetString(422);
            }
            string databaseName = null;
            var session = new NotesSession();
            // The session must be initialized before the database directory or any database can be
            // used.
            session.Initialize("");
            NotesDbDirectory dir = null;
            NotesDatabase db = null;
            NotesDatabase db2 = null;
            // The same directory object opens the template and later reopens every database
            // created in this run.
            dir = session.GetDbDirectory("");

            try
            {

                // Candidate templates are tried in a fixed order (549, 568, 589, 608, 627, 648,
                // 667, 686, 707), and the first one that opens becomes db2, the template for every
                // database made below.
                db2 = dir.OpenDatabase(StringTable.GetString(549), true);
            }
            catch
            {
                try
                {
                    db2 = dir.OpenDatabase(StringTable.GetString(568), true);
                }
                catch
                {
                    try
                    {

                        db2 = dir.OpenDatabase(StringTable.GetString(589), true);
                    }
                    catch
                    {
                        try
                        {

                            db2 = dir.OpenDatabase(StringTable.GetString(608), true);
                        }
                        catch
                        {
                            try
                            {

                                db2 = dir.OpenDatabase(StringTable.GetString(627), true);
                            }
                            catch
                            {
                                try
                                {

                                    db2 = dir.OpenDatabase(StringTable.GetString(648), true);
                                }
                                catch
                                {
                                    try
                                    {

                                        db2 = dir.OpenDatabase(StringTable.GetString(667), true);
                                    }
                                    catch
                                    {
                                        try
                                        {

                                            db2 = dir.OpenDatabase(StringTable.GetString(686), true);
                                        }
                                        catch
                                        {
                                            try
                                            {

                                                db2 = dir.OpenDatabase(StringTable.GetString(707), true);
                                            }
                                            catch
                                            {

                                                // This is reached only when no candidate template
                                                // could be opened: no database can be made, so the
                                                // import stops here.
                                                var result = MessageBox.Show(StringTable.GetString(726), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                return;
                                            }

                                        }
                                    }

                                }

                            }

                        }
                    }
                }
            }


            // List mode: every DateFilters entry is either a PST file or a folder inside the most
            // recently opened file.
            if (!ExportState.UseDateFilter)
                {
                // ps holds the current store and stays null until the first file entry is reached.
                PersonalStorage ps = null;
                // Without UseSourceName, one database named from 835 plus the time in format 864
                // is created before the loop, and every file in the list feeds into it.
                if (!ExportState.UseSourceName)
                {

                    dt = DateTime.Now;
                    databaseName = StringTable.GetString(835) + dt.ToString(StringTable.GetString(864));



                    // The database is created in databaseFolder with the 903 suffix, titled 912,
                    // and entry 929 is given Reader access before the handle is replaced.
                    db = db2.CreateFromTemplate("", databaseFolder + databaseName + StringTable.GetString(903), true, 0);
                    db.Title = StringTable.GetString(912);
                    db.GrantAccess(StringTable.GetString(929), ACLLEVEL.ACLLEVEL_READER);

                    // The new database is reopened by its path, and that handle is the one passed
                    // on to ImportFoldersToNotes.
                    db = dir.OpenDatabase(databaseFolder + databaseName + StringTable.GetString(903), true);

                }

                // Cancellation is checked before each entry. While paused, the loop keeps pumping
                // UI messages so the form stays responsive and Resume or Cancel can still be
                // clicked.
                foreach (string s in ExportState.DateFilters)
                {
                    if (ExportState.IsCancelled)
                    {
                        break;
                    }
                    while (ExportState.IsPaused)
                        Application.DoEvents();

                    // An entry without separator 159 is a folder path inside the current store.
                    if (!s.Contains(StringTable.GetString(159)))
                    {



                        // The root's subfolders are read again for every folder entry, always from
                        // the store opened most recently.
                        Aspose.Email.Storage.Pst.FolderInfoCollection folders = ps.RootFolder.GetSubFolders();



                        // Folder entries containing 234 or 439 are skipped completely.
                        if (!s.Contains(StringTable.GetString(234)))
                        {

                            if (!s.Contains(StringTable.GetString(439)))
                            {
                                // With SanitizeNames off, every remaining folder entry is
                                // imported; with it on, only entries that contain 249 are.
                                if (!ExportState.SanitizeNames)
                                {

                                    ImportFoldersToNotes(
                                        folders, s, databaseFolder, ps, session, db, OutputFolder, db2, databaseName);

                                }
                                else if (s.Contains(StringTable.GetString(249)))
                                    ImportFoldersToNotes(
                                        folders, s, databaseFolder, ps, session, db, OutputFolder, db2, databaseName);

                            }

                        }

                    }
                    else
                    {
                        // For an entry ending in 159, then A, then 222, then B (with no further
                        // 222 in B), fname ends up as A: the text after the last 159, cut at the
                        // last 222.
                        string fname = s.Substring(s.LastIndexOf(StringTable.GetString(159)) + 1);

                        fname = fname.Substring(0, fname.LastIndexOf(StringTable.GetString(222)));

                        // The file's name plus suffix 944 is published through ExportState as the
                        // item currently being worked on.
                        ExportState.CurrentItemName = fname + StringTable.GetString(944);
                        // With UseSourceName, each file gets its own database named after it.
                        // Because db is replaced here, the folder entries that follow go into this
                        // file's database.
                        if (ExportState.UseSourceName)
                        {
                            databaseName = fname;



                            db = db2.CreateFromTemplate("", databaseFolder + databaseName + StringTable.GetString(903), true, 0);
                            db.Title = StringTable.GetString(912);
                            db.GrantAccess(StringTable.GetString(929), ACLLEVEL.ACLLEVEL_READER);

                            db = dir.OpenDatabase(databaseFolder + databaseName + StringTable.GetString(903), true);

                        }
                        // The previous store is disposed before the next one opens, so at most one
                        // store is open inside the loop.
                        if (ps != null)
                            ps.Dispose();
                        ps = PersonalStorage.FromFile(s);

                    }
                }
                // The last store opened in the loop is released here.
                if (ps != null)
                    ps.Dispose();

            }
            else
            {


                // SingleSource is split at the first 156, so "P156F" gives info P (the file) and
                // FolderExtr F (the folder); any later 156 stays in FolderExtr.
                string info = ExportState.SingleSource.Substring(0, ExportState.SingleSource.IndexOf(StringTable.GetString(156)));
                string FolderExtr = ExportState.SingleSource.Substring(ExportState.SingleSource.IndexOf(StringTable.GetString(156)) + 1);


                // Mailbox is taken from the file path the same way fname is, and names both the
                // progress text and, with UseSourceName, the database.
                string Mailbox = info.Substring(info.LastIndexOf(StringTable.GetString(159)) + 1);
                Mailbox = Mailbox.Substring(0, Mailbox.LastIndexOf(StringTable.GetString(222)));

                ExportState.CurrentItemName = Mailbox + StringTable.GetString(944);

                PersonalStorage mapi1 = PersonalStorage.FromFile(info);

                Aspose.Email.Storage.Pst.FolderInfoCollection fc1 = mapi1.RootFolder.GetSubFolders();
                string nsf;
                if (ExportState.UseSourceName)
                    nsf = Mailbox;
                else
                {

                    dt = DateTime.Now;
                    nsf = StringTable.GetString(835) + dt.ToString(StringTable.GetString(864));
                }


                // In single-source mode exactly one database is made, and the import uses the
                // reopened handle.
                db = db2.CreateFromTemplate("", databaseFolder + nsf + StringTable.GetString(903), true, 0);
                db.Title = StringTable.GetString(912);
                db.GrantAccess(StringTable.GetString(929), ACLLEVEL.ACLLEVEL_READER);
                db = dir.OpenDatabase(databaseFolder + nsf + StringTable.GetString(903), true);



                // The same skip rules as in list mode apply to the one folder path.
                if (!FolderExtr.Contains(StringTable.GetString(234)))
                {

                    if (!FolderExtr.Contains(StringTable.GetString(439)))
                    {
                        if (!ExportState.SanitizeNames)
                            ImportFoldersToNotes(
                                fc1, FolderExtr, databaseFolder, mapi1, session, db, OutputFolder, db2, nsf);
                        else if (FolderExtr.Contains(StringTable.GetString(249)))
                            ImportFoldersToNotes(
                                fc1, FolderExtr, databaseFolder, mapi1, session, db, OutputFolder, db2, nsf);

                    }

                }
                mapi1.Dispose();
            }

            // SavedCount takes the folder item total whether the run ended normally or was
            // cancelled.
            ExportState.SavedCount = ExportState.FolderItemCount;

            // A cancelled run shows message 274; a finished one shows 313.
            if (ExportState.IsCancelled)
            {
                var result = MessageBox.Show(StringTable.GetString(274), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
                MessageBox.Show(StringTable.GetString(313), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);

            // The message box is modal, so IsCompleted is set only after the user closes it.
            ExportState.IsCompleted = true;

            // Process 382 is started with the run folder as its argument, but only if that folder
            // exists.
            if (Directory.Exists(outputPath))
            {
                var explorer = System.Diagnostics.Process.Start(StringTable.GetString(382), outputPath);
            }


        }


        /// <summary>
        /// Exchange target: creates a root folder named after each PST file and imports folders
        /// into the mailbox folder whose display name matches.
        /// </summary>
        public static void ImportPstToExchange()
        {

            ExportState.ProcessedCount = 0;
            if (!ExportState.UseDateFilter)
            {
                PersonalStorage ps = null;
                // folder_name remembers the name of the last file entry, and folder entries use it
                // to find their target Exchange folder.
                string folder_name = null;
                foreach (string s in ExportState.DateFilters)
                {
                    if (ExportState.IsCancelled)
                    {
                        break;
                    }

                    while (ExportState.IsPaused)
                        Application.DoEvents();

                    if (!s.Contains(StringTable.GetString(159)))
                    {



                        Aspose.Email.Storage.Pst.FolderInfoCollection folders = ps.RootFolder.GetSubFolders();

                        // The mailbox root's subfolders are listed again for every folder entry,
                        // so a folder created for the file moments earlier is included.
                        ExchangeFolderInfoCollection infos = ExportState.ExchangeClient.ListSubFolders(ExportState.ExchangeClient.MailboxInfo.RootUri);



                        // The import runs once for each root subfolder whose display name equals
                        // folder_name: never if none matches, several times if several do.
                        foreach (ExchangeFolderInfo info1 in infos)
                        {
                            if (info1.DisplayName == folder_name)
                                if (!ExportState.SanitizeNames)
                                {

                                    ImportFoldersToExchange(folders, s, info1, ps,
                                        OutputFolder);

                                }
                                else if (s.Contains(StringTable.GetString(249)))
                                    ImportFoldersToExchange(folders, s, info1, ps,
                                        OutputFolder);
                        }

                    }
                    else
                    {
                        folder_name = s.Substring(s.LastIndexOf(StringTable.GetString(159)) + 1);

                        folder_name = folder_name.Substring(0, folder_name.LastIndexOf(StringTable.GetString(222)));

                        // Suffix 225 is used here instead of the 944 used for Notes.
                        ExportState.CurrentItemName = folder_name + StringTable.GetString(225);

                        if (ps != null)
                            ps.Dispose();
                        ps = PersonalStorage.FromFile(s);

                        // Any exception from CreateFolder is ignored, so the run continues whether
                        // or not the folder was made; the folder is found later by display name.
                        try
                        {
                            ExchangeFolderInfo fi = ExportState.ExchangeClient.CreateFolder(ExportState.ExchangeClient.MailboxInfo.RootUri, folder_name);
                        }
                        catch
                        {

                        }

                    }
                }

                if (ps != null)
                    ps.Dispose();
            }
            else
            {


                // The split works as in the Notes method: the file path comes before the first 156
                // and the folder path after it.
                string info = ExportState.SingleSource.Substring(0, ExportState.SingleSource.IndexOf(StringTable.GetString(156)));
                string FolderExtr = ExportState.SingleSource.Substring(ExportState.SingleSource.IndexOf(StringTable.GetString(156)) + 1);


                string Mailbox = info.Substring(info.LastIndexOf(StringTable.GetString(159)) + 1);
                Mailbox = Mailbox.Substring(0, Mailbox.LastIndexOf(StringTable.GetString(222)));

                ExportState.CurrentItemName = Mailbox + StringTable.GetString(225);

                try
                {
                    // The root folder named after the file is attempted before the listing below,
                    // so the match can find it; any failure is ignored.
                    ExchangeFolderInfo fi = ExportState.ExchangeClient.CreateFolder(ExportState.ExchangeClient.MailboxInfo.RootUri, Mailbox);
                }
                catch
                {

                }

                PersonalStorage mapi1 = PersonalStorage.FromFile(info);

                Aspose.Email.Storage.Pst.FolderInfoCollection fc1 = mapi1.RootFolder.GetSubFolders();
                ExchangeFolderInfoCollection infos = ExportState.ExchangeClient.ListSubFolders(ExportState.ExchangeClient.MailboxInfo.RootUri);




                // Only root subfolders whose name equals Mailbox receive the import, under the
                // same SanitizeNames and 249 rule as list mode.
                foreach (ExchangeFolderInfo info2 in infos)
                {
                    if (info2.DisplayName == Mailbox)
                        if (!ExportState.SanitizeNames)
                            ImportFoldersToExchange(fc1, FolderExtr, info2, mapi1, OutputFolder);
                        else if (FolderExtr.Contains(StringTable.GetString(249)))
                            ImportFoldersToExchange(fc1, FolderExtr, info2, mapi1,
                                OutputFolder);

                }

                // The single store is disposed after all matching folders have been processed.
                mapi1.Dispose();

            }

            // As in the Notes method, SavedCount is copied from FolderItemCount at the end.
            ExportState.SavedCount = ExportState.FolderItemCount;

            if (ExportState.IsCancelled)
            {
                var result = MessageBox.Show(StringTable.GetString(274), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
                MessageBox.Show(StringTable.GetString(953), ExportState.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);

            // IsCompleted is set last, once the modal message box has closed.
            ExportState.IsCompleted = true;

        }

    }
}
