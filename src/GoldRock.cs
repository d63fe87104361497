/*
 * Adds a buildable golden boulder that pays out vanilla Coins for sustained pickaxe work. A
 * Harmony postfix on ZNetScene.Awake clones a native rock, strips its mining components, tints it
 * gold and registers it as a Hammer piece. Residents locate a rock with Find and swing at it
 * through Mine, which calls Damage; players reach Damage through normal hits. Damage accrues
 * capped work seconds in the rock's ZDO under "gold.work" and mints one Coin each time the total
 * reaches Seconds. Deliver hands a resident's collected Coins to the treasury chest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

public sealed class GoldRock : MonoBehaviour, IDestructible, Hoverable {
    internal const string PrefabName = "Dynasties_GoldRock";
    /// <summary>
    /// Inactive parent for the cloned template, so the clone stays inactive in the hierarchy while
    /// it serves as a prefab.
    /// </summary>
    private static GameObject _holder;
    private static ConfigEntry<int> _cost;
    private static ConfigEntry<float> _seconds;
    private static DynastyPlugin Plugin => DynastyPlugin.Instance;
    /// <summary>
    /// Time.time of the last accepted hit on this instance, with -1 meaning no hit yet; it is kept
    /// in memory only, not in the ZDO.
    /// </summary>
    private float _lastHit = -1f;
    private ZDO Data => GetComponent<ZNetView>()?.GetZDO();
    /// <summary>
    /// Floored at 30, and 180 before the config entry is bound; a configured 10 gives 30.
    /// </summary>
    internal static float Seconds => Mathf.Max(30f, _seconds?.Value ?? 180f);

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class Registration {
        private static void Postfix(ZNetScene __instance) {
            _cost = Plugin.Config.Bind("Economy", "GoldRockStoneCost", 1000, "Stone required to build one infinite golden boulder.");
            _seconds = Plugin.Config.Bind("Economy", "GoldRockSecondsPerCoin", 180f, "Active mining seconds per vanilla Coin. Idle/offline time yields nothing; minimum 30.");
            GameObject source = __instance.GetPrefab("rock4") ?? __instance.GetPrefab("rock4_copper");
            if (!source) {
                Debug.LogError("Dynasties: native boulder model unavailable.");
                return;
            }
            // A holder from an earlier scene Awake is destroyed first, so templates do not pile
            // up.
            if (_holder) UnityEngine.Object.Destroy(_holder);
            _holder = new GameObject("DynastiesGoldRockTemplate");
            _holder.SetActive(false);
            GameObject b = UnityEngine.Object.Instantiate(source, _holder.transform, false);
            b.name = PrefabName;
            // Strips the native mining and drop components from the clone; ToArray snapshots the
            // list before DestroyImmediate runs.
            foreach (MonoBehaviour c in b.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c is MineRock || c is MineRock5 || c is Destructible || c.GetType().Name == "DropOnDestroyed").ToArray())
                UnityEngine.Object.DestroyImmediate(c);
            // Each material is copied before tinting, so the native rock's shared materials keep
            // their colours.
            foreach (MeshRenderer r in b.GetComponentsInChildren<MeshRenderer>(true))
                r.sharedMaterials = r.sharedMaterials.Select(m => {
                    Material n = new Material(m);
                    if (n.HasProperty("_Color")) n.SetColor("_Color", new Color(1f, .72f, .12f));
                    if (n.HasProperty("_Metallic")) n.SetFloat("_Metallic", .75f);
                    return n;
                }).ToArray();
            Piece piece = b.GetComponent<Piece>() ?? b.AddComponent<Piece>();
            piece.m_name = "Golden Boulder";
            piece.m_description = "An infinite, slow coin vein. Needs sustained pickaxe labor; Residents choose funded Coins requests from the assignment board.";
            piece.m_enabled = !Plugin.Network.Networked;
            piece.m_groundOnly = true;
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_icon = __instance.GetPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
            // Stone cost has a floor of 100, so a configured 20 still costs 100.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = __instance.GetPrefab("Stone").GetComponent<ItemDrop>(), m_amount = Math.Max(100, _cost.Value), m_recover = true } };
            b.AddComponent<GoldRock>();
            b.SetActive(true);
            ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance))[PrefabName.GetStableHashCode()] = b;
            if (!__instance.m_prefabs.Contains(b)) __instance.m_prefabs.Add(b);
            PieceTable table = __instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Removing null entries and earlier copies first means repeated Awake calls leave
            // exactly one entry.
            table.m_pieces.RemoveAll(p => !p || p.name == PrefabName);
            table.m_pieces.Add(b);
            DynastiesBuildTab.Configure(table);
        }
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public string GetHoverName() => "Golden Boulder";
    public float GetHoverOffset() => 2f;
    public string GetHoverText() => $"Golden Boulder\nInfinite vein - active pickaxe labor only\n{Data?.GetFloat("gold.work", 0f) ?? 0f:0} / {Seconds:0} work seconds per Coin";

    internal Vector3 WorkPoint(Vector3 from) {
        // Uses the collider whose bounds lie closest to the caller; with no collider the rock's
        // origin is the target.
        Collider c = GetComponentsInChildren<Collider>().OrderBy(c => c.bounds.SqrDistance(from)).FirstOrDefault();
        return c ? FamilyMining.WorkPoint(c, from) : transform.position;
    }

    /// <summary>
    /// Returns null and sets a status when the treasury chest is unset or not a household chest, or
    /// the actor has no pickaxe. Otherwise returns the nearest rock built by the local player,
    /// within Plugin.WorkRange of the actor's home and in accessible ward area, or null.
    /// </summary>
    internal static GoldRock Find(FamilyActor actor) {
        if (!WageTreasury.Chest || !FamilyHome.IsHouseholdChest(WageTreasury.Chest, true)) {
            actor.WorkStatus = "Designate an accessible treasury before mining gold";
            return null;
        }
        if (FamilyMining.Pickaxe(actor) == null) {
            actor.WorkStatus = "Gold mining needs an equipped, working pickaxe";
            return null;
        }
        return SceneIndex.Get<GoldRock>().Where(r => r && r.GetComponent<Piece>().GetCreator() == Player.m_localPlayer.GetPlayerID() && Vector3.Distance(r.transform.position, Settlement.HomeFor(actor.Person)) <= Plugin.WorkRange && PrivateArea.CheckAccess(r.transform.position)).OrderBy(r => Vector3.Distance(r.transform.position, actor.transform.position)).FirstOrDefault();
    }

    internal static bool Mine(FamilyActor actor, GoldRock rock) {
        // Any failed gate returns false without a swing.
        if (Plugin.Network.Networked || !actor.LocalAuthority || actor.Person.Age < 18f || actor.EffectivePriority != "GoldMiner" || actor.Person.Order != "Home" || actor.Body.InAttack()) return false;
        ItemDrop.ItemData tool = FamilyMining.Pickaxe(actor);
        if (tool == null || (tool.m_shared.m_useDurability && tool.m_durability <= 0f)) return false;
        VillageRequest request = VillageRequestRuntime.Active(actor);
        if (request == null || request.Item != "Coins") { actor.WorkStatus = "Gold mining needs an accepted funded board assignment"; return false; }
        if (!actor.Pack) { actor.WorkStatus = "Gold mining needs a working personal pack"; return false; }
        if (request.CollectionNeeded(VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Coins")) <= 0) return false;
        Vector3 target = rock.WorkPoint(actor.transform.position);
        // 2.1 m is tighter than the 3 m range Damage enforces, so a swing that passes here is not
        // then rejected for distance.
        if (Vector3.Distance(target, actor.transform.position) > 2.1f) return false;
        ItemDrop.ItemData coin = FamilyGear.Build(new PackItem { Prefab = "Coins" });
        // Needs both slot room and spare carry weight for one Coin before swinging, since a full
        // pack blocks the payout.
        if (coin == null || !actor.Pack || NativePropertyTransfer.Room(actor.Pack.GetInventory(), coin) < 1 || actor.Load + coin.GetWeight() > actor.Capacity) { actor.WorkStatus = "Gold miner's pack is full"; return false; }
        actor.Body.EquipItem(tool, false);
        actor.Body.SetLookDir(target - actor.transform.position);
        Attack a = tool.m_shared.m_attack;
        // For chained attacks the first chain step is played, hence the "0" suffix when
        // m_attackChainLevels exceeds 1.
        actor.GetComponent<ZSyncAnimation>().SetTrigger(a.m_attackAnimation + (a.m_attackChainLevels > 1 ? "0" : ""));
        HitData hit = new() { m_point = target, m_damage = new() { m_pickaxe = 1f } };
        hit.SetAttacker(actor.Body);
        // The swing returns true even when Damage ignores or throttles the hit; durability drops
        // 0.2 per swing, floored at 0.
        rock.Damage(hit);
        if (tool.m_shared.m_useDurability) tool.m_durability = Mathf.Max(0f, tool.m_durability - .2f);
        FamilyGear.Capture(actor);
        actor.SavePack();
        return true;
    }

    public void Damage(HitData hit) {
        Character attacker = hit.GetAttacker();
        Piece piece = GetComponent<Piece>();
        ZNetView view = GetComponent<ZNetView>();
        // Ignored while networked, without an attacker or pickaxe damage, on rocks not placed by a
        // player, outside accessible ward area, or from beyond 3 m.
        if (Plugin.Network.Networked || !attacker || hit.m_damage.m_pickaxe <= 0f || !piece.IsPlacedByPlayer() || !PrivateArea.CheckAccess(transform.position) || Vector3.Distance(attacker.transform.position, WorkPoint(attacker.transform.position)) > 3f) return;
        FamilyActor actor = attacker.GetComponent<FamilyActor>();
        // Residents must pass the same gates as in Mine and hold an active Coins request; any
        // other attacker must be the local player.
        if (actor && (!actor.LocalAuthority || actor.EffectivePriority != "GoldMiner" || actor.Person.Age < 18f || actor.Person.Order != "Home")) return;
        if (actor && VillageRequestRuntime.Active(actor)?.Item != "Coins") return;
        if (!actor && attacker != Player.m_localPlayer) return;
        view.ClaimOwnership();
        if (!view.IsOwner() || Data == null) return;
        // The first hit counts as one second. Hits under 0.5 s apart are discarded without moving
        // _lastHit, and MiningCredit caps each gap at 3 s: at Seconds 180, swings every 2 s need
        // 90 hits, every 5 s need 60.
        float elapsed = _lastHit < 0f ? 1f : Time.time - _lastHit;
        if (elapsed < .5f) return;
        _lastHit = Time.time;
        float work = Data.GetFloat("gold.work", 0f) + (float)HireRules.MiningCredit(elapsed);
        // Below the threshold only progress is saved; reaching it mints one Coin and keeps the
        // remainder, so 181 becomes 1.
        if (work < Seconds) { Data.Set("gold.work", work); return; }
        ItemDrop.ItemData coin = FamilyGear.Build(new PackItem { Prefab = "Coins" });
        if (coin == null) return;
        if (actor) {
            if (!actor.Pack || NativePropertyTransfer.Room(actor.Pack.GetInventory(), coin) < 1) return;
            VillageRequest request = VillageRequestRuntime.Active(actor);
            // The insert, progress deduction and saves run inside BoardTransferRecovery.Execute; a
            // full pack throws there, and work is deducted only after the Coin is inserted.
            BoardTransferRecovery.Execute(actor, request, this, () => { if (NativePropertyTransfer.Insert(actor.Pack.GetInventory(), coin) != 1) throw new InvalidOperationException("Gold miner pack is full."); Data.Set("gold.work", Mathf.Max(0f, work - Seconds)); actor.SavePack(); Plugin.Persist(); return 1; });
            return;
        }
        // A refused or vanished spawn is left uncommitted so progress cannot be lost.
        if (!ItemDrop.DropItem(coin, 1, hit.m_point + Vector3.up * .5f, Quaternion.identity)) return;
        Data.Set("gold.work", Mathf.Max(0f, work - Seconds));
        Plugin.Persist();
    }

    /// <summary>
    /// Passes the Coins request to VillageRequestRuntime.Deliver only when the chest is the
    /// treasury, a household chest, within 3 m, and the chest the request names.
    /// </summary>
    internal static void Deliver(FamilyActor actor, Container chest) {
        if (chest != WageTreasury.Chest || !FamilyHome.IsHouseholdChest(chest, true) || Vector3.Distance(actor.transform.position, chest.transform.position) > 3f) return;
        VillageRequest request = VillageRequestRuntime.Active(actor);
        if (request == null || request.Item != "Coins" || VillageRequestRuntime.Chest(request) != chest) { actor.WorkStatus = "Gold delivery needs its accepted funded board assignment"; return; }
        VillageRequestRuntime.Deliver(actor, request, chest);
    }
}
