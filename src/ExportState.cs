using System;
using System.Collections.Generic;
using Aspose.Email.Clients.Exchange.WebService;

namespace PstExport
{
    /// <summary>
    /// The state that the form filled and the exporters read. Where the files use several names
    /// for one value, one field holds it and the other names are aliases of that field.
    /// </summary>
    internal static class ExportState
    {
        // The base output folder.
        public static string OutputRoot;
        public static string DestinationPath { get => OutputRoot; set => OutputRoot = value; }
        public static string OutputPath { get => OutputRoot; set => OutputRoot = value; }
        public static string WorkingFolder { get => OutputRoot; set => OutputRoot = value; }

        // The export subfolder's name.
        public static string ExportFolderName;
        public static string FormatName { get => ExportFolderName; set => ExportFolderName = value; }
        public static string SourceFileName { get => ExportFolderName; set => ExportFolderName = value; }
        public static string ExportSubFolder { get => ExportFolderName; set => ExportFolderName = value; }

        // The single selection: store, marker, folder.
        public static string SelectedPath;
        public static string SelectedFolderPath { get => SelectedPath; set => SelectedPath = value; }
        public static string SelectedItemPath { get => SelectedPath; set => SelectedPath = value; }
        public static string SingleSource { get => SelectedPath; set => SelectedPath = value; }

        // The file shown as in progress.
        public static string CurrentFileName;
        public static string CurrentOutputName { get => CurrentFileName; set => CurrentFileName = value; }
        public static string CurrentItemName { get => CurrentFileName; set => CurrentFileName = value; }

        // The MessageBox caption.
        public static string AppTitle = "PST Export";
        public static string MessageCaption { get => AppTitle; set => AppTitle = value; }

        // Set once a driver has finished and its message was closed.
        public static bool IsCompleted;
        public static bool ExportCompleted { get => IsCompleted; set => IsCompleted = value; }

        // List mode: store files and folder entries in order. With UseDateFilter: the item filters.
        public static List<string> DateFilters = new List<string>();
        public static IEWSClient ExchangeClient;

        // The unregistered copy's limit of 20 items per folder.
        public static bool LimitEnabled { get; } = true;

        public static bool IsCancelled, IsPaused, UseDateFilter, SanitizeNames, ValidateItems;
        public static bool ConvertOutput, EmbedAttachments, KeepAttachmentFiles, MergeIntoSinglePdf, RemoveMessageFolder;
        public static bool MergeIntoRoot, SplitByFile, SplitBySize, SplitDatabase, UseOutputFolder, UseSourceName;
        public static int FolderItemCount, ProcessedCount, SavedCount;
        public static string CurrentFolderName, NameFormat, MaxDatabaseSize, SplitSize;
        public static DateTime StartDate, EndDate;
    }
}
