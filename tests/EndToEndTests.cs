/*
 * Runs the example program as a real server process and then as client processes against it,
 * merging each process's output and error streams into one log and checking the lines it prints.
 * The single test drives one server through four joins and edits the server's images and settings
 * files between them, so each join's expectations depend on the edits before it. Every game folder
 * lives in one temporary folder, which Dispose deletes after killing the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the example's server and clients as processes, as a user would.
public class EndToEndTests : IDisposable
{
  readonly string folder = Directory.CreateTempSubdirectory("sls-e2e").FullName;
  Process server;

  static string Example()
  {
    var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
    // Climbs four folders from the test output to the solution root, then reuses the output's last
    // two folder names so the example is looked up under the same build configuration and
    // framework folders as the tests.
    return Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "example", "bin", output.Parent.Name, output.Name, "Example.dll");
  }

  static Process Start(string role, string game, int port, StringBuilder output)
  {
    var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var arg in new[] { Example(), role, game, port.ToString() }) info.ArgumentList.Add(arg);
    var p = Process.Start(info);
    // The two handlers can run on different threads at once, so each append locks the shared
    // builder.
    p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
    p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
    p.BeginOutputReadLine(); p.BeginErrorReadLine();
    return p;
  }

  string Join(int port, string game)
  {
    var output = new StringBuilder();
    using (var client = Start("client", Path.Combine(folder, game), port, output))
    {
      Assert.True(client.WaitForExit(60000), "client did not leave");
      // The parameterless wait also lets the asynchronous output handlers finish, so the returned
      // text holds the client's last lines.
      client.WaitForExit();
      Assert.Equal(0, client.ExitCode);
    }
    return output.ToString();
  }

  static double SpawnSeconds(string log)
  {
    // The marker is 21 characters long; for "Player spawned after 7.5 s" the text up to the next
    // space is 7.5, parsed with the invariant culture so a dot always marks the decimals.
    var line = log.Substring(log.IndexOf("Player spawned after ") + 21);
    return double.Parse(line.Substring(0, line.IndexOf(' ')), System.Globalization.CultureInfo.InvariantCulture);
  }

  [Fact]
  public void ServerScreenIsDownloadedShownHeldAndCached()
  {
    // Binding port 0 makes the system pick a free loopback port, which is read and released for
    // the server to take.
    var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
    int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
    var game = Path.Combine(folder, "server");
    var images = Path.Combine(game, "BepInEx", "config", "ServerLoadingScreen");
    var settings = Path.Combine(game, "BepInEx", "config", "local.serverloadingscreen.cfg");
    var serverLog = new StringBuilder();
    server = Start("server", game, port, serverLog);
    // Polls up to 300 times, 100 ms apart, for the server to report it is listening.
    for (int i = 0; i < 300 && !serverLog.ToString().Contains("listening"); i++) Thread.Sleep(100);
    Assert.Contains("Ready", serverLog.ToString());
    File.WriteAllBytes(Path.Combine(images, "background.png"), Png.Make(320, 240));
    File.WriteAllBytes(Path.Combine(images, "logo.png"), Png.Make(64, 32));
    File.WriteAllText(settings, File.ReadAllText(settings).Replace("Welcome = \n", "Welcome = Hello there\n")
      .Replace("LoadingAnimation = Off", "LoadingAnimation = Campfire"));

    var first = Join(port, "client");
    Assert.Contains("Download verified (asset 0)", first);
    Assert.Contains("Download verified (asset 1)", first);
    // These values equal a centred crop of the 320x240 picture that keeps three quarters of its
    // height.
    Assert.Contains("image 320x240 uv (0, 0.125) 1x0.75 alpha 1", first);
    Assert.Contains("ServerLogo rect (672, 558) 576x288 image 64x32", first);
    Assert.Contains("text \"Hello there\"", first);
    Assert.Contains("triangles 26", first);
    Assert.Contains("releasing initial spawn", first);
    Assert.InRange(SpawnSeconds(first), 5, 30);
    Assert.Contains("Temporary Steam upload limit: 262144 -> 4194304", serverLog.ToString());

    // With nothing changed on the server, the second join is expected to take both assets from the
    // client's cache.
    var second = Join(port, "client");
    Assert.Contains("Cache ready (asset 0)", second);
    Assert.Contains("Cache ready (asset 1)", second);

    // The settings and pictures are read again on each join: a JPEG stands in for the missing PNG.
    File.Delete(Path.Combine(images, "background.png"));
    File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "background.jpg"), Path.Combine(images, "background.jpg"));
    var third = Join(port, "client");
    Assert.Contains("Download verified (asset 0)", third);
    Assert.Contains("image 64x48", third);

    // The background setting then names a file outside the images folder; the join is expected to
    // fall back to the game's own screen with a short spawn wait.
    File.WriteAllText(settings, File.ReadAllText(settings).Replace("BackgroundFile = \n", "BackgroundFile = ../background.jpg\n"));
    var disabled = Join(port, "client");
    Assert.Contains("Sent disabled manifest", serverLog.ToString());
    Assert.Contains("The game's own loading screen was shown.", disabled);
    Assert.InRange(SpawnSeconds(disabled), 0, 4);
  }

  public void Dispose()
  {
    if (server != null && !server.HasExited) server.Kill(true);
    server?.Dispose();
    Directory.Delete(folder, true);
  }
}
