// Stand-in for the Office host's Excel, PowerPoint and Office core interop (no interop package is
// served, and Mono can't activate COM). Every caller sits behind a hidden string, so no job
// reaches these members.
namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoFalse, msoTrue }
}

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFixedFormatType { xlTypePDF }

    public enum XlFixedFormatQuality { xlQualityStandard }

    public interface _Workbook
    {
        void Close(object saveChanges, object fileName, object routeWorkbook);
    }

    /// <summary>
    /// Every member of this class, Workbooks and Workbook throws NotSupportedException, whereas
    /// Excel's interop Application starts and drives Excel through COM.
    /// </summary>
    public class Application
    {
        public bool DisplayAlerts { set => throw NotReached.Error("Excel"); }
        public Workbooks Workbooks => throw NotReached.Error("Excel");
        public void Quit() => throw NotReached.Error("Excel");
    }

    public class Workbooks
    {
        public Workbook Open(object a1, object a2, object a3, object a4, object a5, object a6, object a7, object a8,
            object a9, object a10, object a11, object a12, object a13, object a14, object a15) => throw NotReached.Error("Excel");
    }

    public class Workbook : _Workbook
    {
        public void ExportAsFixedFormat(XlFixedFormatType type, object fileName, object quality, object includeDocProperties,
            object ignorePrintAreas, object from, object to, object openAfterPublish, object fixedFormatExtClassPtr) => throw NotReached.Error("Excel");
        public void Close(object saveChanges, object fileName, object routeWorkbook) => throw NotReached.Error("Excel");
    }
}

namespace Microsoft.Office.Interop.PowerPoint
{
    using Microsoft.Office.Core;

    public enum PpAlertLevel { ppAlertsNone }

    public enum PpSaveAsFileType { ppSaveAsPDF }

    /// <summary>
    /// Every member of this class, Presentations and Presentation throws NotSupportedException,
    /// whereas PowerPoint's interop opens, saves and closes presentations through COM.
    /// </summary>
    public class Application
    {
        public bool DisplayDocumentInformationPanel { set => throw NotReached.Error("PowerPoint"); }
        public PpAlertLevel DisplayAlerts { set => throw NotReached.Error("PowerPoint"); }
        public Presentations Presentations => throw NotReached.Error("PowerPoint");
        public void Quit() => throw NotReached.Error("PowerPoint");
    }

    public class Presentations
    {
        public Presentation Open(string fileName, MsoTriState readOnly, MsoTriState untitled, MsoTriState withWindow) => throw NotReached.Error("PowerPoint");
    }

    public class Presentation
    {
        public void SaveAs(string fileName, PpSaveAsFileType type, MsoTriState embedFonts) => throw NotReached.Error("PowerPoint");
        public void Close() => throw NotReached.Error("PowerPoint");
    }
}
