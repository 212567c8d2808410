/*
 * Checks the plug-in's rules one at a time without Unity: packet framing, image measuring and
 * refusal, asset names, chunked transfers, the send budget, the join gate and the disk cache.
 * Every refusal is expected as an InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using ServerLoadingScreen;
using Xunit;

public class RuleTests
{
  static readonly byte[] Jpeg = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "background.jpg"));

  static Manifest Sample() => new Manifest { ServerId = Guid.NewGuid(), Welcome = "Hi", Animation = LoadingAnimation.Hammer,
    Background = Asset.From(Png.Make(40, 30), false), Logo = Asset.From(Png.Make(8, 8), true) };

  [Fact]
  public void WireCarriesAManifestAndRefusesMalformedPackets()
  {
    var m = Sample();
    var nonce = Guid.NewGuid();
    var bytes = Wire.Pack(Wire.Description, nonce, w => Wire.WriteManifest(w, m));
    var back = Wire.ReadManifest(Wire.Open(bytes, out var kind, out var n));
    Assert.Equal((Wire.Description, nonce, LoadingAnimation.Hammer, "Hi"), (kind, n, back.Animation, back.Welcome));
    Assert.Equal((m.Background.Hash, 40, 30), (back.Background.Hash, back.Background.Width, back.Background.Height));

    // Flipping a bit of the first byte must fail in Open; one extra byte passes Open but fails
    // ReadManifest; the first 21 bytes alone must fail in Open.
    var badMagic = (byte[])bytes.Clone(); badMagic[0] ^= 1;
    Assert.Throws<InvalidDataException>(() => Wire.Open(badMagic, out _, out _));
    Assert.Throws<InvalidDataException>(() => Wire.ReadManifest(Wire.Open(bytes.Append((byte)0).ToArray(), out _, out _)));
    Assert.Throws<InvalidDataException>(() => Wire.Open(bytes.Take(21).ToArray(), out _, out _));
    // A Block payload of Limits.Packet bytes must be refused when packing, as must an animation
    // value of 7, which the enum does not define.
    Assert.Throws<InvalidDataException>(() => Wire.Pack(Wire.Block, nonce, w => w.Write(new byte[Limits.Packet])));
    Assert.Throws<InvalidDataException>(() => Wire.Pack(Wire.Description, nonce, w => Wire.WriteManifest(w, new Manifest { ServerId = Guid.NewGuid(), Animation = (LoadingAnimation)7 })));
  }

  [Fact]
  public void ImagesAreMeasuredAndBadOnesRefused()
  {
    var png = Png.Make(200, 100);
    var logo = Asset.From(png, true);
    Assert.Equal((200, 100, png.Length), (logo.Width, logo.Height, logo.Length));
    var background = Asset.From(Jpeg, false);
    Assert.Equal((64, 48), (background.Width, background.Height));
    logo.Check(png, true);

    // In this 200x100 file the signature and IHDR take bytes 0 to 32 and IDAT data starts at 41,
    // so flipping byte 45 breaks that chunk's CRC.
    var badCrc = (byte[])png.Clone(); badCrc[45] ^= 0xff;
    // Refused: a broken CRC, an extra acTL chunk as used by animated PNG, a byte after IEND, and a
    // width of 2049.
    foreach (var bad in new[] { badCrc, Png.Make(8, 8, "acTL"), png.Append((byte)0).ToArray(), Png.Make(2049, 1) })
      Assert.Throws<InvalidDataException>(() => Asset.From(bad, true));
    // A JPEG is refused as a logo and a 4096x4096 background is refused; Check refuses bytes whose
    // dimensions or length differ from the measured asset.
    Assert.Throws<InvalidDataException>(() => Asset.From(Jpeg, true));
    Assert.Throws<InvalidDataException>(() => Asset.From(Png.Make(4096, 4096), false));
    Assert.Throws<InvalidDataException>(() => logo.Check(Png.Make(100, 200), true));
    Assert.Throws<InvalidDataException>(() => logo.Check(png.Take(png.Length - 1).ToArray(), true));
  }

  [Fact]
  public void AssetNamesAllowOnlyPlainPictureNames()
  {
    AssetNames.Validate("Logo.PNG", true);
    AssetNames.Validate("back.jpeg", false);
    // Refused: a folder part, "..", a drive-style colon, a JPEG as the logo, an unsupported
    // extension and an empty name; the accepted names show extensions match regardless of case.
    foreach (var (name, logo) in new[] { ("a/b.png", false), ("..", false), ("c:x.png", false), ("x.jpg", true), ("x.gif", false), ("", false) })
      Assert.Throws<InvalidDataException>(() => AssetNames.Validate(name, logo));
  }

  [Fact]
  public void TransferTakesFullChunksInOrder()
  {
    // 40000 bytes arrive as 16384 + 16384 + 7232; a repeated offset, or a short chunk that is not
    // the last one, is refused.
    var t = new Transfer(new Asset { Length = 40000, Hash = new string('a', 64), Width = 1, Height = 1 });
    t.Append(0, new byte[16384]);
    Assert.Throws<InvalidDataException>(() => t.Append(0, new byte[16384]));
    Assert.Throws<InvalidDataException>(() => t.Append(16384, new byte[100]));
    t.Append(16384, new byte[16384]);
    t.Append(32768, new byte[7232]);
    Assert.True(t.Complete);
  }

  [Fact]
  public void SendBudgetAllowsABurstThenRefillsWithTime()
  {
    var budget = new SendBudget { RateBytesPerSecond = 16384 };
    // At 16384 bytes per second, sixteen full sends at time 100 succeed and the seventeenth fails;
    // one second later one more fits, and an earlier time of 50 allows none.
    Assert.All(Enumerable.Range(0, 16), _ => Assert.True(budget.TrySpend(100, 16384)));
    Assert.False(budget.TrySpend(100, 16384));
    Assert.True(budget.TrySpend(101, 16384));
    Assert.False(budget.TrySpend(50, 16384));
  }

  [Fact]
  public void JoinGateHoldsUntilShownLongEnough()
  {
    var gate = new JoinGate(0, 5);
    // Shown at 1, hidden at 2 and shown again from 3, so at 7.9 it has been shown only 4.9 of the
    // required 5 seconds and the join is held; at 8 it is released.
    gate.Observe(true, 1); gate.Observe(false, 2); gate.Observe(true, 3); gate.Observe(true, 7.9);
    Assert.True(gate.Hold(7.9, true, false));
    gate.Observe(true, 8);
    Assert.False(gate.Hold(8, true, false));
    Assert.True(gate.Presented);

    // With the second argument false the hold ends at 10 seconds; with a minimum of 60 and it
    // true, at 180; with the third argument true it ends at once.
    Assert.True(new JoinGate(0).Hold(9.9, false, false));
    Assert.False(new JoinGate(0).Hold(10, false, false));
    Assert.True(new JoinGate(0, 60).Hold(179.9, true, false));
    Assert.False(new JoinGate(0, 60).Hold(180, true, false));
    Assert.False(new JoinGate(0).Hold(0, true, true));
  }

  [Fact]
  public void DiskCacheFindsRenamesAndEvicts()
  {
    var root = Directory.CreateTempSubdirectory("sls-cache").FullName;
    try
    {
      var cache = new DiskCache(root);
      var png = Png.Make(30, 20);
      var asset = Asset.From(png, true);
      // A miss returns null; a file under another name with the same bytes is then found and
      // renamed to the asset's hash.
      Assert.Null(cache.Read(asset, true));
      File.WriteAllBytes(Path.Combine(root, "other.img"), png);
      Assert.Equal(png, cache.Read(asset, true));
      Assert.True(File.Exists(Path.Combine(root, asset.Hash + ".img")));
      Assert.False(File.Exists(Path.Combine(root, "other.img")));

      // 63 more files make 64 with the renamed one; storing another evicts the file with the
      // oldest write time, 5.img, so the count stays 64.
      for (int i = 0; i < 63; i++) File.WriteAllBytes(Path.Combine(root, i + ".img"), new byte[1]);
      File.SetLastWriteTimeUtc(Path.Combine(root, "5.img"), DateTime.UtcNow.AddDays(-1));
      var second = Png.Make(31, 20);
      var secondAsset = Asset.From(second, false);
      cache.Store(secondAsset, second, false);
      Assert.False(File.Exists(Path.Combine(root, "5.img")));
      Assert.Equal(64, Directory.GetFiles(root).Length);
      Assert.Equal(second, cache.Read(secondAsset, false));
    }
    finally { Directory.Delete(root, true); }
  }
}
