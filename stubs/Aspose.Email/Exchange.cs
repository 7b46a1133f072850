// Stand-in for the Exchange (EWS) client types of Aspose.Email (a paid library that is not served
// here). Every caller sits behind a hidden string, so no job reaches them.
using System.Collections.Generic;
using Aspose.Email.Mapi;

namespace Aspose.Email.Clients.Exchange
{
    public enum ExchangeFolderType { Appointment, Contact, Task }

    public class ExchangeFolderInfo
    {
        public string Uri => throw NotReached.Error("ExchangeFolderInfo");
        public string DisplayName => throw NotReached.Error("ExchangeFolderInfo");
    }

    public class ExchangeFolderInfoCollection : List<ExchangeFolderInfo> { }

    public class ExchangeMailboxInfo
    {
        public string RootUri => throw NotReached.Error("ExchangeMailboxInfo");
    }
}

namespace Aspose.Email.Clients.Exchange.WebService
{
    public interface IEWSClient
    {
        ExchangeMailboxInfo MailboxInfo { get; }
        ExchangeFolderInfo CreateFolder(string parentUri, string name);
        ExchangeFolderInfo CreateFolder(string parentUri, string name, ExchangeFolderType type);
        ExchangeFolderInfoCollection ListSubFolders(string parentUri);
        string CreateContact(MapiContact contact);
        void CreateAppointment(MapiCalendar appointment, string folderUri);
        string AppendMessage(string folderUri, MapiMessage message, bool markAsSent);
        string CreateTask(string folderUri, MapiTask task);
    }
}
