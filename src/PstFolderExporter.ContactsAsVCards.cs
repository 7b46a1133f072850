/*
 * Exports the contacts of one chosen PST folder as vCard files by walking the folder tree
 * recursively until a folder's path matches the requested one. Cancel, pause and the save limit
 * are read from the shared ExportState flags; pausing spins on Application.DoEvents so the Windows
 * Forms UI stays responsive. Progress counters on ExportState are written as items are read, so a
 * UI can show the current folder and counts. Errors on single items are swallowed so one bad item
 * does not stop the export.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PstExport
{
    internal partial class PstFolderExporter
    {

        /// <summary>
        /// Searches folders for folderPath and writes each contact in it to outputPath, recursing
        /// only into folders whose backslash-free path appears in folderPath.
        /// </summary>
        public static void ExportContactsAsVCards(FolderInfoCollection folders, String folderPath, String outputPath, PersonalStorage storage) {

            foreach (FolderInfo item in folders)
            {

                if (ExportState.IsCancelled) { break; }
                while (ExportState.IsPaused) { Application.DoEvents(); }

                // A folder whose full path is "\Contacts" becomes "Contacts" here, so it matches
                // only when folderPath is "\Top of Personal Folders\Contacts".
                if (folderPath == @"\Top of Personal Folders\" + item.RetrieveFullPath().Replace(@"\", "")) {

                    String relativePath = folderPath;
                    // With sanitizing on, the known store prefixes and these special-folder
                    // segments are stripped from the output subfolder name.
                    if (ExportState.SanitizeNames)
                    {
                        try
                        {
                            relativePath = relativePath.Replace(@"\Top of Outlook data file\", "");
                            relativePath = relativePath.Replace(@"\Top of Personal Folders\", "");

                            relativePath = relativePath.Replace(@"\Sent Items\", "");
                            relativePath = relativePath.Replace(@"\Deleted Items\", "");
                            relativePath = relativePath.Replace(@"\Junk Email\", "");
                            relativePath = relativePath.Replace(@"\Drafts\", "");
                            // If nothing is left, the folder is skipped entirely, including its
                            // subfolders, since continue moves to the next sibling.
                            if (relativePath.Length == 0)
                            {
                                continue;
                            }

                        }
                        catch
                        {
                        }




                    }
                    // SavedCount is reset for each exported folder, so the 20-item limit applies
                    // per folder; ProcessedCount is not reset and keeps growing.
                    ExportState.FolderItemCount = (0);
                    ExportState.SavedCount = (0);
                    ExportState.CurrentFolderName = item.DisplayName;
                    Directory.CreateDirectory(outputPath + relativePath);

                    int contentCount = item.ContentCount;
                    ExportState.FolderItemCount = contentCount;
                    int offset = 0;
                    // The limit check is repeated here so no further page is fetched once 20
                    // contacts are saved.
                    while (!ExportState.IsCancelled && !(ExportState.LimitEnabled && ExportState.SavedCount >= 20) && offset < contentCount)
                    {
                        // Contents are read in pages of 100; with 250 items, offsets 0, 100 and
                        // 200 are requested.
                        MessageInfoCollection messages = item.GetContents(offset, 100);
                        offset += 100;

                        foreach (MessageInfo messageInfo in messages)
                        {
                            try
                            {
                                if (ExportState.IsCancelled) { break; }
                                while (ExportState.IsPaused) { Application.DoEvents(); }

                                if (ExportState.LimitEnabled && ExportState.SavedCount >= 20) { break; }

                                // A non-contact item makes this cast throw; the outer catch skips
                                // it without counting it as processed.
                                MapiContact contact = (MapiContact)storage.ExtractMessage(messageInfo).ToMapiMessageItem();
                                Boolean matches = false;
                                // With UseDateFilter set, a contact is kept only if its display
                                // name equals one of the DateFilters entries.
                                if (!ExportState.UseDateFilter)
                                    matches = true;
                                else
                                    foreach (string filter in ExportState.DateFilters)
                                    {
                                        if (filter == contact.NameInfo.DisplayName) matches = true;
                                    }

                                if (matches)
                                {

                                    String fileName;
                                    fileName = Imperial_Export.StringExtention.clean(contact.NameInfo.DisplayName); ;

                                    try

                                    {
                                        if (!File.Exists(outputPath + relativePath + @"\" + fileName + ".vcf"))
                                            contact.Save(outputPath + relativePath + @"\" + fileName + ".vcf", ContactSaveFormat.VCard);
                                        else
                                        {

                                            // If "Ann.vcf" and "Ann(1).vcf" exist, the suffix
                                            // climbs to 2 and "Ann(2).vcf" is written.
                                            int suffix = 1;
                                            while (File.Exists(outputPath + relativePath + @"\" + fileName + "(" + suffix.ToString() + ").vcf"))
                                            {
                                                suffix += 1;
                                            }
                                            contact.Save(outputPath + relativePath + @"\" + fileName + "(" + suffix.ToString() + ").vcf", ContactSaveFormat.VCard);


                                        }
                                    }
                                    catch
                                    {
                                    }
                                    // This runs even when the save above threw, because that
                                    // exception is swallowed.
                                    ExportState.SavedCount++;

                                }
                                ExportState.ProcessedCount++;
                            }
                            catch (Exception)
                            {
                            }
                        }


                    }

                    // After exporting the matched folder, its subfolders are not searched.
                    continue;

                }
                // Descend only into folders whose stripped path occurs somewhere in folderPath.
                if (folderPath.Contains(item.RetrieveFullPath().Replace(@"\", ""))) {

                    if (item.HasSubFolders) {
                        ExportContactsAsVCards(item.GetSubFolders(), folderPath, outputPath, storage);
                    }
                }

            }

        }

	}



}
