/*
 * Declares the pdfium entry points this program calls, using the cdecl calling convention, plus
 * helpers for passing strings and for initializing the library once per process. Strings go to
 * native code as NUL-terminated UTF-8 byte arrays built by Utf8. EnsureLibrary has to run before
 * any other pdfium call; PdfDoc.Open calls it each time, and after the first success the flag
 * makes each later call return at once.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SolvaLio.PdfReader
{
    /// <summary>pdfium.dll P/Invoke — 部分关键签名。</summary>
    public static class Pdfium
    {
        /// <summary>
        /// These values match pdfium's FPDF_ERR_* codes returned by FPDF_GetLastError, so
        /// PdfDoc.Open can return either kind through the same int.
        /// </summary>
        public const int ERR_SUCCESS  = 0, ERR_UNKNOWN = 1, ERR_FILE = 2, ERR_FORMAT = 3,
                         ERR_PASSWORD = 4, ERR_SECURITY = 5, ERR_PAGE = 6;

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void   FPDF_InitLibrary();
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void   FPDF_DestroyLibrary();
        /// <summary>
        /// Both arguments have to be NUL-terminated byte strings; a null password array reaches
        /// native code as a null pointer.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDF_LoadDocument(byte[] path, byte[] password);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void   FPDF_CloseDocument(IntPtr doc);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int    FPDF_GetPageCount(IntPtr doc);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void   FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern double FPDF_GetPageWidth(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern double FPDF_GetPageHeight(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFBitmap_Create(int w, int h, int alpha);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void   FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void   FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void   FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int    FPDF_GetLastError();

        /// <summary>
        /// Appends the terminator before encoding, so "a.pdf" becomes 6 bytes ending in 0; a null s
        /// becomes a single zero byte, because null concatenates as empty.
        /// </summary>
        public static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }

        /// <summary>
        /// Set only after FPDF_InitLibrary returns without throwing, so a failed init is tried
        /// again on the next call.
        /// </summary>
        private static bool _libReady;
        private static readonly object _libGate = new object();
        public static void EnsureLibrary()
        {
            if (_libReady) return;
            // The second check under the lock stops two threads that both saw false from
            // initializing twice.
            lock (_libGate)
            {
                if (_libReady) return;
                // A missing pdfium.dll, or one built for a different bitness, surfaces as
                // InvalidOperationException with a message for the user; other exceptions pass
                // through unchanged.
                try { FPDF_InitLibrary(); }
                catch (DllNotFoundException) { throw new InvalidOperationException("PDF 渲染引擎 pdfium.dll 缺失，请重新安装本程序（不要单独拷贝 exe）。"); }
                catch (BadImageFormatException) { throw new InvalidOperationException("PDF 渲染引擎与当前系统位数不匹配（本程序需要 64 位 Windows）。"); }
                _libReady = true;
            }
        }
    }
}
