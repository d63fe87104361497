/*
 * Runs a hosted-mode integration test as a Unity coroutine inside one game process. It turns on
 * the hosted config switch, makes the local game a server and reattaches the plugin to the local
 * player. It then checks identity, ZDO ownership, follower commands, the stored village record, an
 * NPC that belongs to another village, and reloads from stale, corrupt and other-world character
 * copies. Each step writes a PASS or FAIL line to a report in the game root, and the first failure
 * throws. A finally block restores server mode, the config value and the saved family, and only a
 * run that gets past it quits the game.
 */
using System.Collections;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ZalvaTor {
  // Native two-client connection is still operator-driven; this test owns the hosting lifecycle
  // locally in one real Valheim process so CI can exercise hosting without pressing start/connect.
  internal static class HostedVillageSmoke {
    internal static IEnumerator Run() {
      var report = Path.Combine(Paths.GameRootPath, "dynasties-hosted-test.txt");
      // WriteAllText replaces any earlier report, so each run's lines start from this header.
      File.WriteAllText(report, "Hosted village native self-host integration (not a two-computer connection test).\n");
      // The failing message is written to the report before the throw, so the report shows which
      // step stopped the run.
      void Check(bool passed, string message) {
        File.AppendAllText(report, (passed ? "PASS " : "FAIL ") + message + "\n");
        if (!passed) throw new System.Exception(message);
      }
      var plugin = DynastyPlugin.Instance;
      var player = Player.m_localPlayer;
      var net = plugin.Network;
      var enabled = plugin.Config["Multiplayer", "EnableHostedAlpha"];
      // The config value and family data are captured before the try block so the finally block
      // can put both back.
      var original = enabled.BoxedValue;
      var originalFamilyData = FamilyJson.Write(plugin.Family, false);
      // Declared outside the try block so the finally block can remove a foreign NPC that is still
      // spawned when a check throws.
      GameObject foreign = null;
      try {
        enabled.BoxedValue = true;
        var world = ZNet.instance.GetWorld();
        ZNet.SetServer(true, true, false, "Dynasties hosted smoke", "", world);
        plugin.Attach(player);
        // Polls up to 100 times at 0.1 s, about ten seconds, and stops early once the network is
        // ready and a family is loaded.
        for (var i = 0; i < 100 && (!net.Ready || plugin.Family == null); i++) yield return new WaitForSeconds(.1f);
        Check(net.Ready && plugin.Family != null && net.PlayerKey != "" && net.VillageId != "", "Host authenticates, imports dynasty once and receives a durable village identity. Error=" + plugin.LoadError);
        yield return new WaitForSeconds(2f);
        var actor = System.Linq.Enumerable.First(plugin.Actors.Values, a => a.CanFight);
        var zdo = actor.GetComponent<ZNetView>().GetZDO();
        Check(actor.LocalAuthority && zdo.GetString("dynasties.village.owner", "") == net.PlayerKey && zdo.GetString("dynasties.village.id", "") == net.VillageId, "Native local NPC carries village and authenticated controller identity.");
        // Tries to hand the ZDO to a made-up peer id; the next check expects the owner to read
        // back as the local UID straight afterwards.
        zdo.SetOwner(ZNet.GetUID() + 9123);
        Check(zdo.GetOwner() == ZNet.GetUID(), "Native ZDO ownership cannot drift to a different NPC simulator.");
        actor.Person.Order = "Follow";
        // With a single follower already set to Follow, both commands are expected to report
        // exactly one affected follower.
        Check(plugin.CommandFollowers("Defend") == 1 && plugin.CommandFollowers("Follow") == 1, "F7/F9 command only locally controlled followers in hosted mode.");
        plugin.Persist();
        net.Flush();
        // Persisting and flushing, then waiting 0.4 s, lets the village record be read back from
        // the server store below.
        yield return new WaitForSeconds(.4f);
        // The store lives under the config path in ZalvaTor/server-villages and is keyed by the
        // current world's uid.
        var file = new VillageStore(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ZalvaTor", "server-villages"), world.m_uid);
        var record = file.Load().Get(net.VillageId);
        Check(record.Chieftain.Key == net.PlayerKey && System.Linq.Enumerable.Any(record.Family.Residents, p => p.Id == actor.Person.Id && p.Order == "Follow"), "Host snapshot durably stores the chieftain's latest follower order.");
        foreign = Object.Instantiate(ZNetScene.instance.GetPrefab("DynastiesResident"), player.transform.position + player.transform.forward * 2f, Quaternion.identity);
        var foreignView = foreign.GetComponent<ZNetView>();
        var foreignZdo = foreignView.GetZDO();
        // These fields mark the NPC as owned by another account and village, while its peer is
        // still this process's UID.
        foreignZdo.Set("dynasties.village.owner", "other-account:4");
        foreignZdo.Set("dynasties.village.id", System.Guid.NewGuid().ToString("N"));
        var foreignPerson = System.Guid.NewGuid().ToString("N");
        foreignZdo.Set("dynasties.village.person", foreignPerson);
        foreignZdo.Set("dynasties.village.peer", ZNet.GetUID());
        foreignZdo.Set("dynasties.village.presentation", "{\"Id\":\"" + foreignPerson + "\",\"Name\":\"Other village resident\",\"Age\":24,\"Model\":0}");
        // Gives the spawned actor time to bind its presentation from the ZDO before its state is
        // checked.
        yield return new WaitForSeconds(1.2f);
        var foreignActor = foreign.GetComponent<FamilyActor>();
        Check(!foreignActor.LocalAuthority && !foreignActor.Brain.enabled && foreignActor.Person.Name == "Other village resident", "Foreign native NPC binds presentation without running a second AI.");
        Check(!foreignActor.Pack.Interact(player, false, false) && !plugin.ConversationOpen && !InventoryGui.IsVisible(), "Another village's NPC inventory and command interaction are blocked.");
        var injected = false;
        // Only InvalidOperationException counts as a pass; any other exception escapes and fails
        // the run.
        try { plugin.Select(foreignActor.Person); } catch (System.InvalidOperationException) { injected = true; }
        Check(injected, "Selection cannot inject another village's NPC into local follower commands.");
        foreignZdo.Set("dynasties.village.peer", 0L);
        ZNetScene.instance.Destroy(foreign);
        // Cleared so the finally block does not try to destroy the same object again.
        foreign = null;
        var restoredVillage = net.VillageId;
        var restoredName = plugin.Family.Active.Name;
        // A plausible renamed/saved local copy must not outrank the accepted host and overwrite it.
        var staleCopy = FamilyJson.Read(player.m_customData["dimensional.valheim.dynasties.family.v1"]);
        staleCopy.Active.Name = "Stale local name";
        player.m_customData["dimensional.valheim.dynasties.family.v1"] = FamilyJson.Write(staleCopy, false);
        plugin.Attach(player);
        yield return new WaitForSeconds(.5f);
        Check(net.Ready && net.VillageId == restoredVillage && plugin.Family.Active.Name == restoredName, "Reconnect loads the host record instead of overwriting it with a stale character save.");
        // A good copy of the host-synced family, kept so the last step can restore a matching
        // save.
        var customFamilyData = FamilyJson.Write(plugin.Family, false);
        player.m_customData["dimensional.valheim.dynasties.family.v1"] = "broken local family";
        plugin.Attach(player);
        yield return new WaitForSeconds(.5f);
        Check(net.Ready && plugin.Family != null && plugin.Family.Active.Name == restoredName, "A corrupted local copy can recover from the authenticated host record.");
        var differentWorld = FamilyJson.Read(customFamilyData);
        // Adding 17 to World makes this copy claim a different world while every other field stays
        // the same.
        differentWorld.World += 17;
        var differentWorldData = FamilyJson.Write(differentWorld, false);
        player.m_customData["dimensional.valheim.dynasties.family.v1"] = differentWorldData;
        plugin.Attach(player);
        yield return new WaitForSeconds(.5f);
        // Passing requires the network to stay not ready, the error to mention another world, and
        // the saved string to be left exactly as written.
        Check(!net.Ready && plugin.LoadError.Contains("another world") && player.m_customData["dimensional.valheim.dynasties.family.v1"] == differentWorldData, "A different-world dynasty is preserved and cannot be silently overwritten by joining this server.");
        player.m_customData["dimensional.valheim.dynasties.family.v1"] = customFamilyData;
        plugin.Attach(player);
        yield return new WaitForSeconds(.5f);
        Check(net.Ready && plugin.Family != null, "Restoring the matching character copy resumes hosted village synchronization.");
        File.AppendAllText(report, "HOSTED_NATIVE_PASSED\n");
      } finally {
        if (foreign) {
          foreign.GetComponent<ZNetView>().GetZDO().Set("dynasties.village.peer", 0L);
          ZNetScene.instance.Destroy(foreign);
        }
        ZNet.SetServer(true, false, false, "", "", ZNet.instance.GetWorld());
        enabled.BoxedValue = original;
        // Putting back the starting family string and reattaching means the character ends with
        // the data it had before the test.
        player.m_customData["dimensional.valheim.dynasties.family.v1"] = originalFamilyData;
        plugin.Attach(player);
        plugin.Persist();
      }
      // Reached only after a run that did not throw, leaving half a second before the game quits.
      yield return new WaitForSeconds(.5f);
      Application.Quit();
    }
  }
}
