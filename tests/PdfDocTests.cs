using System;
using System.IO;
using Xunit;

namespace SolvaLio.PdfReader.Tests
{
    /// <summary>
    /// box.pdf: one 200×100 pt white page with a black 100×50 pt box in the middle; locked.pdf is
    /// the same page, AES-256 with user password USER.
    /// </summary>
    public class PdfDocTests
    {
        static string Data(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name); }

        /// <summary>Blue byte of the BGRA pixel at (x, y).</summary>
        static byte Blue(RenderedBytes rb, int x, int y) { return rb.Pixels[(y * rb.Width + x) * 4]; }

        [Fact]
        public void OpensAndRendersAPage()
        {
            using (PdfDoc doc = new PdfDoc())
            {
                Assert.Equal(Pdfium.ERR_SUCCESS, doc.Open(Data("box.pdf"), null));
                Assert.Equal(1, doc.PageCount);
                double w, h;
                doc.GetPageSize(0, out w, out h);
                Assert.Equal(200.0, w);
                Assert.Equal(100.0, h);

                RenderedBytes rb = doc.RenderPageBytes(0, 1.5, 0);
                Assert.Equal((int)(200 / 72.0 * 96 * 1.5), rb.Width);
                Assert.Equal((int)(100 / 72.0 * 96 * 1.5), rb.Height);
                Assert.True(Blue(rb, rb.Width / 2, rb.Height / 2) < 64);
                Assert.Equal(255, Blue(rb, 5, 5));

                RenderedBytes turned = doc.RenderPageBytes(0, 1.5, 1);
                Assert.Equal(rb.Height, turned.Width);
                Assert.Equal(rb.Width, turned.Height);
                Assert.Equal(100.0, turned.PageWidthPt);
                Assert.True(Blue(turned, turned.Width / 2, turned.Height / 2) < 64);
            }
        }

        [Fact]
        public void OpenErrorsKeepTheOpenDocument()
        {
            string notPdf = Path.GetTempFileName();
            File.WriteAllText(notPdf, "plain text, not a PDF");
            try
            {
                using (PdfDoc doc = new PdfDoc())
                {
                    Assert.Equal(Pdfium.ERR_SUCCESS, doc.Open(Data("box.pdf"), null));
                    Assert.Equal(Pdfium.ERR_FILE, doc.Open(Data("missing.pdf"), null));
                    Assert.Equal(Pdfium.ERR_FORMAT, doc.Open(notPdf, null));
                    // 打开失败不影响当前文档
                    Assert.Equal(Data("box.pdf"), doc.Path);
                    Assert.NotNull(doc.RenderPageBytes(0, 1, 0));
                }
            }
            finally { File.Delete(notPdf); }
        }

        [Fact]
        public void PasswordProtectedPdfOpensWithTheRightPassword()
        {
            using (PdfDoc doc = new PdfDoc())
            {
                Assert.Equal(Pdfium.ERR_PASSWORD, doc.Open(Data("locked.pdf"), null));
                Assert.Equal(Pdfium.ERR_PASSWORD, doc.Open(Data("locked.pdf"), "wrong"));
                Assert.Equal(Pdfium.ERR_SUCCESS, doc.Open(Data("locked.pdf"), "USER"));
                RenderedBytes rb = doc.RenderPageBytes(0, 1, 0);
                Assert.True(Blue(rb, rb.Width / 2, rb.Height / 2) < 64);
            }
        }

        [Fact]
        public void HugeScaleIsCappedByAreaKeepingAspect()
        {
            using (PdfDoc doc = new PdfDoc())
            {
                doc.Open(Data("box.pdf"), null);
                RenderedBytes rb = doc.RenderPageBytes(0, 100, 0);
                Assert.True((long)rb.Width * rb.Height <= 12000000);
                Assert.True(rb.Width > 2000);
                Assert.InRange(rb.Width / (double)rb.Height, 1.99, 2.01);
            }
        }
    }
}
