/*
 * Wraps one native pdfium document handle and turns its pages into pixel data. Open loads a file,
 * optionally with a password, and swaps it in for any document already held. RenderPageBytes loads
 * a page, sizes a bitmap from the page's point size, the scale and the rotation, renders into it
 * and copies out BGRA bytes; RenderPage wraps those bytes in a WPF WriteableBitmap. Each method
 * that touches the handle takes the same lock, so calls from different threads run one at a time.
 * Close and Dispose release the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolvaLio.PdfReader
{
    /// <summary>
    /// Render result ready for WPF: the bitmap, its pixel size, and the page's point size after any
    /// rotation swap.
    /// </summary>
    public class RenderedPage
    {
        public WriteableBitmap Bitmap;
        public int PixelWidth, PixelHeight;
        public double PageWidthPt, PageHeightPt;   // 原始点大小 (未乘缩放)
    }

    /// <summary>
    /// Raw render result holding Width*Height*4 bytes in packed rows, at 4 bytes per pixel, with
    /// the point size after any rotation swap.
    /// </summary>
    public class RenderedBytes
    {
        public byte[]  Pixels;
        public int     Width, Height;
        public double  PageWidthPt, PageHeightPt;
    }

    /// <summary>一个已打开的 PDF 文档，封装页数/页尺寸/渲染。各操作通过 _gate 串行。</summary>
    public class PdfDoc : IDisposable
    {
        /// <summary>
        /// Lock shared by Open, GetPageSize, RenderPageBytes and Close, guarding _doc and the
        /// pdfium calls made on it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Native document handle; IntPtr.Zero means no document is open.
        /// </summary>
        private IntPtr _doc = IntPtr.Zero;
        public int PageCount { get; private set; }
        public string Path { get; private set; }
        public string Password { get; private set; }

        /// <summary>打开文档。成功返回 0，否则返回 Pdfium.ERR_*。</summary>
        public int Open(string path, string password)
        {
            lock (_gate)
            {
                Pdfium.EnsureLibrary();
                // A null password is passed as a null array rather than through Utf8, which would
                // turn null into a lone terminator byte.
                IntPtr doc = Pdfium.FPDF_LoadDocument(Pdfium.Utf8(path),
                                                      password == null ? null : Pdfium.Utf8(password));
                // On load failure the pdfium error code is returned, and any previously opened
                // document stays in place.
                if (doc == IntPtr.Zero) return Pdfium.FPDF_GetLastError();
                int pc = Pdfium.FPDF_GetPageCount(doc);
                // A document reporting no pages is closed again and reported as a format error,
                // again leaving the old handle untouched.
                if (pc <= 0) { Pdfium.FPDF_CloseDocument(doc); return Pdfium.ERR_FORMAT; }
                // The old handle is released only after the new one has proved usable, so a failed
                // Open never discards the document already open.
                if (_doc != IntPtr.Zero) Pdfium.FPDF_CloseDocument(_doc);
                _doc = doc; PageCount = pc; Path = path; Password = password;
                return Pdfium.ERR_SUCCESS;
            }
        }

        /// <summary>取指定页的点大小(日志/诊断用)。</summary>
        public void GetPageSize(int index, out double wPt, out double hPt)
        {
            lock (_gate)
            {
                IntPtr page = Pdfium.FPDF_LoadPage(_doc, index);
                // These defaults, 595 by 842 points, are what the caller gets when the page cannot
                // be loaded.
                wPt = 595; hPt = 842;
                if (page == IntPtr.Zero) return;
                try { wPt = Pdfium.FPDF_GetPageWidth(page); hPt = Pdfium.FPDF_GetPageHeight(page); }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
        }

        /// <summary>渲染为 Bgr32 的 WriteableBitmap。scale = 屏幕像素 / 点；rotate: 0/1/2/3。</summary>
        public RenderedPage RenderPage(int index, double scale, int rotate)
        {
            // Renders under the lock through RenderPageBytes and builds the WPF bitmap outside it;
            // a null from the render step is passed on.
            RenderedBytes rb = RenderPageBytes(index, scale, rotate);
            if (rb == null) return null;
            RenderedPage r = new RenderedPage();
            r.PixelWidth = rb.Width; r.PixelHeight = rb.Height;
            r.PageWidthPt = rb.PageWidthPt; r.PageHeightPt = rb.PageHeightPt;
            // Bgr32 ignores the fourth byte of each pixel, so the pdfium buffer is copied as is,
            // with a stride of Width*4 because the rows are packed.
            r.Bitmap = new WriteableBitmap(rb.Width, rb.Height, 96, 96, PixelFormats.Bgr32, null);
            r.Bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, rb.Width, rb.Height), rb.Pixels, rb.Width * 4, 0);
            return r;
        }

        /// <summary>渲染为 BGRA 像素数组。线程安全（使用 _gate 串行）。</summary>
        public RenderedBytes RenderPageBytes(int index, double scale, int rotate)
        {
            lock (_gate)
            {
                IntPtr page = Pdfium.FPDF_LoadPage(_doc, index);
                if (page == IntPtr.Zero) return null;
                try
                {
                    double wPt = Pdfium.FPDF_GetPageWidth(page);
                    double hPt = Pdfium.FPDF_GetPageHeight(page);
                    // 横放 (rotate 1/3) 时尺寸互换
                    bool sw = (rotate == 1 || rotate == 3);
                    double outWpt = sw ? hPt : wPt;
                    double outHpt = sw ? wPt : hPt;
                    // Converts points to 96-dpi pixels times scale, truncated and at least 1: a
                    // 595 pt wide page at scale 1.0 gives 595/72*96 = 793.3, so 793 px.
                    int px = Math.Max(1, (int)(outWpt / 72.0 * 96 * scale));
                    int py = Math.Max(1, (int)(outHpt / 72.0 * 96 * scale));
                    // 像素上限：单维 8192，面积 1.2e7（约 4.1K×2.9K）
                    double cap = Math.Min(1.0, Math.Min(8192.0 / px, 8192.0 / py));
                    // The per-side cap keeps each side at or below 8192 px; the area test uses the
                    // uncapped size and, when it fires, replaces that cap with a smaller one.
                    // Example: 10000x5000 gives a cap of 0.8192, but the area is still above
                    // 12,000,000, so the cap becomes sqrt(12e6/5e7) = 0.4899 and the bitmap is
                    // 4898x2449.
                    if ((double)px * py * cap * cap > 12000000.0)
                        cap = Math.Sqrt(12000000.0 / ((double)px * py));
                    px = Math.Max(1, (int)(px * cap));
                    py = Math.Max(1, (int)(py * cap));
                    if (px > 16000 || py > 16000) return null;   // 极端超大页兜底
                    // Alpha flag 0 asks for a bitmap without an alpha channel; a zero handle means
                    // allocation failed, and null is returned.
                    IntPtr bmp = Pdfium.FPDFBitmap_Create(px, py, 0);
                    if (bmp == IntPtr.Zero) return null;
                    // The whole bitmap is painted opaque white first, so areas the page leaves
                    // unpainted come out white.
                    Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, px, py, 0xFFFFFFFF);
                    // rotate goes straight to pdfium, which turns the content; px and py were
                    // already swapped above to fit the turned page.
                    Pdfium.FPDF_RenderPageBitmap(bmp, page, 0, 0, px, py, rotate, 0x01 /*ANNOT*/ | 0x02 /*LCD_TEXT*/ | 0x04 /*NO_NATIVETEXT*/);
                    RenderedBytes rb = new RenderedBytes();
                    rb.Width = px; rb.Height = py; rb.PageWidthPt = outWpt; rb.PageHeightPt = outHpt;
                    rb.Pixels = new byte[px * py * 4];
                    IntPtr buf = Pdfium.FPDFBitmap_GetBuffer(bmp);
                    // Copies Width*Height*4 bytes, matching pdfium's Width*4 stride for this
                    // bitmap; the copy has to happen before FPDFBitmap_Destroy frees the buffer.
                    Marshal.Copy(buf, rb.Pixels, 0, rb.Pixels.Length);
                    Pdfium.FPDFBitmap_Destroy(bmp);
                    return rb;
                }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
        }

        public void Close()
        {
            lock (_gate)
            {
                // A second call finds _doc zero and does nothing.
                if (_doc != IntPtr.Zero) { Pdfium.FPDF_CloseDocument(_doc); _doc = IntPtr.Zero; }
            }
        }

        /// <summary>
        /// Same as Close; the instance can be opened again with Open afterwards.
        /// </summary>
        public void Dispose() { Close(); }
    }
}
