/*
 * Keeps each player's dynasty village in step with the world host through two string RPCs. A
 * client sends a Load, Create or Save request tagged with a fresh id. The host authenticates the
 * sender by its connection, applies the operation to a working copy of its registry, persists the
 * copy and answers with a reply carrying the same id. Only one request is in flight at a time,
 * tracked by _pending, and later snapshots wait in _queued until Update sends them. On a listen
 * host, requests and replies skip the network and call the receive methods directly, and Ready
 * stays false until Attach has drawn a successful reply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
namespace ZalvaTor;
public sealed class HostedVillageNetwork : MonoBehaviour
{
    /// <summary>
    /// Protocol and Build must match exactly on both ends; ReceiveRequest and ReceiveReply reject
    /// any difference, so players on different builds cannot sync.
    /// </summary>
    internal const int Protocol=1;internal const string Build="0.2.5-alpha.1";private const string RequestRpc="Dynasties_Village_Request_v1",ReplyRpc="Dynasties_Village_Reply_v1";
    /// <summary>
    /// 1,048,576 bytes of UTF-8, checked before sending and again before parsing on each side.
    /// </summary>
    internal const int MaximumPayload=1024*1024;
    /// <summary>
    /// TypeNameHandling.None stops incoming JSON from choosing .NET types, and MaxDepth bounds
    /// nesting in payloads from other machines.
    /// </summary>
    private static readonly JsonSerializerSettings Json=new JsonSerializerSettings{TypeNameHandling=TypeNameHandling.None,MaxDepth=48};
    /// <summary>
    /// Family holds a family snapshot as a JSON string and is empty for Load; Revision is the
    /// village revision the client last saw, which the host uses to refuse stale saves.
    /// </summary>
    internal sealed class Request{public int Protocol;public long Revision;public string Build="",Id="",Operation="",Village="",Family="";}
    /// <summary>
    /// A non-empty Error means failure; an empty Family with no error means the caller has no
    /// village yet.
    /// </summary>
    internal sealed class Reply{public int Protocol;public long Revision;public string Build="",Id="",Error="",Village="",PlayerKey="",Family="";}
    /// <summary>
    /// _registeredPeers keeps each connection from getting its handlers twice; _requestAt, _sendAt
    /// and _disconnectAt are unscaled-time marks for the reply timeout, save pacing and disconnect
    /// sweep.
    /// </summary>
    private ConfigEntry<bool> _enabled;private ZNet _net;private VillageRegistry _registry;private VillageStore _store;private long _world,_revision;private float _requestAt,_sendAt,_disconnectAt;private readonly HashSet<ZRpc> _registeredPeers=new HashSet<ZRpc>();
    private string _serverError="";
    internal bool Attaching{get;private set;}internal bool Ready{get;private set;}
    /// <summary>
    /// False only on a host that is not an open server, where Update skips all network work.
    /// </summary>
    internal string VillageId=>_village;internal bool Enabled=>_enabled!=null&&_enabled.Value;internal bool Networked=>ZNet.instance&&(ZNet.IsOpenServer()||!ZNet.instance.IsServer());
    internal string PlayerKey{get;private set;}="";
    /// <summary>
    /// _sessions maps a peer UID to the identity authenticated on it; _lastRequest feeds the 100 ms
    /// per-peer throttle.
    /// </summary>
    private readonly Dictionary<long,VillagePlayer> _sessions=new();private readonly Dictionary<long,float> _lastRequest=new();
    private DynastyPlugin Plugin=>DynastyPlugin.Instance;
    private void Awake()=>_enabled=Plugin.Config.Bind("Multiplayer","EnableHostedAlpha",false,"Opt-in friends alpha. Install the same build on host and all players. Not a dedicated/public-server release. Villages pause when their chieftain disconnects.");
    private void Update()
    {
        // A new ZNet instance means a new session, so cached host state is dropped; EnsureRegistry
        // rebuilds the store on the next request.
        if(_net!=ZNet.instance){_net=ZNet.instance;_registry=null;_store=null;_serverError="";_sessions.Clear();_lastRequest.Clear();_registeredPeers.Clear();}
        RegisterPeers();
        if(!Networked||!Enabled)return;
        // A request with no reply for 20 s is abandoned and Ready cleared, which also halts queued
        // saves until the next Attach.
        if(_pending!=""&&Time.unscaledTime-_requestAt>20f){_pending="";Ready=false;Plugin.NetworkError("Village server did not respond. Check that the host and all players installed and enabled the same Dynasties build.");}
        // Only the newest queued snapshot goes out, and each send pushes _sendAt 5 s ahead, so
        // snapshots queued 1 s and 3 s after a send become a single send at 5 s.
        if(Ready&&_pending==""&&_queued!=""&&Time.unscaledTime>=_sendAt){string queued=_queued;_queued="";Send("Save",queued);_sendAt=Time.unscaledTime+5f;}
        if(ZNet.instance.IsServer()&&_registry!=null&&Time.unscaledTime>=_disconnectAt){_disconnectAt=Time.unscaledTime+2f;SweepDisconnected();}
    }
    private void SweepDisconnected()
    {
        if(_registry==null||!ZNet.instance.IsServer())return;bool changed=false;
        // Releases sessions whose peer has left; the host's own UID is skipped because it has no
        // peer entry.
        foreach(var stale in _sessions.Where(s=>s.Key!=ZNet.GetUID()&&ZNet.instance.GetPeer(s.Key)==null).ToArray()){_registry.PlayerDisconnected(stale.Value);_sessions.Remove(stale.Key);_lastRequest.Remove(stale.Key);changed=true;}
        // A failed save sets _serverError, which makes ReceiveRequest refuse every later request
        // until that error is reset.
        if(changed)try{_store.Save(_registry);}catch(Exception ex){_serverError="The host could not save village state: "+ex.Message;Debug.LogError("Dynasties server save failed: "+ex);}
    }
    private void RegisterPeers()
    {
        if(!ZNet.instance)return;
        // HashSet.Add returns false for a connection already seen, so handlers are added once per
        // connection.
        foreach(ZNetPeer peer in ZNet.instance.GetPeers())if(_registeredPeers.Add(peer.m_rpc)){
            // The sender UID comes from matching the connection to a peer, not from the payload,
            // so identity rests on the connection.
            peer.m_rpc.Register<string>(RequestRpc,(connection,payload)=>{var sender=ZNet.instance.GetPeers().FirstOrDefault(p=>p.m_rpc==connection);if(sender!=null)ReceiveRequest(sender.m_uid,payload);});
            // Replies count only when they arrive on the server peer's own connection.
            peer.m_rpc.Register<string>(ReplyRpc,(connection,payload)=>{var server=ZNet.instance.GetServerPeer();if(server!=null&&server.m_rpc==connection)ReceiveReply(server.m_uid,payload);});
        }
    }
    /// <summary>
    /// If the current village still has a request in flight or a queued save, that work is finished
    /// before state is reset for the new character.
    /// </summary>
    internal void Attach(Player player)
    {
        Attaching=true;
        if(Ready&&_village!=""&&(_pending!=""||_queued!=""))
        {
            StartCoroutine(FinishBeforeAttach(player));return;
        }
        BeginAttach(player);
    }
    private IEnumerator FinishBeforeAttach(Player player)
    {
        // One 15 s deadline covers both waits: first for the in-flight reply, then for the reply
        // to the flushed queued save.
        float deadline=Time.unscaledTime+15f;
        while(_pending!=""&&Ready&&Time.unscaledTime<deadline)yield return new WaitForSecondsRealtime(.1f);
        if(Ready&&_pending=="")Flush();
        while(_pending!=""&&Ready&&Time.unscaledTime<deadline)yield return new WaitForSecondsRealtime(.1f);
        if(!Ready||_pending!="")
        {
            // The last committed village is safe; switching to another village would abandon its unsent work.
            Ready=false;
            Plugin.NetworkError("The last village save could not finish. Rejoin after checking the host log; your local save was preserved.");
            yield break;
        }
        // The local player may have changed or been destroyed during the wait, so only the current
        // one is attached.
        if(player&&player==Player.m_localPlayer)BeginAttach(player);
    }
    private void BeginAttach(Player player)
    {
        // Clears all client state so that the next reply counts as the first one for this
        // character.
        Ready=false;PlayerKey="";_village="";_revision=0;_pending="";_queued="";_import="";_importError="";
        if(!Enabled){Plugin.NetworkError("Hosted multiplayer is opt-in. Enable Multiplayer.EnableHostedAlpha on the host and every player's Dynasties configuration.");return;}
        // Never silently adopt migrated dynasty data into an authoritative world.
        if(player.m_customData.TryGetValue("dimensional.valheim.dynasties.family.v1",out string local)){
            try{var importable=FamilyJson.Read(local);importable.Validate();
            if(importable.World!=ZNet.instance.GetWorldUID()){Plugin.NetworkError("This character's dynasty belongs to another world. Use a separate character for this server or return to that world.");return;}
            _import=local;}
            catch(Exception ex){_importError="This character has invalid dynasty data and the host has no matching record to recover. Original data was preserved: "+ex.Message;Debug.LogWarning(_importError);}
        }
        // The server uses the authenticated character it already owns as the chieftain.
        Send("Load",string.Empty);
    }
    /// <summary>
    /// Refuses while any request is pending, because a second request would replace _pending and
    /// orphan the first reply.
    /// </summary>
    internal void Found(FamilyState family)
    {
        if(_pending!=""){Plugin.Say("Your village request is still being processed.");return;}
        Attaching=true;Send("Create",FamilyJson.Write(family,false));
    }
    /// <summary>
    /// Snapshots are ignored until Ready with a village, and a newer one replaces an older one not
    /// yet sent.
    /// </summary>
    internal void QueueSave(FamilyState family){if(Networked&&Ready&&_village!="")_queued=FamilyJson.Write(family,false);}
    internal void QueueSave(string familyJson){if(Networked&&Ready&&_village!="")_queued=familyJson;}
    /// <summary>
    /// Sends the queued snapshot at once, bypassing the 5 s pacing in Update.
    /// </summary>
    internal void Flush(){if(Networked&&Ready&&_pending==""&&_queued!=""){string value=_queued;_queued="";Send("Save",value);}}
    private string _pending="",_queued="",_village="",_import="",_importError="";
    /// <summary>
    /// Stamps the request with the current village id and last known revision and records its id in
    /// _pending before delivery.
    /// </summary>
    private void Send(string operation,string family)
    {
        if(!ZNet.instance){Plugin.NetworkError("Village networking is not ready; rejoin the world.");return;}
        var request=new Request{Protocol=Protocol,Build=Build,Id=Guid.NewGuid().ToString("N"),Operation=operation,Family=family,Village=_village,Revision=_revision};
        string payload=JsonConvert.SerializeObject(request,Json);
        // Oversized payloads clear Ready without setting _pending, so no timeout follows; the
        // error message is the only signal.
        if(Encoding.UTF8.GetByteCount(payload)>MaximumPayload){Ready=false;Plugin.NetworkError("This village exceeds the multiplayer snapshot limit. Its local save was preserved.");return;}
        _pending=request.Id;_requestAt=Time.unscaledTime;_sendAt=Time.unscaledTime+.25f;
        // On the host, the request and its reply are handled synchronously before Send returns.
        if(ZNet.instance.IsServer())ReceiveRequest(ZNet.GetUID(),payload);
        else{
            RegisterPeers();
            var server=ZNet.instance.GetServerPeer();
            if(server==null){_pending="";Ready=false;Plugin.NetworkError("Village host is not connected.");return;}
            server.m_rpc.Invoke(RequestRpc,payload);
        }
    }

    /// <summary>
    /// Returns the local account's Steam ID as a decimal string, throwing when the type or method
    /// is absent or the value is not a nonzero unsigned number.
    /// </summary>
    private static string GetHostAccount()
    {
        // This reflection-only type must never be touched unless the game's Steam assembly
        // is present at runtime; a normal static reference fails to load on vanilla installs.
        var type=Type.GetType("Steamworks.SteamUser, assembly_steamworks")??Type.GetType("Steamworks.SteamUser, com.rlabrecque.steamworks.net");
        string id=type?.GetMethod("GetSteamID",BindingFlags.Public|BindingFlags.Static)?.Invoke(null,null)?.ToString();
        if(!ulong.TryParse(id,out ulong value)||value==0)throw new InvalidOperationException("Steam player identity is not ready.");
        return id;
    }
    /// <summary>
    /// The host's own requests use its local account and local player ID; remote peers must be
    /// ready, have a player ID and connect through a socket of type ZSteamSocket whose host name
    /// parses as a nonzero number.
    /// </summary>
    private VillagePlayer Authenticate(long sender)
    {
        if(sender==ZNet.GetUID())
        {
            if(!Player.m_localPlayer)throw new InvalidOperationException("This alpha requires a player-hosted game.");
            return new VillagePlayer{Account=GetHostAccount(),Character=Player.m_localPlayer.GetPlayerID()};
        }
        var peer=ZNet.instance.GetPeer(sender);
        if(peer==null||!peer.IsReady()||peer.m_playerID==0)throw new InvalidOperationException("Your authenticated player connection is not ready.");
        string account=peer.m_socket.GetHostName();
        // The current alpha uses the Steam account and exact character ID as its identity.
        if(!ulong.TryParse(account,out ulong steam)||steam==0||peer.m_socket.GetType().Name!="ZSteamSocket")throw new InvalidOperationException("This alpha currently requires a Steam connection with Crossplay disabled.");
        return new VillagePlayer{Account=account.Replace(":","_"),Character=peer.m_playerID};
    }
    /// <summary>
    /// Loads the village registry for the current world from a per-world store in the config
    /// folder, reloading only when the world UID changes.
    /// </summary>
    private void EnsureRegistry()
    {
        long world=ZNet.instance.GetWorldUID();
        if(_registry!=null&&_world==world)return;
        _world=world;_store=new VillageStore(Path.Combine(Paths.ConfigPath,"ZalvaTor","server-villages"),world);
        // Members are marked disconnected right after loading, and that is saved, because no
        // session from an earlier run exists any more.
        try{_registry=_store.Load(m=>Debug.LogWarning(new StringBuilder().Append("Dynasties:").Append(' ').Append(m)));foreach(var member in _registry.Villages.SelectMany(v=>v.Members).ToArray())_registry.PlayerDisconnected(member.Player);_store.Save(_registry);_serverError="";}
        catch(Exception ex){_serverError="Village server data could not be loaded. Original files were preserved: "+ex.Message;throw new InvalidOperationException(_serverError,ex);}
    }
    private void ReceiveRequest(long sender,string json)
    {
        // Non-host or disabled instances drop requests without replying, so the client hits its 20
        // s timeout.
        if(!ZNet.instance||!ZNet.instance.IsServer()||!Enabled)return;var reply=new Reply{Protocol=Protocol,Build=Build};
        try
        {
            if(Encoding.UTF8.GetByteCount(json)>MaximumPayload)throw new InvalidOperationException("Village request is too large.");
            var request=JsonConvert.DeserializeObject<Request>(json,Json)??throw new InvalidOperationException("Empty village request.");reply.Id=request.Id;
            if(!Guid.TryParseExact(request.Id,"N",out _)||request.Protocol!=Protocol||request.Build!=Build)throw new InvalidOperationException("Dynasties protocol mismatch. Install the same build on all players.");
            var caller=Authenticate(sender);caller.Validate();
            // Keep normal per-player throttling (100 ms), but never throttle the listen host's local changes.
            if(sender!=ZNet.GetUID()&&_lastRequest.TryGetValue(sender,out float last)&&Time.unscaledTime-last<.1f)throw new InvalidOperationException("Wait briefly before sending another village request.");
            _lastRequest[sender]=Time.unscaledTime;
            // The sweep runs before the duplicate check so that a character whose old connection
            // has dropped can reconnect at once.
            EnsureRegistry();SweepDisconnected();if(_sessions.Any(s=>s.Key!=sender&&s.Value.Key==caller.Key))throw new InvalidOperationException("This character already has an active village connection.");_sessions[sender]=caller;
            if(_serverError!="")throw new InvalidOperationException(_serverError);
            // Encode then Decode yields a working copy, so a failing operation leaves _registry
            // untouched; only a stored Create or Save replaces it.
            var next=VillageStore.Decode(VillageStore.Encode(_registry),_world);var village=next.VillageOf(caller);
            if(request.Operation=="Create")
            {
                if(village!=null)throw new InvalidOperationException("Your character already belongs to a village.");
                var family=FamilyJson.Read(request.Family);family.Validate();
                HostedEconomyGuard.RequireImport(family);
                family.PopulationLimit=Plugin.PopulationLimit.Value;
                // At most 256 people in total, and residents may not exceed the host's configured
                // population limit.
                if(family.People.Count>256||family.Residents.Count()>Plugin.PopulationLimit.Value)throw new InvalidOperationException("Village population exceeds the host's limit.");
                village=next.Found(caller,family.Active.Name+"'s village",family);BindFollowers(village,caller);
            }
            else if(request.Operation=="Save")
            {
                if(village==null||village.Id!=request.Village||village.Chieftain.Key!=caller.Key)throw new InvalidOperationException("You cannot publish another player's village.");
                // Optimistic concurrency: a client at revision 4 saves, the host stores it as 5
                // and replies with 5, so only a save carrying 5 is accepted next.
                if(village.Revision!=request.Revision)throw new InvalidOperationException("Village changed on the host; rejoin before continuing to avoid overwriting newer data.");
                var family=FamilyJson.Read(request.Family);family.Validate();if(family.World!=_world||family.People.Count>256||family.Residents.Count()>Plugin.PopulationLimit.Value)throw new InvalidOperationException("Invalid village world or population.");
                // A person id already present in any other village's family rejects the whole
                // snapshot.
                if(family.People.Any(p=>next.Villages.Where(v=>v.Id!=village.Id).Any(v=>v.Family.People.Any(other=>other.Id==p.Id))))throw new InvalidOperationException("Those residents belong to another village.");
                HostedEconomyGuard.RequireSnapshot(village.Family,family);family.PopulationLimit=Plugin.PopulationLimit.Value;village.Family=family;BindFollowers(village,caller);village.Revision++;
            }
            else if(request.Operation!="Load")throw new InvalidOperationException("Unknown village request.");
            // Also applies to Load, so a non-chieftain member gets an error instead of a village.
            if(village!=null&&village.Chieftain.Key!=caller.Key)throw new InvalidOperationException("Shared-village play is not enabled in this friends alpha.");
            // Load never writes; Create and Save persist the copy before it becomes the live
            // registry, so a failed write keeps the old one.
            if(request.Operation!="Load"){_store.Save(next);_registry=next;}
            reply.PlayerKey=caller.Key;if(village!=null){reply.Village=village.Id;reply.Revision=village.Revision;reply.Family=FamilyJson.Write(village.Family,false);}
        }
        catch(Exception ex){reply.Error=ex is InvalidOperationException?ex.Message:"Village request failed; check the host's mod log.";Debug.LogWarning("Dynasties village request: "+ex);}
        string encoded=JsonConvert.SerializeObject(reply,Json);
        if(sender==ZNet.GetUID())ReceiveReply(sender,encoded);else ZNet.instance.GetPeer(sender)?.m_rpc.Invoke(ReplyRpc,encoded);
    }
    /// <summary>
    /// Rebuilds the follower list from scratch, giving the caller control of each resident ordered
    /// to follow who is not still arriving.
    /// </summary>
    private static void BindFollowers(VillageRecord village,VillagePlayer caller)
    {
        village.Followers.Clear();
        foreach(var resident in village.Family.Residents.Where(p=>p.Order=="Follow"&&!p.ArrivalPending))village.Followers.Add(new VillageFollower{Person=resident.Id,Controller=caller.Key});
    }
    private void ReceiveReply(long sender,string json)
    {
        // Replies from any sender other than the current server, or with no server known, are
        // ignored.
        long server=ZNet.instance.IsServer()?ZNet.GetUID():ZNet.instance.GetServerPeer()?.m_uid??0;if(sender!=server||server==0)return;
        try
        {
            if(Encoding.UTF8.GetByteCount(json)>MaximumPayload)throw new InvalidOperationException("Village reply is too large.");
            // A reply whose id is not the pending one is stale and dropped silently.
            var reply=JsonConvert.DeserializeObject<Reply>(json,Json)??throw new InvalidOperationException("Empty village reply.");if(reply.Id!=_pending)return;
            if(reply.Protocol!=Protocol||reply.Build!=Build)throw new InvalidOperationException("Dynasties versions differ. Install the same friends build on every player.");
            _pending="";if(reply.Error!=""){Ready=false;Plugin.NetworkError(reply.Error);return;}
            // First means the first successful reply since BeginAttach reset the village, or after
            // a failure cleared Ready.
            bool first=!Ready||_village=="";
            // With no village on the host and unreadable local data, nothing could be loaded or
            // imported, so sync stops.
            if(first&&reply.Family==""&&_importError!="")throw new InvalidOperationException(_importError);
            PlayerKey=reply.PlayerKey;_village=reply.Village;_revision=reply.Revision;Ready=true;if(first)Attaching=false;
            // A host-held family always wins over local data; only when the host has none is the
            // local family imported through Create.
            if(first&&reply.Family!="")Plugin.LoadFamily(Player.m_localPlayer,reply.Family);
            else if(first&&_import!=""){Attaching=true;string value=_import;_import="";_sendAt=Time.unscaledTime+.2f;_queued="";StartCoroutine(Import(value));}
        }
        catch(Exception ex){_pending="";Ready=false;Plugin.NetworkError("Village synchronization stopped: "+ex.Message);}
    }
    private IEnumerator Import(string family)
    {
        // Give the host a real tick to commit its first village save before seeding it.
        yield return new WaitForSecondsRealtime(.2f);
        // Create reaches the host only if no other village already holds this character; otherwise
        // its error stops sync like any other failed reply.
        Send("Create",family);
    }
}
