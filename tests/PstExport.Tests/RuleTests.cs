/*
 * Checks the rules the export jobs apply along the way: selection by listed submit times and
 * contact names, date ranges, name formats under two cultures, store-named output folders, name
 * sanitizing, the item limit, cancellation and name collisions. Each test sets ExportState fields
 * before a run and relies on the base constructor to have reset them, then asserts on the files
 * left under Folder. When a test runs two drivers in turn, the second sees the state the first
 * left behind unless the test resets it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PstExport.Tests
{
    /// <summary>The rules, branches and error paths that the runnable jobs rest on.</summary>
    public class RuleTests : ExportTest
    {
        [Fact]
        public void SingleModeExportsOnlyTheListedSubmitTimesAndContactNames()
        {
            // The store holds two mails and two contacts, and the filter list picks one of each.
            string store = Store(Mail("Report", "Ann Lee", "2024-03-01T10:00:00", "First"), Mail("Budget", "Carl Diaz", "2024-03-02T09:30:00", "Second"),
                Contact("Bob Smith"), Contact("Eve Stone"));
            ExportState.UseDateFilter = true;
            // The time is formatted in the invariant culture that the base constructor sets for
            // the thread the drivers run on.
            ExportState.DateFilters.Add(new DateTime(2024, 3, 2, 9, 30, 0).ToString());
            ExportState.DateFilters.Add("Eve Stone");

            // Here the folder is chosen through SelectedFolderPath, since DateFilters holds the
            // filters rather than store and folder pairs.
            ExportState.SelectedFolderPath = store + ":\\Top of Personal Folders/Inbox";
            Run(PstFolderExporter.ExportPstFolders2);
            // Only the mail sent at 09:30 on 2 March passes the filter.
            Assert.Equal(new[] { "Budget.mhtml" }, Files("*.mhtml").Select(Path.GetFileName));

            // The same filter list also picks contacts by display name for the conversion.
            ExportState.SelectedItemPath = store + "!-SVR-\\Top of Personal Folders/Inbox";
            Run(PstFolderExporter.ConvertPstFiles);
            // ConvertedContact calls Single, so this also proves that Bob Smith was left out.
            Assert.Equal("Eve Stone", ConvertedContact().NameInfo.DisplayName);
        }

        [Fact]
        public void ValidateItemsKeepsTheRangeFromTheStartDayUpToButNotTheEndDay()
        {
            // The five mails sit at the edges of the range: just before the start day, at its
            // first minute, inside it, on the end day and after it.
            ExportState.DateFilters.Add(Store(Mail("Before", "Ann Lee", "2024-02-29T23:59:00", "x"), Mail("StartDay", "Ann Lee", "2024-03-01T00:00:00", "x"),
                Mail("Inside", "Ann Lee", "2024-03-05T12:00:00", "x"), Mail("EndDay", "Ann Lee", "2024-03-10T08:00:00", "x"), Mail("After", "Ann Lee", "2024-03-11T08:00:00", "x")));
            ExportState.DateFilters.Add("\\Top of Personal Folders/Inbox");
            ExportState.ValidateItems = true;
            // The start time is 15:00, yet StartDay at midnight is kept, so the start is compared
            // by day.
            ExportState.StartDate = new DateTime(2024, 3, 1, 15, 0, 0);
            // EndDay at 08:00 on 10 March is dropped, so the end day itself is excluded.
            ExportState.EndDate = new DateTime(2024, 3, 10);
            Run(PstFolderExporter.ExportPstFolders2);

            // Ordinal order lists Inside before StartDay.
            Assert.Equal(new[] { "Inside.mhtml", "StartDay.mhtml" }, Files("*.mhtml").Select(Path.GetFileName));
        }

        [Fact]
        public void NameFormatPutsTheDeliveryDateAndSenderBeforeTheSubject()
        {
            ExportState.DateFilters.Add(Store(Mail("Report", "Ann Lee", "2024-03-01T10:00:00", "x")));
            ExportState.DateFilters.Add("\\Top of Personal Folders/Inbox");
            // NameFormat is a string key, and this value gives the date, sender and subject name
            // asserted below.
            ExportState.NameFormat = "5";
            Run(PstFolderExporter.ExportPstFolders2);
            // A culture that writes its dates with dots names the file from the same three parts.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            // The second run writes into the same folder, and its name differs, so both files
            // remain.
            Run(PstFolderExporter.ExportPstFolders2);

            // The invariant run writes the month first as 03-01-2024 and the de-DE run writes the
            // day first as 01-03-2024. Both use hyphens in the names, and ordinal order lists the
            // de-DE name first.
            Assert.Equal(new[] { "01-03-2024Ann LeeReport.mhtml", "03-01-2024Ann LeeReport.mhtml" }, Files("*.mhtml").Select(Path.GetFileName));
        }

        [Fact]
        public void AStoreNameWithoutBackupNamesItsFolderWithoutTheExtension()
        {
            ExportState.DateFilters.Add(StoreAs("Archive", Mail("Report", "Ann Lee", "2024-03-01T10:00:00", "x")));
            ExportState.DateFilters.Add("\\Top of Personal Folders/Inbox");
            Run(PstFolderExporter.ExportPstFolders2);

            // Two directory hops up from the file reach the folder named after the store, Archive,
            // without .pst.
            Assert.Equal("Archive", Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(Files("Report.mhtml").Single()))));
        }

        [Fact]
        public void SanitizeNamesStripsTheMarkersFromTheOutputFolder()
        {
            ExportState.DateFilters.Add(Store(Mail("Report", "Ann Lee", "2024-03-01T10:00:00", "x")));
            ExportState.DateFilters.Add("\\Top of Personal Folders\\Top of Personal Folders\\Inbox");
            ExportState.SanitizeNames = true;
            Run(PstFolderExporter.ConvertPstFilesToFolder);

            string pdf = Files("*.pdf").Single();
            // The whole path is checked, so no folder level may keep that name.
            Assert.DoesNotContain("Top of Personal Folders", pdf);
            // The PDF sits directly in a folder named Inbox.
            Assert.Equal("Inbox", Path.GetFileName(Path.GetDirectoryName(pdf)));
        }

        [Fact]
        public void TheTrialLimitStopsAFolderAtTwentyItems()
        {
            // The store holds twenty-five contacts, five more than the limit.
            string store = Store(Enumerable.Range(1, 25).Select(n => Contact("Contact " + n)).ToArray());
            Program.Run(new[] { "ExportFolders4", Folder, store, "\\Top of Personal Folders\\Top of Personal FoldersInbox" });

            // Only twenty files are written, and SavedCount agrees with the files on disk.
            Assert.Equal(20, Files("*.vcf").Length);
            Assert.Equal(20, ExportState.SavedCount);
        }

        [Fact]
        public void CancelWritesNoPdfButShowsTheCancelledMessageAndCompletes()
        {
            ExportState.DateFilters.Add(Store(Mail("Report", "Ann Lee", "2024-03-01T10:00:00", "x")));
            ExportState.DateFilters.Add("\\Top of Personal Folders\\Top of Personal Folders\\Inbox");
            // Cancellation is set before the run, so the driver meets it before writing anything.
            ExportState.IsCancelled = true;
            Run(PstFolderExporter.ConvertPstFilesToFolder);

            Assert.Empty(Files("*.pdf"));
            // Messages holds the string fields of each message box, which the timer in Run gathers
            // before closing the box.
            Assert.Contains("Opertaion Cancelled By User !", Messages);
            Assert.True(ExportState.IsCompleted);

            // Cancelled before its first store opens, the MHTML driver ends the same way.
            ExportState.IsCompleted = false;
            // IsCompleted was reset just above, so this run must set it itself, and IsCancelled
            // stays true.
            Run(PstFolderExporter.ExportPstFolders2);
            Assert.Contains("Extraction Cancelled", Messages);
            Assert.True(ExportState.IsCompleted);
        }

        [Fact]
        public void AMessageWithAnAttachmentGetsItsPdfAndATakenNameGetsTheNextFreeNumber()
        {
            // Three messages of one subject, and the folder listed twice: the second pass finds
            // every PDF name of the first taken.
            ExportState.DateFilters.Add(Store(Mail("Report", "Ann Lee", "2024-03-01T10:00:00", "x", "<attachment name=\"figures.txt\">cmV2ZW51ZQ==</attachment>"),
                Mail("Report", "Carl Diaz", "2024-03-02T10:00:00", "y"), Mail("Report", "Eve Stone", "2024-03-03T10:00:00", "z")));
            ExportState.DateFilters.Add("\\Top of Personal Folders\\Top of Personal Folders\\Inbox");
            ExportState.DateFilters.Add("\\Top of Personal Folders\\Top of Personal Folders\\Inbox");
            Run(PstFolderExporter.ConvertPstFilesToFolder);

            string inbox = Path.GetDirectoryName(Files("Report.pdf").Single());
            // Three messages are written twice, giving six files. A name such as Report_(1)_(1)
            // shows that a numbered name already taken gets a further _(1) suffix.
            Assert.Equal(new[] { "Report.pdf", "Report_(1).pdf", "Report_(1)_(1).pdf", "Report_(2).pdf", "Report_(2)_(1).pdf", "Report_(3).pdf" },
                Directory.GetFiles(inbox).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            // The attachment is saved under an Attachment subfolder beside the PDFs, holding its
            // decoded content.
            Assert.Equal("revenue", File.ReadAllText(Path.Combine(inbox, "Attachment", "figures.txt")));
        }
    }
}
