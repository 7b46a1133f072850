// Stand-in for NReco.PdfGenerator (not served here), whose renderer is not rebuilt: the HTML is
// laid out by iTextSharp's simple HTML parser instead.
using System.IO;
using iTextSharp.text;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;

namespace NReco.PdfGenerator
{
    public class HtmlToPdfConverter
    {
        public byte[] GeneratePdf(string html)
        {
            var output = new MemoryStream();
            var document = new Document();
            PdfWriter.GetInstance(document, output);
            document.Open();
            new HtmlWorker(document).Parse(new StringReader(html));
            document.Close();
            return output.ToArray();
        }
    }
}
