// Stand-in for the PST store of Aspose.Email (a paid library that is not served here). Outlook's
// PST format would outgrow all of its callers, so this store is one plain XML document kept in
// the .pst file:
//
//   <store>                                        the unnamed root folder
//     <folder name="Top of Personal Folders">      a folder; class is its container class
//       <folder name="Inbox" class="IPF.Note">
//         <item class="IPM.Note">                  IPM.Note, IPM.Contact, IPM.Appointment, IPM.Task
//           <Subject>Hello</Subject>               one element a property
//           <SenderName>Ann Lee</SenderName>
//           <SenderEmailAddress>ann@example.com</SenderEmailAddress>
//           <DisplayTo>Bob Smith</DisplayTo>
//           <ClientSubmitTime>2024-03-01T10:00:00</ClientSubmitTime>
//           <DeliveryTime>2024-03-01T10:00:05</DeliveryTime>
//           <Body>The text of the message.</Body>
//           <attachment name="notes.txt">aGVsbG8=</attachment>   the file's bytes in base64
//         </item>
//         <item class="IPM.Contact">
//           <DisplayName>Bob Smith</DisplayName>
//           <MobileTelephoneNumber>+1 555 0100</MobileTelephoneNumber>
//           <HomeTelephoneNumber>+1 555 0101</HomeTelephoneNumber>
//           <Email1>bob@example.com</Email1>
//         </item>
//       </folder>
//     </folder>
//   </store>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public enum FileFormatVersion { Unicode }

    public enum StandardIpmFolder { Appointments, Calendar, Contacts, DeletedItems, Drafts, Inbox, Journal, Notes, Outbox, SentItems }

    public class PersonalStorage : IDisposable
    {
        private readonly string path;
        private readonly XDocument document;
        internal bool Changed;

        private PersonalStorage(string path, XDocument document)
        {
            this.path = path;
            this.document = document;
        }

        public FolderInfo RootFolder => new FolderInfo(document.Root, this);

        public static PersonalStorage FromFile(string path)
        {
            using (Stream stream = File.OpenRead(path))
                return new PersonalStorage(path, XDocument.Load(stream));
        }

        public static PersonalStorage Create(string path, FileFormatVersion version)
        {
            var storage = new PersonalStorage(path, new XDocument(new XElement("store")));
            storage.Write();
            return storage;
        }

        public MapiMessage ExtractMessage(MessageInfo info) => new MapiMessage(info.Item);

        public MapiAttachmentCollection ExtractAttachments(MessageInfo info)
        {
            var attachments = new MapiAttachmentCollection();
            attachments.AddRange(info.Item.Elements("attachment").Select(a => new MapiAttachment(a)));
            return attachments;
        }

        public FolderInfo CreatePredefinedFolder(string name, StandardIpmFolder type) => RootFolder.AddSubFolder(name, type);

        private void Write()
        {
            using (Stream stream = File.Create(path))
                document.Save(stream);
            Changed = false;
        }

        public void Dispose()
        {
            if (Changed)
                Write();
        }
    }

    public class FolderInfo
    {
        private readonly XElement folder;
        private readonly PersonalStorage storage;

        internal FolderInfo(XElement folder, PersonalStorage storage)
        {
            this.folder = folder;
            this.storage = storage;
        }

        public string DisplayName => (string)folder.Attribute("name") ?? "";

        public int ContentCount => folder.Elements("item").Count();

        public bool HasSubFolders => folder.Elements("folder").Any();

        public FolderInfoCollection GetSubFolders()
        {
            var folders = new FolderInfoCollection();
            folders.AddRange(folder.Elements("folder").Select(f => new FolderInfo(f, storage)));
            return folders;
        }

        public MessageInfoCollection GetContents(int start, int count)
        {
            var messages = new MessageInfoCollection();
            messages.AddRange(folder.Elements("item").Skip(start).Take(count).Select(i => new MessageInfo(i)));
            return messages;
        }

        public FolderInfo GetSubFolder(string name) => GetSubFolders().FirstOrDefault(f => f.DisplayName == name);

        public FolderInfo AddSubFolder(string name) => AddSubFolder(name, StandardIpmFolder.Inbox);

        public FolderInfo AddSubFolder(string name, StandardIpmFolder type)
        {
            string containerClass;
            switch (type)
            {
                case StandardIpmFolder.Contacts: containerClass = "IPF.Contact"; break;
                case StandardIpmFolder.Appointments:
                case StandardIpmFolder.Calendar: containerClass = "IPF.Appointment"; break;
                case StandardIpmFolder.Journal: containerClass = "IPF.Journal"; break;
                case StandardIpmFolder.Notes: containerClass = "IPF.StickyNote"; break;
                default: containerClass = "IPF.Note"; break;
            }
            var added = new XElement("folder", new XAttribute("name", name), new XAttribute("class", containerClass));
            folder.Add(added);
            storage.Changed = true;
            return new FolderInfo(added, storage);
        }

        public FolderInfo AddSubFolder(string name, string containerClass) => throw NotReached.Error("FolderInfo.AddSubFolder(name, containerClass)");

        public void AddMapiMessageItem(IMapiMessageItem item)
        {
            folder.Add(new XElement(((MapiItem)item).Item));
            storage.Changed = true;
        }

        public void AddMessage(MapiMessage message) => throw NotReached.Error("FolderInfo.AddMessage");

        /// <summary>
        /// The display names from the root's first subfolder down to this folder, joined by a
        /// backslash: "Top of Personal Folders\Inbox".
        /// </summary>
        public string RetrieveFullPath() => string.Join("\\", folder.AncestorsAndSelf("folder").Reverse().Select(f => (string)f.Attribute("name")));
    }

    public class FolderInfoCollection : List<FolderInfo> { }

    public class MessageInfo
    {
        internal readonly XElement Item;

        internal MessageInfo(XElement item)
        {
            Item = item;
        }
    }

    public class MessageInfoCollection : List<MessageInfo> { }
}
