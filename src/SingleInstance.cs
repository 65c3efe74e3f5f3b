using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SolvaLio.PdfReader
{
    /// <summary>单实例：第二次启动时把命令行里的文件经 WM_COPYDATA 交给已运行的窗口。</summary>
    public static class SingleInstance
    {
        public const int WM_COPYDATA = 0x4A;

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT { public IntPtr dwData; public int cbData; public IntPtr lpData; }

        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool   AllowSetForegroundWindow(int processId);

        /// <summary>
        /// Held from the first start until the process ends; a static field keeps it from being
        /// collected.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// Called by App.Main before any window. True when another instance runs and the file was
        /// sent to its main window; false means start as usual.
        /// </summary>
        public static bool HandOff(string[] args)
        {
            bool createdNew;
            _mutex = new Mutex(true, "SolvaLio.PdfReader.SingleInstance", out createdNew);
            if (createdNew || args.Length == 0) return false;
            try
            {
                Process me = Process.GetCurrentProcess();
                foreach (Process p in Process.GetProcessesByName(me.ProcessName))
                {
                    if (p.Id == me.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                    // The running instance may have another working folder, so the path goes as a full path.
                    IntPtr cds = ToCopyData(Path.GetFullPath(args[0]));
                    try
                    {
                        // Lets the receiver's Activate() bring its window to the front.
                        AllowSetForegroundWindow(p.Id);
                        SendMessage(p.MainWindowHandle, WM_COPYDATA, IntPtr.Zero, cds);
                    }
                    finally { Marshal.FreeHGlobal(cds); }
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// One unmanaged block: the COPYDATASTRUCT, then the UTF-16 text with its '\0'. Freed with
        /// Marshal.FreeHGlobal.
        /// </summary>
        public static IntPtr ToCopyData(string s)
        {
            int head = Marshal.SizeOf(typeof(COPYDATASTRUCT));
            byte[] text = Encoding.Unicode.GetBytes(s + "\0");
            IntPtr block = Marshal.AllocHGlobal(head + text.Length);
            Marshal.Copy(text, 0, block + head, text.Length);
            COPYDATASTRUCT cds = new COPYDATASTRUCT { dwData = IntPtr.Zero, cbData = text.Length, lpData = block + head };
            Marshal.StructureToPtr(cds, block, false);
            return block;
        }

        /// <summary>读取 WM_COPYDATA 的 lParam 中的 UTF-16 路径（去掉结尾的 '\0'）；无数据时返回 null。</summary>
        public static string FromCopyData(IntPtr lParam)
        {
            if (lParam == IntPtr.Zero) return null;
            COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
            if (cds.lpData == IntPtr.Zero) return null;
            return Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2).TrimEnd('\0');
        }
    }
}
