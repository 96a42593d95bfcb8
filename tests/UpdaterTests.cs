/*
 * Each test builds a fresh Updater home, writes update.rar into its install folder, runs the
 * updater under Mono and then checks the install folder, the marker written by the started
 * program, the XML update record and the error log. The record and log sit under LR_Data in that
 * home, and the staging folder sits under XDG_DATA_HOME.
 */
using System.Diagnostics;
using System.Globalization;
using System.Xml.Linq;

namespace TelroLin.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void ArgumentWithoutThreeFieldsIsOnlyLogged()
        {
            using var updater = new Updater();
            updater.WriteUpdate();
            updater.Run("lr|only-two");
            // The log must hold exactly one line: a timestamp that starts and ends with a digit, a
            // colon, a message and the raw argument, ending in CRLF.
            Assert.Matches(@"^\d.*\d:解压升级文件1:lr\|only-two\r\n$", File.ReadAllText(updater.LogFile));
            // A malformed argument stops the run before staging, recording or deleting the
            // archive.
            Assert.False(Directory.Exists(updater.StagingFolder));
            Assert.False(File.Exists(updater.RecordFile));
            Assert.True(File.Exists(Path.Combine(updater.Install, "update.rar")));
        }

        [Fact]
        public void UpdateClosesClientCopiesFilesRecordsAndStartsProgram()
        {
            using var updater = new Updater();
            updater.WriteUpdate();
            File.WriteAllText(Path.Combine(updater.Install, "a.txt"), "old");
            string client = Path.Combine(updater.Root, "LRArchive");
            // A copy of sleep named LRArchive stands for a running client that the updater is
            // expected to close.
            File.Copy("/bin/sleep", client);
            using var running = Process.Start(client, "300");
            updater.Run();
            // Run has already returned, so this only passes if the updater ended the process
            // rather than waiting 300 seconds.
            Assert.True(running.WaitForExit(10000));
            Assert.Equal("new", File.ReadAllText(Path.Combine(updater.Install, "a.txt")));
            Assert.Equal("sub", File.ReadAllText(Path.Combine(updater.Install, "sub", "s.txt")));
            Assert.False(File.Exists(Path.Combine(updater.Install, "update.rar")));
            Assert.True(File.Exists(updater.Marker));
            var record = Assert.Single(XDocument.Load(updater.RecordFile).Root!.Elements("Record"));
            // The archive's main executable is a copy of the updater, so its product version is
            // the one recorded.
            Assert.Equal(FileVersionInfo.GetVersionInfo(Updater.Exe).ProductVersion, (string?)record.Attribute("version"));
            var time = DateTime.ParseExact((string)record.Attribute("update_time")!, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // The recorded time is local and second-precision, so a five-minute window absorbs run
            // time.
            Assert.InRange(time, DateTime.Now.AddMinutes(-5), DateTime.Now);
            Assert.Empty(record.Element("Failed")!.Elements());
        }

        [Fact]
        public void FileThatCannotBeCopiedIsListedAndTheOthersAreCopied()
        {
            using var updater = new Updater();
            updater.WriteUpdate();
            // A dangling symlink makes writing a.txt fail while sub/s.txt can still be copied.
            File.CreateSymbolicLink(Path.Combine(updater.Install, "a.txt"), "/nonexistent/a.txt");
            updater.Run();
            var file = Assert.Single(XDocument.Load(updater.RecordFile).Root!.Element("Record")!.Element("Failed")!.Elements("File"));
            Assert.Equal("a.txt", (string?)file.Attribute("name"));
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string?)file.Attribute("time"));
            Assert.False(string.IsNullOrEmpty((string?)file.Attribute("msg")));
            Assert.Equal("sub", File.ReadAllText(Path.Combine(updater.Install, "sub", "s.txt")));
        }

        [Fact]
        public void WithoutStagingFolderTheUpdateIsExtractedIntoTheInstallFolder()
        {
            using var updater = new Updater();
            updater.DataHome = Path.Combine(updater.Root, "a-file");
            // A regular file at DataHome keeps the staging folder from being created beneath it.
            File.WriteAllText(updater.DataHome, "");
            updater.WriteUpdate();
            File.WriteAllText(Path.Combine(updater.Install, "a.txt"), "old");
            updater.Run();
            Assert.Equal("new", File.ReadAllText(Path.Combine(updater.Install, "a.txt")));
            Assert.Equal("sub", File.ReadAllText(Path.Combine(updater.Install, "sub", "s.txt")));
            Assert.False(File.Exists(Path.Combine(updater.Install, "update.rar")));
            Assert.True(File.Exists(updater.Marker));
            // Without staging no record is written, though the update, cleanup and program start
            // still happen.
            Assert.False(File.Exists(updater.RecordFile));
        }

        [Fact]
        public void SecondUpdateAddsASecondRecord()
        {
            using var updater = new Updater();
            updater.WriteUpdate();
            updater.Run();
            updater.WriteUpdate();
            updater.Run();
            // Records are appended to the existing history, not replacing it.
            Assert.Equal(2, XDocument.Load(updater.RecordFile).Root!.Elements("Record").Count());
        }

        [Fact]
        public void HistoryThatIsNotXmlIsLeftAsItWas()
        {
            using var updater = new Updater();
            Directory.CreateDirectory(Path.GetDirectoryName(updater.RecordFile)!);
            File.WriteAllText(updater.RecordFile, "not xml");
            updater.WriteUpdate();
            updater.Run();
            // Unreadable history is neither overwritten nor repaired; the failure only goes to the
            // log.
            Assert.Equal("not xml", File.ReadAllText(updater.RecordFile));
            Assert.Contains("UpdateRecordHandler SaveRecord Error", File.ReadAllText(updater.LogFile));
        }
    }
}
