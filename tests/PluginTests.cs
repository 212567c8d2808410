using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BepInEx;
using HarmonyLib;
using ServerLoadingScreen;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in's own parts in this process, on the host's stand-ins.
public class PluginTests
{
  static Hud NewHud() => new GameObject("Hud", typeof(RectTransform), typeof(Hud)).GetComponent<Hud>();

  /// <summary>
  /// Depth-first search that tests the node itself before its children; returns null when no object
  /// has that name.
  /// </summary>
  static Transform Find(Transform t, string name)
  {
    if (t.gameObject.name == name) return t;
    for (int i = 0; i < t.childCount; i++) { var found = Find(t.GetChild(i), name); if (found != null) return found; }
    return null;
  }

  [Fact]
  public void ViewFillsTheScreenAndKeepsTheLogoOnIt()
  {
    var hud = NewHud();
    var jpeg = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "background.jpg"));
    var logo = Png.Make(100, 200);
    var m = new Manifest { ServerId = Guid.NewGuid(), LogoWidth = .5f, LogoX = 1, LogoY = 0,
      Background = Asset.From(jpeg, false), Logo = Asset.From(logo, true) };
    var view = new LoadingView();
    // The logo is 100x200, so the expected 432x864 rect keeps its 1:2 shape, and LogoX 1 with
    // LogoY 0 put it at x 1488, ending at x 1920, and at y 0.
    Assert.True(view.Show(hud, m, new[] { jpeg, logo }, 1));
    var screen = hud.m_loadingScreen.transform;
    var uv = Find(screen, "ServerContent").gameObject.GetComponent<RawImage>().uvRect;
    // The 64x48 background gives the same centred crop as the 320x240 one in the end-to-end test,
    // both being 4:3.
    Assert.Equal((0f, .125f, 1f, .75f), (uv.x, uv.y, uv.width, uv.height));
    var r = ((RectTransform)Find(screen, "ServerLogo")).rect;
    Assert.Equal((1488f, 0f, 432f, 864f), (r.x, r.y, r.width, r.height));

    view.Clear();
    Engine.EndFrame();
    Assert.Null(Find(screen, "ServerLoadingScreen"));
  }

  [Fact]
  public void HammerAndCampfireDrawTheirOwnShapes()
  {
    var graphic = new GameObject("LoadingAnimation", typeof(RectTransform), typeof(LoadingAnimationGraphic)).GetComponent<LoadingAnimationGraphic>();
    graphic.Animate(LoadingAnimation.Hammer, .5f);
    Assert.Equal(17, graphic.mesh.currentIndexCount / 3);
    // At 60.1 seconds the hammer scene has ten more triangles than at half a second.
    graphic.Animate(LoadingAnimation.Hammer, 60.1f);
    Assert.Equal(27, graphic.mesh.currentIndexCount / 3);
    graphic.Animate(LoadingAnimation.Campfire, .5f);
    Assert.Equal(26, graphic.mesh.currentIndexCount / 3);
    graphic.Animate(LoadingAnimation.Off, .5f);
    Assert.Equal(0, graphic.mesh.currentVertCount);
  }

  [Fact]
  public void UploadBoostRaisesALowerRateAndRestoresIt()
  {
    var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
    using var client = new TcpClient();
    client.Connect((IPEndPoint)listener.LocalEndpoint);
    using var accepted = listener.AcceptTcpClient();
    listener.Stop();
    // The boost is tried on a real connected loopback socket pair, with the accepted end wrapped
    // as the server's socket.
    var socket = new ZSteamSocket(accepted);
    string said = "";
    var boost = SteamUploadBoost.TryCreate(socket, 4096, s => said = s);
    // The reported rate is the argument times 1024: 4096 gives 4194304, raised from 262144.
    Assert.Contains("262144 -> 4194304", said);
    // A second boost is refused while the first is held; after it is disposed, 128 (131072) is
    // refused for being below the current 262144, as is 0.
    Assert.Null(SteamUploadBoost.TryCreate(socket, 2048, s => said = s));
    boost.Dispose();
    Assert.Null(SteamUploadBoost.TryCreate(socket, 128, s => said = s));
    SteamUploadBoost.TryCreate(socket, 1024, s => said = s).Dispose();
    Assert.Contains("262144 -> 1048576", said);
    Assert.Null(SteamUploadBoost.TryCreate(socket, 0, s => said = s));
    socket.Close();
  }

  [Fact]
  public void PluginStartsCoversTheWaitAndCleansUp()
  {
    var game = Directory.CreateTempSubdirectory("sls-plugin").FullName;
    Paths.SetGamePath(game);
    var loader = new GameObject("BepInEx_Manager");
    loader.AddComponent<Plugin>();
    // Adding the plug-in component is expected to write its settings file, create the images
    // folder and apply its Harmony patches.
    Assert.True(File.Exists(Path.Combine(game, "BepInEx", "config", Plugin.Id + ".cfg")));
    Assert.True(Directory.Exists(Path.Combine(game, "BepInEx", "config", "ServerLoadingScreen")));
    Assert.True(Harmony.HasAnyPatches(Plugin.Id));

    var net = new GameObject("ZNet").AddComponent<ZNet>();
    var hud = NewHud();
    new GameObject("Game", typeof(Game));
    Engine.RunFrame();
    Assert.NotNull(Find(hud.m_loadingScreen.transform, "ServerLoadingScreen"));

    // Destroying ZNet must take the screen away again, and destroying the loader object must
    // remove every patch under the plug-in's id.
    UnityEngine.Object.Destroy(net.gameObject);
    Engine.RunFrame();
    Engine.RunFrame();
    Assert.Null(Find(hud.m_loadingScreen.transform, "ServerLoadingScreen"));
    UnityEngine.Object.Destroy(loader);
    Engine.EndFrame();
    Assert.False(Harmony.HasAnyPatches(Plugin.Id));
    UnityEngine.Object.Destroy(Game.instance.gameObject);
    UnityEngine.Object.Destroy(hud.gameObject);
    Engine.EndFrame();
    Directory.Delete(game, true);
  }
}
