using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace SolvaLio.PdfReader {
    // 关于：程序名与版本（读自程序集）
    public class AboutDialog : Window {
        public AboutDialog(Window owner) {
            Owner = owner; Title = "关于"; ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;
            Background = Palette.BrushBgMain; FontFamily = Palette.FontMain;
            var panel = new StackPanel { Width = 280, Margin = new Thickness(24, 20, 24, 20) };
            panel.Children.Add(new TextBlock { Text = "元圭PDF阅读器", FontSize = 18, FontFamily = Palette.FontMedium, Foreground = Palette.BrushFgStrong });
            panel.Children.Add(new TextBlock { Text = "版本 " + Assembly.GetExecutingAssembly().GetName().Version, FontSize = 12, Margin = new Thickness(0, 8, 0, 0), Foreground = Palette.BrushFgMuted });
            // IsCancel：点击、回车或 Esc 都关闭对话框
            panel.Children.Add(new Button { Content = "确定", IsDefault = true, IsCancel = true, Width = 72, Height = 28, Margin = new Thickness(0, 20, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, BorderThickness = new Thickness(0), Background = Palette.BrushOrange, Foreground = Palette.BrushWhite });
            Content = panel;
        }
    }
}
