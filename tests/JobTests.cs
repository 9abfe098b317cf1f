using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ReleaseDbImport.Tests
{
    // Each test runs the built program as its users do, in a temporary working folder. The import
    // tests first start the SQL Server stand-in of stubs/ on a free port with a temporary SQLite file.
    public class JobTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        Process server;
        const string connLine = "ConnectionString=Data Source=127.0.0.1,1;User ID=sa;Password=x\n";

        public void Dispose()
        {
            // The server is set only by StartServer; it is stopped and awaited before the folder
            // is deleted, since it holds db.sqlite inside that folder.
            server?.Kill(true);
            server?.WaitForExit();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Job1_ConfigIsReadFromWorkingFolderOrFirstArgument()
        {
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            // other.conf is a complete config, so a run that uses it gets past config checks and
            // stops at the empty "in" folder.
            File.WriteAllText(Path.Combine(dir, "other.conf"), connLine + "InputPath=in\nOutputPath=out\n");

            // in the working folder, a commented-out key counts as missing
            Assert.Equal("Config file not vaild\n", Run("InputPath=in\n#OutputPath=out\n" + connLine));
            // an argument naming no file leaves the working folder's config in use
            Assert.Equal("Config file not vaild\n", Run("InputPath=in\n", "missing.conf"));
            // The working folder's config lacks OutputPath and ConnectionString, so this result
            // shows that other.conf was used instead.
            Assert.Equal("Error with INPUT path, no nzb.gz files.\n", Run("InputPath=in\n", "other.conf"));
        }

        [Fact]
        public void Job2_InputPathWithoutNzbGzFilesOrMissing()
        {
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            // A plain .nzb file does not count as input; only nzb.gz files do.
            File.WriteAllText(Path.Combine(dir, "in", "release.nzb"), "");

            Assert.Equal("Error with INPUT path, no nzb.gz files.\n", Run(connLine + "InputPath=in\nOutputPath=out\n"));
            // The program's output begins with the exception's type name when the input path does
            // not exist.
            Assert.StartsWith("System.IO.FileNotFoundException", Run(connLine + "InputPath=nothere\nOutputPath=out\n"));
        }

        [Fact]
        public void Job3_ImportWritesReleasesFilesAndNewGroups()
        {
            // Worked numbers: Alpha's size is 100+50+70 = 220, a1.rar's file size is 100+50 = 150,
            // and its postedDate is a1's date, the earlier of its two files.
            WriteNzb("in/alphaRelease.nzb.gz", Meta("Alpha", 2) + "<meta type=\"x-min-date\">1700000000</meta><meta type=\"x-max-date\">1700000500</meta>",
                FileNode("a1.rar", 1, 1700000100, 100, 50) + FileNode("a2.rar", 2, 1700000200, 70));
            // Bravo has no min and max date meta, so those columns come back as empty text.
            WriteNzb("in/bravoRelease.nzb.gz", Meta("Bravo", 1), FileNode("b1.rar", 1, 1700000300, 30));

            string output = Run(StartServer() + "InputPath=in\nOutputPath=out\n");

            Assert.Contains("Inserting Release : Alpha", output);
            Assert.Contains("Inserting Release : Bravo", output);
            Assert.Equal(new[] {
                $"Alpha|2|alphaRelease.nzb.gz|{Date(1700000000)}|{Date(1700000500)}|220|{Date(1700000100)}",
                $"Bravo|1|bravoRelease.nzb.gz|||30|{Date(1700000300)}" },
                Rows("SELECT name, fileCount, nzb_name, minPostDate, maxPostDate, size, postedDate FROM releases ORDER BY name"));
            Assert.Equal(new[] { "a1.rar|Alpha|1|1|2|150", "a2.rar|Alpha|1|2|2|70", "b1.rar|Bravo|1|1|2|30" },
                Rows("SELECT f.name, r.name, groupID, fileNumber, totalParts, f.size FROM release_files f JOIN releases r ON r.id = f.releaseID ORDER BY f.name"));
            // All three files name the same group, yet only one groups row exists, with id 1.
            Assert.Equal(new[] { "1|alt.binaries.test" }, Rows("SELECT id, name FROM groups"));
        }

        [Fact]
        public void Job4_HandledFilesAreStoredOnceAndUnreadableOnesAreNot()
        {
            WriteNzb("in/alphaRelease.nzb.gz", Meta("Alpha", 1), FileNode("a1.rar", 1, 1700000100, 100));
            string conn = StartServer();
            string conf = conn + "InputPath=in\nOutputPath=store/nzb\n";
            Run(conf);
            // The stored copy goes under folders built from the name's first nine letters in
            // threes, upper-cased: alphaRelease gives ALP/HAR/ELE.
            Assert.True(File.Exists(Path.Combine(dir, "store/nzb/ALP/HAR/ELE/alphaRelease.nzb.gz")));
            Assert.DoesNotContain("Inserting", Run(conf));
            Assert.Equal(new[] { "1|1" }, Rows("SELECT (SELECT count(*) FROM releases), (SELECT count(*) FROM release_files)"));

            // Without x-file-count the import fails with a FormatException, and no copy reaches
            // the store.
            WriteNzb("bad/noCountRelease.nzb.gz", "<meta type=\"title\">NoCount</meta>", FileNode("n1.rar", 1, 1700000100, 100));
            Assert.Contains("System.FormatException", Run(conn + "InputPath=bad/noCountRelease.nzb.gz\nOutputPath=store/nzb\n"));
            Assert.False(File.Exists(Path.Combine(dir, "store/nzb/NOC/OUN/TRE/noCountRelease.nzb.gz")));

            // a release that fails at its last statement (no file date) leaves no rows behind
            WriteNzb("bad/noDateRelease.nzb.gz", Meta("NoDate", 1), FileNode("d1.rar", 1, 1700000100, 100).Replace(" date=\"1700000100\"", ""));
            Assert.Contains("SqlTypeException", Run(conn + "InputPath=bad/noDateRelease.nzb.gz\nOutputPath=store/nzb\n"));
            Assert.Equal(new[] { "1|1" }, Rows("SELECT (SELECT count(*) FROM releases), (SELECT count(*) FROM release_files)"));
        }

        [Fact]
        public void Job5_ReleaseAlreadyInDbIsOnlyCopiedToStore()
        {
            WriteNzb("in/alphaRelease.nzb.gz", Meta("Alpha", 1), FileNode("a1.rar", 1, 1700000100, 100));
            string conf = StartServer() + "InputPath=in\nOutputPath=out\n";
            Run(conf);
            // Deleting the store makes the second run's copy observable, while the database still
            // holds the release.
            Directory.Delete(Path.Combine(dir, "out"), true);

            string output = Run(conf);

            Assert.Contains("Already in DB   : alphaRelease.nzb.gz\n", output);
            Assert.DoesNotContain("Inserting", output);
            Assert.Equal(new[] { "1|1" }, Rows("SELECT (SELECT count(*) FROM releases), (SELECT count(*) FROM release_files)"));
            Assert.True(File.Exists(Path.Combine(dir, "out/ALP/HAR/ELE/alphaRelease.nzb.gz")));
        }

        static string Meta(string title, int fileCount)
        {
            return $"<meta type=\"title\">{title}</meta><meta type=\"x-file-count\">{fileCount}</meta>";
        }

        /// <summary>
        /// Each file gets x-part-count 2 and the single group alt.binaries.test; each segmentBytes
        /// value becomes one segment of that size.
        /// </summary>
        static string FileNode(string name, int number, long date, params int[] segmentBytes)
        {
            return $"<file poster=\"p\" date=\"{date}\" subject=\"s\" x-file-name=\"{name}\" x-file-number=\"{number}\" x-part-count=\"2\">" +
                   "<groups><group>alt.binaries.test</group></groups><segments>" +
                   string.Concat(segmentBytes.Select(b => $"<segment bytes=\"{b}\">id@x</segment>")) + "</segments></file>";
        }

        /// <summary>
        /// The name is relative to the test folder, and any missing folders on its path are created
        /// first.
        /// </summary>
        void WriteNzb(string name, string meta, string files)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var gz = new GZipStream(File.Create(path), CompressionMode.Compress))
            {
                byte[] xml = Encoding.UTF8.GetBytes($"<?xml version=\"1.0\"?><nzb><head>{meta}</head>{files}</nzb>");
                gz.Write(xml, 0, xml.Length);
            }
        }

        static string Date(long seconds)
        {
            // The epoch is converted to local time before the seconds are added, giving the text a
            // date column should hold.
            return new DateTime(1970, 1, 1).ToLocalTime().AddSeconds(seconds).ToString("yyyy-MM-dd HH:mm:ss");
        }

        static Process Start(string dll, string args, string workDir)
        {
            // The dll is taken from the test's own output folder; stdout is redirected so callers
            // can read what the process prints.
            var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, dll)}\" {args}")
            {
                WorkingDirectory = workDir,
                RedirectStandardOutput = true
            };
            return Process.Start(info);
        }

        string StartServer()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = Start("SqlServer.dll", $"{port} \"{Path.Combine(dir, "db.sqlite")}\"", dir);
            Assert.StartsWith("Listening", server.StandardOutput.ReadLine());
            return $"ConnectionString=Data Source=127.0.0.1,{port};User ID=sa;Password=x\n";
        }

        string Run(string conf, string args = "")
        {
            // The config is written under the name the program reads from its working folder,
            // replacing any config from an earlier run.
            File.WriteAllText(Path.Combine(dir, "ReleaseDbImport.conf"), conf);
            using (Process p = Start("ReleaseDbImport.dll", args, dir))
            {
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        string[] Rows(string sql)
        {
            // Unpooled, so the file is not left open after the query.
            using (var db = new SqliteConnection($"Data Source={Path.Combine(dir, "db.sqlite")};Pooling=False"))
            {
                db.Open();
                var cmd = db.CreateCommand();
                cmd.CommandText = sql;
                using (var dr = cmd.ExecuteReader())
                {
                    var rows = new System.Collections.Generic.List<string>();
                    while (dr.Read())
                    {
                        // Each row's columns are joined with "|", and NULL becomes empty text,
                        // giving rows such as "1|alt.binaries.test".
                        rows.Add(string.Join("|", Enumerable.Range(0, dr.FieldCount).Select(i => dr.GetValue(i).ToString())));
                    }
                    return rows.ToArray();
                }
            }
        }
    }
}
