// Stand-in for the Office host's Word interop (no interop package is served, and Mono can't
// activate COM). Every caller sits behind a hidden string, so no job reaches these members. The
// COM calls leave out ref and optional arguments, so plain overloads take both forms.
namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveFormat { wdFormatDocument, wdFormatPDF, wdFormatRTF, wdFormatXPS }

    public enum WdSaveOptions { wdDoNotSaveChanges }

    public enum WdViewType { wdPrintView }

    public interface _Application
    {
        void Quit(ref object saveChanges, ref object originalFormat, ref object routeDocument);
    }

    public interface _Document
    {
        void Close(ref object saveChanges, ref object originalFormat, ref object routeDocument);
    }

    /// <summary>
    /// Every member of this class and the Word classes below throws NotSupportedException, whereas
    /// Word's interop classes run Word through COM.
    /// </summary>
    public class Application : _Application
    {
        public bool Visible { set => throw NotReached.Error("Word"); }
        public bool ScreenUpdating { set => throw NotReached.Error("Word"); }
        public Documents Documents => throw NotReached.Error("Word");
        public void Quit(ref object saveChanges, ref object originalFormat, ref object routeDocument) => throw NotReached.Error("Word");
        public void Quit(object saveChanges, object originalFormat, object routeDocument) => throw NotReached.Error("Word");
    }

    public class Documents
    {
        public Document Add(ref object template, ref object newTemplate, ref object documentType, ref object visible) => throw NotReached.Error("Word");
        public Document Open(ref object a1, ref object a2, ref object a3, ref object a4, ref object a5, ref object a6, ref object a7, ref object a8,
            ref object a9, ref object a10, ref object a11, ref object a12, ref object a13, ref object a14, ref object a15) => throw NotReached.Error("Word");
        public Document Open(ref object a1, ref object a2, ref object a3, ref object a4, ref object a5, ref object a6, ref object a7, ref object a8,
            ref object a9, ref object a10, ref object a11, ref object a12, ref object a13, ref object a14, ref object a15, ref object a16) => throw NotReached.Error("Word");
    }

    public class Document : _Document
    {
        /// <summary>
        /// InlineShapes is a plain array here, whereas Word's interop returns an InlineShapes
        /// collection object.
        /// </summary>
        public InlineShape[] InlineShapes => throw NotReached.Error("Word");
        public Range Content => throw NotReached.Error("Word");
        public Window ActiveWindow => throw NotReached.Error("Word");
        public void Activate() => throw NotReached.Error("Word");
        public void SaveAs(object fileName, object fileFormat) => throw NotReached.Error("Word");
        public void SaveAs(ref object a1, ref object a2, ref object a3, ref object a4, ref object a5, ref object a6, ref object a7, ref object a8,
            ref object a9, ref object a10, ref object a11, ref object a12, ref object a13, ref object a14, ref object a15, ref object a16) => throw NotReached.Error("Word");
        public void Close(ref object saveChanges, ref object originalFormat, ref object routeDocument) => throw NotReached.Error("Word");
        public void Close(object saveChanges, object originalFormat, object routeDocument) => throw NotReached.Error("Word");
    }

    public class InlineShape
    {
        public LinkFormat LinkFormat => throw NotReached.Error("Word");
    }

    public class LinkFormat
    {
        public bool SavePictureWithDocument { set => throw NotReached.Error("Word"); }
        public void BreakLink() => throw NotReached.Error("Word");
    }

    public class Range
    {
        public void InsertBefore(string text) => throw NotReached.Error("Word");
    }

    public class Window
    {
        public View View => throw NotReached.Error("Word");
    }

    public class View
    {
        public WdViewType Type { set => throw NotReached.Error("Word"); }
    }
}
