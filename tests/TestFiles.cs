/*
 * Builds test inputs on disk and reads results back. Record and Asz assemble .asz archives byte by
 * byte, Bytes and Gzip make payloads, ReadZip turns a zip into a map from entry path to text, and
 * Run starts the built program under mono. Each TempPath call gives a fresh folder, so files from
 * different tests never collide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace KrlReader.Tests
{
    // Inputs made as bytes, and the outputs read back.
    internal static class TestFiles
    {
        public static string TempPath(string fileName)
        {
            // A new GUID on each call, so two calls with the same file name still get different
            // paths; the folders are never removed.
            string dir = Path.Combine(Path.GetTempPath(), "krl-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, fileName);
        }

        public static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        public static byte[] Gzip(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                // Disposing the GZipStream before ToArray writes the final block and trailer, and
                // leaveOpen keeps ms open afterward.
                using (var gz = new GZipStream(ms, CompressionMode.Compress, true)) gz.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }

        // One .asz entry: varint name length, UTF-8 name, method byte, little-endian uint32 size, payload.
        public static byte[] Record(string name, int method, byte[] payload)
        {
            var b = new List<byte>();
            byte[] n = Bytes(name);
            int len = n.Length;
            // Seven bits per byte, low bits first, with the high bit set while more bytes follow:
            // a 130-byte name gives 0x82 then 0x01.
            do { b.Add((byte)((len & 0x7F) | (len > 0x7F ? 0x80 : 0))); len >>= 7; } while (len > 0);
            b.AddRange(n);
            b.Add((byte)method);
            b.AddRange(BitConverter.GetBytes((uint)payload.Length));
            b.AddRange(payload);
            return b.ToArray();
        }

        public static string Asz(params byte[][] records)
        {
            var b = new List<byte> { 0xEE, 0x5B, 0xB5, 0x6B };
            // Twelve zero bytes pad the header to 16 bytes before the first record.
            b.AddRange(new byte[12]);
            foreach (byte[] r in records) b.AddRange(r);
            string path = TempPath("in.asz");
            File.WriteAllBytes(path, b.ToArray());
            return path;
        }

        public static Dictionary<string, string> ReadZip(string path)
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
                return zip.Entries.ToDictionary(e => e.FullName, e =>
                {
                    using (var r = new StreamReader(e.Open())) return r.ReadToEnd();
                });
        }

        // The built program, run as a user runs it: mono KrlReader.exe args. Returns the exit code.
        public static int Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KrlReader.exe");
            // Each argument is wrapped in double quotes so that paths with spaces stay one
            // argument.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                // Waiting for exit means the log and zip are complete before the tests read them.
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
