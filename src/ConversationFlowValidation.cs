/*
 * Runs a scripted pass through the native conversation menu against a temporary person, only in
 * isolated test mode, and writes PASS or FAIL lines to a report file in the game root. It
 * snapshots the player's inventory, the spouse links, the family history and each bond's Proposed
 * flag, freezes existing actors and spawns a fixture actor. It then drives the menu by invoking
 * buttons found by their caption text, yielding one frame after each click so the menu can
 * rebuild. The first failed check throws and stops the sequence, while the finally block still
 * restores the snapshot and persists.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZalvaTor
{
    // Isolated native conversation exercise using a temporary fixture person.
    internal static class ConversationFlowValidation
    {
        private static string Report => System.IO.Path.Combine(Paths.GameRootPath, "conversation-flow-validation.txt");
        /// <summary>
        /// The line is appended before the throw, so a failing run's report ends with the message
        /// that stopped it.
        /// </summary>
        private static void Check(bool ok, string message) { System.IO.File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n"); if (!ok) throw new InvalidOperationException(message); }

        internal static IEnumerator Run()
        {
            // Outside isolated test mode the coroutine ends at once, with no side effects.
            if (!RemovedContentMigration.IsolatedTest) yield break;
            var plugin = DynastyPlugin.Instance; var family = plugin.Family; var player = Player.m_localPlayer;
            // WriteAllText replaces any earlier report, so each run starts a fresh file that later
            // checks append to.
            System.IO.File.WriteAllText(Report, "Native compact conversation flow; supplied temporary adult/child identity and two Raspberries\n");
            player.SetGodMode(true); player.SetGhostMode(true); player.m_autoPickupRange = 0; plugin.Panel = false; InventoryGui.instance.Hide();
            foreach (var existing in plugin.Actors.Values) { existing.enabled = false; existing.Brain.enabled = false; existing.Body.enabled = false; existing.GetComponent<Rigidbody>().isKinematic = true; }
            // The inventory is serialized to bytes here so that CleanUp can reload it, undoing the
            // Raspberries inserted and consumed below.
            var inventory = player.GetInventory(); var inventoryData = new ZPackage(); inventory.Save(inventoryData); var inventoryBytes = inventoryData.GetArray();
            // Both sides of the current marriage are captured, including the spouse's own link, so
            // CleanUp can restore each of them.
            var active = family.Active; string previousSpouse = active.Spouse; double previousMarried = active.MarriedDay; var recipient = family.People.FirstOrDefault(p => p.Id == previousSpouse); string recipientSpouse = recipient?.Spouse;
            // Bond objects are kept by reference and paired with their current Proposed value, so
            // only that flag is put back later.
            var history = family.History.ToArray(); var bonds = family.Bonds.Select(b => (b, b.Proposed)).ToArray();
            Vector3 spawn = player.transform.position + player.transform.forward * 2f;
            // Affection 40 is below the 60 the marriage option needs, and one +20 gift brings it
            // to exactly 60.
            var fixture = new Person { Name = "Conversation flow fixture", Age = 24, Affection = 40, Works = false, Order = "Home", X = spawn.x, Y = spawn.y, Z = spawn.z, LastMealDay = plugin.WorldDays + 10 };
            FamilyActor actor = null; var conversation = plugin.GetComponent<CompanionConversation>();
            try
            {
                // Clear existing spouse links for isolated player proposal tests.
                active.Spouse = ""; if (recipient != null) recipient.Spouse = ""; family.People.Add(fixture);
                // The actor is registered under fixture.Id so CleanUp can remove it again, and its
                // brain and physics are disabled so it stays where it spawned.
                actor = FamilyActor.Create(fixture, plugin); plugin.Actors.Add(fixture.Id, actor); actor.enabled = false; actor.Brain.enabled = false; actor.GetComponent<Rigidbody>().isKinematic = true;
                actor.Body.SetHealth(actor.Body.GetMaxHealth());
                AccessTools.Field(typeof(FamilyAI), "_fleeing").SetValue(actor.Brain, false);
                // Insert returns how many items went in, so a result of 2 means both Raspberries
                // fit.
                var withdrawn = NativePropertyTransfer.Insert(inventory, FamilyGear.Build(new PackItem { Prefab = "Raspberry", Stack = 2 })); Check(withdrawn == 2, "Fixture has room for two real native Raspberries");
                conversation.Open(actor); yield return null;
                // The private root field is read on every call, so each lookup sees whatever root
                // the menu currently holds.
                Func<GameObject> root = () => (GameObject)AccessTools.Field(typeof(CompanionConversation), "_root").GetValue(conversation);
                Func<string, Button> button = caption => root().GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentInChildren<TMPro.TMP_Text>().text == caption);
                Func<string, Button> prefix = start => root().GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentInChildren<TMPro.TMP_Text>().text.StartsWith(start));
                // Tries an exact caption match first, and otherwise clicks the paging button and
                // retries, for up to five attempts. For example, a choice on the third page is
                // found on attempt three. It throws if no paging button remains or the attempts
                // run out.
                Action<string> choose = caption => { for (int attempt = 0; attempt < 5; attempt++) { var direct = button(caption); if (direct) { direct.onClick.Invoke(); return; } var more = prefix("More choices ("); if (!more) break; more.onClick.Invoke(); } throw new InvalidOperationException("No reachable native choice: " + caption); };
                Check(root().GetComponentsInChildren<Button>().Length == 5, "Fresh native root retains exactly five choices");
                choose("Talk & trade"); yield return null;
                choose("Discuss marriage (60 affection)"); yield return null; Check(active.Spouse == "" && fixture.Spouse == "", "Discussing marriage does not marry automatically");
                // At 40 affection, asking to marry must leave the player unmarried and show the
                // refusal text.
                choose("Ask to marry"); yield return null; Check(active.Spouse == "" && root().GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text.Contains("Build affection to 60")), "Native confirmation enforces affection and explains refusal");
                choose("Back"); yield return null;
                int rasps = VillageRequestRuntime.Count(inventory, "Raspberry"); choose("Give a raspberry (+20 affection)"); yield return null;
                Check(fixture.Affection == 60 && VillageRequestRuntime.Count(inventory, "Raspberry") == rasps - 1, "Native gift consumes exactly one Raspberry and earns 20 affection");
                // A second gift on the same turn should leave affection at 60 and the Raspberry
                // count unchanged.
                int remaining = VillageRequestRuntime.Count(inventory, "Raspberry"); choose("Give a raspberry (+20 affection)"); yield return null;
                Check(fixture.Affection == 60 && VillageRequestRuntime.Count(inventory, "Raspberry") == remaining && root().GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text.Contains("still enjoying")), "Immediate repeated gift cannot increase affection or consume goods");
                choose("Discuss marriage (60 affection)"); yield return null;
                choose("Ask to marry"); yield return null; Check(active.Spouse == fixture.Id && fixture.Spouse == active.Id, "Player marriage is reachable through compact native buttons");
                // The fixture is reset to an unmarried 14-year-old child of the active person so
                // that the coming-of-age route appears.
                conversation.Close(); active.Spouse = ""; fixture.Spouse = ""; fixture.Age = 14; fixture.ParentA = active.Id; fixture.CameOfAge = false;
                conversation.Open(actor); yield return null; choose("Talk & trade"); yield return null; choose("Coming-of-age ceremony"); yield return null;
                Check(!fixture.CameOfAge && root().GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text.Contains("next death")), "Heir route displays permanent next-death consequence before consent");
                choose("Not yet"); yield return null; Check(!fixture.CameOfAge, "Cancelling native heir confirmation leaves succession disabled");
                // After cancelling, the route is entered again from Talk & trade before
                // confirming.
                choose("Talk & trade"); yield return null; choose("Coming-of-age ceremony"); yield return null; choose("Confirm ceremony and enable succession"); yield return null;
                Check(fixture.CameOfAge, "Explicit native heir confirmation enables eligibility");
                Check(root().GetComponentsInChildren<Button>().All(b => b.navigation.mode == Navigation.Mode.Explicit && b.navigation.selectOnUp && b.navigation.selectOnDown), "Every native visible choice has bounded directional focus");
                System.IO.File.AppendAllText(Report, "CONVERSATION_FLOW_NATIVE_PASSED\n");
            }
            finally { CleanUp(); }
            // This is reached only after a successful run, because an exception from Check
            // propagates once finally has run.
            Application.Quit();

            void CleanUp() {
                // The actor is removed and despawned only if it was created, since Create may not
                // have been reached.
                conversation.Close(); if (actor) { plugin.Actors.Remove(fixture.Id); actor.Despawn(); }
                family.People.Remove(fixture); active.Spouse = previousSpouse; active.MarriedDay = previousMarried; if (recipient != null) recipient.Spouse = recipientSpouse;
                family.History.Clear(); family.History.AddRange(history); foreach (var b in bonds) b.b.Proposed = b.Item2; inventory.Load(new ZPackage(inventoryBytes));
                // The restored state is saved once all fields are back.
                plugin.Persist(null);
            }
        }
    }
}
