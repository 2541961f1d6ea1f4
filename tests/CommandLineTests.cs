/*
 * Runs the built program end to end through Run and checks what it leaves behind: the exit code, a
 * log written beside the output at output + ".log", and the zip entries read back with ReadZip.
 * Inputs come from the TestFiles helpers, each in its own temporary folder, so the tests share no
 * files.
 */
using System.IO;
using Mono.Data.Sqlite;
using Xunit;
using static KrlReader.Tests.TestFiles;

namespace KrlReader.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void ConvertsAszToZipAndLog()
        {
            // The expected zip path drops everything up to FileArchive and uses forward slashes,
            // so P\FileArchive\KRC\R1\a.src becomes KRC/R1/a.src.
            string input = Asz(Record(@"P\FileArchive\KRC\R1\a.src", 0, Bytes("DEF a()\nEND\n")));
            string output = TempPath("out.zip");

            Assert.Equal(0, Run("-i", input, "-o", output));
            // A successful log holds OK and the entry count, a CRLF line break, then the output
            // path.
            Assert.Equal("OK 1\r\n" + output, File.ReadAllText(output + ".log"));
            Assert.Equal("DEF a()\nEND\n", ReadZip(output)["KRC/R1/a.src"]);
        }

        [Fact]
        public void WrongHeaderFailsWithMessageInLog()
        {
            string input = TempPath("bad.asz");
            // Sixty-four zero bytes cannot match the four header bytes that Asz writes, so the run
            // must fail before any zip is made.
            File.WriteAllBytes(input, new byte[64]);
            string output = TempPath("out.zip");

            // Exit code 1 marks failure; the message still reaches the log, while the zip itself
            // must not exist.
            Assert.Equal(1, Run("-i", input, "-o", output));
            Assert.Contains("不是有效的 .asz 归档（文件头不匹配）。", File.ReadAllText(output + ".log"));
            Assert.False(File.Exists(output));
        }

        // Through the SQL Server Compact stand-in in SqlCe35/ and the kernel32 stand-in.
        [Fact]
        public void ConvertsWvsToZip()
        {
            string input = TempPath("in.wvs");
            using (var c = new SqliteConnection("Data Source=" + input))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "CREATE TABLE FileObjects(Name TEXT, Folder TEXT, Attributes INTEGER, Data BLOB)";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "INSERT INTO FileObjects VALUES(@name, @folder, 0, @data)";
                    // The two a.src rows end up at the same zip path, and the gzipped controller
                    // copy is expected to win over the plain one; a.txt has the wrong extension
                    // and b.src has no data, so two entries remain.
                    object[][] rows =
                    {
                        new object[] { "a.src", @"P\FileArchive\KRC\R1\Program", Bytes("lower") },
                        new object[] { "a.src", @"P\DeviceControllers#1\C\FileArchive\KRC\R1\Program", Gzip(Bytes("DEF a()\nEND\n")) },
                        new object[] { "a.dat", @"P\FileArchive\KRC\R1\Program", Bytes("DEFDAT a\nENDDAT\n") },
                        new object[] { "a.txt", @"P\FileArchive\KRC\R1\Program", Bytes("text") },
                        new object[] { "b.src", @"P\FileArchive\KRC\R1\Program", null },
                    };
                    foreach (object[] row in rows)
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@name", row[0]);
                        cmd.Parameters.AddWithValue("@folder", row[1]);
                        cmd.Parameters.AddWithValue("@data", row[2]);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            string output = TempPath("out.zip");

            Assert.Equal(0, Run("-i", input, "-o", output));
            Assert.Equal("OK 2\r\n" + output, File.ReadAllText(output + ".log"));
            var zip = ReadZip(output);
            // The comparison is order-sensitive, so the entries must come back sorted by path.
            Assert.Equal(new[] { "KRC/R1/Program/a.dat", "KRC/R1/Program/a.src" }, zip.Keys);
            Assert.Equal("DEF a()\nEND\n", zip["KRC/R1/Program/a.src"]);
            Assert.Equal("DEFDAT a\nENDDAT\n", zip["KRC/R1/Program/a.dat"]);
        }
    }
}
