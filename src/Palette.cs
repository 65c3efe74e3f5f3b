/*
 * Holds the program's colour and font tokens as hex strings, plus solid brushes and two font
 * families built from them once, when the class is first used. The fonts come from TTF files
 * embedded in the assembly. LoadFont copies each resource into a folder under local application
 * data, with ReadResource supplying the bytes, and then points a WPF FontFamily at the copied
 * file. Any failure along that path yields the system family the caller names instead, so a font
 * lookup falls back rather than throwing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace SolvaLio.PdfReader
{
    /// <summary>
    /// 颜色与字体令牌。
    /// </summary>
    public static class Palette
    {
        /// <summary>强调色 橙</summary>
        public const string ORANGE                  = "#F97316";
        /// <summary>强调色 橙（深）</summary>
        public const string ORANGE_DARK             = "#EA580C";
        /// <summary>强调色 橙（淡）</summary>
        public const string ORANGE_LIGHT            = "#FFF7ED";
        /// <summary>强调色 橙（边框）</summary>
        public const string ORANGE_BORDER           = "#FED7AA";
        /// <summary>强调色 橙（文字）</summary>
        public const string ORANGE_TEXT             = "#C2410C";
        /// <summary>强调色 橙（文字·最深）</summary>
        public const string ORANGE_TEXT_DEEP        = "#9A3412";
        /// <summary>窗口头部按钮悬停（橙底白字）</summary>
        public const string HEADER_BTN_HOVER_ON_DARK = "#C2410C";
        /// <summary>提示框背景</summary>
        public const string TIP_BG                  = "#333333";
        /// <summary>标题栏渐变中段（暖米）</summary>
        public const string ORANGE_GRADIENT_MID     = "#FFFBF5";
        /// <summary>窗口关闭按钮悬停</summary>
        public const string CLOSE_HOVER             = "#C42B1C";
        /// <summary>窗口关闭按钮悬停（文字）</summary>
        public const string CLOSE_HOVER_FG          = "#FFFFFF";
        /// <summary>通用悬停（次级）</summary>
        public const string BTN_HOVER_SUBTLE        = "#E2E8F0";
        /// <summary>取消按钮背景</summary>
        public const string BTN_CANCEL_BG           = "#E5E7EB";
        /// <summary>强调色 微信绿（扫码赞赏）</summary>
        public const string WECHAT_GREEN            = "#07C160";
        /// <summary>强调色 支付宝蓝（扫码赞赏）</summary>
        public const string ALIPAY_BLUE             = "#1677FF";
        /// <summary>语义色 绿（成功）</summary>
        public const string GREEN                   = "#2E7D32";
        /// <summary>语义色 绿（成功·深）</summary>
        public const string GREEN_DARK              = "#1B5E20";
        /// <summary>语义色 绿（成功·淡）</summary>
        public const string GREEN_LIGHT             = "#E8F5E9";
        /// <summary>语义色 绿（成功·边框）</summary>
        public const string GREEN_BORDER            = "#A5D6A7";
        /// <summary>语义色 红（错误）</summary>
        public const string ERROR                   = "#DC2626";
        /// <summary>语义色 红（错误·深）</summary>
        public const string ERROR_DEEP              = "#C62828";
        /// <summary>语义色 红（错误·淡）</summary>
        public const string ERROR_BG                = "#FEF2F2";
        /// <summary>页面画布背景深色</summary>
        public const string CANVAS_BG               = "#525659";
        /// <summary>页面画布头部深色</summary>
        public const string CANVAS_BG_DEEP          = "#3F4245";
        /// <summary>纸面</summary>
        public const string WHITE                   = "#FFFFFF";
        /// <summary>背景 主</summary>
        public const string BG_MAIN                 = "#F8FAFC";
        /// <summary>背景 卡片</summary>
        public const string BG_CARD                 = "#FFFFFF";
        /// <summary>背景 次级区</summary>
        public const string BG_SUBTLE               = "#FAFAFA";
        /// <summary>线 细</summary>
        public const string BORDER                  = "#E0E0E0";
        /// <summary>线 强</summary>
        public const string BORDER_STRONG           = "#D6D6D6";
        /// <summary>字 强</summary>
        public const string FG_STRONG               = "#1A1A1A";
        /// <summary>字 正文</summary>
        public const string FG_BODY                 = "#333333";
        /// <summary>字 次要</summary>
        public const string FG_SECOND               = "#555555";
        /// <summary>字 辅</summary>
        public const string FG_MUTED                = "#666666";
        /// <summary>字 注（最淡）</summary>
        public const string FG_FAINT                = "#999999";

        /// <summary>
        /// Each brush is made once during type initialization from the hex constants above and is
        /// then shared by every caller.
        /// </summary>
        public static readonly Brush BrushOrange       = Brush(ORANGE);
        public static readonly Brush BrushOrangeLight  = Brush(ORANGE_LIGHT);
        public static readonly Brush BrushOrangeBorder = Brush(ORANGE_BORDER);
        public static readonly Brush BrushOrangeTextDeep = Brush(ORANGE_TEXT_DEEP);
        public static readonly Brush BrushBgMain       = Brush(BG_MAIN);
        public static readonly Brush BrushWhite        = Brush(WHITE);
        public static readonly Brush BrushFgStrong     = Brush(FG_STRONG);
        public static readonly Brush BrushFgBody       = Brush(FG_BODY);
        public static readonly Brush BrushFgMuted      = Brush(FG_MUTED);
        public static readonly Brush BrushBorder       = Brush(BORDER);
        public static readonly Brush BrushCanvas       = Brush(CANVAS_BG);
        /// <summary>
        /// Each call places its TTF on disk if needed and returns either the embedded family or the
        /// Microsoft YaHei fallback; the name after '#' has to match the family name stored inside
        /// the font file for WPF to pick it.
        /// </summary>
        public static readonly FontFamily FontMain     = LoadFont("SolvaLioSansSC-Regular.ttf", "SolvaLio Sans SC", "Microsoft YaHei");
        public static readonly FontFamily FontMedium   = LoadFont("SolvaLioSansSC-Medium.ttf", "SolvaLio Sans SC Medium", "Microsoft YaHei");

        /// <summary>
        /// Parses a '#RRGGBB' string into a Color through ColorConverter and wraps it in a new
        /// SolidColorBrush.
        /// </summary>
        static Brush Brush(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Returns a FontFamily for fileName and family when the font can be placed on disk,
        /// otherwise one named fallback; every exception inside is swallowed and leads to the
        /// fallback.
        /// </summary>
        static FontFamily LoadFont(string fileName, string family, string fallback)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "元圭PDF阅读器");
                // CreateDirectory does nothing when the folder already exists, so it runs on every
                // call.
                Directory.CreateDirectory(dir);
                string dest = Path.Combine(dir, fileName);
                // A file that is missing or shorter than 1,000,000 bytes is rewritten from the
                // embedded resource; one at or above that size is reused as is, without comparing
                // contents.
                bool needWrite = !File.Exists(dest) || new FileInfo(dest).Length < 1000000;
                if (needWrite)
                {
                    // When the resource is absent, ReadResource returns null and nothing is
                    // written; the existence check below still runs, so an existing smaller file
                    // may still be used.
                    byte[] data = ReadResource(fileName);
                    if (data != null)
                    {
                        // Bytes go to a .tmp sibling first and File.Replace swaps it over dest;
                        // when dest does not exist yet, Replace throws FileNotFoundException,
                        // which is an IOException, so the catch copies tmp over dest and deletes
                        // tmp instead.
                        string tmp = dest + ".tmp";
                        File.WriteAllBytes(tmp, data);
                        try { File.Replace(tmp, dest, null); }
                        catch (IOException) { File.Copy(tmp, dest, true); File.Delete(tmp); }
                    }
                }
                if (File.Exists(dest))
                {
                    // Backslashes become slashes so the folder forms a file URI base, and the
                    // trailing slash makes './fileName' resolve inside that folder rather than
                    // beside it.
                    Uri baseUri = new Uri("file:///" + dir.Replace('\\', '/') + "/");
                    // The reference is "location#family"; without the family part WPF would take
                    // the file path as a family name.
                    return new FontFamily(baseUri, "./" + fileName + "#" + family);
                }
            }
            catch (Exception) { }
            // Reached on any exception, or when no file ended up at dest.
            return new FontFamily(fallback);
        }

        /// <summary>
        /// Reads an embedded manifest resource by its exact name into a byte array, returning null
        /// when the resource is missing or when reading throws.
        /// </summary>
        static byte[] ReadResource(string name)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    byte[] bytes = new byte[s.Length];
                    // Read can return fewer bytes than asked for, so the loop keeps reading until
                    // the buffer, sized from the stream's Length, is full or Read returns 0.
                    int n = 0, r;
                    while (n < bytes.Length && (r = s.Read(bytes, n, bytes.Length - n)) > 0) n += r;
                    // If the stream ends early, the unfilled tail of the array stays zero.
                    return bytes;
                }
            }
            catch (Exception) { return null; }
        }
    }
}
