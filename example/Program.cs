// The start: does the host's part for a dedicated server or a player's client. It loads the plug-in
// as the mod loader does and runs the game's frames; everything else is the plug-in's own work.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using ServerLoadingScreen;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
  /// <summary>
  /// Returns 2 after printing the usage when the arguments are bad. A server never returns. A
  /// client returns 0 once it has spawned, seen the loading screen fade out, and left.
  /// </summary>
  static int Main(string[] args)
  {
    // Because && binds tighter than ||, the middle test means "neither server nor client". Exactly
    // three arguments are needed: the mode, the game folder and the port.
    if (args.Length != 3 || args[0] != "server" && args[0] != "client" || !int.TryParse(args[2], out int port))
    {
      Console.Error.WriteLine("usage: dotnet run --project example -- server|client GAMEFOLDER PORT");
      return 2;
    }
    bool server = args[0] == "server";
    // This must run before the plugin is added, because the plugin base constructor builds its
    // .cfg path from Paths.ConfigPath.
    Paths.SetGamePath(Path.GetFullPath(args[1]));
    var loader = new GameObject("BepInEx_Manager");
    // AddComponent constructs the plugin and runs its Awake at once.
    loader.AddComponent<Plugin>();
    var net = new GameObject("ZNet").AddComponent<ZNet>();
    if (server)
    {
      net.StartServer(port);
      Console.WriteLine("Server listening on 127.0.0.1:" + port);
      // The server runs about 60 frames a second until the process is killed. In each frame ZNet
      // accepts new connections and dispatches the frames that have arrived.
      while (true) { Engine.RunFrame(); Thread.Sleep(16); }
    }
    net.Connect(port);
    // Game spawns the local player on the first frame in which the server peer is connected.
    new GameObject("Game", typeof(Game));
    var hud = new GameObject("Hud", typeof(RectTransform), typeof(Hud)).GetComponent<Hud>();
    // started also serves as a flag: it is set to -1 once the spawn time has been printed, so the
    // report runs only once.
    float started = Time.realtimeSinceStartup;
    string shown = null;
    while (true)
    {
      Engine.RunFrame();
      // The loop has three phases: before the spawn, the last fully shown tree is kept; on the
      // first frame with a player, it is printed with the time; after that, the loop waits until
      // the Hud deactivates its screen at the end of the fade.
      if (Player.m_localPlayer == null)
      {
        // The tree of the last frame in which the server's screen was fully shown.
        if (FullyShown(hud)) shown = Describe(hud.m_loadingScreen.transform, 0, new StringBuilder()).ToString();
      }
      else if (started >= 0)
      {
        // If the server's screen was never fully shown, shown is still null and the fallback line
        // is printed instead.
        Console.Write(shown ?? "The game's own loading screen was shown.\n");
        // For example, a spawn 3.27 s after the start prints "3.3 s".
        Console.WriteLine(Format("Player spawned after {0:0.0} s.", Time.realtimeSinceStartup - started));
        started = -1;
      }
      else if (!hud.m_loadingScreen.gameObject.activeSelf) break;
      Thread.Sleep(16);
    }
    // Quitting destroys the network and the plug-in.
    UnityEngine.Object.Destroy(net.gameObject);
    UnityEngine.Object.Destroy(loader);
    // Destroy only queues the objects. EndFrame runs those destroys now, so ZNet's OnDestroy
    // closes its sockets before the final message is printed.
    Engine.EndFrame();
    Console.WriteLine("Left the server.");
    return 0;
  }

  /// <summary>
  /// Returns true only when the Hud's screen is active and opaque, and a child named
  /// ServerLoadingScreen has a direct child with a fully opaque CanvasGroup. The first such child
  /// found decides, and the result is then that root's activeInHierarchy.
  /// </summary>
  static bool FullyShown(Hud hud)
  {
    var screen = hud.m_loadingScreen;
    if (!screen.gameObject.activeInHierarchy || screen.alpha < 1) return false;
    for (int i = 0; i < screen.transform.childCount; i++)
    {
      var root = screen.transform.GetChild(i);
      if (root.gameObject.name != "ServerLoadingScreen") continue;
      for (int j = 0; j < root.childCount; j++)
      {
        var content = root.GetChild(j).gameObject.GetComponent<CanvasGroup>();
        if (content != null && content.alpha >= 1) return root.gameObject.activeInHierarchy;
      }
    }
    return false;
  }

  /// <summary>
  /// Appends one line per object, depth-first, indented two spaces per level. Each line holds the
  /// object's screen rect and whichever of RawImage, Image, text, CanvasGroup and mesh it has.
  /// Every transform in the tree must be a RectTransform, or the cast throws.
  /// </summary>
  static StringBuilder Describe(Transform t, int depth, StringBuilder sb)
  {
    var go = t.gameObject;
    var r = ((RectTransform)t).rect;
    sb.Append(' ', depth * 2).Append(go.name).Append(go.activeSelf ? "" : " (inactive)")
      .Append(Format(" rect ({0:0.#}, {1:0.#}) {2:0.#}x{3:0.#}", r.x, r.y, r.width, r.height));
    var raw = go.GetComponent<RawImage>();
    if (raw != null)
      sb.Append(Format(" image {0}x{1} uv ({2:0.###}, {3:0.###}) {4:0.###}x{5:0.###}", raw.texture.width, raw.texture.height,
        raw.uvRect.x, raw.uvRect.y, raw.uvRect.width, raw.uvRect.height));
    var image = go.GetComponent<Image>();
    if (image != null) sb.Append(Format(" colour ({0}, {1}, {2}, {3})", image.color.r, image.color.g, image.color.b, image.color.a));
    var text = go.GetComponent<TMP_Text>();
    if (text != null) sb.Append(" text \"").Append(text.text).Append('"');
    var group = go.GetComponent<CanvasGroup>();
    if (group != null) sb.Append(Format(" alpha {0:0.##}", group.alpha));
    var graphic = go.GetComponent<Graphic>();
    // For example, six indices give two triangles.
    if (graphic != null && graphic.mesh != null) sb.Append(" triangles ").Append(graphic.mesh.currentIndexCount / 3);
    sb.Append('\n');
    for (int i = 0; i < t.childCount; i++) Describe(t.GetChild(i), depth + 1, sb);
    return sb;
  }

  /// <summary>
  /// The invariant culture keeps '.' as the decimal point whatever the machine's locale.
  /// </summary>
  static string Format(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);
}
