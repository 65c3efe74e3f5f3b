/*
 * Declares the dwmapi.dll DwmSetWindowAttribute call, which sets one integer attribute on a window
 * handle.
 */
using System;
using System.Runtime.InteropServices;

namespace SolvaLio.PdfReader
{
    internal static class Dwm
    {
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    }
}
