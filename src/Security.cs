/*
 * Checks, encodes and caches the data for a server's loading screen. A Manifest holds the welcome
 * text, logo placement, animation and two image Assets, each described by length, SHA-256 and
 * pixel size. Wire frames messages with a fixed header, kind and nonce and round-trips the
 * manifest, while ImageGuard parses PNG and JPEG headers to check images against size limits.
 * Transfer reassembles an asset from fixed-size blocks, SendBudget paces sending, and JoinGate
 * decides how long to hold a join. DiskCache stores verified images by hash. Every rejection goes
 * through Limits.Require, which throws InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ServerLoadingScreen
{
  internal static class AssetNames
  {
    public static void Validate(string name, bool logo)
    {
      // Names must be 1–128 characters long, must not be "." or "..", and may contain no control
      // characters or characters reserved in file paths.
      Limits.Require(name.Length > 0 && name.Length <= 128 && name != "." && name != ".." &&
        !name.Any(c => char.IsControl(c) || "<>:\"/\\|?*".IndexOf(c) >= 0));
      var ext = Path.GetExtension(name).ToLowerInvariant();
      // && binds tighter than ||, so ".png" is allowed for both slots, while ".jpg" and ".jpeg"
      // are allowed only when logo is false.
      Limits.Require(ext == ".png" || !logo && (ext == ".jpg" || ext == ".jpeg"));
    }
  }

  internal static class Limits
  {
    public const int Background = 8 * 1024 * 1024;
    public const int Logo = 2 * 1024 * 1024;
    public const int Chunk = 16 * 1024;
    /// <summary>
    /// One 16384-byte chunk plus 128 bytes of room for header and fields.
    /// </summary>
    public const int Packet = 16512;
    public const long CacheBytes = 128L * 1048576;

    public static void Require(bool ok) {
      if (!ok) throw new InvalidDataException("Invalid loading-screen data.");
    }
    public static string Hash(byte[] bytes) {
      using (var sha = System.Security.Cryptography.SHA256.Create())
        return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
    }
    public static bool IsHash(string value) =>
      value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
  }

  internal sealed class Asset
  {
    public int Length;
    public string Hash = "";
    public int Width, Height;

    public void Validate(bool logo) {
      Limits.Require(Length >= 0 && Length <= (logo ? Limits.Logo : Limits.Background));
      // An empty asset means the slot is unused, so it must carry no dimensions and no hash.
      if (Length == 0) {
        Limits.Require(Width == 0 && Height == 0 && Hash.Length == 0);
      } else {
        Limits.Require(Limits.IsHash(Hash));
        ImageGuard.Dimensions(Width, Height, logo);
      }
    }

    public static Asset From(byte[] bytes, bool logo) {
      // No bytes yields an empty Asset without parsing an image.
      if (bytes.Length == 0) return new Asset();
      var size = ImageGuard.Check(bytes, logo);
      return new Asset { Length = bytes.Length, Width = size.Item1, Height = size.Item2,
        Hash = Limits.Hash(bytes) };
    }

    public void Check(byte[] bytes, bool logo) {
      // Length and hash are compared before parsing, and then the decoded size must match the
      // recorded Width and Height.
      Limits.Require(bytes.Length == Length && Limits.Hash(bytes) == Hash);
      var size = ImageGuard.Check(bytes, logo);
      Limits.Require(size.Item1 == Width && size.Item2 == Height);
    }
  }

  internal sealed class Manifest
  {
    public Guid ServerId;
    public string Welcome = "";
    public float LogoWidth = .30f, LogoX = .50f, LogoY = .65f;
    public float MinimumDisplaySeconds = 5f;
    public LoadingAnimation Animation;
    public Asset Background = new Asset(), Logo = new Asset();

    /// <summary>
    /// Slot 0 is the background and slot 1 is the logo; any other slot throws.
    /// </summary>
    public Asset At(int slot) { Limits.Require(slot == 0 || slot == 1); return slot == 0 ? Background : Logo; }

    public void Validate() {
      Limits.Require(ServerId != Guid.Empty && Welcome.Length <= 200 && !Welcome.Any(char.IsControl));
      Limits.Require(LogoWidth >= .05f && LogoWidth <= .8f && LogoX >= 0 && LogoX <= 1 && LogoY >= 0 && LogoY <= 1);
      Limits.Require(MinimumDisplaySeconds >= 5f && MinimumDisplaySeconds <= 60f);
      // Animation is read from a raw byte in ReadManifest, so any byte value is possible and must
      // be checked here.
      Limits.Require(Animation == LoadingAnimation.Hammer || Animation == LoadingAnimation.Campfire || Animation == LoadingAnimation.Off);
      Background.Validate(false); Logo.Validate(true);
      // A logo is allowed only when there is also a background.
      Limits.Require(Background.Length != 0 || Logo.Length == 0);
    }
  }

  internal static class Wire
  {
    public const byte Hello = 1, Description = 2, Request = 3, Block = 4, Complete = 5;

    public static byte[] Pack(byte kind, Guid nonce, Action<BinaryWriter> body = null) {
      using (var ms = new MemoryStream())
      using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) {
        // The header is a 4-byte int, two single bytes and a 16-byte GUID, 22 bytes in total,
        // which is the minimum Open accepts.
        w.Write(1397510961); w.Write((byte)4); w.Write(kind); w.Write(nonce.ToByteArray());
        body?.Invoke(w);
        // Checked after the body is written, so an oversized body throws instead of returning a
        // packet.
        Limits.Require(ms.Length <= Limits.Packet);
        return ms.ToArray();
      }
    }
    public static BinaryReader Open(byte[] bytes, out byte kind, out Guid nonce) {
      Limits.Require(bytes.Length >= 22 && bytes.Length <= Limits.Packet);
      var r = new BinaryReader(new MemoryStream(bytes, false), Encoding.UTF8);
      try {
        // If any check fails, the catch disposes the reader before rethrowing. On success, the
        // caller owns the returned reader.
        Limits.Require(r.ReadInt32() == 1397510961 && r.ReadByte() == 4);
        kind = r.ReadByte(); nonce = new Guid(Exact(r, 16));
        Limits.Require(kind >= 1 && kind <= 5 && nonce != Guid.Empty);
        return r;
      } catch { r.Dispose(); throw; }
    }
    public static byte[] Exact(BinaryReader r, int count) {
      // Checking the bytes that remain means ReadBytes never returns a short array.
      Limits.Require(count >= 0 && count <= Limits.Packet && count <= r.BaseStream.Length - r.BaseStream.Position);
      return r.ReadBytes(count);
    }
    public static void End(BinaryReader r) { Limits.Require(r.BaseStream.Position == r.BaseStream.Length); }
    public static void Text(BinaryWriter w, string text) {
      // The length prefix counts UTF-8 bytes, not characters.
      var b = Encoding.UTF8.GetBytes(text); w.Write((ushort)b.Length); w.Write(b);
    }
    public static string Text(BinaryReader r, int max) {
      // max limits bytes. The decoder throws on invalid UTF-8 rather than replacing it.
      int length = r.ReadUInt16(); Limits.Require(length <= max);
      return new UTF8Encoding(false, true).GetString(Exact(r, length));
    }

    public static void WriteManifest(BinaryWriter w, Manifest m) {
      m.Validate();
      w.Write(m.ServerId.ToByteArray()); Text(w, m.Welcome);
      // Field order here must match ReadManifest exactly.
      w.Write(m.LogoWidth); w.Write(m.LogoX); w.Write(m.LogoY); w.Write(m.MinimumDisplaySeconds);
      w.Write((byte)m.Animation);
      foreach (var a in new[] { m.Background, m.Logo }) { w.Write(a.Length); w.Write(a.Width); w.Write(a.Height); Text(w, a.Hash); }
    }
    public static Manifest ReadManifest(BinaryReader r) {
      // 800 bytes is enough for 200 characters of 4-byte UTF-8. The 200-character limit itself is
      // enforced by Validate.
      var m = new Manifest { ServerId = new Guid(Exact(r, 16)), Welcome = Text(r, 800),
        LogoWidth = r.ReadSingle(), LogoX = r.ReadSingle(), LogoY = r.ReadSingle(),
        MinimumDisplaySeconds = r.ReadSingle(), Animation = (LoadingAnimation)r.ReadByte() };
      foreach (var a in new[] { m.Background, m.Logo }) {
        a.Length = r.ReadInt32(); a.Width = r.ReadInt32(); a.Height = r.ReadInt32(); a.Hash = Text(r, 64);
      }
      // Trailing bytes are rejected before the fields are validated.
      End(r); m.Validate(); return m;
    }
  }

  internal static class ImageGuard
  {
    /// <summary>
    /// Both helpers read big-endian values, as PNG and JPEG store them.
    /// </summary>
    static uint U32(byte[] b, int p) => (uint)b[p] << 24 | (uint)b[p + 1] << 16 | (uint)b[p + 2] << 8 | b[p + 3];
    static int U16(byte[] b, int p) => (b[p] << 8) | b[p + 1];

    public static void Dimensions(int w, int h, bool logo) {
      int side = logo ? 2048 : 4096;
      // Logos may be up to 2048×2048. Backgrounds may be up to 4096 on a side but no more than
      // 4096×2048 pixels in total, so 4096×4096 fails and 2048×4096 passes.
      Limits.Require(w > 0 && h > 0 && w <= side && h <= side && (long)w * h <= (logo ? 2048L * 2048 : 4096L * 2048));
    }

    public static Tuple<int, int> Check(byte[] b, bool logo) {
      int w = 0, h = 0;
      Limits.Require(b.Length >= 24 && b.Length <= (logo ? Limits.Logo : Limits.Background));
      // Files without the 8-byte PNG signature are parsed as JPEG.
      if (b.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) {
        bool hasIdat = false, end = false, ihdr = false;
        int p = 8;
        while (p < b.Length) {
          Limits.Require(b.Length - p >= 12);
          // A chunk is a 4-byte length, a 4-byte type, n bytes of data and a 4-byte CRC, so it
          // takes n+12 bytes and must fit in what remains.
          uint length = U32(b, p); Limits.Require(length <= b.Length - p - 12);
          int n = (int)length;
          string type = Encoding.ASCII.GetString(b, p + 4, 4);
          // The first chunk must be IHDR.
          Limits.Require(ihdr || type == "IHDR");
          // Bitwise CRC-32 with the reflected polynomial 0xEDB88320, computed over the type and
          // data bytes as PNG requires.
          uint crc = 0xffffffff;
          for (int i = p + 4; i < p + 8 + n; i++) {
            crc ^= b[i];
            for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) == 1 ? 0xedb88320u : 0);
          }
          Limits.Require((crc ^ 0xffffffff) == U32(b, p + 8 + n));
          if (type == "IHDR") {
            Limits.Require(!ihdr && n == 13);
            // checked throws OverflowException for widths or heights above int.MaxValue.
            w = checked((int)U32(b, p + 8)); h = checked((int)U32(b, p + 12));
            Dimensions(w, h, logo); ihdr = true;
            // These are the compression and filter method bytes, which must be 0, and the
            // interlace byte, which must be 0 or 1.
            Limits.Require(b[p + 18] == 0 && b[p + 19] == 0 && b[p + 20] <= 1);
          }
          // Chunks used by animated PNGs are rejected.
          Limits.Require(type != "acTL" && type != "fcTL" && type != "fdAT");
          hasIdat |= type == "IDAT"; p += n + 12;
          // IEND must be empty and must end the file exactly.
          if (type == "IEND") { Limits.Require(n == 0 && p == b.Length); end = true; break; }
        }
        Limits.Require(ihdr && hasIdat && end);
      } else {
        // JPEG is allowed only for backgrounds, and the file must begin with FFD8 and end with
        // FFD9.
        Limits.Require(!logo && b[0] == 0xff && b[1] == 0xd8 && b[b.Length - 2] == 0xff && b[b.Length - 1] == 0xd9);
        bool start = false;
        for (int p = 2; p < b.Length - 2;) {
          Limits.Require(b[p++] == 0xff);
          while (p < b.Length && b[p] == 0xff) p++;
          Limits.Require(p + 2 < b.Length);
          // The segment length is big-endian and includes its own two bytes, so p += length moves
          // to the next marker.
          int marker = b[p++], length = U16(b, p);
          Limits.Require(length >= 2 && length <= b.Length - p);
          if (marker == 0xc0 || marker == 0xc2) {
            // Only one SOF0 or SOF2 frame header is accepted, with 8-bit precision. Height comes
            // before width in it.
            Limits.Require(w == 0 && length >= 8 && b[p + 2] == 8);
            h = U16(b, p + 3); w = U16(b, p + 5); Dimensions(w, h, false);
          }
          // Parsing stops at the start-of-scan marker; the compressed image data is not walked.
          if (marker == 0xda) { start = true; break; }
          p += length;
        }
        Limits.Require(start && w > 0);
      }
      return Tuple.Create(w, h);
    }
  }

  internal sealed class Transfer
  {
    public readonly Asset Asset;
    public readonly byte[] Bytes;
    public int Offset { get; private set; }
    public bool Complete => Offset == Bytes.Length;
    public Transfer(Asset asset) {
      // Validation uses the background limits, and an empty asset is rejected because there would
      // be nothing to transfer.
      asset.Validate(false); Limits.Require(asset.Length > 0); Asset = asset; Bytes = new byte[asset.Length];
    }
    public void Append(int offset, byte[] block) {
      // Blocks must arrive in order and be full chunks, except for the last, which is the
      // remainder. For Length 40000 the blocks are 16384, 16384 and 7232 bytes.
      Limits.Require(offset == Offset && block.Length == Math.Min(Limits.Chunk, Bytes.Length - Offset) && block.Length != 0);
      Buffer.BlockCopy(block, 0, Bytes, Offset, block.Length); Offset += block.Length;
    }
  }

  internal sealed class SendBudget
  {
    public const int BytesPerSecond = 4 * 1048576, Burst = 256 * 1024, QueueLimit = 512 * 1024;
    public int RateBytesPerSecond = BytesPerSecond;
    double available = Burst, last;
    public bool TrySpend(double now, int bytes) {
      Limits.Require(bytes > 0 && bytes <= Limits.Chunk);
      // This is a token bucket refilled at RateBytesPerSecond and capped at Burst. Negative
      // elapsed time adds nothing. Starting from 0 at 4 MiB/s, 0.01 s later refills about 41943
      // bytes, enough for two full chunks.
      available = Math.Min(Burst, available + Math.Max(0, now - last) * RateBytesPerSecond); last = now;
      if (available < bytes) return false;
      available -= bytes; return true;
    }
  }

  internal sealed class JoinGate
  {
    public const double DiscoveryTimeout = 10.0;
    public const double MaximumWait = 120.0;
    readonly double started;
    readonly double displaySeconds;
    bool presented;
    public bool Presented => presented;
    double visibleSince = -1;
    public bool Released { get; private set; }
    public JoinGate(double started, double displaySeconds = 5) {
      Limits.Require(displaySeconds >= 5 && displaySeconds <= 60);
      this.started = started; this.displaySeconds = displaySeconds;
    }
    /// <summary>
    /// Only continuous full visibility counts: any call that reports the screen as not fully
    /// visible restarts the wait. The first visible call only records the start time.
    /// </summary>
    public void Observe(bool fullyVisible, double now) {
      if (!fullyVisible) {
        visibleSince = -1;
        return;
      }
      if (visibleSince < 0) visibleSince = now;
      else if (now - visibleSince >= displaySeconds) presented = true;
    }
    /// <summary>
    /// Returns true while the join should be held. Release happens on failure, after MaximumWait
    /// plus the display time (125 s at the default 5), after 10 s without a manifest, or once the
    /// screen has been presented. Release is permanent.
    /// </summary>
    public bool Hold(double now, bool hasManifest, bool failed) {
      if (Released) return false;
      if (failed || now - started >= MaximumWait + displaySeconds ||
        (!hasManifest && now - started >= DiscoveryTimeout) || presented) Released = true;
      return !Released;
    }
  }

  internal sealed class DiskCache
  {
    readonly string root;
    /// <summary>
    /// The lock is static, so every DiskCache instance in the process serialises its reads and
    /// writes on it.
    /// </summary>
    static readonly object Gate = new object();
    public DiskCache(string root) { this.root = root; }
    string PathFor(Asset a) { Limits.Require(Limits.IsHash(a.Hash)); return System.IO.Path.Combine(root, a.Hash + ".img"); }

    public byte[] Read(Asset a, bool logo) {
      lock (Gate) {
        try {
          a.Validate(logo);
          string target = PathFor(a);
          // A missing root, or one that is a reparse point such as a symlink or junction, is
          // treated as a cache miss.
          if (!System.IO.Directory.Exists(root) || (System.IO.File.GetAttributes(root) & System.IO.FileAttributes.ReparsePoint) != 0) return null;
          // The expected file is tried first, then up to 64 other .img files. A file whose content
          // matches the hash is accepted even when it is stored under another name.
          foreach (string path in new[] { target }.Concat(System.IO.Directory.EnumerateFiles(root, "*.img").Take(64)).Distinct()) {
            try {
              var file = new System.IO.FileInfo(path);
              if (!file.Exists || file.Length != a.Length || (file.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) continue;
              byte[] b = System.IO.File.ReadAllBytes(path); a.Check(b, logo);
              // A match found under another name is renamed to its hash name, and the write time
              // is refreshed so that Store's oldest-first eviction keeps recently used files.
              try { if (path != target && !System.IO.File.Exists(target)) System.IO.File.Move(path, target); System.IO.File.SetLastWriteTimeUtc(target, DateTime.UtcNow); }
              catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
              return b;
            } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { } catch (System.IO.InvalidDataException) { }
          }
          return null;
        } catch { return null; }
      }
    }

    public void Store(Asset a, byte[] bytes, bool logo) {
      // The bytes are verified before taking the lock, so only matching content is written.
      a.Check(bytes, logo);
      lock (Gate) {
        System.IO.Directory.CreateDirectory(root);
        Limits.Require((System.IO.File.GetAttributes(root) & System.IO.FileAttributes.ReparsePoint) == 0);
        string path = PathFor(a);
        string temp = System.IO.Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
        try {
          var files = new System.IO.DirectoryInfo(root).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ToList();
          long used = files.Sum(f => f.Length); int count = files.Count;
          foreach (var file in files) {
            // Files are deleted oldest first, by write time, until the new file fits within 128
            // MiB and fewer than 64 files remain. All files in the directory count toward these
            // limits.
            if (used + bytes.Length <= Limits.CacheBytes && count < 64) break;
            long removed = file.Length; file.Delete(); used -= removed; count--;
          }
          // Writing to a unique temp file and then replacing or moving it means the hash-named
          // file is never seen half written. The finally block removes the temp file if that step
          // failed.
          System.IO.File.WriteAllBytes(temp, bytes);
          if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null);
          else System.IO.File.Move(temp, path);
        } finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
      }
    }
  }
}
