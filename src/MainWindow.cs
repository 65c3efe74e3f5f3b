/*
 * Hosts a PDF reader window made of a custom title bar with a toolbar, a scrolling column of page
 * images, and a status bar. Opening a file goes through OpenFile into OpenFileCore, which opens
 * the PdfDoc (asking for a password if needed), restores the saved page and zoom, and calls
 * RebuildFlow. RebuildFlowCore lays out one sized placeholder Image per page. RenderVisibleFlow,
 * driven by ScrollChanged, queues the pages near the viewport to one background thread, which
 * renders pixels and hands them back to the UI thread. A generation counter under _rqLock discards
 * results from before a rebuild, and EvictFarPages keeps the rendered cache within a page budget
 * and a byte budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SolvaLio.PdfReader {
    /// <summary>
    /// Custom-chromed reader window. Its fields cover document and view state, the scroll flow with
    /// its render cache, and the background render queue shared with RenderWorker.
    /// </summary>
    public class MainWindow : Window {
        private const string ORANGE = Palette.ORANGE;
        private const string TITLE_BG = Palette.BG_MAIN;
        private const string TEXT_DARK = Palette.FG_STRONG;
        /// <summary>
        /// Documents with more than this many pages show BigDocDialog after opening, unless privacy
        /// mode is on.
        /// </summary>
        private const int BIG_DOC_PAGES = 100;     // 大文档阈值（页）
        /// <summary>
        /// 160L &lt;&lt; 20 is 160 × 1,048,576 = 167,772,160 bytes. At 4 bytes per pixel that is
        /// roughly twenty pages of 1400 × 1500 pixels.
        /// </summary>
        private const long CACHE_BUDGET_BYTES = 160L << 20; // 渲染缓存上限：约 160MB
        /// <summary>
        /// EvictFarPages checks both limits together, and whichever one is exceeded starts
        /// eviction.
        /// </summary>
        private const int CACHE_MAX_PAGES = 16;             // 同时缓存的页数上限

        /// <summary>
        /// Used only by ApplyRoundCorners, and its return code is ignored.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        private Grid _root;
        private PdfDoc _doc;
        /// <summary>
        /// Target or current page, zero-based. RenderVisibleFlow overwrites it with the top visible
        /// page on every scroll, so navigation methods set it and then immediately rebuild or
        /// scroll.
        /// </summary>
        private int _pageIndex;
        /// <summary>
        /// Zero-based first visible page. It is the eviction anchor, is saved (plus one) as the
        /// reading position, and selects the page width used by fit-width.
        /// </summary>
        private int _flowVisiblePage;
        /// <summary>
        /// Every setter clamps this to 0.25–6.0. At 1.0, one PDF point maps to 96/72
        /// device-independent pixels.
        /// </summary>
        private double _zoom = 1.0;
        /// <summary>
        /// Quarter turns from 0 to 3. Values 1 and 3 swap page width and height everywhere sizes
        /// are computed.
        /// </summary>
        private int _rotate;
        private double _dpi = 1.0; // 屏幕 DPI 倍率（渲染按实际物理像素）
        private double _lastPageWidthPt; // 当前页宽（点），用于适合宽度
        private bool _privacy;           // 隐私模式
        private Button _privacyBtn;
        private static readonly string[] PROMO_LINES = new string[] {
            "文件太大？压缩一下，点这里", "页数太多？提取几页，点这里", "内容要改？转成文档，点这里" };

        // ---- 连续滚动流 ----
        private double[] _pageW, _pageH;
        private StackPanel _flowPanel;
        private Image[] _flowImages;
        /// <summary>
        /// The page range last computed by RenderVisibleFlow. It is reset to -1 on rebuild and on
        /// page flips to mean no range.
        /// </summary>
        private int _flowRenderFrom = -1, _flowRenderTo = -1;
        private readonly HashSet<int> _flowRendered = new HashSet<int>(); // 已渲染（保留内存）的页
        /// <summary>
        /// OnFlowPageRendered adds width × height × 4 for each newly registered page, and eviction
        /// subtracts PixelWidth × PixelHeight × 4, so both sides use the same measure.
        /// </summary>
        private long _renderedBytes;        // 已渲染页的总字节（像素缓冲）
        private int _pwdTries;                              // 密码重试计数（最多 2 次）
        /// <summary>
        /// Created by the first EnqueueFlowRender and reused afterwards. It is a background thread,
        /// so it does not keep the process alive.
        /// </summary>
        private Thread _renderThread;
        /// <summary>
        /// Auto-reset signal that wakes RenderWorker. One Set can cover several queued pages
        /// because the worker drains the whole queue before waiting again.
        /// </summary>
        private AutoResetEvent _renderEvent = new AutoResetEvent(false);
        /// <summary>
        /// Guards _rqPages, _rqZoom, _rqRotate and _renderGen between the UI thread and
        /// RenderWorker.
        /// </summary>
        private readonly object _rqLock = new object();
        /// <summary>
        /// FIFO of page indexes waiting to render. EnqueueFlowRender never adds an index that is
        /// already queued.
        /// </summary>
        private List<int> _rqPages = new List<int>();
        private double _rqZoom;
        private int _rqRotate;
        /// <summary>
        /// Bumped on every rebuild and on close. A rendered result is applied only if the
        /// generation it started under is still current.
        /// </summary>
        private int _renderGen;
        /// <summary>
        /// Volatile so the worker, which reads it outside the lock, sees the stop request made in
        /// Closed.
        /// </summary>
        private volatile bool _renderStop;
        /// <summary>
        /// Debounce timer for zoom changes, created on first use by DelayedFlowRebuild.
        /// </summary>
        private DispatcherTimer _zoomTimer;
        private TextBlock _pageInfo;
        private TextBox _pageBox;
        private ScrollViewer _scroll;
        private TextBlock _promo;
        private DispatcherTimer _promoTimer;
        private int _promoIdx;
        private Button _recentBtn;
        /// <summary>
        /// Last mouse position during a drag-pan, in _scroll coordinates.
        /// </summary>
        private Point _panLast;
        private bool _panning;

        /// <summary>
        /// Builds the UI before hooking events, so the handlers below find _root, _scroll and the
        /// promo timer already created.
        /// </summary>
        public MainWindow() {
            Title = "元圭PDF阅读器"; Width = 1000; Height = 720;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E0"));
            WindowStyle = WindowStyle.SingleBorderWindow; ResizeMode = ResizeMode.CanResize;
            AllowDrop = true; Drop += OnDrop;
            // The icon is optional. A missing resource leaves the default icon, and any load error
            // is swallowed.
            try { Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("元圭PDF阅读器.ico"); if (iconStream != null) { Icon = BitmapFrame.Create(iconStream); } } catch (Exception) { }
            // Caption height 46 matches the title row built in BuildUi, so the whole title bar
            // drags the window. The buttons opt out with SetIsHitTestVisibleInChrome.
            var chrome = new WindowChrome { CaptionHeight = 46, ResizeBorderThickness = new Thickness(5), GlassFrameThickness=new Thickness(0), CornerRadius=new CornerRadius(0), UseAeroCaptionButtons=false};
            WindowChrome.SetWindowChrome(this, chrome);
            BuildUi();
            FontFamily = Palette.FontMain;
            // PixelsPerDip is, for example, 1.5 at 144 DPI. Pages are rendered at zoom × this
            // factor so bitmap pixels map one-to-one onto physical pixels.
            try { _dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch (Exception) { _dpi = 1.0; }
            // The DPI handler below captures pendingDpi and dpiTimer and keeps them for the
            // window's lifetime.
            DispatcherTimer dpiTimer = null; double pendingDpi = _dpi;
            DpiChanged += (s, e) => {
                pendingDpi = e.NewDpi.PixelsPerDip;
                // Differences under 0.01 are ignored, so rounding noise does not trigger a full
                // rebuild.
                if (Math.Abs(pendingDpi - _dpi) < 0.01) return;
                if (dpiTimer == null) {
                    dpiTimer = new DispatcherTimer();
                    // Debounces DPI changes by 300 ms because moving between monitors can raise
                    // several events. Only the last pending value is applied.
                    dpiTimer.Interval = TimeSpan.FromMilliseconds(300);
                    dpiTimer.Tick += delegate {
                        dpiTimer.Stop();
                        if (Math.Abs(pendingDpi - _dpi) < 0.01) return;
                        _dpi = pendingDpi;
                        // RebuildFlow resizes the placeholders for the new DPI and bumps the
                        // render generation, so bitmaps rendered at the old DPI are discarded.
                        RebuildFlow();
                    };
                }
                dpiTimer.Stop();
                dpiTimer.Start();
            };
            Loaded += OnLoaded;
            // 失焦即保存阅读位置，防止进程随后被强制结束时丢失记忆。
            Deactivated += delegate { SavePosition(); };
            StateChanged += delegate {
                if (_root != null) {
                    // Applies an 8-pixel inset only while maximized. With a custom WindowChrome,
                    // the maximized window's edges extend beyond the visible screen area.
                    _root.Margin = WindowState == WindowState.Maximized
                        ? new Thickness(8)
                        : new Thickness(0);
                }
            };
            // 窗口句柄就绪后安装消息钩子（单实例激活）
            SourceInitialized += delegate {
                // The window handle exists from SourceInitialized on, so this is the earliest
                // point for both the DWM call and the message hook.
                ApplyRoundCorners();
                try {
                    IntPtr hwnd = new WindowInteropHelper(this).Handle;
                    HwndSource source = HwndSource.FromHwnd(hwnd);
                    // Lets WndProcHook receive the WM_COPYDATA messages that carry a file path
                    // from a second instance.
                    if (source != null) source.AddHook(WndProcHook);
                } catch (Exception) { }
            };
            // 关闭时保存阅读位置并停止后台渲染
            Closed += delegate {
                // 停止定时器
                try { if (_promoTimer != null) _promoTimer.Stop(); } catch (Exception) { }
                try { if (_zoomTimer != null) _zoomTimer.Stop(); } catch (Exception) { }
                SavePosition();
                // Saving runs first while _doc is still open. Clearing the queue and bumping the
                // generation then makes any pending dispatcher callbacks drop their results.
                // Finally the worker is woken so it can observe _renderStop.
                lock (_rqLock) { _renderGen++; _rqPages.Clear(); _renderStop = true; }
                _renderEvent.Set();
                // Close errors are swallowed. Setting _doc to null makes later calls such as
                // SavePosition skip their work.
                try { if (_doc != null) _doc.Close(); } catch (Exception) { }
                _doc = null;
            };
        }

        /// <summary>
        /// Both exceptions and the int return value are ignored, so the window keeps its default
        /// corners if the request is refused.
        /// </summary>
        private void ApplyRoundCorners() {
            try {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                // 圆角：DWMWCP_ROUND=2
                int pref = 2; DwmSetWindowAttribute(hwnd, 33, ref pref, 4);
            } catch (Exception) { }
        }

        // 单实例：接收第二实例传来的文件路径（WM_COPYDATA）
        private IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            // Only paths ending in .pdf, compared after ToLower, are accepted. Other copy-data
            // messages are left unhandled.
            if (msg == SingleInstance.WM_COPYDATA) {
                string path = SingleInstance.FromCopyData(lParam);
                if (!string.IsNullOrEmpty(path) && path.ToLower().EndsWith(".pdf")) {
                    // Opening is posted to the dispatcher instead of running inside the hook, so
                    // message handling returns at once even when OpenFile shows dialogs.
                    Dispatcher.BeginInvoke(new Action(() => {
                        try { OpenFile(path); } catch (Exception) { }
                        // After the file opens, a minimized window is restored and brought
                        // forward.
                        try { if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Activate(); } catch (Exception) { }
                    }));
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        private void BuildUi() {
            _root = new Grid();
            // Three rows: a 46 px title bar matching the chrome caption height, a star-sized
            // reading area, and a 28 px status bar.
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });

            var title = new Border { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TITLE_BG)), BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Palette.BORDER)), BorderThickness = new Thickness(0, 0, 0, 1) };
            // LastChildFill is false so the docked toolbar keeps its own width instead of
            // stretching across the bar.
            var tBar = new DockPanel { LastChildFill = false };
            var dot = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ORANGE)), Margin = new Thickness(14, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(dot, Dock.Left); tBar.Children.Add(dot);
            var caps = new StackPanel { Orientation = Orientation.Horizontal };
            // Without this, clicks on the caption buttons inside the chrome caption area would be
            // taken as window drags rather than button clicks.
            WindowChrome.SetIsHitTestVisibleInChrome(caps, true);
            DockPanel.SetDock(caps, Dock.Right);
            var bMin = Caption("─", false); bMin.Click += (s, e) => WindowState = WindowState.Minimized;
            var bMax = Caption("□", false); bMax.Click += (s, e) => WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
            var bClose = Caption("✕", true); bClose.Click += (s, e) => Close();
            caps.Children.Add(bMin); caps.Children.Add(bMax); caps.Children.Add(bClose);
            tBar.Children.Add(caps);
            var titleText = new TextBlock { Text = "元圭PDF阅读器", FontSize = 16, FontFamily = Palette.FontMedium, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TEXT_DARK)) };
            DockPanel.SetDock(titleText, Dock.Left); tBar.Children.Add(titleText);
            // 工具条（居中显示）
            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            WindowChrome.SetIsHitTestVisibleInChrome(toolbar, true);
            DockPanel.SetDock(toolbar, Dock.Left);
            _recentBtn = TBtn("最近", delegate { ShowRecent(); }, 56);
            toolbar.Children.Add(_recentBtn);
            toolbar.Children.Add(TBtn("打开 PDF", delegate { OnOpenClick(null, null); }, 70));
            toolbar.Children.Add(IconBtn("\uE76B", delegate { FlipPage(-1); }, 32));
            toolbar.Children.Add(IconBtn("\uE76C", delegate { FlipPage(1); }, 32));
            // Rotation cycles 0→1→2→3→0 quarter turns. RebuildFlow then resizes every placeholder
            // and keeps the current page.
            toolbar.Children.Add(IconBtn("\uE72C", delegate { _rotate = (_rotate + 1) % 4; RebuildFlow(); }, 32));
            toolbar.Children.Add(TBtn("适合宽度", delegate { FitWidth(); }, 72));
            toolbar.Children.Add(TBtn("实际大小", delegate { SetZoomExact(1.0); }, 72));
            toolbar.Children.Add(TBtn("首页", delegate { GoEdge(false); }, 52));
            toolbar.Children.Add(TBtn("尾页", delegate { GoEdge(true); }, 52));
            _pageBox = new TextBox { Width = 48, Height = 26, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), ToolTip = "输入页码回车跳转" };
            _pageBox.KeyDown += (s, e) => {
                if (e.Key != Key.Return) { return; }
                // Only a whole number in 1..PageCount jumps, and anything else is ignored. In
                // every case focus goes back to the scroll viewer.
                int p; if (int.TryParse(_pageBox.Text.Trim(), out p) && _doc != null && p >= 1 && p <= _doc.PageCount) { _pageIndex = p - 1; RebuildFlow(); }
                Keyboard.ClearFocus();
                _scroll.Focus();
                e.Handled = true;
            };
            toolbar.Children.Add(_pageBox);
            _pageInfo = new TextBlock { Text = "未打开文档", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Palette.FG_MUTED)) };
            toolbar.Children.Add(_pageInfo);
            // Each click multiplies or divides the zoom by 1.25, for example 1.0 → 1.25 → 1.5625,
            // and SetZoom clamps the result.
            toolbar.Children.Add(TBtn("＋", delegate { SetZoom(_zoom * 1.25); }, 30));
            toolbar.Children.Add(TBtn("－", delegate { SetZoom(_zoom / 1.25); }, 30));
            // The privacy flag is stored through Config as "1" or "0", and any other stored value
            // counts as off.
            _privacy = Config.Get("privacy", "0") == "1";
            _privacyBtn = TBtn("隐私", delegate { TogglePrivacy(); }, 52);
            ApplyPrivacyVisual();
            toolbar.Children.Add(_privacyBtn);
            toolbar.Children.Add(TBtn("关于", delegate { new AboutDialog(this).ShowDialog(); }, 46));
            tBar.Children.Add(toolbar);
            title.Child = tBar;
            Grid.SetRow(title, 0); _root.Children.Add(title);

            // 阅读区：连续滚动流
            var viewport = new Border { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Palette.CANVAS_BG)) };
            _scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Every scroll, including those caused by UpdateLayout during rebuilds, recomputes the
            // visible range and the current page.
            _scroll.ScrollChanged += (s, e) => { RenderVisibleFlow(); };
            // Preview events let panning take the mouse before child elements. OnPanStart marks
            // the event handled only when a pan actually starts.
            _scroll.PreviewMouseLeftButtonDown += OnPanStart;
            _scroll.PreviewMouseMove += OnPanMove;
            _scroll.PreviewMouseLeftButtonUp += OnPanEnd;
            _flowPanel = new StackPanel { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Palette.CANVAS_BG)) };
            _scroll.Content = _flowPanel;
            viewport.Child = _scroll;
            Grid.SetRow(viewport, 1); _root.Children.Add(viewport);
                    // Registered on the window, so Ctrl+wheel zooms wherever the pointer is. Plain
                    // wheel events pass through to the ScrollViewer.
                    PreviewMouseWheel += OnPreviewWheel;

            // 状态栏 + 广告
            var status = new Border { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TITLE_BG)), BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Palette.BORDER)), BorderThickness = new Thickness(0, 1, 0, 0) };
            var sBar = new DockPanel { LastChildFill = true };
            _promo = new TextBlock { Text = PROMO_LINES[0], FontSize = 12, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ORANGE)), Cursor = System.Windows.Input.Cursors.Hand };
            _promo.MouseLeftButtonUp += (s, e) => OpenHelper();
            DockPanel.SetDock(_promo, Dock.Right); sBar.Children.Add(_promo);
            var hint = new TextBlock { Text = "滚轮浏览 · Ctrl+滚轮缩放 · Ctrl+O 打开 · Ctrl+G 跳页", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Palette.FG_MUTED)) };
            sBar.Children.Add(hint);
            status.Child = sBar;
            Grid.SetRow(status, 2); _root.Children.Add(status);

            Content = _root;
            _promoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // Cycles through the three lines every 5 seconds. _promoIdx only grows, and the modulo
            // keeps the array index in range.
            _promoTimer.Tick += (s, e) => { _promoIdx++; _promo.Text = PROMO_LINES[_promoIdx % PROMO_LINES.Length]; };
            _promoTimer.Start();
        }

        /// <summary>
        /// Replaces the default button chrome with a Border holding a TextBlock. The TextBlock
        /// binds Content and Foreground from the button, and a hover trigger swaps the background
        /// and foreground colours.
        /// </summary>
        private Button Caption(string glyph, bool isClose) {
            // 内联按钮模板
            var btn = new Button { Content = glyph, FontSize = 12, Width = 44, Height = 46, BorderThickness = new Thickness(0), Focusable = false, Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TEXT_DARK)) };
            string hoverBg = isClose ? Palette.CLOSE_HOVER : Palette.BTN_HOVER_SUBTLE; // 关闭按钮红色底+白字，其余按钮浅灰底
            string hoverFg = isClose ? Palette.CLOSE_HOVER_FG : TEXT_DARK;
            var tpl = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border));
            // Named "bd" so the hover trigger's Setter can target this Border by name.
            bd.Name = "bd"; bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var tb = new FrameworkElementFactory(typeof(TextBlock));
            tb.SetBinding(TextBlock.TextProperty, new Binding("Content") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            tb.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            tb.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            tb.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(tb);
            tpl.VisualTree = bd;
            var trig = new Trigger { Property = Control.IsMouseOverProperty, Value = true };
            trig.Setters.Add(new Setter(Border.BackgroundProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(hoverBg)), "bd"));
            trig.Setters.Add(new Setter(Control.ForegroundProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(hoverFg))));
            tpl.Triggers.Add(trig);
            btn.Template = tpl;
            return btn;
        }
        /// <summary>
        /// Same as TBtn but uses the Segoe MDL2 Assets icon font, so the glyph code points passed
        /// in draw as icons.
        /// </summary>
        private Button IconBtn(string glyph, RoutedEventHandler onClick, int width) {
            var b = TBtn(glyph, onClick, width);
            b.FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"); b.FontSize = 15;
            return b;
        }
        /// <summary>
        /// Keeps the default Button template and sets only the brushes, the size and the click
        /// handler.
        /// </summary>
        private Button TBtn(string text, RoutedEventHandler onClick, int width) {
            // 内联按钮样式
            var b = new Button { Content = text, FontSize = 12, Width = width, Height = 28, Margin = new Thickness(2, 0, 2, 0), Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TEXT_DARK)) };
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Shows recent files as a context menu under the Recent button. In privacy mode it shows
        /// only a disabled notice and never loads the history.
        /// </summary>
        private void ShowRecent() {
            var menu = new ContextMenu();
            if (_privacy) {
                menu.Items.Add(new MenuItem { Header = "（隐私模式已开启，不显示历史）", IsEnabled = false });
                menu.PlacementTarget = _recentBtn;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
                return;
            }
            var recent = RecentDocs.Load();
            if (recent.Count == 0) {
                menu.Items.Add(new MenuItem { Header = "（暂无最近文档）", IsEnabled = false });
            } else {
                foreach (var p in recent) {
                    var mi = new MenuItem { Header = System.IO.Path.GetFileName(p), ToolTip = p };
                    // Copies the loop variable so each menu item's handler opens its own path.
                    string path = p;
                    mi.Click += delegate { OpenFile(path); };
                    menu.Items.Add(mi);
                }
            }
            menu.PlacementTarget = _recentBtn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void OpenHelper() {
            // Any failure to launch is swallowed.
            try { Process.Start("https://www.pdf-helper.example/"); } catch (Exception) { }
        }

        // -------- 单次拖动平移（左键拖曳放大后查看，可连续拖动，无自动滚动） --------
        private void OnPanStart(object sender, MouseButtonEventArgs e) {
            // Panning starts only when a document is loaded, the click is outside the scrollbars,
            // and the content exceeds the viewport in at least one direction.
            if (_doc == null) return;
            if (IsInsideScrollBar(e.OriginalSource as DependencyObject)) return; // 不与滚动条滑块拖动冲突
            if (_scroll.ScrollableWidth <= 0 && _scroll.ScrollableHeight <= 0) return; // 尚未放大
            _panning = true;
            _panLast = e.GetPosition(_scroll);
            // Capturing the mouse keeps move and up events arriving even after the pointer leaves
            // the viewer.
            _scroll.CaptureMouse();
            _scroll.Cursor = System.Windows.Input.Cursors.Hand;
            // Handling the down event keeps the click from reaching the page elements.
            e.Handled = true;
        }
        // 判断点击是否落在滚动条（ScrollBar 区域）上，若是则不启动平移
        private bool IsInsideScrollBar(DependencyObject src) {
            // Walks up from the clicked element to _scroll. Visuals use their visual parent, while
            // content elements such as text runs use their logical Parent.
            while (src != null && src != _scroll) {
                if (src is System.Windows.Controls.Primitives.ScrollBar) return true;
                DependencyObject p = src;
                if (src is System.Windows.Media.Visual) p = System.Windows.Media.VisualTreeHelper.GetParent(src);
                else if (src is System.Windows.FrameworkContentElement) p = ((System.Windows.FrameworkContentElement)src).Parent;
                src = p;
            }
            return false;
        }
        private void OnPanMove(object sender, MouseEventArgs e) {
            if (!_panning) return;
            Point p = e.GetPosition(_scroll);
            // Offsets move opposite to the mouse so the content follows the pointer. Dragging 30
            // px to the right lowers HorizontalOffset by 30.
            _scroll.ScrollToHorizontalOffset(_scroll.HorizontalOffset - (p.X - _panLast.X));
            _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset - (p.Y - _panLast.Y));
            // Updating _panLast on every move makes each delta relative to the previous event, not
            // to the start of the drag.
            _panLast = p;
            e.Handled = true;
        }
        private void OnPanEnd(object sender, MouseButtonEventArgs e) {
            if (!_panning) return;
            _panning = false;
            if (_scroll.IsMouseCaptured) _scroll.ReleaseMouseCapture();
            _scroll.Cursor = System.Windows.Input.Cursors.Arrow;
            e.Handled = true;
        }

        /// <summary>
        /// Guard for the many callers that can run before any document is open.
        /// </summary>
        private void RebuildFlow() {
            if (_doc == null) return;
            RebuildFlowCore();
        }

        // 逐页按实际物理像素尺寸渲染，并以 Image.Width/Height 还原显示（实现高 DPI 的真清晰）
        private void RebuildFlowCore() {
            {
                // 懒加载：只预先读取页面尺寸（点），真正的渲染按需进行
                if (_pageW == null || _pageW.Length != _doc.PageCount) {
                    // Sizes for every page are read up front, which is cheap compared with
                    // rendering. The arrays are reused only while the page count matches.
                    _pageW = new double[_doc.PageCount]; _pageH = new double[_doc.PageCount];
                    for (int i = 0; i < _doc.PageCount; i++) _doc.GetPageSize(i, out _pageW[i], out _pageH[i]);
                }
                // Drops all old cells and bitmaps, so pages are rendered again on demand.
                _flowPanel.Children.Clear();
                _flowImages = new Image[_doc.PageCount];
                // 每页只建占位图像，真正渲染留给按需的渲染调度。
                for (int i = 0; i < _doc.PageCount; i++) {
                    bool rot = _rotate == 1 || _rotate == 3; // 90/270 互换宽高
                    double ptw = rot ? _pageH[i] : _pageW[i], pth = rot ? _pageW[i] : _pageH[i];
                    // Converts points to device pixels as pt / 72 × 96 × zoom × dpi. A 612 × 792
                    // pt page at zoom 1 and dpi 1.5 gives 1224 × 1584 pixels.
                    int pxw = Math.Max(1, (int)(ptw / 72.0 * 96.0 * _zoom * _dpi));
                    int pxh = Math.Max(1, (int)(pth / 72.0 * 96.0 * _zoom * _dpi));
                    // Dividing by _dpi gives the size in DIPs, so the 1224-pixel bitmap above
                    // displays 816 DIPs wide with one bitmap pixel per screen pixel. Stretch.Fill
                    // keeps the placeholder at this size before a Source arrives.
                    var img = new Image { Width = Math.Max(1, pxw / _dpi), Height = Math.Max(1, pxh / _dpi), Stretch = System.Windows.Media.Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center };
                    // Margins are 8 above the first page, 6 above each other page and 6 below
                    // every page. PageOffset and RenderVisibleFlow model this exactly as 8 at the
                    // start plus 12 per page.
                    var cell = new Border { Child = img, Background = System.Windows.Media.Brushes.White, Margin = new Thickness(0, i == 0 ? 8 : 6, 0, 6), HorizontalAlignment = HorizontalAlignment.Center };
                    _flowImages[i] = img;
                    _flowPanel.Children.Add(cell);
                }
                _flowRenderFrom = -1; _flowRenderTo = -1;
                _flowRendered.Clear(); // 重建后尺寸变了，旧渲染内容稍后由重绘覆盖
                // The byte count resets together with the set, so the cache budget starts from
                // zero for the new layout.
                _renderedBytes = 0;
                // 重建后所有渲染都会被丢弃（_renderGen 自增），将队列清零以免无谓地
                // 渲染后立刻淘汰已缓存的页。
                lock (_rqLock) { _renderGen++; _rqPages.Clear(); }
                // A rebuild during a drag ends the pan and releases capture, because the offsets
                // being dragged belong to the old layout.
                if (_panning) {
                    _panning = false;
                    if (_scroll.IsMouseCaptured) _scroll.ReleaseMouseCapture();
                    _scroll.Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
            // 页码输入框由渲染链中的 RenderVisibleFlow 统一刷新
            if (_pageInfo != null) { _pageInfo.Text = "/ " + _doc.PageCount + " 页 · " + Math.Round(_zoom * 100) + "%"; }
            // Stores the displayed width in points of the visible page, after rotation. FitWidth
            // uses it to compute the zoom.
            int vis = _flowVisiblePage; if (_pageW != null && vis >= 0 && vis < _pageW.Length) { bool r = _rotate == 1 || _rotate == 3; _lastPageWidthPt = r ? _pageH[vis] : _pageW[vis]; }
            Title = System.IO.Path.GetFileNameWithoutExtension(_doc.Path) + " - 元圭PDF阅读器";
            // Layout has to run first so the new image sizes are in the extent. Otherwise the
            // vertical scroll below is clamped to the old extent.
            // UpdateLayout 触发的 ScrollChanged 会按旧滚动位置改写 _pageIndex，先记下目标页
            int targetPage = _pageIndex;
            _scroll.UpdateLayout();
            _pageIndex = targetPage;
            // Scrolls so the target page's top sits at the top of the viewport.
            _scroll.ScrollToVerticalOffset(PageOffset(_pageIndex));
            _flowVisiblePage = _pageIndex; // 保留阅读位置（旋转/缩放/隐私切换不会跳回首页）
            // Centres the view horizontally when pages are wider than the viewport. Otherwise
            // Math.Max keeps the offset at 0.
            _scroll.ScrollToHorizontalOffset(Math.Max(0, (_scroll.ExtentWidth - _scroll.ViewportWidth) / 2));
            // Called directly because an unchanged offset raises no ScrollChanged, and the new
            // placeholders would then stay unrendered.
            RenderVisibleFlow();
        }

        // 各页在滚动内容中的起始偏移
        private double PageOffset(int index) {
            // Sums each earlier page's image height plus 12 of margins. With pages 1000 DIPs tall,
            // page index 2 starts at 8 + 2 × 1012 = 2032.
            double off = 8;
            // The Length check makes an index past the end return the total content height.
            for (int i = 0; i < index && i < _flowImages.Length; i++) {
                off += _flowImages[i].Height + 12;
            }
            return off;
        }

        // 只把可视区附近的页渲染出来
        private void RenderVisibleFlow() {
            if (_doc == null || _flowImages == null) return;
            // y tracks the top of each page slot in content coordinates, starting after the 8 DIP
            // top margin.
            double top = _scroll.VerticalOffset, vh = _scroll.ViewportHeight, y = 8;
            int first = 0, last = _flowImages.Length - 1;
            bool gotFirst = false, gotLast = false;
            for (int i = 0; i < _flowImages.Length; i++) {
                double h = _flowImages[i].Height + 12; // 页高 + 间距
                // first is the first slot whose bottom passes the viewport top, and last is the
                // first slot reaching the viewport bottom. With 1012-high slots, top 1500 and
                // height 800, this gives first 1 and last 2.
                if (!gotFirst && y + h > top) { first = i; gotFirst = true; }
                if (y + h >= top + vh) { last = i; gotLast = true; break; }
                y += h;
            }
            // If the content ends before the viewport bottom, every page from first to the end
            // counts as visible.
            if (!gotLast) last = Math.Max(first, _flowImages.Length - 1);
            _flowVisiblePage = first;
            _pageIndex = first; // 滚轮/滚动条翻到的页即当前页，缩放/旋转/翻页都从这里算
            // 页面框实时显示当前所在页码（与滚轮快速翻页同步）
            if (_pageBox != null) _pageBox.Text = (first + 1).ToString();
            if (_pageInfo != null) { _pageInfo.Text = (first + 1) + " / " + _doc.PageCount + " 页 · " + Math.Round(_zoom * 100) + "%"; }
            // One extra page is prefetched on each side. With first 1 and last 2 the range is
            // 0..3, clipped to the document.
            int from = Math.Max(0, first - 1), to = Math.Min(_flowImages.Length - 1, last + 1);
            bool anyNeeded = false;
            for (int j = from; j <= to; j++) {
                // Only pages without a Source are queued. Eviction clears Source, so evicted pages
                // are queued again when they come back into range.
                if (_flowImages[j].Source == null) { EnqueueFlowRender(j); anyNeeded = true; }
            }
            _flowRenderFrom = from; _flowRenderTo = to;
            if (anyNeeded) EvictFarPages(first); // 只在确有新页入队时才淘汰，避免浏览缓存内大量已渲染页时无谓遍历 HashSet O(渲染数*预算)
        }

        // 后台线程渲染完成后回到 UI 线程调用的回调，登记已渲染页并按距离淘汰过远的页
        private void OnFlowPageRendered(int index, long bytes) {
            // The byte counter only grows through this callback and only shrinks in EvictFarPages.
            // RebuildFlowCore resets it together with _flowRendered.
            // 同一页可能被重复入队渲染（前一次结果尚未回到 UI 线程），已登记的页不重复计字节
            if (_flowRendered.Add(index)) _renderedBytes += bytes;
            // Evicting around the visible page after each arrival keeps the cache within budget as
            // results stream in.
            EvictFarPages(_flowVisiblePage);
        }

        // 缓存上限：越过CACHE_MAX_PAGES页或CACHE_BUDGET_BYTES字节则淘汰离阅读位置最远的已渲染页
        private void EvictFarPages(int anchor) {
            if (_flowImages == null) return;
            // Loops until both limits hold: at most 16 pages and at most 160 MB.
            while (_flowRendered.Count > CACHE_MAX_PAGES || _renderedBytes > CACHE_BUDGET_BYTES) {
                if (_flowRendered.Count == 0) return;
                if (_flowRendered.Count == 1 && _flowRendered.Contains(anchor)) return; // 不淘汰锚点页
                int farther = -1, maxd = -1;
                // Picks the rendered page farthest from the anchor. With anchor 10 and rendered
                // {8, 9, 10, 11, 30}, page 30 goes first. The anchor itself has distance 0, so it
                // is removed last.
                foreach (int q in _flowRendered) {
                    int d0 = Math.Abs(q - anchor);
                    if (d0 > maxd) { maxd = d0; farther = q; }
                }
                if (farther < 0) return;
                // 直接清掉显示源，压掉内存（无闪烁，保留页面占位）
                Image img = _flowImages[farther];
                if (img != null && img.Source != null) {
                    BitmapSource bs = img.Source as BitmapSource;
                    // Subtracts the bitmap's real pixel size, the same 4-bytes-per-pixel measure
                    // the render callback added.
                    if (bs != null) _renderedBytes -= (long)bs.PixelWidth * bs.PixelHeight * 4;
                    img.Source = null;
                }
                // The page is removed from the set even if its image had no Source, so every pass
                // shrinks the set and the loop ends.
                _flowRendered.Remove(farther);
            }
        }

        // 入队一页单独渲染（按需异步，避免长文档一次性全部渲染）
        private void EnqueueFlowRender(int index) {
            // The worker is started on the first render request.
            if (_renderThread == null) {
                _renderThread = new Thread(RenderWorker);
                _renderThread.IsBackground = true;
                _renderThread.Priority = ThreadPriority.BelowNormal;
                _renderThread.Start();
            }
            lock (_rqLock) {
                // A page already taken by the worker can be queued again while its result is still
                // pending, and OnFlowPageRendered tolerates that.
                if (!_rqPages.Contains(index)) _rqPages.Add(index);
                // Zoom and rotation are shared by the whole queue, so the latest enqueue sets the
                // parameters for every pending page.
                _rqZoom = _zoom; _rqRotate = _rotate; // 捕获当前渲染参数（与生成代号配对）
            }
            _renderEvent.Set();
        }

        // 后台渲染线程：串行渲染请求到的页面，渲染结果转为位图后回 UI 线程赋值
        private void RenderWorker() {
            while (true) {
                // Blocks until signalled, then drains the queue before waiting again.
                _renderEvent.WaitOne();
                if (_renderStop) return;
                while (true) { // 连续处理完队列，避免积压
                    if (_renderStop) return;
                    int idx; double zm; int rt; int gen;
                    Image img;
                    lock (_rqLock) {
                        if (_rqPages.Count == 0) break;
                        idx = _rqPages[0]; _rqPages.RemoveAt(0);
                        // Each item is paired with the generation current when it is dequeued,
                        // together with the zoom and rotation captured at enqueue.
                        gen = _renderGen; zm = _rqZoom; rt = _rqRotate;
                        // Takes this page's Image now. If a rebuild later replaces the array, the
                        // generation checks below discard the result.
                        img = (_flowImages != null && idx >= 0 && idx < _flowImages.Length) ? _flowImages[idx] : null;
                    }
                    if (img != null && _doc != null) {
                        if (_renderStop) return;
                        RenderedBytes rb;
                        // Renders at zoom × dpi, matching the pixel sizes RebuildFlowCore gave the
                        // placeholders. A failed page is skipped and is retried only if it is
                        // queued again.
                        try { rb = _doc.RenderPageBytes(idx, zm * _dpi, rt); } catch (Exception) { continue; }
                        if (_renderStop) return; // 退出时不要白渲染完
                        if (rb == null) continue;
                        // 低优先级让出 CPU，减少前台卡顿
                        Thread.Sleep(20);
                        if (_renderStop) return;
                        int liveGen;
                        lock (_rqLock) { liveGen = _renderGen; }
                        // The generation is checked here so stale results are never dispatched. It
                        // is checked again on the UI thread because a rebuild can happen while the
                        // callback waits.
                        if (liveGen != gen) continue; // 参数已变（关闭/新开/缩放），丢弃这组结果
                        Dispatcher.BeginInvoke(new Action(() => {
                            int curGen;
                            lock (_rqLock) { curGen = _renderGen; }
                            if (curGen != gen) return;
                            try {
                                // 原始像素缓冲为 Bgr32 字节，直接写入 WriteableBitmap
                                WriteableBitmap wb = new WriteableBitmap(rb.Width, rb.Height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
                                wb.WritePixels(new System.Windows.Int32Rect(0, 0, rb.Width, rb.Height), rb.Pixels, rb.Width * 4, 0);
                                img.Source = wb;
                                // Registers the page and its byte size, which can trigger
                                // eviction.
                                OnFlowPageRendered(idx, (long)rb.Width * rb.Height * 4);
                            } catch (Exception) { }
                        }));
                    }
                }
            }
        }

        // ---------- 行为 ----------
        private void OnPreviewWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) {
            // Without Ctrl the event is left unhandled, so the ScrollViewer scrolls normally.
            if (_doc == null) return;
            if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control) {
                // Ctrl+滚轮缩放，每档 15%
                SetZoom(_zoom * (e.Delta > 0 ? 1.15 : 1.0 / 1.15));
                e.Handled = true;
            }
        }

        // 适合宽度：按视口宽度反算缩放
        private void FitWidth() {
            // Needs a page width recorded by an earlier rebuild and a viewport that has been laid
            // out.
            if (_doc == null || _lastPageWidthPt <= 0) return;
            double vw = _scroll.ViewportWidth; if (vw <= 0) return;
            // Solves viewportWidth = widthPt / 72 × 96 × zoom for zoom. An 816 DIP viewport with a
            // 612 pt page gives zoom 1.0.
            SetZoomExact(vw * 72.0 / (96.0 * _lastPageWidthPt));
        }
        /// <summary>
        /// Same clamp-then-debounce path as SetZoom.
        /// </summary>
        private void SetZoomExact(double z) {
            if (_doc == null) return;
            _zoom = Math.Max(0.25, Math.Min(6.0, z));
            DelayedFlowRebuild();
        }

        // 翻到首页 / 尾页
        private void GoEdge(bool end) {
            if (_doc == null) return;
            // Sets the target page and rebuilds, which scrolls to it. The rebuild also drops all
            // rendered bitmaps.
            _pageIndex = end ? _doc.PageCount - 1 : 0;
            RebuildFlow();
        }

        // 隐私模式开关：开启时立即清空历史/位置，并停止后续记录
        private void TogglePrivacy() {
            // Turning privacy on asks for confirmation only when there is history to erase.
            // Declining leaves privacy off and clears nothing.
            if (!_privacy) {
                bool hasHistory = (RecentDocs.Load().Count > 0) || File.Exists(Positions.StoreFileForCheck());
                if (hasHistory) {
                    if (MessageBox.Show(this,
                        "开启隐私模式会立即清空全部浏览记录和阅读位置记忆，\n此操作不可恢复。\n\n确认开启？",
                        "开启隐私模式", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    RecentDocs.Clear();
                    Positions.Clear();
                }
                _privacy = true;
            } else {
                _privacy = false; // 关闭后恢复记录
            }
            // Saved in both directions, so the setting carries over to the next start.
            Config.Set("privacy", _privacy ? "1" : "0");
            ApplyPrivacyVisual();
        }

        // 只写文档路径与阅读位置，不含内容
        private void SavePosition() {
            // Stores the one-based visible page and the zoom. It is skipped in privacy mode or
            // without an open document, and storage errors are swallowed because it runs on
            // deactivate and on close.
            try {
                if (_privacy || _doc == null || string.IsNullOrEmpty(_doc.Path)) return;
                Positions.Set(_doc.Path, _flowVisiblePage + 1, _zoom);
            } catch (Exception) { }
        }

        private void ApplyPrivacyVisual() {
            if (_privacyBtn == null) return;
            _privacyBtn.Content = _privacy ? "隐私 开" : "隐私";
            _privacyBtn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_privacy ? Palette.ORANGE_TEXT : TEXT_DARK));
        }

        private void OnLoaded(object sender, RoutedEventArgs e) {
            // 命令行参数打开（双击关联 PDF 启动）
            string[] cli = Environment.GetCommandLineArgs();
            // Only the first argument is used, and only if that file exists.
            if (cli.Length > 1 && File.Exists(cli[1])) OpenFile(cli[1]);
            // Attached on Loaded, after any command-line file has been opened.
            PreviewKeyDown += OnKey;
        }

        private void OnKey(object sender, KeyEventArgs e) {
            // Ctrl shortcuts require exactly Ctrl. Arrow keys flip pages under any other modifier
            // state, and as a window-level preview handler this sees them before any focused
            // control.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control) {
                if (e.Key == Key.O) {
                    // Ctrl+O 打开
                    OnOpenClick(null, null); e.Handled = true; return;
                }
                if (e.Key == Key.G) {
                    // Ctrl+G 跳页
                    if (_doc != null && _pageBox != null) { _pageBox.Focus(); _pageBox.SelectAll(); }
                    e.Handled = true; return;
                }
            } else if (e.Key == Key.Right) { FlipPage(1); e.Handled = true; 
            } else if (e.Key == Key.Left) { FlipPage(-1); e.Handled = true; }
        }

        private void OnOpenClick(object sender, RoutedEventArgs e) {
            // The filter limits the dialog to .pdf files.
            var dlg = new OpenFileDialog { Filter = "PDF 文档 (*.pdf)|*.pdf" };
            if (dlg.ShowDialog(this) == true) OpenFile(dlg.FileName);
        }

        private void OnDrop(object sender, DragEventArgs e) {
            // Only the first dropped file is used, and only if its name ends in .pdf.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0 && files[0].ToLower().EndsWith(".pdf")) OpenFile(files[0]);
        }

        /// <summary>
        /// Entry point for the toolbar, drop, recent menu, command line and single-instance hook.
        /// InvalidOperationException messages are shown as they are, and other exceptions get a
        /// generic prefix.
        /// </summary>
        public void OpenFile(string path) {
            try {
                OpenFileCore(path);
            } catch (InvalidOperationException ioex) {
                // 加密/输入错误：提示具体原因，不吞错
                System.Windows.MessageBox.Show(this, ioex.Message + "\n" + path, "元圭PDF阅读器", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            } catch (Exception ex) {
                // 其他内部错误：提示错误信息，方便反馈
                System.Windows.MessageBox.Show(this, "打开文档时发生内部错误，请把该文件反馈给作者：\n" + ex.Message + "\n" + path, "元圭PDF阅读器", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void OpenFileCore(string path) {
            SavePosition(); // 开新文档前先保存当前阅读位置
            // One PdfDoc instance is created once and Open is called on it for each new file.
            if (_doc == null) _doc = new PdfDoc();
            // 返回 ERR_PASSWORD 表示需要密码：弹出密码框，对同一 path 重试
            int err = _doc.Open(path, null);
            // The first wrong password sets _pwdTries to 1 and prompts again with the retry flag.
            // The second sets it to 2, shows the limit message and gives up. Cancelling a prompt
            // returns silently.
            if (err == Pdfium.ERR_PASSWORD) {
                _pwdTries = 0;
                while (true) {
                    var dlg = new PasswordDialog(this, path, _pwdTries > 0);
                    bool? dr = dlg.ShowDialog();
                    if (dr != true) return;
                    err = _doc.Open(path, dlg.Password);
                    if (err == Pdfium.ERR_SUCCESS) break;
                    if (err == Pdfium.ERR_PASSWORD) {
                        _pwdTries++;
                        if (_pwdTries >= 2) { System.Windows.MessageBox.Show(this, "密码错误次数已达上限（2 次）。\n请确认密码后重新打开文档。\n" + path, "元圭PDF阅读器"); return; }
                        continue;
                    }
                    // Any other error ends the loop with the mapped message.
                    ShowOpenError(err, path);
                    return;
                }
            } else if (err != Pdfium.ERR_SUCCESS) { ShowOpenError(err, path); return; }
            // The recent list is updated only after a successful open and only outside privacy
            // mode.
            if (!_privacy) RecentDocs.Push(path);
            // Clearing _pageW forces sizes to be reread even when the new document has the same
            // page count.
            _pageIndex = 0; _pageW = null;
            _zoom = 1.0; _rotate = 0;
            var pos = _privacy ? null : Positions.Get(path);
            if (pos != null) {
                // The saved page is one-based, and an out-of-range page falls back to the first
                // page. Zoom is clamped the same way as in SetZoom.
                if (pos.Page >= 1 && pos.Page <= _doc.PageCount) _pageIndex = pos.Page - 1;
                if (pos.Zoom > 0) _zoom = Math.Max(0.25, Math.Min(6.0, pos.Zoom));
            }
            RebuildFlow(); // 懒加载：直接渲染页面
            // 大文档（>100 页）提醒
            if (_doc.PageCount > BIG_DOC_PAGES && !_privacy) {
                int pageCount = _doc.PageCount;
                // Posted at Background priority so the dialog comes after the first layout. The
                // page-count check skips it if another document with a different count was opened
                // in the meantime.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => {
                    if (_doc != null && _doc.PageCount == pageCount) new BigDocDialog(this, pageCount).ShowDialog();
                }));
            }
        }

        // 打开失败的人话提示
        private void ShowOpenError(int err, string path) {
            // Maps the known Pdfium error codes to messages, and any other code is shown raw.
            string msg;
            switch (err) {
                case Pdfium.ERR_FILE: msg = "文件不存在或无法读取。"; break;
                case Pdfium.ERR_FORMAT: msg = "不是有效的 PDF 文档。"; break;
                case Pdfium.ERR_SECURITY: msg = "文档受安全策略限制，无法打开。"; break;
                default: msg = "打开失败（错误码 " + err + "）。"; break;
            }
            System.Windows.MessageBox.Show(this, msg + "\n" + path, "元圭PDF阅读器");
        }


        // 主动翻页：跳到指定页并固定视口到顶，避免从前一页底部向上滚过去
        private void FlipPage(int delta) {
            if (_doc == null) return;
            // Moves relative to the current top visible page and stops at either end without
            // wrapping.
            int np = _pageIndex + delta;
            if (np < 0 || np >= _doc.PageCount) return;
            _pageIndex = np;
            // Layout runs first so the target offset is not clamped by a pending extent change.
            _scroll.UpdateLayout();
            // Puts the page top at the viewport top, and RenderVisibleFlow then makes that page
            // current.
            _scroll.ScrollToVerticalOffset(PageOffset(np));
            _flowRenderFrom = -1; _flowRenderTo = -1; // 强制重算可视范围并渲染目标页
            RenderVisibleFlow();
        }

        // 缩放立即记录，仅延迟重排布局，消除大缩放时的逐帧卡顿
        private void SetZoom(double z) {
            if (_doc == null) return;
            // For example, 5.0 × 1.25 = 6.25 clamps to 6.0. The layout still uses the old zoom
            // until the debounced rebuild runs.
            _zoom = Math.Max(0.25, Math.Min(6.0, z));
            DelayedFlowRebuild();
        }
        private void DelayedFlowRebuild() {
            if (_zoomTimer == null) {
                _zoomTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _zoomTimer.Tick += (s, e) => { _zoomTimer.Stop(); RebuildFlow(); };
            }
            // Each call restarts the 250 ms timer, so a burst of zoom steps leads to a single
            // rebuild with the final zoom.
            _zoomTimer.Stop();
            _zoomTimer.Start();
        }
    }
}
