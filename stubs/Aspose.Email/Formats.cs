// Stand-in for the save options, mail message, mbox writer and calendar format of Aspose.Email
// (a paid library that is not served here). Only code behind a hidden string loads a MailMessage
// or writes an mbox file, so those members throw.
using System;
using System.IO;

namespace Aspose.Email
{
    public class SaveOptions
    {
        public static readonly SaveOptions DefaultHtml = new SaveOptions();
        public static readonly SaveOptions DefaultMhtml = new SaveOptions();
        public static readonly SaveOptions DefaultEml = new SaveOptions();
        public static readonly SaveOptions DefaultMsg = new SaveOptions();
    }

    public class MailMessage : IDisposable
    {
        public static MailMessage Load(string path) => throw NotReached.Error("MailMessage.Load");
        public void Dispose() => throw NotReached.Error("MailMessage");
    }
}

namespace Aspose.Email.Storage.Mbox
{
    public class MboxStorageWriter : IDisposable
    {
        public void WriteMessage(MailMessage message) => throw NotReached.Error("MboxStorageWriter.WriteMessage");
        public void Dispose() { }
    }

    public class MboxrdStorageWriter : MboxStorageWriter
    {
        public MboxrdStorageWriter(Stream stream, bool leaveOpen) => throw NotReached.Error("MboxrdStorageWriter");
    }
}

namespace Aspose.Email.Calendar
{
    public enum AppointmentSaveFormat { Ics }
}
