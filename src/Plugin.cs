/*
 * Replaces the game's loading screen on clients with a background and optional logo supplied by
 * the server. On each new connection a Harmony patch registers one RPC, and on the server it also
 * creates a ServerSession. A client's Hello makes the server read the images on a worker task,
 * send a manifest and then stream requested chunks under one shared byte budget, visiting sessions
 * in rotating order each tick. The client reads each asset from its disk cache, downloads it on a
 * miss, and verifies and caches it on a worker. Draw paints the images, and the spawn patch holds
 * the first spawn until the JoinGate releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace ServerLoadingScreen
{
 [BepInPlugin(Id,"Server Loading Screen","1.0.8")] public sealed class Plugin:BaseUnityPlugin
 {
  /// <summary>
  /// Every message type travels through this one RPC name and is told apart by the type byte that
  /// Wire.Open returns.
  /// </summary>
  public const string Id="local.serverloadingscreen";
  const string RpcName="SLS_V4";
  /// <summary>
  /// Static so the static Harmony patch classes can reach the instance; each patch checks it for
  /// null, and OnDestroy clears it.
  /// </summary>
  static Plugin self;Harmony harmony;
  ConfigEntry<string> serverId,welcome,backgroundFile,logoFile;
  ConfigEntry<float> logoWidth,logoX,logoY,minimumDisplaySeconds;
  ConfigEntry<int> transferRateKiB;
  ConfigEntry<LoadingAnimation> loadingAnimation;
  /// <summary>
  /// Keyed by the connection's ZRpc; entries are added by the NewConnection patch and removed in
  /// TickServer once the connection drops.
  /// </summary>
  readonly Dictionary<ZRpc,ServerSession> serverSessions=new Dictionary<ZRpc,ServerSession>();
  ClientSession client;
  DiskCache cache;readonly LoadingView view=new LoadingView();string assetFolder="";
  /// <summary>
  /// Start index for the next server tick, rotated so the shared send budget is not spent on the
  /// same session first every time.
  /// </summary>
  int firstSender;readonly SendBudget sendBudget=new SendBudget();
  void Awake()
  {
   self=this;
   serverId=Config.Bind("Server","ServerId",Guid.NewGuid().ToString("N"),"Automatische öffentliche Cache-Kennung. Beibehalten; hier kein Passwort eintragen.");
   // A blank id is regenerated and saved because the Hello handler passes this value to
   // Guid.Parse.
   if(string.IsNullOrWhiteSpace(serverId.Value)){serverId.Value=Guid.NewGuid().ToString("N");Config.Save();}
   welcome=Config.Bind("Server","Welcome","","Nur Server: Begrüßung, maximal 200 Zeichen ohne Zeilenumbrüche. Clients übernehmen den Serverwert.");
   backgroundFile=Config.Bind("Server","BackgroundFile","","Nur Server: Dateiname im Ordner BepInEx/config/ServerLoadingScreen. Leer = background.png, background.jpg oder background.jpeg automatisch wählen. Keine Pfade oder URLs.");
   logoFile=Config.Bind("Server","LogoFile","logo.png","Nur Server: PNG-Dateiname im selben Bildordner. Leer = kein Logo. Clients laden die Bilder automatisch.");
   logoWidth=Config.Bind("Layout","LogoWidth",0.3f,new ConfigDescription("Nur Server: Logobreite als Anteil der Bildschirmbreite.",new AcceptableValueRange<float>(0.05f,0.8f)));
   logoX=Config.Bind("Layout","LogoX",0.5f,new ConfigDescription("Nur Server: Logo-Mittelpunkt horizontal, 0 = links, 1 = rechts.",new AcceptableValueRange<float>(0f,1f)));
   logoY=Config.Bind("Layout","LogoY",0.65f,new ConfigDescription("Nur Server: Logo-Mittelpunkt vertikal, 0 = unten, 1 = oben.",new AcceptableValueRange<float>(0f,1f)));
   minimumDisplaySeconds=Config.Bind("Layout","MinimumDisplaySeconds",5f,new ConfigDescription("Nur Server: mindestens 5 bis 60 Sekunden vollständig anzeigen. Bei längerem Weltladen bleibt das Bild bis zum Spieleinstieg sichtbar. Clients übernehmen diesen Wert automatisch.",new AcceptableValueRange<float>(5f,60f)));
   transferRateKiB=Config.Bind("Server","TransferRateKiB",4096,new ConfigDescription("Nur Server: Bildtransfer-Budget insgesamt und temporäres Steam-Sendelimit pro anfragender Verbindung in KiB/s, bis 8192. 0 = Steam unverändert, Modbudget 1024. Bestehende Werte bleiben erhalten. Nach Abschluss Steam-Limit zurücksetzen. Keine garantierte Geschwindigkeit.",new AcceptableValueRange<int>(0,8192)));
   loadingAnimation=Config.Bind("Layout","LoadingAnimation",LoadingAnimation.Off,"Nur Server: Off = aus, Hammer = Schmiedehammer, Campfire = Lagerfeuer. Nur der Server entscheidet.");
   assetFolder=Path.Combine(BepInEx.Paths.ConfigPath,"ServerLoadingScreen");
   cache=new DiskCache(Path.Combine(BepInEx.Paths.CachePath,"ServerLoadingScreen-v1"));
   Directory.CreateDirectory(assetFolder);
   harmony=new Harmony(Id);harmony.PatchAll(typeof(Plugin).Assembly);
   Logger.LogInfo("Ready: version 1.0.8, protocol v4. Full loading-screen replacement; server-configured minimum display time.");
  }
  /// <summary>
  /// Returns true to block the game's respawn step. If no session exists yet, Update runs once so
  /// the first call can already create one. When the gate switches from holding to released, one
  /// log line is written, and if nothing was fully shown, Join is cleared so Draw stops covering
  /// the screen.
  /// </summary>
  bool HoldInitialSpawn()
  {
   if(client==null) Update();
   var c=client;
   if(c==null||!c.Join||!Current(c)) return false;
   bool wasReleased=c.Gate.Released;
   bool hold=c.Gate.Hold(Time.realtimeSinceStartup,c.Manifest!=null,c.Failed);
   if(!hold && !wasReleased){Logger.LogInfo(c.Gate.Presented?"Loading screen shown; releasing initial spawn.":"Loading wait ended without a complete display; continuing normal spawn.");
    if(!c.Gate.Presented){c.Join=false;view.Clear();}
   }
   return hold;
  }
  /// <summary>
  /// A session counts only while this process is a client whose current server peer is that same
  /// peer, ready and connected.
  /// </summary>
  bool Current(ClientSession c){return ZNet.instance!=null&&!ZNet.instance.IsServer()&&ZNet.instance.GetServerPeer()==c.Peer&&c.Peer.IsReady()&&c.Peer.m_rpc.IsConnected();}
  /// <summary>
  /// Runs each frame: without a network it drops all state, a server ticks its sessions, and a
  /// client keeps exactly one session for the current server peer.
  /// </summary>
  void Update()
  {
   try{
    if(ZNet.instance==null){ResetClient();ClearServerSessions();return;}
    if(ZNet.instance.IsServer()){TickServer();return;}
    var peer=ZNet.instance.GetServerPeer();
    if(peer==null||!peer.IsReady()||!peer.m_rpc.IsConnected()){if(client!=null)ResetClient();return;}
    if(client==null||peer!=client.Peer)
    {
     ResetClient();
     // The gate starts with a 5 second minimum; the server's value replaces it once the manifest
     // arrives. Started also anchors the 180 second total timeout.
     client=new ClientSession{Peer=peer,Started=Time.realtimeSinceStartup,Last=Time.realtimeSinceStartup,Gate=new JoinGate(Time.realtimeSinceStartup,5)};
     // Hello carries this session's fresh nonce; replies bearing any other nonce are ignored, so
     // answers meant for an earlier session cannot mix in.
     Send(peer.m_rpc,Wire.Pack(Wire.Hello,client.Nonce,null));
     Logger.LogInfo("Requesting loading-screen manifest from confirmed server.");
    }
    TickClient(client);
   }catch{if(client!=null)FailClient("Loading-screen processing failed; using default.");}
  }
  void Receive(ZNetPeer peer,ZRpc rpc,ZPackage pkg)
  {
   try{
    if(ZNet.instance==null||!peer.IsReady()||!rpc.IsConnected()) return;
    // Packets below 22 bytes or above Limits.Packet throw, and the catch then stops the server
    // session or fails the client.
    if(pkg.Size()>Limits.Packet||pkg.Size()<22) throw new InvalidDataException();
    byte type;Guid nonce;using(var r=Wire.Open(pkg.GetArray(),out type,out nonce)){
     if(ZNet.instance.IsServer())
     {
      // Messages from connections without a session, or whose session has failed, are dropped.
      ServerSession s;if(!serverSessions.TryGetValue(rpc,out s)||s.Failed)return;
      if(type==Wire.Hello)
      {
       // A session accepts one Hello; any repeat is ignored.
       Wire.End(r);if(s.Asked)return;s.Asked=true;
       // When four sessions are already loading or holding a snapshot, a newly asking session is
       // marked failed and is never answered.
       if(serverSessions.Values.Count(x=>x.Loading!=null||x.Snapshot!=null)>=4){s.Failed=true;return;}
       s.Nonce=nonce;s.Started=s.Last=Time.realtimeSinceStartup;
       // Reloading here lets config edits take effect on the next request without a restart.
       Config.Reload();
       var manifest=new Manifest{ServerId=Guid.Parse(serverId.Value),Welcome=welcome.Value,LogoWidth=logoWidth.Value,LogoX=logoX.Value,LogoY=logoY.Value,MinimumDisplaySeconds=minimumDisplaySeconds.Value,Animation=loadingAnimation.Value};
       string backgroundName=backgroundFile.Value;
       string logoName=logoFile.Value;
       // The config values are read on this thread; the worker receives only the manifest and the
       // two file names.
       s.Loading=Task.Run(()=>ReadSnapshot(assetFolder,manifest,backgroundName,logoName));
      }
      else if(type==Wire.Request && s.SentManifest && nonce==s.Nonce && s.Snapshot!=null)
      {
       int slot=r.ReadByte();int offset=r.ReadInt32();Wire.End(r);
       // ReadByte makes the slot non-negative, so slot 0 is the background and slot 1 the logo.
       // The offset must equal what the server has already sent for that slot and lie inside the
       // asset, and no other slot may be streaming; otherwise the thrown exception stops the
       // session.
       Limits.Require(slot<=1&&offset==s.Offsets[slot]&&offset<s.Snapshot.Manifest.At(slot).Length&&s.Slot==-1);
       s.Slot=slot;s.Last=Time.realtimeSinceStartup;
       // Created once per session, on its first request, and disposed in StopServerSession.
       if(s.Boost==null)s.Boost=SteamUploadBoost.TryCreate(peer.m_socket,transferRateKiB.Value,message=>Logger.LogInfo(message));
      }
      else if(type==Wire.Complete && s.SentManifest && nonce==s.Nonce)
      {
       Wire.End(r);
       // Complete frees the session's boost and snapshot and marks it failed, so any later message
       // is ignored.
       StopServerSession(s);
      }
      return;
     }
     var c=client;
     // Client side: only messages for the current, unfinished session with a matching nonce
     // continue.
     if(c==null||c.Failed||c.Finished||c.Peer!=peer||!Current(c)||nonce!=c.Nonce)return;
     // A manifest is taken once. An empty background means the server has nothing to show. The new
     // gate reuses Started, so time already spent waiting counts toward the server's minimum.
     // NextAsset then begins with slot 0.
     if(type==Wire.Description && c.Manifest==null){c.Manifest=Wire.ReadManifest(r);c.Last=Time.realtimeSinceStartup;Logger.LogInfo("Received loading-screen manifest: background "+c.Manifest.Background.Length+" bytes, logo "+c.Manifest.Logo.Length+" bytes.");if(c.Manifest.Background.Length==0){FailClient("Server has no valid loading-screen assets.");return;}c.Gate=new JoinGate(c.Started,c.Manifest.MinimumDisplaySeconds);NextAsset(c);}
     else if(type==Wire.Block && c.Transfer!=null)
     {
      int slot=r.ReadByte();int offset=r.ReadInt32();int length=r.ReadInt32();
      // A block must belong to the slot in flight and carry 1 to Limits.Chunk bytes.
      Limits.Require(slot==c.Slot&&length>0&&length<=Limits.Chunk);var part=Wire.Exact(r,length);Wire.End(r);
      c.Transfer.Append(offset,part);c.Last=Time.realtimeSinceStartup;
      if(c.Transfer.Complete)
      {
       var bytes=c.Transfer.Bytes;c.Transfer=null;var asset=c.Manifest.At(slot);c.ReadingCache=false;
       // Verification and the cache write run on a worker. If Check throws, the task faults and
       // TickClient fails the client. A cache write error only records the exception's type name,
       // and the verified bytes are still used.
       c.Work=Task.Run(()=>{asset.Check(bytes,slot==1);try{cache.Store(asset,bytes,slot==1);}catch(IOException e){c.CacheError=e.GetType().Name;}catch(UnauthorizedAccessException e){c.CacheError=e.GetType().Name;}return bytes;});
      }
     }
    }
   }catch{if(ZNet.instance!=null&&ZNet.instance.IsServer())
     {ServerSession failed;if(serverSessions.TryGetValue(rpc,out failed))StopServerSession(failed);}
    else if(client!=null&&client.Peer==peer)FailClient("Invalid loading-screen response; using default.");}
  }
  /// <summary>
  /// Holds the manifest and the raw bytes, indexed by slot: 0 is the background, 1 is the logo.
  /// </summary>
  sealed class Snapshot{public Manifest Manifest;public byte[][] Bytes;}
  sealed class ServerSession
  {
   public ZNetPeer Peer;public Guid Nonce;public Task<Snapshot> Loading;public Snapshot Snapshot;
   public bool Asked,SentManifest,Failed;public float Started,Last;public SteamUploadBoost Boost;
   /// <summary>
   /// Slot -1 means no stream has been requested. Offsets counts the bytes already sent for each
   /// slot.
   /// </summary>
   public int Slot=-1;public readonly int[] Offsets=new int[2];
  }
  /// <summary>
  /// Slot walks 0 and 1, and 2 means done. Bytes holds the verified images. Join turns false once
  /// loading ends or the gate releases without a full display.
  /// </summary>
  sealed class ClientSession
  {
   public ZNetPeer Peer;public Manifest Manifest;public Task<byte[]> Work;public bool ReadingCache;public Transfer Transfer;
   public int Slot;public bool Failed,Finished,DisplayLogged;public JoinGate Gate;public float Started,Last;
   public Guid Nonce=Guid.NewGuid();public readonly byte[][] Bytes=new byte[2][];public bool Join=true;public string CacheError="";
  }
  /// <summary>
  /// Runs on a worker. A blank background name tries background.png, then .jpg, then .jpeg. A blank
  /// logo name gives an empty logo. Any exception yields a manifest carrying only the server id.
  /// </summary>
  static Snapshot ReadSnapshot(string folder,Manifest m,string backgroundName,string logoName)
  {
   try
   {
    if(backgroundName.Length>0)AssetNames.Validate(backgroundName,false);
    if(logoName.Length>0)AssetNames.Validate(logoName,true);
    var background=Read(backgroundName.Length==0?"background.png":backgroundName,Limits.Background,folder);
    if(backgroundName.Length==0 && background.Length==0)background=Read("background.jpg",Limits.Background,folder);
    if(backgroundName.Length==0 && background.Length==0)background=Read("background.jpeg",Limits.Background,folder);
    var logo=logoName.Length==0?Array.Empty<byte>():Read(logoName,Limits.Logo,folder);
    m.Background=Asset.From(background,false);m.Logo=Asset.From(logo,true);m.Validate();return new Snapshot{Manifest=m,Bytes=new[]{background,logo}};
   }catch{var none=new Manifest{ServerId=m.ServerId};none.Validate();return new Snapshot{Manifest=none,Bytes=new[]{Array.Empty<byte>(),Array.Empty<byte>()}};}
  }
  void TickServer()
  {
   float now=Time.realtimeSinceStartup;
   // A rate of 0 falls back to 1024 KiB/s, and larger values are capped at 8192. For example, 4096
   // gives 4096×1024 = 4,194,304 bytes per second.
   sendBudget.RateBytesPerSecond=(transferRateKiB.Value<=0?1024:Math.Min(8192,transferRateKiB.Value))*1024;
   // Iterating a copied array lets entries be removed inside the loop.
   var list=serverSessions.ToArray();
   for(int step=0;step<list.Length;step++)
   {
    // With three sessions and firstSender 1, the visiting order is 1, 2, 0.
    var kv=list[(step+firstSender)%list.Length];
    if(!kv.Value.Peer.m_rpc.IsConnected())
    {
     StopServerSession(kv.Value);serverSessions.Remove(kv.Key);
     continue;
    }
    var s=kv.Value;if(s.Failed||!s.Asked)continue;
    // A session is stopped 180 seconds after its Hello, or after 45 seconds without activity.
    if(now-s.Started>180f||now-s.Last>45f){StopServerSession(s);continue;}
    if(s.Loading!=null&&s.Loading.IsCompleted)
    {
     if(s.Loading.IsFaulted||s.Loading.IsCanceled){s.Failed=true;s.Loading=null;continue;}
     s.Snapshot=s.Loading.Result;s.Loading=null;
    }
    // Nothing is sent until the snapshot is ready and while the peer's send queue exceeds a fixed
    // byte threshold.
    if(s.Snapshot==null||s.Peer.m_socket.GetSendQueueSize()>507904)continue;
    if(!s.SentManifest)
    {
     Send(kv.Key,Wire.Pack(Wire.Description,s.Nonce,w=>Wire.WriteManifest(w,s.Snapshot.Manifest)));s.SentManifest=true;Logger.LogInfo(s.Snapshot.Manifest.Background.Length==0?"Sent disabled manifest (missing/invalid assets).":"Sent loading-screen manifest.");
     // A disabled manifest ends the session right after it is sent.
     if(s.Snapshot.Manifest.Background.Length==0){s.Snapshot=null;s.Failed=true;continue;}
    }
    // Sends up to 16 chunks per tick for the requested slot, each min(Chunk, remaining) bytes. It
    // stops early when the chunk would push the queue past QueueLimit or the shared budget is
    // spent. At the end of the asset, Slot returns to -1 until the client requests more.
    for(int burst=0;burst<16 && s.Slot>=0;burst++)
    {
     int slot=s.Slot,offset=s.Offsets[slot];var data=s.Snapshot.Bytes[slot];int n=Math.Min(Limits.Chunk,data.Length-offset);
     if(s.Peer.m_socket.GetSendQueueSize()>SendBudget.QueueLimit-n || !sendBudget.TrySpend(now,n))break;
     Send(kv.Key,Wire.Pack(Wire.Block,s.Nonce,w=>{w.Write((byte)slot);w.Write(offset);w.Write(n);w.Write(data,offset,n);}));
     s.Offsets[slot]+=n;s.Last=now;if(s.Offsets[slot]==data.Length)s.Slot=-1;
    }
   }
   // Advances the rotation, wrapping at the session count.
   firstSender=list.Length==0?0:(firstSender+1)%list.Length;
  }
  /// <summary>
  /// Waits for the current worker task, which is either a cache read from NextAsset or a download
  /// check from Receive. A null cache result starts a Transfer and a request. Otherwise the bytes
  /// are kept and the next slot begins.
  /// </summary>
  void TickClient(ClientSession c)
  {
   if(c.Failed||c.Finished)return;
   if(Time.realtimeSinceStartup-c.Last>45 || Time.realtimeSinceStartup-c.Started>180){FailClient("Loading-screen transfer timed out; using default.");return;}
   if(c.Work==null||!c.Work.IsCompleted)return;
   if(c.Work.IsFaulted||c.Work.IsCanceled){FailClient("Image verification/cache operation failed; using default.");return;}
   var result=c.Work.Result;c.Work=null;
   if(c.ReadingCache&&result==null){Logger.LogInfo("Downloading loading-screen asset "+c.Slot+" (streaming).");c.Transfer=new Transfer(c.Manifest.At(c.Slot));Request(c);return;}
   c.Bytes[c.Slot]=result;c.Last=Time.realtimeSinceStartup;
   Logger.LogInfo((c.ReadingCache?"Cache ready":"Download verified")+" (asset "+c.Slot+").");
   if(c.CacheError.Length>0){Logger.LogWarning("Cache write failed ("+c.CacheError+"); current image remains usable.");c.CacheError="";}
   c.Slot++;NextAsset(c);
  }
  /// <summary>
  /// At slot 2 it sends Complete so the server can free its session. Otherwise it reads the slot
  /// from the cache on a worker; an empty asset, such as no logo, skips the cache.
  /// </summary>
  void NextAsset(ClientSession c)
  {
   if(c.Slot==2)
   {
    Send(c.Peer.m_rpc,Wire.Pack(Wire.Complete,c.Nonce,null));c.Finished=true;Logger.LogInfo("Loading-screen assets ready after "+ (Time.realtimeSinceStartup-c.Started).ToString("F1")+" seconds.");
    if(!c.Join)Logger.LogInfo("Loading already ended; verified cached images will be reused on the next join.");
    return;
   }
   int slot=c.Slot;var asset=c.Manifest.At(slot);c.ReadingCache=true;
   c.Work=Task.Run(()=>asset.Length==0?Array.Empty<byte>():cache.Read(asset,slot==1));
  }
  /// <summary>
  /// Sends the slot and the transfer's current offset, which the server checks against its own
  /// counter.
  /// </summary>
  static void Request(ClientSession c)
  {
   Send(c.Peer.m_rpc,Wire.Pack(Wire.Request,c.Nonce,w=>{w.Write((byte)c.Slot);w.Write(c.Transfer.Offset);}));
  }
  static void Send(ZRpc rpc,byte[] bytes){rpc.Invoke(RpcName,new object[]{new ZPackage(bytes)});}
  /// <summary>
  /// Runs after Hud.UpdateBlackScreen. With no session, it covers the game's screen during a
  /// client's initial respawn wait, without animation.
  /// </summary>
  void Draw(Hud hud)
  {
   var c=client;
   if(c==null)
   {
    if(ZNet.instance!=null&&!ZNet.instance.IsServer()&&Player.m_localPlayer==null&&Game.instance!=null&&Game.instance.WaitingForRespawn()&&hud.m_loadingScreen!=null)
    { view.Cover(hud); view.Status(hud,LoadingAnimation.Off); return; }
    view.Clear();
    return;
   }
   if(c.Failed||!Current(c)||!c.Join){view.Clear();return;}
   if(hud.m_loadingScreen!=null)view.Status(hud,c.Manifest?.Animation ?? LoadingAnimation.Off);
   // Once the player exists and the game is no longer waiting, the image stays only while the
   // game's loading screen is still visible; after that Join ends and the view is cleared.
   if(Player.m_localPlayer!=null&&Game.instance!=null&&!Game.instance.WaitingForRespawn())
   {
    if(hud.m_loadingScreen!=null&&hud.m_loadingScreen.gameObject.activeInHierarchy&&hud.m_loadingScreen.alpha>0)
    {
     if(c.Bytes[0]!=null) view.Show(hud,c.Manifest,c.Bytes,1);
     else view.Cover(hud);
    }
    else {c.Join=false;view.Clear();}
    return;
   }
   if(hud.m_loadingScreen!=null)view.Cover(hud);
   // Until the background bytes exist and the loading screen is active, the gate records the
   // screen as not shown.
   if(c.Bytes[0]==null||hud.m_loadingScreen==null||!hud.m_loadingScreen.gameObject.activeInHierarchy){c.Gate.Observe(false,Time.realtimeSinceStartup);return;}
   // Display time counts only when Show succeeds, the alpha is at least 0.99 and every asset is
   // finished.
   bool visible=view.Show(hud,c.Manifest,c.Bytes,1)&&hud.m_loadingScreen.alpha>=0.99f;
   c.Gate.Observe(visible && c.Finished,Time.realtimeSinceStartup);
   if(visible && c.Finished && !c.DisplayLogged){c.DisplayLogged=true;Logger.LogInfo("Server loading screen visible; minimum "+c.Manifest.MinimumDisplaySeconds.ToString()+" seconds, then retained until loading ends.");}
  }
  void FailClient(string reason)
  {
   // Dropping Work and Transfer, and setting Failed, makes TickClient and Receive ignore results
   // that arrive later.
   if(client!=null){client.Failed=true;client.Transfer=null;client.Work=null;Array.Clear(client.Bytes,0,client.Bytes.Length);}
   view.Clear();Logger.LogWarning(reason);
  }
  void ResetClient(){client=null;view.Clear();}
  /// <summary>
  /// Leaves the entry in the dictionary; TickServer removes it on disconnect, and Failed keeps
  /// later messages ignored until then.
  /// </summary>
  static void StopServerSession(ServerSession session)
  {
   session.Boost?.Dispose();session.Boost=null;session.Failed=true;
   session.Loading=null;session.Snapshot=null;
  }
  void ClearServerSessions()
  {
   foreach(var session in serverSessions.Values) StopServerSession(session);
   serverSessions.Clear();
  }
  void OnDestroy(){ResetClient();ClearServerSessions();harmony?.UnpatchAll(Id);self=null;}
  /// <summary>
  /// A missing file returns an empty array, which callers treat as absent. A present file must be 1
  /// to max bytes, its length is checked again after opening, and a read returning zero before the
  /// buffer is full throws.
  /// </summary>
  static byte[] Read(string name,int max,string folder)
  {
   var path=Path.Combine(folder,name);if(!File.Exists(path))return Array.Empty<byte>();
   var info=new FileInfo(path);Limits.Require(info.Length>0&&info.Length<=max);
   using(var f=File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read))
   {
    Limits.Require(f.Length==info.Length);var b=new byte[(int)f.Length];int offset=0;
    while(offset<b.Length){int n=f.Read(b,offset,b.Length-offset);Limits.Require(n>0);offset+=n;}
    return b;
   }
  }
  [HarmonyPatch(typeof(ZNet),"OnNewConnection")]
  static class NewConnection
  {
   /// <summary>
   /// Registers the RPC on every new peer, on client and server alike; the handler goes through
   /// self?. so messages are dropped once the plugin is gone. Only a server creates a session.
   /// </summary>
   static void Postfix(ZNetPeer peer)
   {
    if(self==null)return;
    peer.m_rpc.Register<ZPackage>(RpcName,(rpc,p)=>self?.Receive(peer,rpc,p));
    if(ZNet.instance!=null&&ZNet.instance.IsServer())self.serverSessions[peer.m_rpc]=new ServerSession{Peer=peer};
   }
  }
  [HarmonyPatch(typeof(Hud),"UpdateBlackScreen")]
  static class LoadingScreen
  {
   /// <summary>
   /// Any UI exception fails the client, leaving the game's own loading screen.
   /// </summary>
   static void Postfix(Hud __instance){if(self==null)return;try{self.Draw(__instance);}catch{self.FailClient("Loading UI unavailable; keeping the game's loading screen.");}}
  }
  [HarmonyPatch(typeof(Game),"UpdateRespawn")]
  static class InitialSpawn
  {
   /// <summary>
   /// Returning false skips UpdateRespawn. Only a client's first spawn with no local player yet is
   /// held, and an exception lets the spawn go ahead.
   /// </summary>
   static bool Prefix(Game __instance,bool ___m_firstSpawn)
   {
    if(self==null||!___m_firstSpawn||!__instance.WaitingForRespawn()||Player.m_localPlayer!=null||ZNet.instance==null||ZNet.instance.IsServer())return true;
    try{return !self.HoldInitialSpawn();}
    catch{self.FailClient("Initial loading wait failed; continuing normal spawn.");return true;}
   }
  }
  [HarmonyPatch(typeof(ZNet),"OnDestroy")]
  static class NetworkDestroyed
  {
   /// <summary>
   /// Clears client and server state when ZNet is destroyed.
   /// </summary>
   static void Prefix(){if(self!=null){self.ResetClient();self.ClearServerSessions();}}
  }
 }
}
