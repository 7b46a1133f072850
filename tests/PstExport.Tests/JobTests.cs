/*
 * Runs each export job end to end against a store written by the base class. The drivers are
 * called through Run so that their closing message box is dismissed, or the job is started through
 * Program.Run with its arguments. Each test fills ExportState.DateFilters with a store path
 * followed by a folder path, in pairs, and then checks the files the job leaves under Folder by
 * name and content. Files returns paths in ordinal order, so the indexes used in the assertions
 * follow that sort.
 */
using System.IO;
using System.Linq;
using System.Text;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using iTextSharp.text.pdf;
using Xunit;

namespace PstExport.Tests
{
    /// <summary>One test a runnable job, through its driver in list mode or through the start.</summary>
    public class JobTests : ExportTest
    {
        [Fact]
        public void ExportPstFolders2WritesTheFolderAsMhtmlAndNumbersASecondSubject()
        {
            // Two messages share the subject Report, and their senders and draft texts show which
            // file each one landed in.
            ExportState.DateFilters.Add(Store(Mail("Report", "Ann Lee", "2024-03-01T10:00:00", "First draft"), Mail("Report", "Carl Diaz", "2024-03-02T10:00:00", "Second draft")));
            ExportState.DateFilters.Add("\\Top of Personal Folders/Inbox");
            Run(PstFolderExporter.ExportPstFolders2);

            string[] pages = Files("*.mhtml");
            // Ordinal order puts Report-1.mhtml first because '-' sorts before '.', so pages[1] is
            // the unnumbered file holding Ann Lee's first draft and pages[0] is the numbered one
            // holding the second.
            Assert.Equal(new[] { "Report-1.mhtml", "Report.mhtml" }, pages.Select(Path.GetFileName));
            Assert.Contains("Subject: Report", File.ReadAllText(pages[1]));
            Assert.Contains("Ann Lee", File.ReadAllText(pages[1]));
            Assert.Contains("First draft", File.ReadAllText(pages[1]));
            Assert.Contains("Second draft", File.ReadAllText(pages[0]));
            // The base constructor resets IsCompleted to false, so this shows the driver set it.
            Assert.True(ExportState.IsCompleted);
        }

        [Fact]
        public void ConvertPstFilesCopiesTheContactsIntoANewStore()
        {
            ExportState.DateFilters.Add(Store(Mail("Report", "Ann Lee", "2024-03-01T10:00:00", "First draft"), Contact("Bob Smith")));
            // Each store path is followed by its folder path. The three pairs cover a store with
            // mail and a contact, a second named store, and a store whose Inbox sits directly
            // under the root.
            ExportState.DateFilters.Add("-SVR-\\Top of Personal Folders/Inbox");
            ExportState.DateFilters.Add(StoreAs("Archive", Contact("Eve Stone")));
            ExportState.DateFilters.Add("-SVR-\\Top of Personal Folders/Inbox");
            // Flat.pst is written by hand because Store always nests Inbox under Top of Personal
            // Folders.
            File.WriteAllText(Folder + "Flat.pst", "<store><folder name=\"Inbox\">" + Contact("Ann Lee") + "</folder></store>");
            ExportState.DateFilters.Add((Folder + "Flat.pst").Replace('/', '\\'));
            ExportState.DateFilters.Add("-SVR-\\Inbox");
            Run(PstFolderExporter.ConvertPstFiles);

            // The first store's copy is written too, before the second store opens.
            MapiContact contact = ConvertedContact();
            Assert.Equal("Bob Smith", contact.NameInfo.DisplayName);
            Assert.Equal("+1 555 0100", contact.Telephones.MobileTelephoneNumber);
            Assert.Equal("bob@example.com", contact.ElectronicAddresses.Email1.EmailAddress);
            Assert.Contains("Eve Stone", File.ReadAllText(Files("Archive-Converted.pst").Single()));
            // The copy keeps the folder's own path, and the folder is a contacts folder.
            string converted = File.ReadAllText(Files("Mail Backup-Converted.pst").Single());
            Assert.Contains("<folder name=\"Top of Personal Folders\"", converted);
            Assert.Contains("<folder name=\"Inbox\" class=\"IPF.Contact\">", converted);
            Assert.Contains("<folder name=\"Inbox\" class=\"IPF.Contact\">", File.ReadAllText(Files("Flat-Converted.pst").Single()));
        }

        [Fact]
        public void ConvertPstFilesToFolderWritesAPdfPerMessage()
        {
            ExportState.DateFilters.Add(Store(Mail("Report", "Ann Lee", "2024-03-01T10:00:00", "First draft"), Mail("Budget", "Carl Diaz", "2024-03-02T10:00:00", "Numbers")));
            ExportState.DateFilters.Add("\\Top of Personal Folders\\Top of Personal Folders\\Inbox");
            Run(PstFolderExporter.ConvertPstFilesToFolder);

            string[] pdfs = Files("*.pdf");
            // Budget sorts before Report, so pdfs[0] holds the Numbers body and pdfs[1] holds Ann
            // Lee's message.
            Assert.Equal(new[] { "Budget.pdf", "Report.pdf" }, pdfs.Select(Path.GetFileName));
            Assert.Contains("(Numbers)", PdfText(pdfs[0]));
            // Page text is read from the raw content stream, where PDF literal strings sit inside
            // parentheses, so the expected texts include them.
            Assert.Contains("( Ann Lee <ann@example.com>)", PdfText(pdfs[1]));
            Assert.Contains("(First draft)", PdfText(pdfs[1]));
        }

        [Fact]
        public void MergeIntoSinglePdfGivesOnePagePerMessageAndEmbedsTheAttachments()
        {
            // Both switches hold for the whole run because ExportState fields are static, and only
            // the base constructor resets them.
            ExportState.MergeIntoSinglePdf = true;
            ExportState.EmbedAttachments = true;
            ExportState.DateFilters.Add(Store(Mail("Report", "Ann Lee", "2024-03-01T10:00:00", "One", "<attachment name=\"figures.txt\">cmV2ZW51ZQ==</attachment>"), Mail("Report", "Ann Lee", "2024-03-02T10:00:00", "Two"), Mail("Report", "Ann Lee", "2024-03-03T10:00:00", "Three")));
            ExportState.DateFilters.Add("\\Top of Personal Folders\\Top of Personal Folders\\Inbox");
            Run(PstFolderExporter.ConvertPstFilesToFolder);

            // Single fails if any per-message PDF was written beside the merged one, and the
            // merged file takes the folder's name.
            string merged = Files("*.pdf").Single();
            Assert.Equal("Inbox.pdf", Path.GetFileName(merged));
            Assert.Equal(3, new PdfReader(merged).NumberOfPages);
            // The attachment name is searched for in the raw file read as text, not in page
            // content.
            Assert.Contains("figures.txt", File.ReadAllText(merged));
        }

        [Fact]
        public void ExportFolders4WritesAVCardPerContact()
        {
            string store = Store(Contact("Bob Smith", "+1 555 0100"), Contact("Eve Stone", "+1 555 0199"));
            // The arguments are the job name, the output folder, the store path and the folder
            // path.
            Program.Run(new[] { "ExportFolders4", Folder, store, "\\Top of Personal Folders\\Top of Personal FoldersInbox" });

            // Each contact becomes one file named by its display name.
            Assert.Equal(new[] { "Bob Smith.vcf", "Eve Stone.vcf" }, Files("*.vcf").Select(Path.GetFileName));
            string card = File.ReadAllText(Files("Eve Stone.vcf").Single());
            Assert.Contains("FN:Eve Stone", card);
            // The second contact's own number, not Contact's default, shows that each card is
            // built from its own item.
            Assert.Contains("TEL;TYPE=CELL:+1 555 0199", card);
            Assert.Contains("EMAIL;TYPE=INTERNET:eve@example.com", card);
        }

        [Fact]
        public void CreateTarGzPacksTheFolder()
        {
            Directory.CreateDirectory(Folder + "pack/sub");
            File.WriteAllText(Folder + "pack/a.txt", "a");
            File.WriteAllText(Folder + "pack/sub/b.txt", "b");
            Program.Run(new[] { "CreateTarGz", Folder + "pack.tar.gz", Folder + "pack" });

            var names = new System.Collections.Generic.List<string>();
            // Entries are read until GetNextEntry returns null, and UTF-8 is used for the entry
            // names.
            using (var tar = new TarInputStream(new GZipInputStream(File.OpenRead(Folder + "pack.tar.gz")), Encoding.UTF8))
                for (TarEntry entry = tar.GetNextEntry(); entry != null; entry = tar.GetNextEntry())
                    names.Add(entry.Name);
            // Entry names start with the packed folder's own name and include the nested
            // subfolder.
            Assert.Contains("pack/a.txt", names);
            Assert.Contains("pack/sub/b.txt", names);
        }
    }
}
