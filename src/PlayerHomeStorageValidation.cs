/*
 * Runs an in-game scenario, only when RemovedContentMigration.IsolatedTest is set, that checks
 * home-storage protection end to end and appends PASS or FAIL lines to a report in the game root.
 * It freezes the player and the family actors and moves the player beside one fixed home. It then
 * toggles that home's bed owner and spawns extra chests, a roof and a bed, calling
 * PlayerHomeStorage.Invalidate before each FamilyHome.IsHouseholdChest check so that the next
 * Refresh rescans. The first failed Check throws and ends the coroutine. On success it restores
 * the bed owner, compares the chest's inventory bytes, persists the plugin and quits the
 * application.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ZalvaTor
{
    internal static class PlayerHomeStorageValidation
    {
        static string Report { get { return Path.Combine(Paths.GameRootPath,
            "player-home-storage-validation.txt"); } }

        /// <summary>
        /// The result is written before the throw, so the report names the assertion that stopped
        /// the run.
        /// </summary>
        static void Check(bool ok, string message)
        {
            File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n");
            if (!ok) throw new InvalidOperationException(message);
        }

        internal static IEnumerator Run()
        {
            if (!RemovedContentMigration.IsolatedTest)
            {
                yield break;
            }
            DynastyPlugin plugin = DynastyPlugin.Instance;
            Player player = Player.m_localPlayer;
            // God and ghost mode keep the player from being harmed or noticed while the checks
            // run.
            player.SetGodMode(true);
            player.SetGhostMode(true);
            // Keep auto-pickup out of the private-storage assertions.
            player.m_autoPickupRange = 0f;
            foreach (Person resident in plugin.Family.Residents)
            {
                resident.Order = "Stay";
            }
            // Disabling the actors and making their bodies kinematic keeps them from moving or
            // acting during the waits below.
            foreach (FamilyActor actor in plugin.Actors.Values)
            {
                actor.enabled = false;
                actor.Brain.enabled = false;
                actor.Body.enabled = false;
                actor.GetComponent<Rigidbody>().isKinematic = true;
            }
            // First throws if no home has this id.
            HouseholdSite home = plugin.Family.Homes.First(h =>
                h.Id == "f0810ece316f4059bad88dcba4dc70b1");
            player.transform.position = Settlement.Position(home)
                + Vector3.back * 8f;
            // The rigidbody position is set as well, so physics keeps the teleported position.
            player.GetComponent<Rigidbody>().position = player.transform.position;
            // Waits 25 seconds at the new spot, then clears SceneIndex before the plot and its
            // pieces are looked up.
            yield return new WaitForSeconds(25f);
            SceneIndex.Clear();

            CottagePlot plot = SceneIndex.Get<CottagePlot>().First(
                p => p && p.Id == home.Id);
            Bed bed = plot.Built().Select(p => p.GetComponent<Bed>())
                .First(b => b);
            Container chest = plot.Built().Select(p => p.GetComponent<Container>())
                .First(c => c);
            ZDO data = bed.GetComponent<ZNetView>().GetZDO();
            // Ownership is claimed so this client can write the bed's ZDO. The previous owner id
            // is saved for the restore at the end.
            bed.GetComponent<ZNetView>().ClaimOwnership();
            long owner = data.GetLong(ZDOVars.s_owner, 0L);
            // Snapshots the chest's item bytes as Base64, with a null array read as empty, for the
            // comparison at the end.
            string stock = Convert.ToBase64String(chest.GetComponent<ZNetView>()
                .GetZDO().GetByteArray(ZDOVars.s_items) ?? Array.Empty<byte>());

            // Native beds start unclaimed. Clear setup-time walk-in authority
            // before testing the rule; a player claim is what grants it.
            data.Set(ZDOVars.s_owner, 0L);
            PlayerHomeStorage.Invalidate();
            Check(FamilyHome.IsHouseholdChest(chest, false),
                "Unclaimed native roofed house storage is available");
            data.Set(ZDOVars.s_owner, player.GetPlayerID());
            PlayerHomeStorage.Invalidate();
            Check(!FamilyHome.IsHouseholdChest(chest, false),
                "Claiming the native bed protects the house chest without menus or markers");
            // Uses the ZDO overload, which reads only the saved flags without calling Refresh.
            Check(PlayerHomeStorage.Private(chest.GetComponent<ZNetView>().GetZDO()),
                "Saved protection rejects remembered unloaded supply access");
            Check(chest.GetHoverText().Contains("Private home storage"),
                "Container hover explains protection in the game world");

            // A second chest one unit above the house chest must be protected under the same roof.
            // Setting its creator lets it pass Refresh's player-placed filter.
            GameObject outside = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("piece_chest_wood"),
                chest.transform.position + Vector3.up,
                Quaternion.identity);
            outside.GetComponent<Piece>().SetCreator(player.GetPlayerID(),
                default(Splatform.PlatformUserID));
            SceneIndex.Clear();
            PlayerHomeStorage.Invalidate();
            Check(!FamilyHome.IsHouseholdChest(outside.GetComponent<Container>(), false),
                "Storage above the ground floor beneath the same roof is protected");
            ZNetScene.instance.Destroy(outside);

            // Deliberate sharing works: public chests may be the treasury or
            // the native home board, while personal chests do not.
            Check(FamilyHome.IsHouseholdChest(chest, true),
                "An explicitly selected public chest remains usable for treasury and board purposes");
            // Privacy is switched to Private only for this check and then put back.
            Container.PrivacySetting original = chest.m_privacy;
            chest.m_privacy = Container.PrivacySetting.Private;
            Check(!FamilyHome.IsHouseholdChest(chest, true),
                "Personal chests stay private even for explicit NPC use");
            chest.m_privacy = original;

            // A roofed chest near a home's numeric radius plus a claimed bed
            // outside the real roof outline must not be seized or protected.
            GameObject isolated = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("piece_chest_wood"),
                AutonomousHousing.Ground(plot.Center + Vector3.back * 12f),
                Quaternion.identity);
            isolated.GetComponent<Piece>().SetCreator(player.GetPlayerID(),
                default(Splatform.PlatformUserID));
            Container shared = isolated.GetComponent<Container>();
            // Each spawned object gets two seconds to register before the index is cleared and the
            // rules are invalidated.
            yield return new WaitForSeconds(2f);
            SceneIndex.Clear();
            PlayerHomeStorage.Invalidate();
            Check(FamilyHome.IsHouseholdChest(shared, false),
                "A nearby outdoor communal chest is not claimed by a house radius");
            // A roof 2.5 units above the outdoor chest, plus a bed 3 units to its side with its
            // owner written directly, must still not make that chest private.
            GameObject canopy = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("wood_roof"),
                shared.transform.position + Vector3.up * 2.5f,
                Quaternion.identity);
            canopy.GetComponent<Piece>().SetCreator(player.GetPlayerID(),
                default(Splatform.PlatformUserID));
            GameObject outsideBed = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("bed"),
                shared.transform.position + Vector3.right * 3f,
                Quaternion.identity);
            outsideBed.GetComponent<Piece>().SetCreator(player.GetPlayerID(),
                default(Splatform.PlatformUserID));
            outsideBed.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_owner,
                player.GetPlayerID());
            yield return new WaitForSeconds(2f);
            SceneIndex.Clear();
            PlayerHomeStorage.Invalidate();
            Check(FamilyHome.IsHouseholdChest(shared, false),
                "A detached roof and exposed claimed bed do not extend the player's home");
            ZNetScene.instance.Destroy(outsideBed);
            ZNetScene.instance.Destroy(canopy);

            // Unclaiming the bed releases the chest; the original owner is
            // then restored.
            data.Set(ZDOVars.s_owner, 0L);
            PlayerHomeStorage.Invalidate();
            Check(FamilyHome.IsHouseholdChest(chest, false),
                "Unclaiming the bed releases ordinary storage");
            data.Set(ZDOVars.s_owner, owner);
            PlayerHomeStorage.Invalidate();
            // Refresh is forced after the original owner is restored, so the byte comparison
            // covers a scan that rewrites the flags.
            PlayerHomeStorage.Refresh();
            string after = Convert.ToBase64String(chest.GetComponent<ZNetView>()
                .GetZDO().GetByteArray(ZDOVars.s_items) ?? Array.Empty<byte>());
            // The flags live under their own ZDO keys, so the items array must come back
            // byte-for-byte identical.
            Check(stock == after, "Home detection preserves native inventory bytes");
            ZNetScene.instance.Destroy(isolated);

            plugin.Persist();
            File.AppendAllText(Report,
                "PLAYER_HOME_STORAGE_NATIVE_PASSED\n");
            Application.Quit();
        }
    }
}
