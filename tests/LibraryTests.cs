/*
 * Checks three small libraries: LogMessager's shared log file under concurrent writes,
 * PListReadWrite's XML and binary round trips, and Register's reads from a throwaway key under
 * HKEY_CURRENT_USER.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LogLib;
using Microsoft.Win32;
using PlistLib;
using RegistryLib;
using Xunit;

namespace Tests
{
    public class LogLibTests
    {
        [Fact]
        public void EachCallAppendsOneDatedLineWithItsType()
        {
            // A fresh marker picks out this run's lines from a log file that other calls also
            // write to.
            string marker = Guid.NewGuid().ToString("N");
            // Twenty concurrent writes check that no line is lost or merged; Parallel.For returns
            // only after all of them finish, so the ERROR line is written last.
            Parallel.For(0, 20, i => LogMessager.WriteWarn(marker + " " + i));
            LogMessager.Write(marker + " last", LogMessager.LogMessageType.ERROR);

            string[] lines = File.ReadAllLines(LogMessager.LogFilePath).Where(l => l.Contains(marker)).ToArray();
            Assert.Equal(21, lines.Length);
            Assert.Equal(20, lines.Count(l => l.Contains("[Warn] " + marker + " ")));
            Assert.EndsWith("[ERROR] " + marker + " last", lines.Last());
            // Each line starts with a timestamp to the millisecond and a space before the
            // bracketed type.
            Assert.All(lines, l => Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} \[", l));
        }
    }

    public class PlistLibTests
    {
        /// <summary>
        /// One value of each kind the writers handle, including bytes, a UTC date and a mixed list.
        /// </summary>
        private static readonly Dictionary<string, object> Sample = new Dictionary<string, object>
        {
            { "Name", "phone" },
            { "Count", 42 },
            { "Ratio", 0.5 },
            { "On", true },
            { "Data", new byte[] { 1, 2, 3 } },
            { "When", new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc) },
            { "Items", new List<object> { "a", 1 } },
        };

        private static void AssertSample(object read)
        {
            var dict = Assert.IsType<Dictionary<string, object>>(read);
            Assert.Equal("phone", dict["Name"]);
            // Integers come back as long, both in the dictionary and in the nested list.
            Assert.Equal(42L, dict["Count"]);
            Assert.Equal(0.5, dict["Ratio"]);
            Assert.Equal(true, dict["On"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, dict["Data"]);
            // ToUniversalTime lets the comparison hold whether the reader returns the date as UTC
            // or as local time.
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), ((DateTime)dict["When"]).ToUniversalTime());
            Assert.Equal(new List<object> { "a", 1L }, dict["Items"]);
        }

        [Fact]
        public void ReadsBackWhatItWroteAsXml()
        {
            string xml = PListReadWrite.writeXml(Sample);
            Assert.Contains("<key>Name</key>", xml);
            AssertSample(PListReadWrite.readPlist(Encoding.UTF8.GetBytes(xml)));
        }

        [Fact]
        public void ReadsBackWhatItWroteAsBinary()
        {
            byte[] binary = PListReadWrite.writeBinary(Sample);
            // A binary plist starts with the ASCII header bplist.
            Assert.Equal("bplist", Encoding.ASCII.GetString(binary, 0, 6));
            AssertSample(PListReadWrite.readPlist(binary));
        }
    }

    public class RegistryLibTests
    {
        [Fact]
        public void ReadsAValueAndAnswersAMissingKey()
        {
            // A new GUID key keeps runs apart, and the finally block deletes the whole tree even
            // when an assertion fails.
            string subKey = @"Software\ProjectTests\" + Guid.NewGuid().ToString("N");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
            {
                key.SetValue("AppData", "/tmp/appdata");
            }
            try
            {
                // The key path is passed with a trailing backslash; a missing value and a missing
                // key both read as null.
                var present = new Register(subKey + @"\", RegDomain.HKEY_CURRENT_USER);
                Assert.True(present.IsSubKeyExist());
                Assert.Equal("/tmp/appdata", present.ReadRegeditKey("AppData"));
                Assert.Null(present.ReadRegeditKey("Missing"));

                var missing = new Register(subKey + @"\Nothing", RegDomain.HKEY_CURRENT_USER);
                Assert.False(missing.IsSubKeyExist());
                Assert.Null(missing.ReadRegeditKey("AppData"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(subKey);
            }
        }
    }
}
