/*
 * Keeps a most-recent-first list of up to 10 document paths in recent.txt under the roaming
 * application data folder. Push loads the list, moves the path to the front and writes the list
 * back; Load trims lines and drops blanks and exact duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolvaLio.PdfReader
{
    public static class RecentDocs
    {
        /// <summary>
        /// Creates the folder on first use; it is the same folder the positions store uses.
        /// </summary>
        private static string StorePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "元圭PDF阅读器WPF");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "recent.txt");
        }

        /// <summary>读取最近文档列表。</summary>
        public static List<string> Load()
        {
            List<string> list = new List<string>();
            try
            {
                string sp = StorePath();
                if (File.Exists(sp)) {
                    foreach (string l in File.ReadAllLines(sp, Encoding.UTF8)) {
                        // Duplicate check compares the trimmed line, the same text that is stored.
                        string entry = l.Trim();
                        // Matching here is case-sensitive, unlike the positions store, so paths
                        // that differ only in case are kept as separate entries.
                        if (entry.Length > 0 && !list.Contains(entry)) list.Add(entry);
                    }
                }
            } catch (Exception) { }
            return list;
        }

        /// <summary>将文档添加到最近列表（最多 10 条）。</summary>
        public static void Push(string path)
        {
            try
            {
                List<string> list = Load();
                // Removes one exact, case-sensitive match before inserting at index 0, so opening
                // a file again moves it to the top instead of adding a copy; with 10 entries and a
                // new path, the oldest entry is removed from the end before writing.
                list.Remove(path);
                list.Insert(0, path);
                while (list.Count > 10) list.RemoveAt(list.Count - 1);
                Config.AtomicWriteAllLines(StorePath(), list.ToArray());
            } catch (Exception) { }
        }

        /// <summary>清空最近列表。</summary>
        public static void Clear()
        {
            try
            {
                string sp = StorePath();
                if (File.Exists(sp)) File.Delete(sp);
            } catch (Exception) { }
        }
    }
}
