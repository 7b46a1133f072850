/*
 * Runs one export from the command line. The first argument picks a PstFolderExporter method and
 * the second becomes the output root. Each later NAME=VALUE argument whose NAME is an ExportState
 * member sets that member before the run. The other arguments are kept in order as entries.
 * Depending on the method, they become the store path, the folder argument and the filters, or
 * only the filters. Main wraps Run so that Ctrl+C only raises the cancel flag, a timer closes open
 * forms, and a failure becomes a printed message and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Aspose.Email.Storage.Pst;

namespace PstExport
{
    /// <summary>
    /// The start: PstExport.exe METHOD OUTPUT [NAME=VALUE ...] [ENTRY ...] fills ExportState as
    /// the form did and runs one PstFolderExporter method.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Setting e.Cancel keeps the process alive on Ctrl+C, so the flag is the only record
            // of the request.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; ExportState.IsCancelled = true; };
            // Nobody answers the drivers' closing MessageBox in a run from the command line, so a
            // timer that ticks inside the box's own loop closes it.
            var closer = new Timer { Interval = 500 };
            // ToList copies OpenForms first, because closing a form removes it from that
            // collection and would break an enumeration over it.
            closer.Tick += (sender, e) => { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Close(); };
            closer.Start();
            try
            {
                Run(args);
                Console.WriteLine("Processed: " + ExportState.ProcessedCount + ", saved: " + ExportState.SavedCount);
                return 0;
            }
            catch (Exception error)
            {
                // A driver called through reflection has its exceptions wrapped in
                // TargetInvocationException, and unwrapping prints the exporter's own message.
                if (error is TargetInvocationException)
                    error = error.InnerException;
                Console.WriteLine("Error: " + error.Message);
                return 1;
            }
        }

        internal static void Run(string[] args)
        {
            if (args.Length < 2)
                throw new ArgumentException("usage: PstExport.exe METHOD OUTPUT [NAME=VALUE ...] [ENTRY ...]");
            string method = args[0];
            ExportState.OutputRoot = args[1];
            var entries = new List<string>();
            foreach (string arg in args.Skip(2))
            {
                int equals = arg.IndexOf('=');
                // An argument with no '=', one starting with '=', or one whose name is not an
                // ExportState member becomes an entry. For example, SanitizeNames=True sets the
                // bool field, while Inbox stays an entry.
                MemberInfo member = equals > 0 ? typeof(ExportState).GetMember(arg.Substring(0, equals)).FirstOrDefault() : null;
                if (member is FieldInfo field)
                    field.SetValue(null, Convert.ChangeType(arg.Substring(equals + 1), field.FieldType, CultureInfo.InvariantCulture));
                else if (member is PropertyInfo property)
                    property.SetValue(null, Convert.ChangeType(arg.Substring(equals + 1), property.PropertyType, CultureInfo.InvariantCulture));
                else
                    entries.Add(arg);
            }

            if (method == "CreateTarGz")
                PstFolderExporter.CreateTarGz(args[1], entries[0]);
            else if (method == "ExportFolders4" || method == "ExportFolders")
            {
                // Here entries[0] is the store file and entries[1] the folder argument, so only
                // entries from the third on are filters, and fewer than two entries throws.
                ExportState.DateFilters.AddRange(entries.Skip(2));
                using (PersonalStorage storage = PersonalStorage.FromFile(entries[0]))
                    if (method == "ExportFolders4")
                        PstFolderExporter.ExportContactsAsVCards(storage.RootFolder.GetSubFolders(), entries[1], args[1], storage);
                    else
                        PstFolderExporter.ExportFoldersAsXps(storage.RootFolder.GetSubFolders(), entries[1], args[1], storage, PstFolderExporter.OutputFolder);
            }
            else
            {
                ExportState.DateFilters.AddRange(entries);
                // Only a public method of that name without parameters is found, and overloads
                // with parameters are passed over.
                MethodInfo driver = typeof(PstFolderExporter).GetMethod(method, Type.EmptyTypes);
                if (driver == null)
                    throw new ArgumentException("No exporter method " + method + " without parameters.");
                driver.Invoke(null, null);
            }
        }
    }
}
