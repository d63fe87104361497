/*
 * Mirrors villager residents across networked peers through their ZDOs. The peer that spawns a
 * resident calls Stamp, which marks it Local, writes the owner, village, person and peer keys,
 * takes ownership and publishes a JSON presentation snapshot. On other peers Update polls that
 * snapshot, rebuilds a display-only Person and disables the AI. Harmony patches keep ZDO ownership
 * with the stamping peer, let the server drop resident-targeted routed RPCs that
 * VillageTransportRules rejects, and limit the pack container RPCs to the stamping peer.
 */
using System; using System.Linq; using System.Collections.Generic; using Newtonsoft.Json; using BepInEx; using HarmonyLib; using UnityEngine; using UnityEngine.UI;
namespace ZalvaTor
{
 public sealed class FamilyReplica:MonoBehaviour
 {
  /// <summary>
  /// ZDO keys written by Stamp; PeerKey holds the ZNet UID of the simulating peer, and an empty
  /// OwnerKey marks a resident that was never stamped.
  /// </summary>
  internal const string OwnerKey="dynasties.village.owner",VillageKey="dynasties.village.id",PeerKey="dynasties.village.peer",PersonKey="dynasties.village.person";
  const string PresentationKey="dynasties.village.presentation";
  string _last="";
  internal static readonly HashSet<FamilyReplica> All=new HashSet<FamilyReplica>();
  internal bool Local;FamilyActor _actor;ZNetView _view;float _next;
  /// <summary>
  /// Only these fields cross the network; remote peers rebuild a Person from them alone, so gear,
  /// pack and family data stay on the owning peer.
  /// </summary>
  sealed class Presentation{public string Name="",Id="";public float Age;public int Model;public bool Alive=true;public float RecoverySeconds;public bool ArrivalPending;}
  /// <summary>
  /// When a resident ZDO changes owner, the requested uid is replaced by the stored peer if that
  /// peer is non-zero and either this is a client, or the peer is the server itself, or it is still
  /// connected. A zero PeerKey leaves the request untouched.
  /// </summary>
  [HarmonyPatch(typeof(ZDO),"SetOwner")]static class KeepSimulationOwner{static void Prefix(ZDO __instance,ref long uid){if(!DynastyPlugin.Instance||!DynastyPlugin.Instance.Network||!DynastyPlugin.Instance.Network.Networked)return;if(__instance.GetPrefab()!=StringExtensionMethods.GetStableHashCode("DynastiesResident"))return;long owner=__instance.GetLong(PeerKey,0L);if(owner!=0&&(!ZNet.instance.IsServer()||owner==ZNet.GetUID()||ZNet.instance.GetPeer(owner)!=null))uid=owner;}}
  void Awake(){_actor=GetComponent<FamilyActor>();_view=GetComponent<ZNetView>();_actor.Body=GetComponent<Humanoid>();_actor.Brain=GetComponent<FamilyAI>();_actor.Brain.Resident=_actor;_actor.Plugin=DynastyPlugin.Instance;All.Add(this);}
  void OnDestroy(){All.Remove(this);}
  /// <summary>
  /// Does nothing until the network is both networked and ready, so Local stays false and Update
  /// treats the actor as remote meanwhile.
  /// </summary>
  internal void Stamp(){var n=DynastyPlugin.Instance.Network;if(!n.Networked||!n.Ready||!_view.IsValid())return;Local=true;var z=_view.GetZDO();z.Set(OwnerKey,n.PlayerKey);z.Set(VillageKey,n.VillageId);z.Set(PersonKey,_actor.Person.Id);z.Set(PeerKey,ZNet.GetUID());z.SetOwner(ZNet.GetUID());Present(z);}
  /// <summary>
  /// Writes only when the serialized JSON differs from _last, so the periodic republish costs no
  /// ZDO write while nothing has changed.
  /// </summary>
  void Present(ZDO z){var p=_actor.Person;var json=JsonConvert.SerializeObject(new Presentation{Id=p.Id,Name=p.Name,Age=p.Age,Model=p.Model,RecoverySeconds=p.RecoverySeconds,ArrivalPending=p.ArrivalPending,Alive=p.Alive});if(json!=_last){z.Set(PresentationKey,json);_last=json;}}
  void Update()
  {
   if(!_view||!_view.IsValid()||!DynastyPlugin.Instance.Network.Networked)return;
   var z=_view.GetZDO();if(z.GetString(OwnerKey,"")=="")return;
   // The server removes residents whose simulating peer has gone. PeerKey is cleared first because
   // the SetOwner prefix skips its redirect on a zero key, so the claim that follows is not sent
   // back to the departed peer.
   var owner=z.GetLong(PeerKey,0L);if(ZNet.instance.IsServer()&&owner!=ZNet.GetUID()&&ZNet.instance.GetPeer(owner)==null){z.Set(PeerKey,0L);_view.ClaimOwnership();ZNetScene.instance.Destroy(gameObject);return;}
   // The owning peer republishes at most every 2 seconds of unscaled time and then skips the
   // remote path.
   if(Local){if(Time.unscaledTime>=_next){_next=Time.unscaledTime+2f;Present(z);}return;}
   // Remote copies never run their own AI, and they poll the snapshot once per second.
   _actor.Brain.enabled=false;if(Time.unscaledTime<_next)return;_next=Time.unscaledTime+1f;
   // Snapshots over 4096 characters are ignored outright.
   var json=z.GetString(PresentationKey,"");if(json==""||json==_last||json.Length>4096)return;
   // A snapshot whose Id differs from PersonKey is rejected. _last is set only after a successful
   // apply, so JSON that fails to parse is retried on each poll instead of being marked as seen.
   try{var p=JsonConvert.DeserializeObject<Presentation>(json);if(p==null||p.Id!=z.GetString(PersonKey,""))return;_actor.Person=new Person{Id=p.Id,Name=p.Name,Age=p.Age,Model=p.Model,RecoverySeconds=p.RecoverySeconds,ArrivalPending=p.ArrivalPending,Alive=p.Alive};_actor.Body.m_name=p.Name;transform.localScale=Vector3.one*_actor.Scale;_actor.Activity="Resident of another player's village";_last=json;}
   catch(JsonException){}
  }
  /// <summary>
  /// Returns only actors stamped on this peer whose view is still valid, or null when no such actor
  /// has the id.
  /// </summary>
  internal static FamilyActor FindLocal(string id)=>All.Where(r=>r&&r.Local&&r._view&&r._view.IsValid()&&r._actor.Person?.Id==id).Select(r=>r._actor).FirstOrDefault();
  [HarmonyPatch(typeof(ZNetScene),"Awake")]static class RegisterOnEveryPeer{static void Postfix(){if(Game.instance)FamilyActor.EnsureTemplate();}}
  /// <summary>
  /// Runs on the server only. It decodes a copy of the packet, and one that fails to decode is
  /// dropped. Returning false skips the original handler, so a rejected message never reaches the
  /// resident. The connection's uid, the claimed sender, the resident's PeerKey and whether it is
  /// one of the three pack RPCs are passed to VillageTransportRules.AcceptNpcMessage.
  /// </summary>
  [HarmonyPatch(typeof(ZRoutedRpc),"RPC_RoutedRPC")]static class AuthenticateNpcPackets{static bool Prefix(ZRpc rpc,ZPackage pkg){if(!ZNet.instance||!ZNet.instance.IsServer()||!DynastyPlugin.Instance.Network.Networked)return true;var data=new ZRoutedRpc.RoutedRPCData();try{data.Deserialize(new ZPackage(pkg.GetArray()));}catch(Exception){return false;}var target=ZDOMan.instance.GetZDO(data.m_targetZDO);if(target==null||target.GetPrefab()!=StringExtensionMethods.GetStableHashCode("DynastiesResident"))return true;var peer=ZNet.instance.GetPeers().FirstOrDefault(p=>p.m_rpc==rpc);bool pack=data.m_methodHash==StringExtensionMethods.GetStableHashCode("RPC_RequestOpen")||data.m_methodHash==StringExtensionMethods.GetStableHashCode("RPC_RequestStack")||data.m_methodHash==StringExtensionMethods.GetStableHashCode("RPC_RequestTakeAll");return VillageTransportRules.AcceptNpcMessage(peer?.m_uid??0,data.m_senderPeerID,target.GetLong(PeerKey,0L),pack);}}
  [HarmonyPatch]static class ProtectPackRpc
  {
   static IEnumerable<System.Reflection.MethodBase> TargetMethods(){foreach(var method in new[]{"RPC_RequestOpen","RPC_RequestStack","RPC_RequestTakeAll"})yield return AccessTools.Method(typeof(Container),method);}
   /// <summary>
   /// __0 is the RPC's first argument, the sender's uid. For residents on a networked game the
   /// request runs only when it equals the stored PeerKey; other containers are untouched.
   /// </summary>
   static bool Prefix(Container __instance,long __0){if(!__instance.GetComponent<FamilyActor>()||!DynastyPlugin.Instance.Network.Networked)return true;var view=__instance.GetComponent<ZNetView>();return view&&view.IsValid()&&__0==view.GetZDO().GetLong(PeerKey,0L);}
  }
 }
}
