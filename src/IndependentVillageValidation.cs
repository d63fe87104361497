/*
 * Runs an in-game validation scenario as a coroutine that checks whether a departed settler builds
 * an independent home from finite dropped Wood and Stone, appending PASS/FAIL lines to a report
 * file in the game root. It spans two launches, keyed by the player's "independent.home.stage"
 * custom data. With no stage, it drops the materials, records their identifiers and marks the run
 * "running". When the home appears, it marks "built", persists and quits. The next launch sees
 * "built" and rechecks the reloaded home, ownership and cargo.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor
{
    internal static class IndependentVillageValidation
    {
        /// <summary>
        /// The report is only ever appended to, so lines from earlier launches stay in the file.
        /// </summary>
        private static string Report => Path.Combine(Paths.GameRootPath, "independent-village-validation.txt");
        /// <summary>
        /// The line is written before throwing so the failure reaches the report; the exception
        /// ends the coroutine and skips any later Application.Quit.
        /// </summary>
        private static void Check(bool ok, string message) { File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n"); if (!ok) throw new InvalidOperationException(message); }

        /// <summary>
        /// Requires a loaded local player whose custom data names exactly one person, and that
        /// person exactly one village; Single throws on zero or duplicates.
        /// </summary>
        internal static IEnumerator Run()
        {
            if (!RemovedContentMigration.IsolatedTest) yield break;
            var plugin = DynastyPlugin.Instance; var family = plugin.Family; var player = Player.m_localPlayer;
            // An auto-pickup range of zero stops the player from collecting the dropped fixture
            // stacks that are counted later.
            player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0f;
            Check(player.m_customData.TryGetValue("social.polish.worker", out var residentId), "Continue the actual previously departed native settler");
            var person = family.People.Single(p => p.Id == residentId);
            var village = family.IndependentVillages.Single(v => v.Id == person.IndependentVillage);
            foreach (var old in family.Residents.Where(p => p.Id != person.Id)) old.Order = "Stay";
            // The centre is the settler's current home when one exists; otherwise it falls back to
            // the village's stored coordinates.
            var current = family.HomeOf(person); var center = current != null ? Settlement.Position(current) : new Vector3(village.X, village.Y, village.Z);
            // The player lands 3 units back from the midpoint between the centre and the settler's
            // saved position; the Rigidbody is moved too, so both positions agree.
            player.transform.position = AutonomousHousing.Ground((center + new Vector3(person.X, person.Y, person.Z)) * 0.5f + Vector3.back * 3f);
            player.GetComponent<Rigidbody>().position = player.transform.position;

            // This validator isolates the independent-house procedure. Turn off
            // other still-running native actors for its observation window so a
            // distant pursuit cannot entangle the projection or construction.
            yield return new WaitForSeconds(20);
            plugin.RefreshActors(); SceneIndex.Clear();
            Check(plugin.Actors.TryGetValue(person.Id, out var actor) && actor, "Departed settler resolves as a native actor at its saved location");
            // Every other actor is disabled, made kinematic and deactivated, leaving the builder
            // as the only active actor.
            foreach (var other in plugin.Actors.Values.Where(a => a != actor)) { other.enabled = false; other.Brain.enabled = false; other.Body.enabled = false; other.GetComponent<Rigidbody>().isKinematic = true; other.gameObject.SetActive(false); }
            // home0 stays null when the key is absent, and any stage other than "built" continues
            // to the construction run below.
            if (player.m_customData.TryGetValue("independent.home.stage", out var home0) && home0 == "built")
            {
                var home1 = family.HomeOf(person);
                Check(home1 != null && home1.IndependentVillage == village.Id && home1.Starter && home1.Beds.Count == 1, "Completed independent home and ownership survive a fresh process");
                Check(Settlement.Status(home1) == "" && home1.Beds.All(b => { var rb = Settlement.ResolveBed(b); return !(rb is null) && FamilyHome.CanSleep(rb); }), "Reloaded independent home has a real warm sheltered bed and native storage");
                Check(person.HomeProject == "" && person.HomeSite == null && person.IndependentVillage == village.Id, "Completed project releases reservations without returning player ownership");
                Check(actor.PersonalCoins == 7 && VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Stone") == 4, "Pre-departure Coins and protected Stone survive construction and reload");
                Check(BoardTransferRecovery.Recover(), "Independent house recovery is idempotent after restart");
                File.AppendAllText(Report, "INDEPENDENT_HOME_RESTART_PASSED\n"); Application.Quit(); yield break;
            }
            // Materials are dropped only on a first run; a leftover "running" stage skips this, so
            // the total supplied never grows past 250 Wood and 60 Stone.
            if (home0 == null)
            {
                File.AppendAllText(Report, "NEW_RUN " + System.DateTime.UtcNow.ToString("o") + " supplied finite loose Wood=250 Stone=60, 4x building clock; no recurring resource grants\n");
                var keys = new List<string>();
                void Drop(string prefab, int total)
                {
                    // Splits the total into stacks capped by the item's max stack size (with a cap
                    // of 50, 250 Wood gives five drops). Each stack is tagged with the village id
                    // and placed 0.65 units further along -x per stack already dropped.
                    while (total > 0) { var item = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = 1 }); int n = Math.Min(total, item.m_shared.m_maxStackSize); item.m_stack = n; item.m_customData["independent.fixture"] = village.Id; var p = AutonomousHousing.Ground(center + new Vector3(-8 - keys.Count * .65f, 0, -6)) + Vector3.up * .4f; ItemDrop dropped = ItemDrop.DropItem(item, n, p, Quaternion.identity); keys.Add(BackgroundTimber.Identify(dropped.GetComponent<ZNetView>().GetZDO())); total -= n; }
                }
                Drop("Wood", 250); Drop("Stone", 60);
                // The '|' separator is the one split on when remaining sources are counted after
                // construction.
                player.m_customData["independent.home.sources"] = string.Join("|", keys); player.m_customData["independent.home.stage"] = "running";
                // Saved here so a restarted process finds the stage and the source keys.
                actor.SavePack(); actor.SavePersonal(); plugin.Persist(null); NativeTransactionAcknowledgements.SaveBaseline();
            }
            File.AppendAllText(Report, "SETUP unrelated native fixture actors deactivated; original family/property records remain; this isolates construction, not population performance.\n");
            Check(person.Alive, "Original departed settler remains alive before independent construction");
            actor.enabled = true; actor.Brain.enabled = true; actor.Body.enabled = true; actor.GetComponent<Rigidbody>().isKinematic = false;
            // Pushing LastMealDay 100 days past the current world day and clearing recovery keeps
            // the settler on the Home order with work enabled.
            person.Order = "Home"; person.Works = true; person.LastMealDay = plugin.WorldDays + 100; person.RecoverySeconds = 0;
            // Time is pinned at 0.5 of the day, and the private static night flag is cleared
            // through reflection.
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .5f; AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            foreach (var creature in Character.GetAllCharacters().Where(c => c && c.GetBaseAI() is MonsterAI && Vector3.Distance(c.transform.position,center)<120)) creature.GetBaseAI().enabled = false;
            // The deadline uses real time, so the 4x time scale does not shorten the 900-second
            // limit.
            float deadline = Time.realtimeSinceStartup + 900f; Game.FadeTimeScale(4f, 0f); Vector3 start = actor.transform.position;
            // Polls until the settler has a home or the deadline passes; a timeout falls through
            // to the null-home check below. The player is pulled within 10 units whenever the
            // builder drifts past 55, and each pass logs position, project, built parts and the
            // private inventory.
            while (family.HomeOf(person) == null && Time.realtimeSinceStartup < deadline) { yield return new WaitForSeconds(12); actor = NativeFixture.Require(actor, "independent builder remains loaded"); if (Vector3.Distance(player.transform.position, actor.transform.position) > 55f) { player.transform.position = AutonomousHousing.Ground(actor.transform.position + Vector3.back * 10f); player.GetComponent<Rigidbody>().position = player.transform.position; } var plot = CottageProcurement.For(actor); File.AppendAllText(Report, "SAMPLE pos=" + actor.transform.position + " origin=" + Settlement.HomeFor(person) + " site=" + (person.HomeSite?.Id ?? "none") + " project=" + person.HomeProject + " parts=" + (plot ? plot.Built().Length + "/" + plot.Parts.Length : "none") + " activity=" + actor.Activity + " chore=" + actor.Chore + " status=" + actor.WorkStatus + " issue=" + (plot ? plot.Problem : "") + " private=" + string.Join(",", actor.PersonalInventory.GetAllItems().Select(i => FamilyGear.PrefabName(i) + ":" + i.m_stack)) + "\n"); Check(person.Alive, "Independent builder survives the controlled construction phase"); }
            Game.FadeTimeScale(1f, 0f);
            var home = family.HomeOf(person); Check(home != null, "Departed settler completes and occupies a new independent native home");
            Check(home.IndependentVillage == village.Id && home.Starter && home.Beds.Count == 1 && Settlement.Status(home) == "", "Independent starter ownership and usable native fixtures are registered");
            Check(home.Beds.All(b => { var rb = Settlement.ResolveBed(b); return !(rb is null) && FamilyHome.CanSleep(rb); }), "New independent bed passes native shelter and warmth checks");
            // These are the same Coin and Stone expectations the restart path checks after reload.
            Check(actor.PersonalCoins == 7 && VillageRequestRuntime.Count(actor.Pack.GetInventory(), "Stone") == 4, "Native home building preserves the original private Coins and tagged prior cargo");
            Check(Vector3.Distance(start, actor.transform.position) > 5f, "Independent construction uses actual walking");
            Check(person.HomeProject == "" && person.HomeSite == null, "Successful independent move-in releases project reservations");
            var keysNow = player.m_customData["independent.home.sources"].Split('|'); int wood = 0, stone = 0;
            // Keys whose object no longer resolves count as zero, so fully consumed stacks reduce
            // the totals; surviving stacks read their current size from the saved object.
            foreach (string key in keysNow) { ZDO z = BackgroundTimber.Resolve(key); if (z == null) continue; GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab()); if (!prefab) continue; ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); ItemDrop.LoadFromZDO(item, z, -1); if (prefab.name == "Wood") wood += item.m_stack; if (prefab.name == "Stone") stone += item.m_stack; }
            // Both totals must end strictly below the amounts dropped, so each material must have
            // been drawn from.
            Check(wood < 250 && stone < 60, "Independent building consumes the finite native fixture sources");
            File.AppendAllText(Report, "FINITE_SOURCE_REMAINDER Wood=" + wood + " Stone=" + stone + "\n");
            // The "built" stage is saved before quitting, so the next launch takes the restart
            // branch above.
            player.m_customData["independent.home.stage"] = "built"; actor.SavePack(); actor.SavePersonal(); FamilyGear.Capture(actor); family.Validate(); plugin.Persist(null); NativeTransactionAcknowledgements.SaveBaseline();
            yield return new WaitForSeconds(5); File.AppendAllText(Report, "INDEPENDENT_HOME_NATIVE_PASSED\n"); Application.Quit();
        }
    }
}
