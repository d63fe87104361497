/*
 * Moves a household's pantry container to a flat, clear spot near the home that the local player
 * can walk to, but only in isolated test mode and only when this client owns the pantry's network
 * object. Candidate spots are tried in turn; a spot is kept only if it passes every check. When a
 * spot is kept, its position is written to the network record and the home's saved storage entry,
 * and the record callback receives a setup entry. If no spot works, the pantry goes back to its
 * first position and the callback receives a preflight entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
namespace ZalvaTor;
internal static class HouseholdFixtureRepair
{
    private static object Point(Vector3 p) => new { x=p.x, y=p.y, z=p.z };
    internal static bool MovePantry(HouseholdSite home, Action<object> record)
    {
        if (!RemovedContentMigration.IsolatedTest) throw new InvalidOperationException("Pantry repair is isolated-fixture only");
#pragma warning disable CS0618
        Container? pantry = Settlement.Chests(home).FirstOrDefault(c => FamilyHome.IsHouseholdChest(c, false));
#pragma warning restore CS0618
        // The Unity object test treats a missing or destroyed pantry as false.
        if (!pantry) return false;
        Vector3 old = pantry.transform.position; Quaternion rot = pantry.transform.rotation;
        ZNetView nv = pantry.GetComponent<ZNetView>();
        if (!nv || !nv.IsValid() || !nv.IsOwner()) return false;
        // Serialized contents taken before any move, so a later comparison can prove the items are
        // the same.
        string beforeJson = JsonContents(pantry);
        Vector3 center = Settlement.Position(home);
        // Rings of radius 4, 6 and 8 around the home, eight directions 45 degrees apart. Each ray
        // starts 500 above and runs 1000 down. Only near-flat hits on terrain or on pieces named
        // with "floor" count, highest first.
        for (int radius = 4; radius <= 8; radius+=2)
            for (int a=0;a<8;a++)
                foreach (RaycastHit hit in Physics.RaycastAll(center + Quaternion.Euler(0,a*45,0)*Vector3.forward*radius + Vector3.up*500, Vector3.down, 1000, LayerMask.GetMask("terrain","piece","static_solid"), QueryTriggerInteraction.Ignore)
                    .Where(h => h.normal.y>.85f && ((h.collider.GetComponent<Heightmap>() != null) || (h.collider.GetComponentInParent<Piece>() is {} fp && fp.name.Contains("floor")))).OrderByDescending(h=>h.point.y))
                {
                    Vector3 p = hit.point+Vector3.up*.05f;
                    // The ring radius is horizontal, so a spot 8 out but far above or below the
                    // center can still be more than 11 away.
                    if (p.y < ZoneSystem.instance.m_waterLevel+1 || Vector3.Distance(p,center)>11) continue;
                    // The box must be empty of anything except the pantry itself, characters and
                    // dropped items.
                    if (Physics.OverlapBox(p+Vector3.up*.8f, new Vector3(1.1f,.7f,1.1f), Quaternion.identity, LayerMask.GetMask("piece","Default","static_solid"), QueryTriggerInteraction.Ignore).Any(c=>!c.transform.IsChildOf(pantry.transform) && c.GetComponentInParent<Character>()==null && c.GetComponentInParent<ItemDrop>()==null)) continue;
                    if (!Cottage.WalkRoute(Player.m_localPlayer.transform.position, p)) continue;
                    // Physics is synced so the approach lookup below sees the new position.
                    pantry.transform.SetPositionAndRotation(p, Quaternion.identity); Physics.SyncTransforms();
                    ((IDictionary)AccessTools.Field(typeof(FamilyHome),"ContainerApproaches").GetValue(null)).Clear();
                    Vector3 approach = FamilyHome.ContainerPoint(pantry, Player.m_localPlayer.transform.position);
                    // A failed check here leaves the pantry at this spot until the next try; only
                    // the fallback below puts it back.
                    if (Vector3.Distance(approach,p)<.1f || !Cottage.WalkRoute(Player.m_localPlayer.transform.position, approach)) continue;
                    if (JsonContents(pantry) != beforeJson) throw new InvalidOperationException("Fixture relocation changed pantry contents");
                    nv.GetZDO().SetPosition(p); nv.GetZDO().SetRotation(Quaternion.identity);
                    // Single throws unless exactly one storage entry matches the pantry's key.
                    HomeFixture s = home.Storage.Single(f=>f.Key==Settlement.Key(pantry)); s.X=p.x; s.Y=p.y; s.Z=p.z; FamilyHome.Forget();
                    record(new { kind="setup", settlement=home.Id, detail="Reposition existing isolated pantry with unchanged native item metadata and ownership", container=s.Key, before=Point(old), after=Point(p), approach=Point(approach) });
                    return true;
                }
        pantry.transform.SetPositionAndRotation(old, rot); Physics.SyncTransforms();
        ((IDictionary)AccessTools.Field(typeof(FamilyHome),"ContainerApproaches").GetValue(null)).Clear(); FamilyHome.Forget();
        record(new { kind="preflight", home=home.Id, detail="No supported replacement pantry layout; original pantry restored", container=Settlement.Key(pantry), original=Point(old) });
        return false;
    }
    private static string JsonContents(Container pantry) => JsonConvert.SerializeObject(pantry.GetInventory().GetAllItems().Select(FamilyGear.SaveItem));
}
