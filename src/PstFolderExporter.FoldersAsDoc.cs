/*
 * Searches a PST folder tree for the folder whose path matches a selected path, then exports that
 * folder's messages one at a time as Word .doc files under a target root. Each message is first
 * saved as HTML into an output folder through Aspose. That HTML is then opened in a hidden Word
 * instance, given a From/Date/To/Subject header, and saved as .doc under a name built from the
 * subject, sender and delivery date. Pause, cancel, limits, filters and progress counters are
 * shared ExportState fields that the loops read and update as they run.
 */
namespace PstExport {
  using System;
  using System.Windows.Forms;
  using System.IO;
  using Aspose.Email.Mapi;
  using Aspose.Email.Storage.Pst;
  using Microsoft.Office.Interop.Word;
  using Word = Microsoft.Office.Interop.Word;
  internal partial class PstFolderExporter {
    /// <summary>
    /// Removes each character that Path.GetInvalidFileNameChars reports. Null comes back as null,
    /// and a string made only of such characters comes back empty.
    /// </summary>
    private static string RemoveInvalidFileNameChars(string value) {
      if(value == null)return null;
      foreach(char c in Path.GetInvalidFileNameChars()) {
        value=value.Replace(c.ToString(), "");
      }
      return value;
    }
    /// <summary>
    /// Called recursively on subfolder collections. Only a folder whose path exactly matches
    /// selectedPath is exported. Any other folder whose path occurs inside selectedPath is
    /// descended into.
    /// </summary>
    public static void ExportFoldersAsDoc(Aspose.Email.Storage.Pst.FolderInfoCollection folders, string selectedPath, string targetRoot, Aspose.Email.Storage.Pst.PersonalStorage storage, string outputFolder) {
      string[] dateParts;
      foreach(Aspose.Email.Storage.Pst.FolderInfo folder in folders) {
        // Cancel is checked before each folder and ends the loop at this level, so enclosing
        // recursive calls stop in turn.
        if(ExportState.IsCancelled)break;
        
        while(ExportState.IsPaused)System.Windows.Forms.Application.DoEvents();
        // The folder's full path gets a leading backslash and each backslash doubled before
        // comparing, so a full path "A\B" matches only a selectedPath of "\A\\B".
        if(selectedPath==("\\" + folder.RetrieveFullPath().Replace
        ("\\", "\\\\")))
        {
          // Counters are reset for each matched folder, so the limit of 20 below counts saves per
          // matched folder.
          ExportState.FolderItemCount=0;
          ExportState.SavedCount=0;
          ExportState.CurrentFolderName=folder.
          DisplayName;
          // Drops the root prefix so the output directory reflects only the path below it. If the
          // prefix is absent, the path is left unchanged.
          var folderPath=selectedPath.Replace("\\Top of Personal Folders\\"
          , "");
          // When sanitizing, backslashes, slashes, colons and asterisks are removed, which
          // flattens the folder path into a single directory name.
          if(ExportState.SanitizeNames) {
            try
            {
              folderPath=folderPath.Replace("\\", "");
              folderPath=folderPath.Replace("\\", "");
              folderPath=folderPath.Replace("/", "");
              folderPath=folderPath.Replace(@"\", "");
              folderPath=folderPath.Replace(":", "");
              folderPath=folderPath.Replace("*", "");
            }catch {
            }
          }
          // targetRoot and folderPath are joined with no separator, so targetRoot must already end
          // with one. An existing directory is left as it is.
          DirectoryInfo createdDirectory = Directory.CreateDirectory(targetRoot
          + folderPath);
          int contentCount=folder.ContentCount;
          ExportState.FolderItemCount=contentCount;
          int offset=0;
          // Reads messages in pages of 100 until cancelled, until 20 are saved when the limit is
          // on, or until the offset passes the count. For example, 250 items are read at offsets
          // 0, 100 and 200.
          while(!(ExportState.IsCancelled || ExportState.LimitEnabled && ExportState.SavedCount >= 20 || offset >= contentCount)) {
            MessageInfoCollection messages=folder.GetContents(offset, 100);
            offset+=100;
            foreach(MessageInfo messageInfo in messages) {
              try {
                if(!ExportState.IsCancelled) {
                  while(ExportState.IsPaused)System.Windows.Forms.Application.DoEvents();
                  // Repeats the limit check inside the page so export stops partway through a page
                  // rather than at its end.
                  if(ExportState.LimitEnabled && ExportState.SavedCount >= 20) {
                    break;
                  }
                  Aspose.Email.Mapi.MapiMessage message=storage.
                  ExtractMessage(messageInfo);
                  // With no date filter every message is included. Otherwise a message is included
                  // only if the default string form of ClientSubmitTime equals some filter entry
                  // exactly. Range validation can then exclude it either way.
                  bool include=false;
                  if(!ExportState.UseDateFilter)include=true;
                  
                  else {
                    foreach(string filterDate in ExportState.DateFilters) {
                      if(filterDate==message.ClientSubmitTime.ToString())include=true;
                    }
                  }
                  bool inRange=true;
                  if(ExportState.ValidateItems) {
                    inRange=IsWithinDateRange(message);
                    if(!inRange)include=false;
                  }
                  if(include) {
                    var fileName=Imperial_Export.
                    StringExtention.clean((message.Subject));
                    // If the HTML name is taken, a fixed marker string and the first free index
                    // are appended, followed by a second marker.
                    if(File.Exists(outputFolder + fileName + ".html")) {
                      int htmlIndex=1;
                      while(File.Exists(outputFolder + fileName + "ec51bcaaa250ca06c7dd49d3c91ebbc1" + htmlIndex.ToString() + ".html")) {
                        htmlIndex++;
                      }
                      fileName=fileName + "ec51bcaaa250ca06c7dd49d3c91ebbc1" + htmlIndex.ToString() + "b33bd300028b8aa1f9addcb216b07c4f";
                    }
                    message.Save(outputFolder + fileName + ".html", Aspose.Email.SaveOptions.DefaultHtml);
                    FileInfo htmlFile=new FileInfo(outputFolder + fileName + ".html");
                    var deliveryText=message.DeliveryTime.ToString();
                    DateTime deliveryTime=message.DeliveryTime;
                    // Keeps the text before the first space of the delivery time's string form. It
                    // is split on '-' if present, or else on '/' and '.'. Which part is day, month
                    // or year depends on the culture's date format.
                    string datePart=deliveryText.Substring(0, deliveryTime.ToString().IndexOf(" "));
                    if(datePart.Contains("-"))
                    dateParts=datePart.Split('-'); else dateParts=datePart.Split('/', '.');
                    string senderName = RemoveInvalidFileNameChars(message.SenderName);
                    // With no braces, the chain below runs only when NameFormat is not "MMM".
                    // "MMM" and unrecognized values leave fileName as it is. For example, "YY"
                    // reverses the three date parts and puts the sender first.
                    if (ExportState.NameFormat !="MMM")
                    if(ExportState.NameFormat =="DD")
                    {
                    datePart=dateParts[0] + "-" + dateParts[1] + "-" + dateParts[2];
                    fileName+=datePart;
                    } else if(ExportState.NameFormat =="YY")
                    {
                    datePart=dateParts[2] + "-" + dateParts[1] + "-" + dateParts[0];
                    fileName=senderName + fileName + datePart;
                    } else if(ExportState.NameFormat =="DDD")
                    {
                    datePart=dateParts[0] + "-" + dateParts[1] + "-" + dateParts[2];
                    fileName=datePart + senderName + fileName;
                    } else if(ExportState.NameFormat =="DD-YY")
                    {
                    datePart=dateParts[2] + "-" + dateParts[1] + "-" + dateParts[0];
                    fileName=datePart + senderName + fileName;
                    } else if(ExportState.NameFormat =="MM-DD")
                    {
                    datePart=dateParts[1] + "-" + dateParts[0] + "-" + dateParts[2];
                    fileName=datePart + senderName + fileName;
                    } else if(ExportState.NameFormat =="DDYYMM")
                    {
                    datePart=dateParts[2] + "-" + dateParts[1] + "-" + dateParts[0];
                    fileName=datePart + fileName;
                    }
                    
                    FileInfo docFile = null;
                    // The .doc name is chosen inside the folder's directory. On a collision it
                    // takes a marker, the first free index and a second marker ahead of the
                    // extension.
                    if (!File.Exists(targetRoot + folderPath + @"\" + fileName + ".doc"))
                    {
                    docFile = new FileInfo(targetRoot + folderPath + @"\" + fileName + ".doc");
                    }
                    else
                    {
                    int docIndex = 1;
                    while (File.Exists(targetRoot + folderPath + @"\" + fileName + "ec51bcaaa250ca06c7dd49d3c91ebbc1" + docIndex.ToString() + "ea0811edad523cd08d5bfb143d5e45d7.doc"))
                    {
                    docIndex++;
                    }
                    docFile = new FileInfo(targetRoot + folderPath + @"\" + fileName + "ec51bcaaa250ca06c7dd49d3c91ebbc1" + docIndex.ToString() + "ea0811edad523cd08d5bfb143d5e45d7.doc");
                    }
                    //Export it

                    
                    Microsoft.Office.Interop.Word.Application wordApplication = new Microsoft.Office.Interop.Word.Application();
                    // A separate Word instance is started for each exported message and quit after
                    // it.
                    Microsoft.Office.Interop.Word.Document convertDocument = null;


                    try
                    {
                    Microsoft.Office.Interop.Word.Documents docs = wordApplication.Documents;
                    object missingValue = Type.Missing;

                    convertDocument = docs.Add(ref missingValue, ref missingValue, ref missingValue, ref missingValue);
                    // The blank document is closed before the HTML opens in its place.
                    convertDocument.Close(false, Type.Missing, Type.Missing);

                    // Word is kept hidden so the conversion runs without a visible window.
                    wordApplication.Visible = false;

                    Documents documents = wordApplication.Documents;


                    missingValue = Type.Missing;
                    object name = htmlFile.FullName;
                    object readOnly = false;
                    // Opens the HTML just saved by Aspose, which Word loads as the document to
                    // convert.
                    convertDocument = documents.Open(ref name, ref missingValue, ref readOnly, ref missingValue
                        , ref missingValue, ref missingValue, ref missingValue, ref missingValue, ref missingValue
                        , ref missingValue, ref missingValue, ref missingValue, ref missingValue, ref missingValue, ref missingValue);

                    convertDocument.Activate();
                    try
                    {
                    // Linked pictures are embedded and their links broken, so the .doc does not
                    // rely on image files next to the HTML. A failure on one shape is ignored, and
                    // a failure of the whole loop is ignored as well.
                    foreach (InlineShape shape in convertDocument.InlineShapes)
                    {
                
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
                    Word.Range rng = convertDocument.Content;
                    // The header text goes before the existing content, so it appears at the top
                    // of the document.
                    rng.InsertBefore("From:" + message.SenderEmailAddress + Environment.NewLine + "Date:" + message.DeliveryTime + Environment.NewLine + "To:" + message.DisplayTo + Environment.NewLine + "Subject:" + message.Subject + Environment.NewLine + Environment.NewLine);
                    convertDocument.ActiveWindow.View.Type =
                    Word.WdViewType.wdPrintView;
                    // Saves in Word's binary .doc format at the path chosen above.
                    convertDocument.SaveAs(docFile.FullName, Word.WdSaveFormat.wdFormatDocument);

                    convertDocument.Close(false, Type.Missing, Type.Missing);


                    wordApplication.Quit(Type.Missing, Type.Missing, Type.Missing);
                    }
                    catch
                    {
                    // On any failure the document is closed and Word quit, with every further
                    // error swallowed. Nothing is rethrown, so SavedCount still increases for this
                    // message.
                    try
                    {
                    try { convertDocument.Close(false, Type.Missing, Type.Missing); } catch { }


                    wordApplication.Quit(Type.Missing, Type.Missing, Type.Missing);
                    }
                    catch
                    {
                    }
                    }
                    ExportState.SavedCount++;
                  }
                  // Counts every message that got this far without an exception, whether or not it
                  // was included.
                  ExportState.ProcessedCount++;
                } else break;
              }catch {
              }
            }
          }
          // Skips the recursion below, so the subfolders of a matched folder are not searched.
          continue;
        }
        // Descends only when this folder's escaped path appears inside selectedPath and the folder
        // has subfolders.
        if(selectedPath.Contains(folder.RetrieveFullPath().Replace
        ("\\", "\\\\")))if(folder.HasSubFolders)ExportFoldersAsDoc(folder.
        GetSubFolders(), selectedPath, targetRoot
        , storage, outputFolder);
      }
    }
  }
}
