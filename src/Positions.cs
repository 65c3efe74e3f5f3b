/*
 * Keeps a small text store of the last reading page and zoom for each file path. Each line holds a
 * path, a tab, then the page and zoom joined by '|'. LoadRaw parses the whole file on every Get or
 * Set, and Set rewrites the file with the entry for the given path moved to the end. Path matching
 * ignores case, and once there are more than 30 entries the oldest ones, at the front, are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SolvaLio.PdfReader
{
    public class ReadPos { public int Page; public double Zoom; }   // 第几页 + 缩放比例(0=适应宽度)

    /// <summary>按文件记住阅读位置（页码/缩放）到 %AppData%\元圭PDF阅读器WPF\positions.txt，最多 30 条。</summary>
    public static class Positions
    {
        const int MAX_ENTRIES = 30;
        /// <summary>
        /// Creates the folder on demand, so every read or write goes to an existing directory.
        /// </summary>
        static string StorePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "元圭PDF阅读器WPF");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "positions.txt");
        }
        /// <summary>
        /// Builds the same path as StorePath but without creating the folder.
        /// </summary>
        public static string StoreFileForCheck() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "元圭PDF阅读器WPF", "positions.txt"); }

        /// <summary>
        /// Unparseable fields fall back to page 1 and zoom 0 instead of dropping the line; an I/O
        /// error returns whatever was parsed before it.
        /// </summary>
        private static List<KeyValuePair<string, ReadPos>> LoadRaw()
        {
            List<KeyValuePair<string, ReadPos>> list = new List<KeyValuePair<string, ReadPos>>();
            try
            {
                string sp = StorePath();
                if (!File.Exists(sp)) return list;
                foreach (string raw in File.ReadAllLines(sp, Encoding.UTF8))
                {
                    int i = raw.IndexOf('\t');
                    // Skips lines with no tab, and lines with an empty path, where the tab is at
                    // index 0.
                    if (i <= 0) continue;
                    string path = raw.Substring(0, i);
                    string vals = raw.Substring(i + 1);
                    string[] fields = vals.Split('|');
                    ReadPos rp = new ReadPos();
                    int pg; rp.Page = (fields.Length > 0 && int.TryParse(fields[0], out pg) && pg > 0) ? pg : 1;
                    // Zoom is parsed with the invariant culture to match Format; a value of 0 or
                    // below, or one that cannot be parsed, becomes 0.
                    double zm; rp.Zoom = (fields.Length > 1 && double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out zm) && zm > 0) ? zm : 0.0;
                    list.Add(new KeyValuePair<string, ReadPos>(path, rp));
                }
            }
            catch (Exception) { }
            return list;
        }
        public static ReadPos Get(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // Returns the first matching entry; Set removes other matches before appending, so
            // normally only one exists.
            foreach (KeyValuePair<string, ReadPos> kv in LoadRaw()) { if (string.Equals(kv.Key, path, StringComparison.OrdinalIgnoreCase)) return kv.Value; }
            return null;
        }
        public static void Set(string path, int page, double zoom)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                List<KeyValuePair<string, ReadPos>> all = LoadRaw();
                List<string> keep = new List<string>();
                foreach (KeyValuePair<string, ReadPos> kv in all) { if (!string.Equals(kv.Key, path, StringComparison.OrdinalIgnoreCase)) keep.Add(Format(kv.Key, kv.Value)); }
                // The page is clamped to at least 1; the zoom is stored as given, and a
                // non-positive value reads back as 0.
                ReadPos np = new ReadPos(); np.Page = page < 1 ? 1 : page; np.Zoom = zoom;
                // Appending puts this file last, and trimming from index 0 drops the entry set
                // longest ago: with 30 stored and a new path, the 31 lines become 30 by removing
                // the first.
                keep.Add(Format(path, np));
                while (keep.Count > MAX_ENTRIES) keep.RemoveAt(0);
                Config.AtomicWriteAllLines(StorePath(), keep.ToArray());
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Writes at most four decimals with the invariant culture: 1.5 becomes "1.5" and 0.123456
        /// becomes "0.1235".
        /// </summary>
        private static string Format(string path, ReadPos rp) { return path + "\t" + rp.Page + "|" + rp.Zoom.ToString("0.####", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Deletes the file, so a later Set starts a fresh list.
        /// </summary>
        public static void Clear() { try { string sp = StorePath(); if (File.Exists(sp)) File.Delete(sp); } catch (Exception) { } }
    }
}
