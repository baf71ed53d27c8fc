/*
 * Tests MainForm's update rules one step at a time through reflection with a null instance:
 * version comparison, unpacking a release zip into staging, and swapping staged folders into
 * AddOns through a backup folder. Zip writes each entry's own path as its content, and Toc reads
 * the installed suite's version file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace MEUpdater.Tests
{
    public class UpdateRulesTests
    {
        private static int Compare(string a, string b) { return (int)App.Call(null, "CompareVersions", a, b); }

        private static List<string> Unpack(string zip, string staging) { return (List<string>)App.Call(null, "Unpack", zip, staging); }

        private static int Swap(string addOns, string staging, string backup, List<string> folders)
        {
            return (int)App.Call(null, "Swap", addOns, staging, backup, folders);
        }

        private static string Zip(params string[] entries)
        {
            string path = Path.Combine(App.Root, Guid.NewGuid().ToString("N") + ".zip");
            Directory.CreateDirectory(App.Root);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (string e in entries)
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write(e);
            return path;
        }

        private static string Toc(string addOns)
        {
            return File.ReadAllText(Path.Combine(addOns, "MidnightEssentials", "MidnightEssentials.toc"));
        }

        [Fact]
        public void CompareVersionsReadsDottedNumbers()
        {
            // A leading v or V is ignored and missing parts count as zero, so v1.2 equals 1.2.0;
            // parts compare as numbers, so 1.10 is newer than 1.9.
            Assert.Equal(0, Compare("v1.2", "1.2.0"));
            Assert.Equal(1, Compare("1.10", "1.9"));
            Assert.Equal(-1, Compare("1.2", "V1.2.1"));
        }

        [Fact]
        public void UnpackTakesOnlyTheSuitesFoldersInsideStaging()
        {
            string work = Path.Combine(App.Root, Guid.NewGuid().ToString("N"));
            string staging = Path.Combine(work, "staging");
            // MidnightEssentials and ME_Chat are taken from under pkg/, while Other and the loose
            // readme are not; with pkg/ stripped, the last entry would resolve from
            // staging/ME_Chat up two levels to work/escaped.txt, which must not appear.
            string zip = Zip("pkg/MidnightEssentials/MidnightEssentials.toc", "pkg/ME_Chat/Chat.lua",
                "pkg/Other/Other.lua", "pkg/readme.txt", "pkg/ME_Chat/../../escaped.txt");

            Assert.Equal(new[] { "MidnightEssentials", "ME_Chat" }, Unpack(zip, staging));
            Assert.True(File.Exists(Path.Combine(staging, "MidnightEssentials", "MidnightEssentials.toc")));
            Assert.True(File.Exists(Path.Combine(staging, "ME_Chat", "Chat.lua")));
            Assert.False(Directory.Exists(Path.Combine(staging, "Other")));
            Assert.False(File.Exists(Path.Combine(work, "escaped.txt")));

            // Without MidnightEssentials.toc in the zip, Unpack throws a plain Exception whose
            // message says not found.
            Exception e = Assert.Throws<Exception>(() => Unpack(Zip("MidnightEssentials/Core.lua"), staging));
            Assert.Contains("not found", e.Message);
        }

        [Fact]
        public void SwapLeavesOtherAddonsAndRestoresOnFailure()
        {
            string work = Path.Combine(App.Root, Guid.NewGuid().ToString("N"));
            string addOns = Path.Combine(work, "AddOns"), staging = Path.Combine(work, "staging");
            App.Addon(addOns, "MidnightEssentials", "1.0");
            App.Addon(addOns, "ME_Chat", "1.0");
            App.Addon(addOns, "OtherAddon", "1.0");
            App.Addon(staging, "MidnightEssentials", "2.0");

            // ME_Missing is not in staging, so the swap throws partway, and MidnightEssentials
            // must be back at 1.0 with ME_Chat still present.
            Assert.Throws<DirectoryNotFoundException>(() =>
                Swap(addOns, staging, Path.Combine(work, "backup1"), new List<string> { "MidnightEssentials", "ME_Missing" }));
            Assert.Contains("1.0", Toc(addOns));
            Assert.True(Directory.Exists(Path.Combine(addOns, "ME_Chat")));

            App.Addon(staging, "MidnightEssentials", "2.0");
            // Swap returns 2 and removes ME_Chat, a suite folder absent from the list, yet keeps
            // OtherAddon.
            Assert.Equal(2, Swap(addOns, staging, Path.Combine(work, "backup2"), new List<string> { "MidnightEssentials" }));
            Assert.Contains("2.0", Toc(addOns));
            Assert.False(Directory.Exists(Path.Combine(addOns, "ME_Chat")));
            Assert.True(Directory.Exists(Path.Combine(addOns, "OtherAddon")));
        }
    }
}
