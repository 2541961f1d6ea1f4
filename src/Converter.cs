/*
 * Converts a .wvs project database or an .asz archive into a zip that holds only the .src and .dat
 * program files. Convert picks a reader by file extension. ReadWvs queries a SQL Server Compact
 * copy through a provider that FindSqlCe locates and loads by reflection, and ReadAsz walks a
 * length-prefixed entry stream. Both readers decompress data when needed, turn each location into
 * a KRC/ relative path with MapPath, and hand it to Add, which keeps one entry per path in a
 * shared dictionary. The sorted entries then go to ZipWriter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace KrlReader {
  /// <summary>
  /// One chosen output file: its zip path, its decompressed bytes, the source location it came
  /// from, and the score that Add compares when two sources give the same path.
  /// </summary>
  internal sealed class Entry {
    public string Path;
    public byte[] Data;
    public string Source;
    public int Score;
  }

  internal static class Converter {
    /// <summary>
    /// Sets the native DLL search folder so the SQL CE provider can find its native files. ReadWvs
    /// sets it before loading the provider and resets it to null afterwards.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string path);
    private sealed class SqlCePayload {
      public string FileName;
      public string ResourceName;
    }
    /// <summary>
    /// Pairs each file to extract with its manifest resource name. If any resource is missing,
    /// EnsureEmbeddedSqlCe gives up on all of them.
    /// </summary>
    private static readonly SqlCePayload[] SqlCePayloads = new SqlCePayload[] {
      new SqlCePayload { FileName = "System.Data.SqlServerCe.dll", ResourceName = "SqlCeManaged" },
      new SqlCePayload { FileName = "sqlceca35.dll", ResourceName = "SqlCeCa" },
      new SqlCePayload { FileName = "sqlcecompact35.dll", ResourceName = "SqlCeCompact" },
      new SqlCePayload { FileName = "sqlceer35EN.dll", ResourceName = "SqlCeEr" },
      new SqlCePayload { FileName = "sqlceme35.dll", ResourceName = "SqlCeMe" },
      new SqlCePayload { FileName = "sqlceoledb35.dll", ResourceName = "SqlCeOledb" },
      new SqlCePayload { FileName = "sqlceqp35.dll", ResourceName = "SqlCeQp" },
      new SqlCePayload { FileName = "sqlcese35.dll", ResourceName = "SqlCeSe" },
      new SqlCePayload { FileName = "msvcr80.dll", ResourceName = "SqlCeMsvcr" }
    };

    /// <summary>
    /// Extracts the bundled SQL CE files into a per-user folder, where other users cannot plant
    /// DLLs. A file is rewritten only when it is missing or its length differs. Returning null for
    /// any missing resource or error makes FindSqlCe fall back to installed copies.
    /// </summary>
    private static string EnsureEmbeddedSqlCe() {
      try {
        string localPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string dir = Path.Combine(localPath, "KRL-Reader", "SqlCe35");
        Directory.CreateDirectory(dir);
        var asm = Assembly.GetExecutingAssembly();
        foreach (var payload in SqlCePayloads) {
          string dest = Path.Combine(dir, payload.FileName);
          using (Stream src = asm.GetManifestResourceStream(payload.ResourceName)) {
            if (src == null) return null;
            if (!File.Exists(dest) || new FileInfo(dest).Length != src.Length) {
              using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None)) src.CopyTo(fs);
            }
          }
        }
        string mainDll = Path.Combine(dir, "System.Data.SqlServerCe.dll");
        if (!File.Exists(mainDll)) return null;
        foreach (var payload in SqlCePayloads) {
          if (!File.Exists(Path.Combine(dir, payload.FileName)))
            return null;
        }
        return dir;
      } catch { return null; }
    }

    /// <summary>
    /// Returns the number of files written. It throws on a missing input, on an extension other
    /// than .wvs or .asz (compared without case), or when no program file survives filtering, so no
    /// empty zip is written.
    /// </summary>
    public static int Convert(string input, string output, Action<string> log) {
      if (!File.Exists(input)) throw new Exception("文件不存在：" + input);
      string ext = Path.GetExtension(input).ToLowerInvariant();
      // Keys are zip paths compared without case, so KRC/R1/A.SRC and krc/r1/a.src become one
      // entry.
      var map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
      if (ext == ".wvs") ReadWvs(input, map, log);
      else if (ext == ".asz") ReadAsz(input, map, log);
      else throw new Exception("只支持 .wvs 或 .asz 文件。");
      if (map.Count == 0) throw new Exception("没有找到可转换的 .src / .dat 文件。");
      var entries = new List<Entry>(map.Values);
      // Entries go into the zip in case-insensitive path order, whatever order they were read in.
      entries.Sort(delegate (Entry a, Entry b) { return string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase); });
      log("共 " + entries.Count + " 个程序文件，正在写入 zip…");
      WriteZip(output, entries);
      return entries.Count;
    }

    // ---------- ProjectRoot .asz ----------

    private static void ReadAsz(string input, Dictionary<string, Entry> map, Action<string> log) {
      byte[] d = File.ReadAllBytes(input);
      if (d.Length < 32 || d[0] != 0xEE || d[1] != 0x5B || d[2] != 0xB5 || d[3] != 0x6B)
        throw new Exception("不是有效的 .asz 归档（文件头不匹配）。");
      log("识别为 ProjectRoot .asz 归档，开始扫描条目…");
      // Entries start at offset 16. Each one is a varint name length, the UTF-8 name, one method
      // byte, a uint32 size read by BitConverter, and then that many data bytes.
      int pos = 16, total = 0, bad = 0;
      while (pos + 6 < d.Length) {
        int nameLen, read;
        if (!ReadVarint(d, pos, out nameLen, out read) || nameLen <= 0) break;
        int q = pos + read;
        if (q + nameLen + 5 > d.Length) break;
        string name = Encoding.UTF8.GetString(d, q, nameLen);
        int method = d[q + nameLen];
        uint size = BitConverter.ToUInt32(d, q + nameLen + 1);
        pos = q + nameLen + 5;
        // A size beyond int range or past the end of the buffer counts as bad and stops the scan,
        // because later offsets can no longer be located.
        if (size > int.MaxValue || pos + (long)size > d.Length) { bad++; break; }
        // Method 2 entries are skipped without being counted. Method 1 is gzip, method 0 is
        // stored, and any other method counts as skipped.
        if (method == 2) { if (size > 0) pos += (int)size; continue; }
        byte[] raw = new byte[size];
        if (size > 0) Buffer.BlockCopy(d, pos, raw, 0, (int)size);
        pos += (int)size;
        total++;
        if (!IsProgram(name)) { bad++; continue; }
        byte[] data;
        if (method == 1) data = TryGunzip(raw);
        else if (method == 0) data = raw;
        else { bad++; continue; }
        if (data == null || data.Length == 0) { bad++; continue; }
        // The name holds the whole path, so it is passed as the folder with no separate name. For
        // example, x/ExternalFiles/KRC/R1/a.src maps to KRC/R1/a.src.
        string path = MapPath(name, null);
        if (path == null) { bad++; continue; }
        Add(map, path, data, name);
      }
      log("asz 条目 " + total + " 个，跳过 " + bad + " 个。");
    }

    // ---------- WorkVisual .wvs (SQL CE) ----------

    private static void ReadWvs(string input, Dictionary<string, Entry> map, Action<string> log) {
      string provider, dir;
      FindSqlCe(out provider, out dir);
      log("使用 SQL CE：" + provider);
      string baseDir = GetSafeTempDir();
      // The database is opened from a uniquely named copy in a writable folder. The finally block
      // deletes that copy whether or not the read succeeds.
      string sdf = Path.Combine(baseDir, "krl_wvs_" + Guid.NewGuid().ToString("N") + ".sdf");
      try {
        try {
          File.Copy(input, sdf, true);
        } catch (Exception cex) {
          throw new Exception("无法读取源文件：\r\n" + input +
            "\r\n\r\n请先关闭 WorkVisual，或把文件复制到本地磁盘后再试。\r\n" + cex.Message);
        }
        // This must run before LoadFrom so the provider's native dependencies are found in dir.
        SetDllDirectory(dir);
        // The provider is loaded by path and the connection is created by type name, so nothing
        // references SQL CE at compile time. Passing true makes GetType throw when the type is
        // missing.
        Assembly asm = Assembly.LoadFrom(provider);
        Type tConn = asm.GetType("System.Data.SqlServerCe.SqlCeConnection", true);

        string conn = "Data Source=" + sdf + ";";
        using (var c = (IDbConnection)Activator.CreateInstance(tConn, new object[] { conn })) {
          c.Open();
          using (var cmd = c.CreateCommand()) {
            cmd.CommandText = "SELECT [Name],[Folder],[Attributes],[Data] FROM [FileObjects] " +
              "WHERE [Data] IS NOT NULL AND ([Name] LIKE '%.src' OR [Name] LIKE '%.dat')";
            using (var r = cmd.ExecuteReader()) {
              int rows = 0;
              while (r.Read()) {
                string name = r.GetString(0);
                string folder = r.IsDBNull(1) ? "" : r.GetString(1);
                byte[] data = r.GetValue(3) as byte[];
                rows++;
                if (data == null || data.Length == 0 || !IsProgram(name)) continue;
                // Only blobs that start with the gzip magic bytes are decompressed. A blob that
                // fails to decompress drops its row.
                byte[] raw = IsGzip(data) ? TryGunzip(data) : data;
                if (raw == null || raw.Length == 0) continue;
                string path = MapPath(folder, name);
                if (path == null) continue;
                Add(map, path, raw, folder + "\\" + name);
              }
              log("FileObjects 读取 " + rows + " 行。");
            }
          }
        }
      } finally {
        try { SetDllDirectory(null); } catch {}
        try { if (File.Exists(sdf)) File.Delete(sdf); } catch {}
      }
    }

    /// <summary>
    /// Decodes a base-128 varint of at most four bytes, low group first. A clear high bit ends it.
    /// For example, 0x85 0x01 gives 5 + (1 &lt;&lt; 7) = 133 in 2 bytes. It returns false and zeros
    /// if the data ends first or if all four bytes have the high bit set.
    /// </summary>
    private static bool ReadVarint(byte[] data, int offset, out int value, out int bytes) {
      value = 0; bytes = 0;
      int shift = 0;
      while (offset + bytes < data.Length && bytes < 4) {
        byte b = data[offset + bytes];
        value |= (b & 0x7F) << shift;
        bytes++;
        if ((b & 0x80) == 0) return true;
        shift += 7;
      }
      value = 0; bytes = 0;
      return false;
    }

    // ---------- 路径映射 ----------

    private static string MapPath(string folder, string name) {
      // Takes the part after the last ExternalFiles\ folder, or else after the last FileArchive\
      // folder, and appends name. It returns the result only if it starts with KRC/ or C/KRC/. For
      // example, P\FileArchive\C\KRC\R1 with a.dat gives C/KRC/R1/a.dat. Anything else returns
      // null, and callers drop it.
      if (string.IsNullOrEmpty(folder)) return null;
      string f = folder.Replace('/', '\\');
      string anchor = "ExternalFiles\\";
      int idx = f.LastIndexOf(anchor, StringComparison.OrdinalIgnoreCase);
      string rel;
      if (idx >= 0) {
        rel = f.Substring(idx + anchor.Length).Trim('\\');
      } else {
        anchor = "FileArchive\\";
        idx = f.LastIndexOf(anchor, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;
        rel = f.Substring(idx + anchor.Length).Trim('\\');
      }
      if (!string.IsNullOrEmpty(name)) {
        if (rel.Length > 0) rel += '\\';
        rel += name;
      }
      rel = rel.Replace('\\', '/');
      if (rel.StartsWith("KRC/", StringComparison.OrdinalIgnoreCase)) return rel;
      if (rel.StartsWith("C/KRC/", StringComparison.OrdinalIgnoreCase)) return rel;
      return null;
    }

    /// <summary>
    /// Adds 100 points if the source contains DeviceControllers#, 10 for ExternalFiles\, and 5 for
    /// a KRC/R1/ path, plus one point per 20000 bytes up to 9. For example, a 45000-byte KRC/R1/
    /// file from ExternalFiles\ scores 10+5+2 = 17. A new candidate replaces the stored one only
    /// when its score is strictly higher, so on a tie the first one seen is kept.
    /// </summary>
    private static void Add(Dictionary<string, Entry> map, string path, byte[] data, string source) {
      int score = 0;
      if (source.IndexOf("DeviceControllers#", StringComparison.OrdinalIgnoreCase) >= 0) score += 100;
      if (source.IndexOf("ExternalFiles\\", StringComparison.OrdinalIgnoreCase) >= 0) score += 10;
      if (path.StartsWith("KRC/R1/", StringComparison.OrdinalIgnoreCase)) score += 5;
      score += Math.Min(9, data.Length / 20000);
      Entry old;
      if (!map.TryGetValue(path, out old) || score > old.Score)
        map[path] = new Entry { Path = path, Data = data, Source = source, Score = score };
    }

    private static bool IsProgram(string name) {
      string l = (name ?? "").ToLowerInvariant();
      return l.EndsWith(".src") || l.EndsWith(".dat");
    }

    private static bool IsGzip(byte[] data) {
      return data != null && data.Length > 2 && data[0] == 0x1F && data[1] == 0x8B;
    }

    /// <summary>
    /// Returns null on any error, so callers skip that entry instead of failing the whole
    /// conversion.
    /// </summary>
    private static byte[] TryGunzip(byte[] data) {
      try {
        using (var ms = new MemoryStream(data))
        using (var gz = new GZipStream(ms, CompressionMode.Decompress))
        using (var outMs = new MemoryStream()) {
          byte[] buf = new byte[8192];
          int n;
          while ((n = gz.Read(buf, 0, buf.Length)) > 0) outMs.Write(buf, 0, n);
          return outMs.ToArray();
        }
      } catch { return null; }
    }

    /// <summary>
    /// Uses the extracted copy when it exists. Otherwise it tries, in order, a folder beside the
    /// program, the Program Files (x86) and Program Files install folders, and an application
    /// folder, taking the first provider DLL that exists and returning its folder for
    /// SetDllDirectory.
    /// </summary>
    private static void FindSqlCe(out string providerPath, out string providerDir) {
      string embedded = EnsureEmbeddedSqlCe();
      if (!string.IsNullOrEmpty(embedded)) {
        providerDir = embedded;
        providerPath = Path.Combine(embedded, "System.Data.SqlServerCe.dll");
        return;
      }
      string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
      string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
      string baseDir = AppDomain.CurrentDomain.BaseDirectory;
      string[] candidates = new string[] {
        Path.Combine(baseDir, "SqlCe35", "System.Data.SqlServerCe.dll"),
        Path.Combine(pf86, "Microsoft SQL Server Compact Edition", "v3.5", "Desktop", "System.Data.SqlServerCe.dll"),
        Path.Combine(pf, "Microsoft SQL Server Compact Edition", "v3.5", "Desktop", "System.Data.SqlServerCe.dll"),
        Path.Combine(pf86, "KUKA", "WorkVisual 6.0", "System.Data.SqlServerCe.dll")
      };
      foreach (string c in candidates) {
        if (string.IsNullOrEmpty(c)) continue;
        if (File.Exists(c)) {
          providerPath = c;
          providerDir = Path.GetDirectoryName(c);
          return;
        }
      }
      throw new Exception("内置 SQL Server Compact 3.5 运行库释放失败。\r\n" +
        "请把程序复制到桌面等可写目录后重试，或安装 SQL Server Compact 3.5 SP2。");
    }

    // ---------- 输出位置 ----------

    public static string DefaultOutputPath(string input) {
      // Appends .zip to the full file name, so a.wvs becomes a.wvs.zip. The zip goes beside the
      // input if that folder is writable, otherwise into the first writable folder among desktop,
      // documents, public documents and the program folder, and finally into GetSafeTempDir.
      string full = Path.GetFullPath(input);
      string baseName = Path.GetFileName(full);
      string inDir = Path.GetDirectoryName(full);
      string fileName = baseName + ".zip";
      if (!string.IsNullOrEmpty(inDir) && CanWriteDir(inDir))
        return Path.Combine(inDir, fileName);
      string[] dirs = new string[] {
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
        AppDomain.CurrentDomain.BaseDirectory
      };
      foreach (string d in dirs) {
        if (string.IsNullOrEmpty(d)) continue;
        if (CanWriteDir(d)) return Path.Combine(d, fileName);
      }
      return Path.Combine(GetSafeTempDir(), fileName);
    }

    /// <summary>
    /// Creates the folder if it is missing, then writes and deletes a uniquely named one-byte file.
    /// CreateNew means the probe never overwrites an existing file, and any exception returns
    /// false.
    /// </summary>
    public static bool CanWriteDir(string dir) {
      if (string.IsNullOrEmpty(dir)) return false;
      try {
        Directory.CreateDirectory(dir);
        string testFile = Path.Combine(dir, ".krl_write_" + Guid.NewGuid().ToString("N") + ".tmp");
        using (var fs = new FileStream(testFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
          fs.WriteByte(0);
        File.Delete(testFile);
        return true;
      } catch { return false; }
    }

    // 优先选用路径全为 ASCII 字符的可写目录，供 SQL CE 的 Data Source 使用；
    // 没有时退回第一个可写目录。
    public static string GetSafeTempDir() {
      var cands = new List<string>();
      string cdPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
      string tmpPath = Path.GetTempPath();
      string localPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      if (!string.IsNullOrEmpty(cdPath)) cands.Add(Path.Combine(cdPath, "KRL-Reader"));
      if (!string.IsNullOrEmpty(tmpPath)) cands.Add(Path.Combine(tmpPath, "KRL-Reader"));
      if (!string.IsNullOrEmpty(localPath)) cands.Add(Path.Combine(localPath, "KRL-Reader"));
      cands.Add(AppDomain.CurrentDomain.BaseDirectory);
      string fallback = null;
      foreach (string c in cands) {
        if (string.IsNullOrEmpty(c)) continue;
        if (!CanWriteDir(c)) continue;
        if (IsAscii(c)) return c;
        if (fallback == null) fallback = c;
      }
      if (fallback != null) return fallback;
      throw new Exception("没有可写的临时目录，无法打开 .wvs 数据库。");
    }

    private static bool IsAscii(string s) {
      for (int i = 0; i < s.Length; i++)
        if (s[i] > 127) return false;
      return true;
    }

    // ---------- zip 写出 ----------

    private static void WriteZip(string output, List<Entry> entries) {
      // Close must run inside the using block, because it writes the central directory without
      // which the file is not a readable zip.
      string outDir = Path.GetDirectoryName(Path.GetFullPath(output));
      if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
        Directory.CreateDirectory(outDir);
      using (var writer = new ZipWriter(output)) {
        foreach (var e in entries) writer.Add(e.Path, e.Data);
        writer.Close();
      }
    }
  }

  /// <summary>
  /// Writes a zip in one forward pass. Add writes each local header and its data at the current
  /// position and keeps the metadata in _items. Close then writes the central directory and end
  /// record from that list. Sizes and offsets are 32-bit values and counts are 16-bit values.
  /// </summary>
  internal sealed class ZipWriter : IDisposable {
    private readonly List<Item> _items = new List<Item>();
    private readonly FileStream _fs;
    private readonly BinaryWriter _bw;
    private sealed class Item {
      public string Name;
      public byte[] NameBytes;
      public uint Crc;
      public int Size;
      public int CompSize;
      public int Method;
      public long Offset;
      public ushort Time;
      public ushort Date;
    }

    public ZipWriter(string path) {
      _fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
      _bw = new BinaryWriter(_fs);
    }

    public void Add(string name, byte[] data) {
      var it = new Item();
      it.Name = name.Replace('\\', '/');
      it.NameBytes = Encoding.UTF8.GetBytes(it.Name);
      it.Crc = Crc32(data);
      it.Size = data.Length;
      // Data is stored as is (method 0) when deflate does not make it smaller, such as a tiny
      // file; otherwise it uses deflate (method 8).
      byte[] comp = Deflate(data);
      if (comp.Length >= data.Length) { comp = data; it.Method = 0; }
      else it.Method = 8;
      it.CompSize = comp.Length;
      DateTime dt = DateTime.Now;
      // Uses the DOS time and date layout, with seconds halved and years counted from 1980. For
      // example, 14:30:15 gives (14<<11)|(30<<5)|7 = 29639.
      it.Time = (ushort)((dt.Hour << 11) | (dt.Minute << 5) | (dt.Second / 2));
      it.Date = (ushort)(((dt.Year - 1980) << 9) | (dt.Month << 5) | dt.Day);
      it.Offset = _fs.Position;
      // Local header: signature, version 20, flag 0x0800 for UTF-8 names, method, time, date, CRC,
      // both sizes, name length, and no extra field.
      _bw.Write((uint)0x04034B50);
      _bw.Write((ushort)20);
      _bw.Write((ushort)0x0800);
      _bw.Write((ushort)it.Method);
      _bw.Write(it.Time);
      _bw.Write(it.Date);
      _bw.Write(it.Crc);
      _bw.Write((uint)it.CompSize);
      _bw.Write((uint)it.Size);
      _bw.Write((ushort)it.NameBytes.Length);
      _bw.Write((ushort)0);
      _bw.Write(it.NameBytes);
      _bw.Write(comp);
      _items.Add(it);
    }

    public void Close() {
      long cd = _fs.Position;
      foreach (var it in _items) {
        // The central entry repeats the local fields and adds version-made-by, zero comment, disk
        // and attribute fields, and the offset of the local header.
        _bw.Write((uint)0x02014B50);
        _bw.Write((ushort)20);
        _bw.Write((ushort)20);
        _bw.Write((ushort)0x0800);
        _bw.Write((ushort)it.Method);
        _bw.Write(it.Time);
        _bw.Write(it.Date);
        _bw.Write(it.Crc);
        _bw.Write((uint)it.CompSize);
        _bw.Write((uint)it.Size);
        _bw.Write((ushort)it.NameBytes.Length);
        _bw.Write((ushort)0);
        _bw.Write((ushort)0);
        _bw.Write((ushort)0);
        _bw.Write((ushort)0);
        _bw.Write((uint)0);
        _bw.Write((uint)it.Offset);
        _bw.Write(it.NameBytes);
      }
      long cdSize = _fs.Position - cd;
      // The end record gives this disk's and the total entry counts, the directory's size and
      // offset, and no comment.
      _bw.Write((uint)0x06054B50);
      _bw.Write((ushort)0);
      _bw.Write((ushort)0);
      _bw.Write((ushort)_items.Count);
      _bw.Write((ushort)_items.Count);
      _bw.Write((uint)cdSize);
      _bw.Write((uint)cd);
      _bw.Write((ushort)0);
      _bw.Flush();
    }

    /// <summary>
    /// leaveOpen lets the DeflateStream be disposed first, which flushes its final block, before ms
    /// is read.
    /// </summary>
    private static byte[] Deflate(byte[] data) {
      using (var ms = new MemoryStream()) {
        using (var ds = new DeflateStream(ms, CompressionMode.Compress, true)) {
          ds.Write(data, 0, data.Length);
        }
        return ms.ToArray();
      }
    }

    /// <summary>
    /// Lookup table for the reflected CRC-32 polynomial used by zip, built on the first call.
    /// </summary>
    private static uint[] _crcTable;
    private static uint Crc32(byte[] data) {
      if (_crcTable == null) {
        _crcTable = new uint[256];
        for (uint n = 0; n < 256; n++) {
          uint c = n;
          for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
          _crcTable[n] = c;
        }
      }
      uint crc = 0xFFFFFFFFu;
      for (int i = 0; i < data.Length; i++) crc = _crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
      return crc ^ 0xFFFFFFFFu;
    }

    public void Dispose() {
      try { if (_bw != null) _bw.Dispose(); } catch {}
      try { if (_fs != null) _fs.Dispose(); } catch {}
    }
  }
}
