using System.Windows;
using System.Windows.Controls;

namespace SolvaLio.PdfReader {
    // 大文档提醒：页面随滚动逐页渲染
    public class BigDocDialog : Window {
        public BigDocDialog(Window owner, int pageCount) {
            Owner = owner; Title = "大文档提醒"; ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;
            Background = Palette.BrushBgMain; FontFamily = Palette.FontMain;
            var panel = new StackPanel { Width = 320, Margin = new Thickness(24, 20, 24, 20) };
            panel.Children.Add(new TextBlock { Text = "该文档共 " + pageCount + " 页。\n页面会在滚动到时逐页渲染，请稍候片刻。", FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Palette.BrushFgBody });
            // IsCancel：点击、回车或 Esc 都关闭对话框
            panel.Children.Add(new Button { Content = "确定", IsDefault = true, IsCancel = true, Width = 72, Height = 28, Margin = new Thickness(0, 20, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, BorderThickness = new Thickness(0), Background = Palette.BrushOrange, Foreground = Palette.BrushWhite });
            Content = panel;
        }
    }
}
