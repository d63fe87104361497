/*
 * Moves loose ground items into a family actor's personal inventory and saves and restores the
 * state of such drops. An emptied drop is kept in the world with a zero stack, hidden and not
 * pickable; one Harmony patch hides it again when it reloads and another refuses pickup while its
 * stack is zero. Capture and Restore serialize a drop's item with its auto-pickup and auto-destroy
 * flags, and Cleanup destroys emptied drops the local peer owns whose stored empty sequence is
 * positive and at or below a given floor.
 */
namespace ZalvaTor;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
internal static class HousingGroundTransfers
{
  /// <summary>
  /// ZDO key for an emptied drop's sequence number; the awake patch and Cleanup act only when it is
  /// above zero, and Restore resets it to zero when the drop gets goods back.
  /// </summary>
  internal const string EmptySequence = "dynasties.housing.empty";
  private sealed class Source
  {
    public PackItem Item = new();
    public bool AutoPickup;
    public bool AutoDestroy;
  }

  [HarmonyPatch(typeof(ItemDrop), "Awake")]
  private static class RestoreEmpty
  {
    private static void Postfix(ItemDrop __instance)
    {
    // The hidden state lives only on renderers, colliders and flags, so a reloaded drop with a
    // positive empty sequence and zero stack must be hidden again.
    if (__instance.GetComponent<ZNetView>() is ZNetView z && z.IsValid() && z.GetZDO().GetLong(EmptySequence) > 0 && __instance.m_itemData.m_stack == 0)
      HousingGroundTransfers.Visible(__instance, false);
    }
  }

  [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.CanPickup))]
  private static class BlockEmptyPickup
  {
    private static bool Prefix(ItemDrop __instance, ref bool __result)
    {
    // Any zero-stack drop reports that it cannot be picked up and the original CanPickup is
    // skipped; nonempty drops use the original.
    if (__instance.m_itemData.m_stack > 0) return true;
    __result = false;
    return false;
    }
  }

  internal static string Capture(ItemDrop drop)
  {
    ItemDrop.ItemData item = drop.m_itemData.Clone();
    // The clone's grid position is zeroed so the saved cargo does not keep a slot from elsewhere.
    item.m_gridPos = new Vector2i(0, 0);
    return JsonConvert.SerializeObject(new Source { Item = FamilyGear.SaveCargo(item), AutoPickup = drop.m_autoPickup, AutoDestroy = drop.m_autoDestroy });
  }

  internal static void Restore(ItemDrop drop, string json)
  {
    Source source = JsonConvert.DeserializeObject<Source>(json) ?? throw new InvalidOperationException("Missing ground source snapshot");
    // Stacks outside 0..10000 are rejected; zero is allowed and yields an empty, hidden drop.
    if (source.Item.Stack < 0 || source.Item.Stack > 10000) throw new InvalidOperationException("Invalid ground stack");
    ItemDrop.ItemData item = FamilyGear.Build(source.Item) ?? throw new InvalidOperationException("Ground item prefab is missing");
    item.m_stack = source.Item.Stack;
    drop.m_itemData = item; drop.m_autoPickup = source.AutoPickup; drop.m_autoDestroy = source.AutoDestroy;
    ZNetView z = drop.GetComponent<ZNetView>(); ItemDrop.SaveToZDO(item, z.GetZDO());
    // A drop that regains goods has its empty sequence cleared so Cleanup no longer destroys it.
    if (item.m_stack > 0) z.GetZDO().Set(EmptySequence, 0L);
    Visible(drop, item.m_stack > 0);
  }

  internal static void Visible(ItemDrop drop, bool visible)
  {
    foreach (Renderer renderer in drop.GetComponentsInChildren<Renderer>()) renderer.enabled = visible;
    foreach (Collider collider in drop.GetComponentsInChildren<Collider>()) collider.enabled = visible;
    if (!visible)
    {
      // A hidden drop is kept from despawning or being auto-collected, and its private
      // auto-stacked flag is set so it counts as already stacked.
      drop.m_autoDestroy = false;
      drop.m_autoPickup = false;
      AccessTools.Field(typeof(ItemDrop), "m_haveAutoStacked").SetValue(drop, true);
    }
  }

  internal static bool Gather(FamilyActor actor, ItemDrop drop)
  {
    // Gathering needs a drop allowed for this actor's site, with auto-pickup on, pickable, not in
    // tar and not a piece, within 2.1 units, and of the prefab the actor currently wants.
    if (!AutonomousHousing.SourceAllowed(actor, drop) || !drop.m_autoPickup || !drop.CanPickup(false) || drop.InTar() || drop.IsPiece() || Vector3.Distance(actor.transform.position, drop.transform.position) > 2.1f || FamilyGear.PrefabName(drop.m_itemData) != AutonomousHousing.Wanted(actor)) return false;
    // A line from 0.8 above the actor to 0.1 above the drop must not hit pieces, terrain or static
    // geometry other than the drop or the actor themselves.
    if (Physics.Linecast(actor.transform.position + Vector3.up * .8f, drop.transform.position + Vector3.up * .1f, out RaycastHit hit, LayerMask.GetMask("piece", "terrain", "Default", "static_solid"), QueryTriggerInteraction.Ignore) && !hit.transform.IsChildOf(drop.transform) && !hit.transform.IsChildOf(actor.transform)) return false;
    Settlement.Fixture(drop);
    // Inside the recovery transaction the actor takes the count Room returns for a limit of 10,
    // inserts a clone of that size, and subtracts only what was actually inserted: with 7 on the
    // ground and 4 inserted, 3 remain. The drop's ZDO is saved, it is hidden at zero, and Gather
    // is true only when something moved.
    return BoardTransferRecovery.Execute(actor, null, drop, () =>
    { int count = AutonomousHousing.Room(actor, drop.m_itemData, 10); if (count < 1) return 0; ItemDrop.ItemData moved = drop.m_itemData.Clone(); moved.m_stack = count; int inserted = NativePropertyTransfer.Insert(actor.PersonalInventory, moved); drop.m_itemData.m_stack -= inserted; ItemDrop.SaveToZDO(drop.m_itemData, drop.GetComponent<ZNetView>().GetZDO()); if (drop.m_itemData.m_stack == 0) Visible(drop, false); actor.SavePersonal(); actor.Plugin.Persist(); return inserted; }, false) > 0;
  }

  internal static void Cleanup(long floor)
  {
    // Candidates are copied to an array before any are destroyed.
    foreach (ItemDrop drop in SceneIndex.Get<ItemDrop>().Where(d => d && d.m_itemData.m_stack == 0).ToArray())
      if (drop.GetComponent<ZNetView>() is ZNetView z && z.IsValid() && z.IsOwner() && z.GetZDO().GetLong(EmptySequence) is long v && v > 0 && v <= floor) ZNetScene.instance.Destroy(drop.gameObject);
  }
}
