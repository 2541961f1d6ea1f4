/*
 * Calls Converter.Convert directly, collects its log lines in _log, and checks which .asz records
 * become zip entries, under what path and with what content. The Convert helper also asserts that
 * the returned count equals the number of zip entries, so every test checks that too. Unusable
 * input is expected to throw a plain Exception with a fixed message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using static KrlReader.Tests.TestFiles;

namespace KrlReader.Tests
{
    public class ConverterTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the log starts empty every time.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        private Dictionary<string, string> Convert(string input)
        {
            string output = TempPath("out.zip");
            int count = Converter.Convert(input, output, _log.Add);
            Dictionary<string, string> zip = ReadZip(output);
            Assert.Equal(zip.Count, count);
            return zip;
        }

        [Fact]
        public void ConvertsAszToZip()
        {
            var zip = Convert(Asz(
                Record(@"P\FileArchive\KRC\R1\Program\a.src", 0, Bytes("DEF a()\nEND\n")),
                Record(@"P\FileArchive\KRC\R1\Program\a.dat", 1, Gzip(Bytes("DEFDAT a\nENDDAT\n")))));

            Assert.Equal(new[] { "KRC/R1/Program/a.dat", "KRC/R1/Program/a.src" }, zip.Keys);
            Assert.Equal("DEF a()\nEND\n", zip["KRC/R1/Program/a.src"]);
            Assert.Equal("DEFDAT a\nENDDAT\n", zip["KRC/R1/Program/a.dat"]);
        }

        [Fact]
        public void MethodDecidesStoredGzipSkippedOrBad()
        {
            // Only the method-0 record, stored as is, and the method-1 record with real gzip data
            // are expected in the zip; the log line's counts are checked exactly.
            var zip = Convert(Asz(
                Record(@"P\FileArchive\KRC\stored.src", 0, Bytes("stored")),
                Record(@"P\FileArchive\KRC\packed.src", 1, Gzip(Bytes("packed"))),
                Record(@"P\FileArchive\KRC\skipped.src", 2, Bytes("skipped")),
                Record(@"P\FileArchive\KRC\other.src", 3, Bytes("other")),
                Record(@"P\FileArchive\KRC\notgzip.src", 1, Bytes("not gzip"))));

            Assert.Equal(new[] { "KRC/packed.src", "KRC/stored.src" }, zip.Keys);
            Assert.Equal("packed", zip["KRC/packed.src"]);
            Assert.Contains("asz 条目 4 个，跳过 2 个。", _log);
        }

        [Fact]
        public void NameAnchorsAndRootDecidePath()
        {
            // The expected keys keep the path from the last FileArchive or ExternalFiles folder
            // onward, and only when a KRC folder follows it. Forward slashes in the source path
            // work too, so d.dat becomes C/KRC/d.dat. The a.txt, e.src and f.src records are the
            // three skipped.
            var zip = Convert(Asz(
                Record(@"P\FileArchive\KRC\R1\a.txt", 0, Bytes("text")),
                Record(@"P\FileArchive\X\ExternalFiles\KRC\b.src", 0, Bytes("b")),
                Record(@"P\ExternalFiles\Y\ExternalFiles\KRC\c.src", 0, Bytes("c")),
                Record("P/FileArchive/C/KRC/d.dat", 0, Bytes("d")),
                Record(@"P\FileArchive\Other\e.src", 0, Bytes("e")),
                Record(@"P\KRC\f.src", 0, Bytes("f"))));

            Assert.Equal(new[] { "C/KRC/d.dat", "KRC/b.src", "KRC/c.src" }, zip.Keys);
            Assert.Contains("asz 条目 6 个，跳过 3 个。", _log);
        }

        [Fact]
        public void PathsDifferingInCaseKeepHigherScore()
        {
            // The a.src and A.SRC paths match once case is ignored. The DeviceControllers copy is
            // expected to win, and its casing becomes the key. For the tied R2 pair, the first
            // record is kept with its own casing.
            var zip = Convert(Asz(
                Record(@"P\FileArchive\KRC\R1\a.src", 0, Bytes("plain")),
                Record(@"P\DeviceControllers#1\FileArchive\krc\r1\A.SRC", 0, Bytes("controller")),
                Record(@"Q\FileArchive\KRC\R1\a.src", 0, Bytes("later plain")),
                Record(@"P\FileArchive\KRC\R2\b.src", 0, Bytes("first")),
                Record(@"Q\FileArchive\krc\R2\B.src", 0, Bytes("tie"))));

            Assert.Equal(new[] { "krc/r1/A.SRC", "KRC/R2/b.src" }, zip.Keys);
            Assert.Equal("controller", zip["krc/r1/A.SRC"]);
            Assert.Equal("first", zip["KRC/R2/b.src"]);
        }

        [Fact]
        public void TruncatedRecordEndsScan()
        {
            byte[] cut = Record(@"P\FileArchive\KRC\cut.src", 0, Bytes("cut short"));
            // Dropping three bytes leaves the size field promising more payload than the file
            // holds. The scan is expected to stop there, keeping the earlier record and counting
            // this one as skipped.
            Array.Resize(ref cut, cut.Length - 3);
            var zip = Convert(Asz(Record(@"P\FileArchive\KRC\kept.src", 0, Bytes("kept")), cut));

            Assert.Equal(new[] { "KRC/kept.src" }, zip.Keys);
            Assert.Contains("asz 条目 1 个，跳过 1 个。", _log);
        }

        [Fact]
        public void RejectsUnusableInput()
        {
            string missing = TempPath("missing.asz");
            // missing.asz has a supported extension, so only the existence check can reject it.
            Assert.Equal("文件不存在：" + missing, Assert.Throws<Exception>(() => Convert(missing)).Message);

            string text = TempPath("in.txt");
            File.WriteAllText(text, "x");
            // The file exists but has the .txt extension.
            Assert.Equal("只支持 .wvs 或 .asz 文件。", Assert.Throws<Exception>(() => Convert(text)).Message);

            // A valid archive whose only record is a .txt file yields no entries, which is
            // expected to raise an error rather than produce an empty zip.
            string nothing = Asz(Record(@"P\FileArchive\KRC\a.txt", 0, new byte[32]));
            Assert.Equal("没有找到可转换的 .src / .dat 文件。", Assert.Throws<Exception>(() => Convert(nothing)).Message);
        }
    }
}
