using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using iTextSharp.text.pdf;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PstExport.Tests
{
    /// <summary>
    /// Each test gets a fresh folder, ExportState as a new run of the form finds it, and a store
    /// written by hand in the stand-in's XML format. The drivers' closing MessageBox is closed by
    /// a timer that ticks inside the box's own loop, and its texts are kept in Messages.
    /// </summary>
    public abstract class ExportTest
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "pstexport-tests", Guid.NewGuid().ToString("N")) + "/";
        protected readonly List<string> Messages = new List<string>();

        protected ExportTest()
        {
            Directory.CreateDirectory(Folder);
            foreach (FieldInfo field in typeof(ExportState).GetFields(BindingFlags.Public | BindingFlags.Static))
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            ExportState.DateFilters = new List<string>();
            ExportState.OutputRoot = Folder;
            PstFolderExporter.OutputFolder = Folder;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// Writes "Mail Backup.pst" (or NAME.pst) with the items in Top of Personal Folders\Inbox and
        /// returns its path with backslashes, as the drivers take it.
        /// </summary>
        protected string Store(params string[] items) => StoreAs("Mail Backup", items);

        protected string StoreAs(string name, params string[] items)
        {
            File.WriteAllText(Folder + name + ".pst",
                "<store><folder name=\"Top of Personal Folders\"><folder name=\"Inbox\">" + string.Concat(items) + "</folder></folder></store>");
            return (Folder + name + ".pst").Replace('/', '\\');
        }

        protected static string Mail(string subject, string sender, string sent, string body, string attachment = "") =>
            "<item class=\"IPM.Note\"><Subject>" + subject + "</Subject><SenderName>" + sender + "</SenderName>"
            + "<SenderEmailAddress>" + sender.Split(' ')[0].ToLower() + "@example.com</SenderEmailAddress><DisplayTo>Bob Smith</DisplayTo>"
            + "<ClientSubmitTime>" + sent + "</ClientSubmitTime><DeliveryTime>" + sent + "</DeliveryTime><Body>" + body + "</Body>" + attachment + "</item>";

        protected static string Contact(string name, string phone = "+1 555 0100") =>
            "<item class=\"IPM.Contact\"><DisplayName>" + name + "</DisplayName><MobileTelephoneNumber>" + phone
            + "</MobileTelephoneNumber><Email1>" + name.Split(' ')[0].ToLower() + "@example.com</Email1></item>";

        protected void Run(Action driver)
        {
            var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                {
                    Messages.AddRange(box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box)));
                    box.Close();
                }
            };
            closer.Start();
            try { driver(); }
            finally { closer.Dispose(); }
        }

        protected string[] Files(string pattern) => Directory.GetFiles(Folder, pattern, SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal).ToArray();

        /// <summary>The one contact in the Inbox of the -Converted.pst that ConvertPstFiles wrote.</summary>
        protected MapiContact ConvertedContact()
        {
            using (PersonalStorage converted = PersonalStorage.FromFile(Files("Mail Backup-Converted.pst").Single()))
            {
                FolderInfo inbox = converted.RootFolder.GetSubFolders().Single().GetSubFolder("Inbox");
                return (MapiContact)converted.ExtractMessage(inbox.GetContents(0, 100).Single()).ToMapiMessageItem();
            }
        }

        protected static string PdfText(string path, int page = 1) => Encoding.ASCII.GetString(new PdfReader(path).GetPageContent(page));
    }
}
