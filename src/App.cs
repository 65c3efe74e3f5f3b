using System;
using System.Windows;

namespace SolvaLio.PdfReader {
    public static class App {
        [STAThread]
        public static void Main(string[] args) {
            // 已有实例在运行且命令行带文件：交给它打开，本进程不开窗口
            if (SingleInstance.HandOff(args)) return;
            new Application().Run(new MainWindow());
        }
    }
}
