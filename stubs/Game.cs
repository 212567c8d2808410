// Stand-in for the game itself, which these machines can't run: its networking (ZNet, ZNetPeer,
// ZRpc, ZPackage, ZSteamSocket) over TCP on 127.0.0.1 in place of Steam, and the parts of Game,
// Hud and Player that decide the first spawn and show the game's own loading screen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Steamworks;
using TMPro;
using UnityEngine;

public sealed class ZPackage
{
  readonly byte[] data;
  public ZPackage(byte[] data) { this.data = data; }
  public int Size() => data.Length;
  public byte[] GetArray() => (byte[])data.Clone();
}

// One connection. Frames are written by a sender thread (GetSendQueueSize counts what waits) and
// read by a reader thread, to be dispatched on the main thread.
public sealed class ZSteamSocket
{
  const int MaxFrame = 1024 * 1024;
  static int connections;
  readonly HSteamNetConnection m_con;
  readonly TcpClient tcp;
  readonly Stream stream;
  readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
  internal readonly ConcurrentQueue<byte[]> incoming = new ConcurrentQueue<byte[]>();
  int queued;
  volatile bool connected = true;

  public ZSteamSocket(TcpClient tcp)
  {
    m_con = new HSteamNetConnection((uint)Interlocked.Increment(ref connections));
    this.tcp = tcp; tcp.NoDelay = true; stream = tcp.GetStream();
    new Thread(Read) { IsBackground = true }.Start();
    new Thread(Write) { IsBackground = true }.Start();
  }
  public bool IsConnected() => connected;
  public int GetSendQueueSize() => Volatile.Read(ref queued);

  internal void Send(byte[] frame)
  {
    try { Interlocked.Add(ref queued, frame.Length); outgoing.Add(frame); }
    catch (InvalidOperationException) { connected = false; }
  }
  void Write()
  {
    try
    {
      foreach (var frame in outgoing.GetConsumingEnumerable())
      {
        var length = BitConverter.GetBytes(frame.Length);
        stream.Write(length, 0, 4); stream.Write(frame, 0, frame.Length);
        Interlocked.Add(ref queued, -frame.Length);
      }
    }
    catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
    connected = false;
  }
  void Read()
  {
    try
    {
      var reader = new BinaryReader(stream);
      while (true)
      {
        int length = reader.ReadInt32();
        if (length < 0 || length > MaxFrame) break;
        var frame = reader.ReadBytes(length);
        if (frame.Length < length) break;
        incoming.Enqueue(frame);
      }
    }
    catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
    connected = false;
  }
  public void Close() { connected = false; outgoing.CompleteAdding(); tcp.Close(); }
}

public sealed class ZRpc
{
  readonly ZSteamSocket socket;
  readonly Dictionary<string, Action<ZRpc, object[]>> handlers = new Dictionary<string, Action<ZRpc, object[]>>();
  public ZRpc(ZSteamSocket socket) { this.socket = socket; }
  public bool IsConnected() => socket.IsConnected();
  public void Register<T>(string name, Action<ZRpc, T> f) { handlers[name] = (rpc, args) => f(rpc, (T)args[0]); }

  // A frame holds the method's name and its packages.
  public void Invoke(string method, params object[] parameters)
  {
    using (var ms = new MemoryStream())
    using (var w = new BinaryWriter(ms))
    {
      w.Write(method); w.Write(parameters.Length);
      // In this stub every parameter must be a ZPackage, and any other type throws on the cast,
      // whereas the game's ZRpc also sends numbers, strings and other values.
      foreach (ZPackage p in parameters) { var bytes = p.GetArray(); w.Write(bytes.Length); w.Write(bytes); }
      w.Flush();
      socket.Send(ms.ToArray());
    }
  }

  // Runs the handlers of the frames that have arrived; a frame for no registered method is dropped.
  internal void Dispatch()
  {
    while (socket.incoming.TryDequeue(out var frame))
    {
      object[] args; string method;
      try
      {
        var r = new BinaryReader(new MemoryStream(frame));
        method = r.ReadString(); args = new object[r.ReadInt32()];
        for (int i = 0; i < args.Length; i++) args[i] = new ZPackage(r.ReadBytes(r.ReadInt32()));
      }
      catch (Exception e) when (e is IOException || e is OverflowException || e is ArgumentException) { continue; }
      if (handlers.TryGetValue(method, out var handler)) handler(this, args);
    }
  }
}

public sealed class ZNetPeer
{
  public ZRpc m_rpc;
  public ZSteamSocket m_socket;
  public ZNetPeer(ZSteamSocket socket) { m_socket = socket; m_rpc = new ZRpc(socket); }
  public bool IsReady() => m_socket.IsConnected();
}

// The server listens on 127.0.0.1 at its port; the client connects there, trying again each second.
public sealed class ZNet : MonoBehaviour
{
  public static ZNet instance;
  readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
  TcpListener listener;
  ZNetPeer serverPeer;
  int serverPort;
  Task<TcpClient> connecting;
  float lastAttempt = float.MinValue;

  void Awake() { instance = this; }
  public void StartServer(int port) { listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); }
  public void Connect(int port) { serverPort = port; }
  public bool IsServer() => listener != null;
  public ZNetPeer GetServerPeer() => serverPeer;

  void Update()
  {
    if (listener != null)
      while (listener.Pending()) OnNewConnection(new ZNetPeer(new ZSteamSocket(listener.AcceptTcpClient())));
    else if (serverPort > 0 && serverPeer == null)
    {
      if (connecting == null && Time.realtimeSinceStartup - lastAttempt >= 1)
      {
        lastAttempt = Time.realtimeSinceStartup; int port = serverPort;
        connecting = Task.Run(() =>
        {
          var c = new TcpClient();
          try { c.Connect(IPAddress.Loopback, port); return c; } catch { c.Dispose(); throw; }
        });
      }
      else if (connecting != null && connecting.IsCompleted)
      {
        if (connecting.Status == TaskStatus.RanToCompletion)
        {
          serverPeer = new ZNetPeer(new ZSteamSocket(connecting.Result));
          OnNewConnection(serverPeer);
        }
        connecting = null;
      }
    }
    foreach (var peer in m_peers.ToArray())
    {
      peer.m_rpc.Dispatch();
      if (!peer.m_socket.IsConnected()) m_peers.Remove(peer);
    }
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  void OnNewConnection(ZNetPeer peer) { m_peers.Add(peer); }

  [MethodImpl(MethodImplOptions.NoInlining)]
  void OnDestroy()
  {
    listener?.Stop();
    foreach (var peer in m_peers) peer.m_socket.Close();
    serverPeer?.m_socket.Close();
    if (instance == this) instance = null;
  }
}

public sealed class Player : MonoBehaviour
{
  public static Player m_localPlayer;
  void Awake() { m_localPlayer = this; }
  void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
}

// Spawns the local player once the client is connected to the server.
public sealed class Game : MonoBehaviour
{
  public static Game instance;
#pragma warning disable CS0414 // read by the plug-in's patch
  bool m_firstSpawn = true;
#pragma warning restore CS0414
  void Awake() { instance = this; }
  void Update() { UpdateRespawn(); }
  void OnDestroy() { if (instance == this) instance = null; }
  public bool WaitingForRespawn() => Player.m_localPlayer == null;

  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateRespawn()
  {
    var net = ZNet.instance;
    var peer = net != null && !net.IsServer() ? net.GetServerPeer() : null;
    if (!WaitingForRespawn() || peer == null || !peer.IsReady()) return;
    new GameObject("Player", typeof(Player));
    m_firstSpawn = false;
  }
}

// The game's loading screen over the whole screen, with a tip: fully shown while there is no
// player, faded out over a second after the spawn and then deactivated.
public sealed class Hud : MonoBehaviour
{
  const float FadeSeconds = 1;
  public CanvasGroup m_loadingScreen;
  public TMP_Text m_loadingTip;
  float last;

  void Awake()
  {
    var screen = new GameObject("LoadingScreen", typeof(RectTransform), typeof(CanvasGroup));
    var rect = (RectTransform)screen.transform;
    rect.SetParent(transform, false);
    rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
    m_loadingScreen = screen.GetComponent<CanvasGroup>();
    var tip = new GameObject("LoadingTip", typeof(RectTransform), typeof(TextMeshProUGUI));
    var tipRect = (RectTransform)tip.transform;
    tipRect.SetParent(rect, false);
    tipRect.anchorMin = new Vector2(.1f, .05f); tipRect.anchorMax = new Vector2(.9f, .12f); tipRect.offsetMin = tipRect.offsetMax = Vector2.zero;
    m_loadingTip = tip.GetComponent<TextMeshProUGUI>();
    m_loadingTip.font = new TMP_FontAsset { name = "TipFont" };
    m_loadingTip.text = "Tip: a campfire keeps you warm.";
    last = Time.realtimeSinceStartup;
  }
  void Update() { UpdateBlackScreen(); }

  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateBlackScreen()
  {
    float now = Time.realtimeSinceStartup, elapsed = now - last; last = now;
    if (Player.m_localPlayer == null) { m_loadingScreen.gameObject.SetActive(true); m_loadingScreen.alpha = 1; return; }
    if (!m_loadingScreen.gameObject.activeSelf) return;
    m_loadingScreen.alpha = Math.Max(0, m_loadingScreen.alpha - elapsed / FadeSeconds);
    if (m_loadingScreen.alpha <= 0) m_loadingScreen.gameObject.SetActive(false);
  }
}
