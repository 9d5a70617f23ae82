// Stand-in for DevExpress.Pdf (not served): only the members that src/ calls. PdfPig reads the
// PDF; Print is a plain renderer stand-in that prints each page's text through a PrintDocument.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using UglyToad.PdfPig.Content;

namespace DevExpress.Pdf
{
    public enum PdfPrintPageOrientation
    {
        Auto,
        Portrait,
        Landscape
    }

    public class PdfPrinterSettings
    {
        public PdfPrintPageOrientation PageOrientation { get; set; }
        public PrinterSettings Settings { get; } = new PrinterSettings();
        public float PrintingDpi { get; set; }
    }

    public class PdfMetadata
    {
        /// <summary>
        /// The XMP packet as text.
        /// </summary>
        public string Data { get; set; }
    }

    public class PdfRectangle
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class PdfPage
    {
        /// <summary>
        /// In points.
        /// </summary>
        public PdfRectangle MediaBox { get; set; }
        internal string Text { get; set; }
    }

    public class PdfDocument
    {
        /// <summary>
        /// Null when the PDF has no XMP metadata stream.
        /// </summary>
        public PdfMetadata Metadata { get; set; }
        public IList<PdfPage> Pages { get; } = new List<PdfPage>();
    }

    public class PdfDocumentProcessor : IDisposable
    {
        public PdfDocument Document { get; private set; }

        public void LoadDocument(Stream stream)
        {
            var bytes = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(bytes);
            using (var pdf = UglyToad.PdfPig.PdfDocument.Open(bytes.ToArray()))
            {
                Document = new PdfDocument();
                if (pdf.TryGetXmpMetadata(out XmpMetadata xmp))
                {
                    Document.Metadata = new PdfMetadata { Data = Encoding.UTF8.GetString(xmp.GetXmlMemory().ToArray()) };
                }
                foreach (var page in pdf.GetPages())
                {
                    var box = page.MediaBox.Bounds;
                    Document.Pages.Add(new PdfPage { MediaBox = new PdfRectangle { Width = box.Width, Height = box.Height }, Text = page.Text });
                }
            }
        }

        /// <summary>
        /// One printed page per PDF page, carrying that page's text. Auto turns a page wider than
        /// high to landscape.
        /// </summary>
        public void Print(PdfPrinterSettings settings)
        {
            Func<PdfPage, bool> landscape = page => settings.PageOrientation == PdfPrintPageOrientation.Landscape
                || (settings.PageOrientation == PdfPrintPageOrientation.Auto && page.MediaBox.Width > page.MediaBox.Height);
            using (var print = new PrintDocument())
            using (var font = new Font(FontFamily.GenericSansSerif, 10))
            {
                print.PrinterSettings = settings.Settings;
                print.DefaultPageSettings = settings.Settings.DefaultPageSettings;
                // Mono takes the orientation of the whole job from the default page settings.
                print.DefaultPageSettings.Landscape = landscape(Document.Pages[0]);
                print.PrintController = new StandardPrintController();
                int index = 0;
                print.QueryPageSettings += (s, e) => e.PageSettings.Landscape = landscape(Document.Pages[index]);
                print.PrintPage += (s, e) =>
                {
                    e.Graphics.DrawString(Document.Pages[index].Text, font, Brushes.Black, e.MarginBounds);
                    index++;
                    e.HasMorePages = index < Document.Pages.Count;
                };
                print.Print();
            }
        }

        public void Dispose()
        {
            Document = null;
        }
    }
}
