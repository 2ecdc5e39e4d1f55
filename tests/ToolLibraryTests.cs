/*
 * Holds the TempFolderTest base, which gives each test a fresh folder, plus tests for
 * SerializerHelper, FileUtil and ZipClass. The zip tests build small archives with SharpZipLib
 * through MakeZip, then run the library's zip, unzip and single-entry extraction calls on them.
 * They check the files written, the byte counts reported to progress callbacks and the return
 * codes; in these tests 0 means done and 1 means refused, missing, damaged or stopped.
 * Process-wide settings a test touches, such as the current directory, PATH or ZipClass.isSkip,
 * are put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using FileLib;
using SerializerLib;
using Xunit;
using ZipLib;

namespace Tests
{
    /// <summary>
    /// A fresh folder under the temp folder, deleted again at the end of each test.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        /// <summary>
        /// The Id initializer runs before the constructor body, so the folder name can use it; the
        /// zip test also builds backslash paths from it.
        /// </summary>
        protected readonly string Id = Guid.NewGuid().ToString("N");
        protected readonly string Folder;

        protected TempFolderTest()
        {
            // The folder sits directly under /tmp rather than the system temp path, which the zip
            // test's backslash paths starting with tmp match.
            Folder = Path.Combine("/tmp", "tests-" + Id);
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Creates any missing parent folders of the relative path and returns the full path, so
        /// tests can write nested files in one call.
        /// </summary>
        protected string Write(string relative, string text)
        {
            string path = Path.Combine(Folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public virtual void Dispose()
        {
            // The existence check keeps cleanup from throwing when a test already removed its
            // folder.
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }

    public class SerializerLibTests
    {
        public class Item
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public void ObjectToJsonAndBack()
        {
            string json = SerializerHelper.SerializerObject(new Item { Name = "a", Count = 3 });
            // Properties are expected in declaration order with no whitespace.
            Assert.Equal("{\"Name\":\"a\",\"Count\":3}", json);
            Item back = SerializerHelper.DeserializeObject<Item>(json);
            Assert.Equal("a", back.Name);
            Assert.Equal(3, back.Count);
        }

        [Fact]
        public void EmptyLiteral001AndMalformedGiveDefault()
        {
            // Empty text, the literal 001 and cut-off JSON all give the type's default: null for a
            // class and 0 for int. Serializing null gives an empty string.
            Assert.Null(SerializerHelper.DeserializeObject<Item>(""));
            Assert.Null(SerializerHelper.DeserializeObject<Item>("001"));
            Assert.Equal(0, SerializerHelper.DeserializeObject<int>("001"));
            Assert.Null(SerializerHelper.DeserializeObject<Item>("{\"Name\":"));
            Assert.Equal("", SerializerHelper.SerializerObject(null));
        }
    }

    public class FileLibTests : TempFolderTest
    {
        [Fact]
        public void CorrectFileNameDropsIllegalCharactersAndAux()
        {
            // Each of the characters < > : " | ? * is removed, and AUX is cut out of a longer
            // name, while a whole name of aux becomes unknown name; empty stays empty.
            Assert.Equal("ab.txt", FileUtil.CorrectFileName("a<b>:\"|?*.txt"));
            Assert.Equal("report.txt", FileUtil.CorrectFileName("reAUXport.txt"));
            Assert.Equal("unknown name", FileUtil.CorrectFileName("aux"));
            Assert.Equal("", FileUtil.CorrectFileName(""));
        }

        [Fact]
        public void NameChecksKeepTheLengthBudgets()
        {
            // With the flag set, dots are dropped as well as slashes; without it only the slash
            // goes.
            Assert.Equal("abc", FileUtil.GetCurrentCharsName("a.b/c", true));
            Assert.Equal("a.bc", FileUtil.GetCurrentCharsName("a.b/c", false));
            Assert.Null(FileUtil.TryCheckDirNameOrFileName("", true));
            // A 300-character name is cut to 246 for a folder or 258 for a file. A 200-character
            // parent path leaves 246 - 200 = 46 and 258 - 200 = 58, and a 300-character parent
            // still leaves 8.
            Assert.Equal(246, FileUtil.TryCheckDirNameOrFileName(new string('d', 300), false).Length);
            Assert.Equal(258, FileUtil.TryCheckDirNameOrFileName(new string('f', 300), true).Length);
            Assert.Equal(46, FileUtil.TryCheckDirNameOrFileName(new string('d', 300), false, new string('p', 200)).Length);
            Assert.Equal(58, FileUtil.TryCheckDirNameOrFileName(new string('f', 300), true, new string('p', 200)).Length);
            Assert.Equal(8, FileUtil.TryCheckDirNameOrFileName(new string('d', 300), false, new string('p', 300)).Length);
        }

        [Fact]
        public void ExtensionAndFileNameFallBackToTheLastSeparator()
        {
            Assert.Equal(".txt", FileUtil.TryGetExtension("/a/b.txt"));
            // The dot in the folder name does not count, so a last segment without a dot has no
            // extension; null gives an empty string.
            Assert.Equal("", FileUtil.TryGetExtension("/a.b/c"));
            Assert.Equal("", FileUtil.TryGetExtension(null));
            Assert.Equal("b.txt", FileUtil.TryGetFileName("/a/b.txt"));
            // A path ending in a separator has no file name.
            Assert.Equal("", FileUtil.TryGetFileName("/a/"));
            Assert.Equal("", FileUtil.TryGetFileName(""));
        }

        [Fact]
        public void CopyCreatesTheTargetFolderAndAMissingSourceStillGivesZero()
        {
            string source = Write("src/a.txt", "hello");
            string target = Path.Combine(Folder, "new/deeper/a.txt");
            // Missing folders of the target are created before copying.
            Assert.Equal(0, FileUtil.TryCopyFile(source, target));
            Assert.Equal("hello", File.ReadAllText(target));

            // A missing source still returns 0, and the target copied earlier no longer exists
            // afterwards.
            Assert.Equal(0, FileUtil.TryCopyFile(Path.Combine(Folder, "missing.txt"), target));
            Assert.False(File.Exists(target));

            string current = Environment.CurrentDirectory;
            // The current directory is process-wide, so it is changed only for the bare target
            // name and put back in finally; a target without a folder lands in the current
            // directory.
            Environment.CurrentDirectory = Folder;
            try
            {
                Assert.Equal(0, FileUtil.TryCopyFile(source, "bare.txt"));
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
            Assert.Equal("hello", File.ReadAllText(Path.Combine(Folder, "bare.txt")));
        }

        [Fact]
        public void DeleteHelpersRemoveWhatIsThereAndReportMissingAsDeleted()
        {
            Write("keep/a.txt", "1");
            Write("keep/sub/b.txt", "2");
            // Without the flag only the contents go and the folder stays; with true the folder
            // itself is removed.
            FileUtil.DeleteFolder(Path.Combine(Folder, "keep"));
            Assert.True(Directory.Exists(Path.Combine(Folder, "keep")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Folder, "keep")));
            FileUtil.DeleteFolder(Path.Combine(Folder, "keep"), true);
            Assert.False(Directory.Exists(Path.Combine(Folder, "keep")));

            string file = Write("f.txt", "x");
            Assert.True(FileUtil.TryDeleteFile(file));
            Assert.False(File.Exists(file));
            // Deleting a file or folder that is not there reports true.
            Assert.True(FileUtil.TryDeleteFile(file));
            Assert.True(FileUtil.TryDeleteFolder(Path.Combine(Folder, "none")));
        }

        [Fact]
        public void CreateFolderHashAndUniquePath()
        {
            string created = FileUtil.CreateFolder(Folder, "made");
            Assert.Equal(Path.Combine(Folder, "made"), created);
            Assert.True(Directory.Exists(created));

            string file = Write("abc.txt", "abc");
            // SHA-1 comes back as lowercase hex, and a missing file gives an empty string.
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", FileUtil.ComputeSHA1(file));
            Assert.Equal("", FileUtil.ComputeSHA1(Path.Combine(Folder, "missing")));

            Assert.Equal(Path.Combine(Folder, "n.txt"), FileUtil.GetUniqueFilePath(Folder, "n", ".txt"));
            Write("n.txt", "");
            Write("n(1).txt", "");
            // A free name is returned unchanged; with n.txt and n(1).txt taken, the next number,
            // 2, is used.
            Assert.Equal(Path.Combine(Folder, "n(2).txt"), FileUtil.GetUniqueFilePath(Folder, "n", ".txt"));
        }

        [Fact]
        public void ViewFolderStartsExplorerWithSelect()
        {
            string log = Path.Combine(Folder, "explorer.log");
            // The stubs folder four levels above the build output goes first on PATH, so the
            // explorer program found there runs instead. That program is expected to write its
            // arguments to the file named in EXPLORER_LOG.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("EXPLORER_LOG", log);
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            try
            {
                FileUtil.ViewFolder("/data/\"x\"/file.txt");
                // ViewFolder returns without waiting for the process, so the test polls up to 100
                // times at 50 ms for the log.
                for (int i = 0; i < 100 && !File.Exists(log); i++) System.Threading.Thread.Sleep(50);
                // The quoted path arrives as one argument, its quotes taken off by the argument parsing.
                Assert.Equal("/select,/data/x/file.txt", File.ReadAllText(log).Trim());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }

    public class ZipLibTests : TempFolderTest
    {
        /// <summary>
        /// Arguments come in name and text pairs, and each pair is stored as one entry with its
        /// UTF-8 size set.
        /// </summary>
        private string MakeZip(params string[] namesAndTexts)
        {
            string zip = Path.Combine(Folder, "in-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var stream = new ZipOutputStream(File.Create(zip)))
            {
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                {
                    byte[] data = Encoding.UTF8.GetBytes(namesAndTexts[i + 1]);
                    stream.PutNextEntry(new ZipEntry(namesAndTexts[i]) { Size = data.Length });
                    stream.Write(data, 0, data.Length);
                }
            }
            return zip;
        }

        [Fact]
        public void MakeZipFileWritesEntriesWithPasswordAndCommentThatUnzipWithProgress()
        {
            // Sources and target are given in backslash UNC form, which MakeZipFile requires, as
            // the next test shows. The first source is the folder and the rest are its files, and
            // the archive is expected at Folder/out.zip.
            string src = @"\\tmp\tests-" + Id + @"\src";
            Write("src/a.txt", "alpha");
            Write("src/b.txt", "beta");
            string target = @"\\tmp\tests-" + Id + @"\out.zip";

            Assert.Equal(0, ZipClass.MakeZipFile(new[] { src, src + @"\a.txt", src + @"\b.txt" }, target, 9, "pw", "note"));

            using (var zip = new ZipFile(Path.Combine(Folder, "out.zip")) { Password = "pw" })
            {
                Assert.Equal("note", zip.ZipFileComment);
                var entries = zip.Cast<ZipEntry>().ToList();
                // Entry names are relative to the source folder's parent, and every entry is
                // encrypted with the password.
                Assert.Equal(new[] { "src/a.txt", "src/b.txt" }, entries.Select(e => e.Name));
                Assert.True(entries.All(e => e.IsCrypted));
                Assert.Equal("alpha", new StreamReader(zip.GetInputStream(entries[0])).ReadToEnd());
            }

            var progress = new List<long[]>();
            string outDir = Path.Combine(Folder, "out");
            Assert.Equal(0, ZipClass.UnMakeZipFolder(Path.Combine(Folder, "out.zip"), outDir, "pw", (done, total) => progress.Add(new[] { done, total })));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(outDir, "src/b.txt")));
            // Progress counts uncompressed bytes: alpha's 5 plus beta's 4 gives a final 9 of 9.
            Assert.Equal(new long[] { 9, 9 }, progress.Last());
        }

        [Fact]
        public void MakeZipFileRefusesATargetThatIsNotADriveOrUncPath()
        {
            // A plain path as target returns 1 and writes nothing.
            Assert.Equal(1, ZipClass.MakeZipFile(new[] { Write("a.txt", "a") }, Path.Combine(Folder, "out.zip"), 9, "", ""));
            Assert.False(File.Exists(Path.Combine(Folder, "out.zip")));
        }

        [Fact]
        public void UnMakeZipFolderReportsProgressToTheTotalAndSkipsClimbingEntries()
        {
            string zip = MakeZip("a.txt", "12345", "sub/b.txt", "678");
            var progress = new List<long[]>();
            string outDir = Path.Combine(Folder, "out");

            Assert.Equal(0, ZipClass.UnMakeZipFolder(zip, outDir, null, (done, total) => progress.Add(new[] { done, total })));

            Assert.Equal("12345", File.ReadAllText(Path.Combine(outDir, "a.txt")));
            Assert.Equal("678", File.ReadAllText(Path.Combine(outDir, "sub/b.txt")));
            // The entries hold 5 and 3 bytes, so progress ends at 8 of 8, the same total that
            // GetFileTotalLength reads from the archive.
            Assert.Equal(new long[] { 8, 8 }, progress.Last());
            Assert.Equal(8, ZipClass.GetFileTotalLength(zip));

            // An entry that climbs out with ../ is skipped while the rest extract, and the call
            // still returns 0.
            Assert.Equal(0, ZipClass.UnMakeZipFolder(MakeZip("../evil.txt", "bad", "c.txt", "c"), outDir, null));
            Assert.False(File.Exists(Path.Combine(Folder, "evil.txt")));
            Assert.True(File.Exists(Path.Combine(outDir, "c.txt")));
            // A missing archive returns 1 whether or not the output folder exists, and an existing
            // folder is kept.
            Assert.Equal(1, ZipClass.UnMakeZipFolder(Path.Combine(Folder, "none.zip"), Path.Combine(Folder, "none"), null));
            Assert.Equal(1, ZipClass.UnMakeZipFolder(Path.Combine(Folder, "none.zip"), outDir, null));
            Assert.True(Directory.Exists(outDir));
            // A file that starts like a zip but is not one returns 1.
            string damaged = Write("damaged.zip", "PK\u0003\u0004 not a zip header at all");
            Assert.Equal(1, ZipClass.UnMakeZipFolder(damaged, Path.Combine(Folder, "damaged"), null));
        }

        [Fact]
        public void UnMakeZipFolderStopsWhenSkipped()
        {
            string zip = MakeZip("a.txt", "1", "b.txt", "2");
            string outDir = Path.Combine(Folder, "out");
            try
            {
                // The callback sets the static isSkip after the first entry, so extraction stops
                // before b.txt and returns 1; finally clears the flag for other tests.
                Assert.Equal(1, ZipClass.UnMakeZipFolder(zip, outDir, null, (done, total) => ZipClass.isSkip = true));
                Assert.True(File.Exists(Path.Combine(outDir, "a.txt")));
                Assert.False(File.Exists(Path.Combine(outDir, "b.txt")));
            }
            finally
            {
                ZipClass.isSkip = false;
            }
        }

        [Fact]
        public void ExtractsOneEntryAndTheBookMetadata()
        {
            string zip = MakeZip("OEBPS/content.opf", "<opf/>", "META-INF/iTunesMetadata.plist", "<plist/>", "Text/one.xhtml", "<p/>");
            string outDir = Path.Combine(Folder, "meta");

            // The entry is matched case-insensitively on its file name alone, even inside
            // META-INF, and written under the output folder with the entry's own casing; no match
            // returns an empty string.
            Assert.Equal(Path.Combine(outDir, "iTunesMetadata.plist"), ZipClass.UnZipExtractMetadata(zip, "itunesmetadata.plist", outDir, null));
            Assert.Equal("<plist/>", File.ReadAllText(Path.Combine(outDir, "iTunesMetadata.plist")));
            Assert.Equal("", ZipClass.UnZipExtractMetadata(zip, "none.txt", outDir, null));

            string opf = Path.Combine(Folder, "book.opf"), plist = Path.Combine(Folder, "book.plist");
            ZipClass.GetiBookOPFFile(zip, opf, plist, null);
            Assert.Equal("<opf/>", File.ReadAllText(opf));
            Assert.Equal("<plist/>", File.ReadAllText(plist));

            long total = 0;
            // total is passed by ref and grows by each extracted entry's size: 6 + 8 + 4 = 18 for
            // the three entries.
            ZipClass.UnZipEPUBFiles(zip, Path.Combine(Folder, "book"), null, ref total);
            Assert.Equal(18, total);
            Assert.Equal("<p/>", File.ReadAllText(Path.Combine(Folder, "book/Text/one.xhtml")));
        }

        [Fact]
        public void GetAppSyncFileTakesOnlyAppInfoPlistAndRootMetadata()
        {
            string zip = MakeZip("Payload/My.app/Info.plist", "info", "Payload/My.app/Sub/Info.plist", "deep",
                "iTunesMetadata.plist", "meta", "iTunesArtwork", "art", "Payload/iTunesArtwork", "nested");
            string outDir = Path.Combine(Folder, "app");
            Directory.CreateDirectory(outDir);

            List<string> paths = ZipClass.GetAppSyncFile(zip, outDir, null);

            // Only three files are taken, in archive order: the Info.plist directly inside the
            // .app folder, and iTunesMetadata.plist and iTunesArtwork at the archive root. The
            // deeper Info.plist and the artwork under Payload are left out.
            Assert.Equal(new[] { "Info.plist", "iTunesMetadata.plist", "iTunesArtwork" }, paths.Select(Path.GetFileName));
            Assert.Equal("info", File.ReadAllText(Path.Combine(outDir, "Info.plist")));
            Assert.Equal("art", File.ReadAllText(Path.Combine(outDir, "iTunesArtwork")));
        }
    }
}
