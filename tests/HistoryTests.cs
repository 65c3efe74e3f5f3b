using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SolvaLio.PdfReader.Tests
{
    /// <summary>
    /// Config, RecentDocs and Positions against a temporary application-data folder (Mono follows
    /// XDG_CONFIG_HOME); the real one is never touched.
    /// </summary>
    public class HistoryTests : IDisposable
    {
        readonly string _home = Path.Combine(Path.GetTempPath(), "pdfreader-tests-" + Guid.NewGuid().ToString("N"));
        readonly string _oldHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public HistoryTests()
        {
            Directory.CreateDirectory(_home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
            Assert.Equal(_home, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldHome);
            Directory.Delete(_home, true);
        }

        string Store(string name) { return Path.Combine(_home, "元圭PDF阅读器WPF", name); }

        [Fact]
        public void PrivacyModeSurvivesARestart()
        {
            Config.Set("other", "x");
            Config.Set("privacy", "0");
            Config.Set("privacy", "1");
            Assert.Equal("1", Config.Get("privacy", "0"));
            Assert.Equal("x", Config.Get("other", ""));
            Assert.Equal("dflt", Config.Get("absent", "dflt"));
            Assert.True(File.Exists(Store("config.txt")));
        }

        [Fact]
        public void RecentListKeepsTheNewestTen()
        {
            for (int i = 1; i <= 12; i++) RecentDocs.Push("/docs/" + i + ".pdf");
            List<string> list = RecentDocs.Load();
            Assert.Equal(10, list.Count);
            Assert.Equal("/docs/12.pdf", list[0]);
            Assert.Equal("/docs/3.pdf", list[9]);

            RecentDocs.Push("/docs/5.pdf");
            list = RecentDocs.Load();
            Assert.Equal(10, list.Count);
            Assert.Equal("/docs/5.pdf", list[0]);
            Assert.Equal("/docs/12.pdf", list[1]);

            RecentDocs.Clear();
            Assert.Empty(RecentDocs.Load());
        }

        [Fact]
        public void ReadingPositionIsRememberedPerFile()
        {
            Positions.Set(@"C:\Docs\Book.pdf", 12, 1.25);
            ReadPos rp = Positions.Get(@"c:\docs\BOOK.PDF");
            Assert.Equal(12, rp.Page);
            Assert.Equal(1.25, rp.Zoom);

            Positions.Set(@"C:\Docs\Book.pdf", 0, 0);
            Assert.Contains("Book.pdf\t1|0", File.ReadAllText(Store("positions.txt")));
        }

        [Fact]
        public void PositionsKeepTheNewestThirty()
        {
            for (int i = 1; i <= 31; i++) Positions.Set("/d/" + i + ".pdf", i, 1);
            Assert.Null(Positions.Get("/d/1.pdf"));
            Assert.Equal(2, Positions.Get("/d/2.pdf").Page);
            Assert.Equal(31, Positions.Get("/d/31.pdf").Page);
        }

        [Fact]
        public void MalformedPositionLinesAreSkippedOrFallBack()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Store("positions.txt")));
            File.WriteAllLines(Store("positions.txt"), new[] { "no tab here", "/a.pdf\tx|bad" });
            Assert.Null(Positions.Get("no tab here"));
            ReadPos a = Positions.Get("/a.pdf");
            Assert.Equal(1, a.Page);
            Assert.Equal(0.0, a.Zoom);
        }
    }
}
