using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolvaLio.PdfReader
{
    /// <summary>设置项（如隐私模式）存到 %AppData%\元圭PDF阅读器WPF\config.txt，每行 key=value。</summary>
    public static class Config
    {
        static string StorePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "元圭PDF阅读器WPF");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "config.txt");
        }

        /// <summary>
        /// Lines without '=' are skipped; an absent or unreadable file gives an empty map.
        /// </summary>
        private static Dictionary<string, string> LoadRaw()
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            try
            {
                string sp = StorePath();
                if (!File.Exists(sp)) return map;
                foreach (string raw in File.ReadAllLines(sp, Encoding.UTF8))
                {
                    int i = raw.IndexOf('=');
                    if (i <= 0) continue;
                    map[raw.Substring(0, i)] = raw.Substring(i + 1);
                }
            }
            catch (Exception) { }
            return map;
        }

        /// <summary>取设置值；键、文件或目录不存在或无法读取时返回 defaultValue。</summary>
        public static string Get(string key, string defaultValue)
        {
            string v;
            return LoadRaw().TryGetValue(key, out v) ? v : defaultValue;
        }

        /// <summary>写入设置值，其他键保持不变。</summary>
        public static void Set(string key, string value)
        {
            try
            {
                Dictionary<string, string> map = LoadRaw();
                map[key] = value;
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in map) lines.Add(kv.Key + "=" + kv.Value);
                AtomicWriteAllLines(StorePath(), lines.ToArray());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// UTF-8, written to a .tmp sibling first and then put in place, so a crash mid-write
        /// leaves the old file intact. Throws on failure; callers swallow it.
        /// </summary>
        public static void AtomicWriteAllLines(string path, string[] lines)
        {
            string tmp = path + ".tmp";
            File.WriteAllLines(tmp, lines, Encoding.UTF8);
            // File.Replace needs an existing destination, so the first write copies instead.
            try { File.Replace(tmp, path, null); }
            catch (IOException) { File.Copy(tmp, path, true); File.Delete(tmp); }
        }
    }
}
