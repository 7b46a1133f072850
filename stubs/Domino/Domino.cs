// Stand-in for the Lotus Notes host (Domino COM interop), which is not rebuilt. Every caller sits
// behind a hidden string, so no job reaches these members.
namespace Domino
{
    public enum ACLLEVEL { ACLLEVEL_READER }

    public enum EMBED_TYPE { EMBED_ATTACHMENT }

    /// <summary>
    /// This class and the Notes classes below throw NotSupportedException from every member, and
    /// NotesItem and NotesEmbeddedObject are empty. The Domino interop classes instead call into
    /// the Notes client.
    /// </summary>
    public class NotesSession
    {
        public bool ConvertMime { set => throw NotReached.Error("NotesSession"); }
        public void Initialize(string password) => throw NotReached.Error("NotesSession.Initialize");
        public NotesDbDirectory GetDbDirectory(string server) => throw NotReached.Error("NotesSession");
        public NotesStream CreateStream() => throw NotReached.Error("NotesSession");
    }

    public class NotesDbDirectory
    {
        public NotesDatabase OpenDatabase(string path, bool failSilently) => throw NotReached.Error("NotesDbDirectory");
    }

    public class NotesDatabase
    {
        public string Title { set => throw NotReached.Error("NotesDatabase"); }
        public NotesDatabase CreateFromTemplate(string server, string path, bool inherit, int maxSize) => throw NotReached.Error("NotesDatabase");
        public void GrantAccess(string name, ACLLEVEL level) => throw NotReached.Error("NotesDatabase");
        public NotesDocument CreateDocument() => throw NotReached.Error("NotesDatabase");
    }

    public class NotesDocument
    {
        public NotesItem ReplaceItemValue(string name, object value) => throw NotReached.Error("NotesDocument");
        public NotesMIMEEntity CreateMIMEEntity(string name) => throw NotReached.Error("NotesDocument");
        public NotesRichTextItem CreateRichTextItem(string name) => throw NotReached.Error("NotesDocument");
        public bool Save(bool force, bool makeResponse, bool markRead) => throw NotReached.Error("NotesDocument");
        public void PutInFolder(string folder, bool create) => throw NotReached.Error("NotesDocument");
    }

    public class NotesItem { }

    public class NotesEmbeddedObject { }

    public class NotesMIMEEntity
    {
        public NotesMIMEHeader CreateHeader(string name) => throw NotReached.Error("NotesMIMEEntity");
        public void SetContentFromText(NotesStream stream, string contentType, int encoding) => throw NotReached.Error("NotesMIMEEntity");
    }

    public class NotesMIMEHeader
    {
        public bool SetHeaderVal(string value) => throw NotReached.Error("NotesMIMEHeader");
    }

    public class NotesStream
    {
        public bool Open(string path, string charset) => throw NotReached.Error("NotesStream");
        public void Close() => throw NotReached.Error("NotesStream");
    }

    public class NotesRichTextItem
    {
        public NotesEmbeddedObject EmbedObject(EMBED_TYPE type, string className, string source, string name) => throw NotReached.Error("NotesRichTextItem");
    }
}
