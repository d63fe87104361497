/*
 * Runs an in-game smoke test as a coroutine that drives one adult villager through direct
 * conversation, follower commands, inventory inspection, the coming-of-age ceremony and a logging
 * marker. Each check goes through the local Require, which appends a PASS or FAIL line to a report
 * file and throws on failure, so the run stops at the first broken check. With reload false, Run
 * sets a pending work request, exercises dialogue, steps VillageLifeSmoke and VillageRoadSmoke,
 * persists, saves the profile and world, then quits. With reload true, Run first checks that this
 * saved state came back and then runs the remaining scenarios before quitting. Capture renders a
 * UI canvas to a PNG, and the two button helpers look up dialogue buttons by caption.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Splatform;

namespace ZalvaTor
{
    internal static class ConversationSmoke
    {
        /// <summary>
        /// Must be stepped by a Unity coroutine runner, because it yields null and WaitForSeconds
        /// between UI actions. Each branch ends in Application.Quit, so a single call covers one
        /// phase only.
        /// </summary>
        internal static IEnumerator Run(bool reload)
        {
            // The report sits next to the game executable's base directory. It is truncated only
            // when reload is false, so a reload run keeps appending under the first run's lines.
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "dynasties-conversation-test.txt");
            // The DoesNotReturnIf(false) attribute tells nullable flow analysis that value is true
            // after the call returns. The line is written before the throw so that a failure is
            // still recorded in the report.
            void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value,
                string reason)
            {
                File.AppendAllText(report, (value ? "PASS " : "FAIL ") + reason + "\n");
                if (!value) throw new Exception(reason);
            }
            // Only the first phase starts a new report, and it writes the heading line.
            if (!reload) File.WriteAllText(report, "Direct conversation and NPC requests\n");
            var plugin = DynastyPlugin.Instance;
            var player = Player.m_localPlayer;
            var family = plugin.Family;
            var conversation = plugin.GetComponent<CompanionConversation>();
            // LINQ First throws if no actor is at least 18, which aborts the test before any
            // report line is written for it.
            var actor = plugin.Actors.Values.First(a => a.Person.Age >= 18f);
            var p = actor.Person;
            // Disables every actor component and its brain, including the chosen actor's, and
            // clears targets and prey so no villager wanders or hunts while the scripted checks
            // run.
            foreach (var other in plugin.Actors.Values)
            {
                other.enabled = false;
                other.Brain.enabled = false;
                other.Brain.ClearTarget();
                other.Brain.Prey = null;
            }
            // Transform and Rigidbody positions are set separately so physics does not snap the
            // actor back to its old spot. Kinematic keeps gravity and collisions from moving it.
            actor.transform.position = player.transform.position + player.transform.forward * 2;
            actor.GetComponent<Rigidbody>().position = actor.transform.position;
            actor.GetComponent<Rigidbody>().isKinematic = true;
            p.Order = "Home";
            p.RecoverySeconds = 0f;
            // Fed today, so a meal need does not take the place of the request in the summary.
            p.LastMealDay = plugin.WorldDays;
            // Ghost and god mode on the player, together with the closed panel and inventory, give
            // every scenario the same quiet starting state.
            actor.Body.SetHealth(actor.Body.GetMaxHealth());
            plugin.Panel = false;
            InventoryGui.instance.Hide();
            player.SetGhostMode(true);
            player.SetGodMode(true);
            // Reaches the non-public _fleeing field by its string name, so renaming that field in
            // FamilyAI only shows up as a failure when the test runs.
            AccessTools.Field(typeof(FamilyAI), "_fleeing").SetValue(actor.Brain, false);
            if (reload)
            {
                // These are the values the first phase leaves behind. Wish and WishValue are set
                // just before saving, and WorkPriority becomes Forage through the "Work: Forage"
                // choice.
                Require(p.Wish == "Work" && p.WishValue == "General" &&
                        p.WorkPriority == "Forage",
                    "Pending request and accepted role survive a fresh game process.");
                // Snapshot of every resident's order and combat mode, restored after the follower
                // checks, so this scenario leaves the household as it found it.
                var previousOrders = plugin.Family.Residents
                    .Select(other => (other, other.Order, other.CombatMode))
                    .ToArray();
                // Every resident is sent home first so that p is the only follower, which makes
                // the expected broadcast count exactly 1.
                foreach (var (other, _, _) in previousOrders) other.Order = "Home";
                p.Order = "Follow";
                p.CombatMode = "Passive";
                // Reuses an outsider left by an earlier aborted run, found by name, instead of
                // adding a duplicate. A fresh one starts as a waiting, passive non-follower.
                Person outsider = plugin.Family.Residents.FirstOrDefault(
                        other => other.Name == "Broadcast outsider") ?? new Person {
                    Name = "Broadcast outsider", Order = "Stay", CombatMode = "Passive" };
                if (!plugin.Family.People.Contains(outsider))
                    plugin.Family.People.Add(outsider);
                // Selecting the outsider checks that the broadcast goes by follower order and not
                // by the current selection.
                plugin.Select(outsider);
                // CommandFollowers returns how many people it reached. Only p follows, so 1 is
                // expected, and the outsider must keep Stay and Passive.
                Require(plugin.CommandFollowers("Defend") == 1 && p.CombatMode == "Defend" &&
                        outsider.Order == "Stay" && outsider.CombatMode == "Passive",
                    "Defend broadcasts only to followers, ignoring selected non-follower.");
                // The actor is lifted 10 m, and the Greydwarf is spawned 3 m along world forward
                // from that raised point. The original position is kept so the actor can be put
                // back before the inventory checks.
                var villagePosition = actor.transform.position;
                actor.transform.position += Vector3.up * 10;
                actor.GetComponent<Rigidbody>().position = actor.transform.position;
                actor.GetComponent<Rigidbody>().isKinematic = true;
                var target = UnityEngine.Object.Instantiate(
                    ZNetScene.instance.GetPrefab("Greydwarf"),
                    actor.transform.position + Vector3.forward * 3,
                    Quaternion.identity).GetComponent<Character>();
                // With its AI disabled and its body kinematic, the Greydwarf stays where it
                // spawned and stays passive while it is being targeted.
                target.GetComponent<MonsterAI>().enabled = false;
                target.GetComponent<Rigidbody>().isKinematic = true;
                // The actor's look direction and rotation both face the target. SyncTransforms
                // pushes these transform edits into physics before the 0.3 s wait.
                actor.Body.SetLookDir(target.transform.position - actor.transform.position);
                actor.transform.rotation = Quaternion.LookRotation(
                    target.transform.position - actor.transform.position);
                Physics.SyncTransforms();
                yield return new WaitForSeconds(.3f);
                // Attack must give the brain this Greydwarf as its target while p keeps the Follow
                // order, and the waiting outsider must stay passive.
                Require(plugin.CommandFollowers("Attack") == 1 &&
                        actor.Brain.GetTargetCreature() == target &&
                        p.Order == "Follow" && outsider.CombatMode == "Passive",
                    "Attack selects a native hostile and preserves follower membership without commanding waiting villagers.");
                // The negation uses Unity's object truth test, so a missing or destroyed target
                // counts as cleared.
                Require(plugin.CommandFollowers("Follow") == 1 &&
                        !actor.Brain.GetTargetCreature() && p.Order == "Follow" &&
                        outsider.Order == "Stay",
                    "Follow clears ordered attack and leaves non-followers alone.");
                // Cleanup runs in reverse: the spawned creature is destroyed through ZNetScene,
                // the outsider is removed, orders and modes are restored, and p is reselected
                // before persisting.
                ZNetScene.instance.Destroy(target.gameObject);
                plugin.Family.People.Remove(outsider);
                foreach (var (person, order, mode) in previousOrders)
                {
                    person.Order = order;
                    person.CombatMode = mode;
                }
                plugin.Select(p);
                plugin.Persist();
                actor.transform.position = villagePosition;
                actor.GetComponent<Rigidbody>().position = villagePosition;
                // The third argument selects the alternate interaction, which opens conversation
                // instead of the inventory (see the first-phase check below).
                actor.Pack.Interact(player, false, true);
                yield return null;
                Require(plugin.ConversationOpen && CompanionConversation.SpeakingTo == actor,
                    "Direct conversation opens with the reloaded request.");
                conversation.Close();
                // The hold test runs again with the inventory open. The body is made non-kinematic
                // and pushed at 3 m/s through move direction, rigidbody velocity and the private
                // m_currentVel all at once, so no single channel can carry it.
                InventoryGui.instance.Show(actor.Pack);
                yield return new WaitForSeconds(.3f);
                var body = actor.GetComponent<Rigidbody>();
                body.isKinematic = false;
                actor.Body.SetMoveDir(Vector3.right);
                body.linearVelocity = Vector3.right * 3f;
                AccessTools.Field(typeof(Character), "m_currentVel")
                    .SetValue(actor.Body, Vector3.right * 3f);
                var restrained = actor.transform.position;
                yield return new WaitForSeconds(.6f);
                // If nothing held the actor, 3 m/s for 0.6 s would carry it about 1.8 m. The check
                // allows under 0.15 m of ground-plane drift, and the message adds diagnostics for
                // a failure.
                Require(actor.Brain.HoldingInteraction &&
                        Vector2.Distance(new Vector2(restrained.x, restrained.z),
                            new Vector2(actor.transform.position.x,
                                actor.transform.position.z)) < .15f,
                    "Inventory inspection also stops real horizontal movement. held=" +
                    actor.Brain.HoldingInteraction + " safe=" + actor.Brain.CanSocialize +
                    " inventory=" + InventoryGui.IsVisible() + " distance=" +
                    Vector2.Distance(new Vector2(restrained.x,restrained.z),
                        new Vector2(actor.transform.position.x,actor.transform.position.z)));
                // After the inventory is hidden, 0.2 s is allowed for the brain to drop its hold.
                InventoryGui.instance.Hide();
                yield return new WaitForSeconds(.2f);
                Require(!actor.Brain.HoldingInteraction,
                    "Closing inventory releases the interaction hold.");
                // The body is still non-kinematic here, so renewed movement must take the actor
                // more than 0.15 m away from the restrained point within 0.5 s.
                actor.Body.SetMoveDir(Vector3.right);
                yield return new WaitForSeconds(.5f);
                Require(Vector2.Distance(new Vector2(restrained.x,restrained.z),
                    new Vector2(actor.transform.position.x,
                        actor.transform.position.z)) > .15f,
                    "Native movement resumes after inspection closes.");
                // The move direction is zeroed before the inventory is reopened, so the next
                // checks do not start with a moving actor.
                actor.Body.SetMoveDir(Vector3.zero);
                InventoryGui.instance.Show(actor.Pack);
                yield return new WaitForSeconds(.3f);
                // The null-conditional on text skips equipment-panel buttons that have no TMP_Text
                // child. The conversation helpers below have no such guard.
                GameObject.Find("DynastiesCompanionEquipment")
                    .GetComponentsInChildren<Button>()
                    .First(b => b.GetComponentInChildren<TMP_Text>()?.text ==
                        "Commands & work").onClick.Invoke();
                yield return new WaitForSeconds(.4f);
                Require(plugin.ConversationOpen && !InventoryGui.IsVisible() &&
                        GameObject.Find("DynastiesConversation")
                            .GetComponentsInChildren<Button>().Any(b =>
                                b.GetComponentInChildren<TMP_Text>().text ==
                                "Work: Hunt"),
                    "Inventory command shortcut opens movement and occupations directly.");
                // Each command below is clicked on a freshly opened conversation, because every
                // one of them is expected to close the dialogue.
                ConversationButton("Come with me").onClick.Invoke();
                yield return null;
                Require(p.Order == "Follow" && !plugin.ConversationOpen,
                    "Follow command immediately releases the villager.");
                conversation.Open(actor);
                yield return null;
                ConversationButton("Go home").onClick.Invoke();
                yield return null;
                Require(p.Order == "Home" && !plugin.ConversationOpen,
                    "First-screen home command remains available during an NPC request and releases dialogue.");
                conversation.OpenCommands(actor);
                yield return null;
                ConversationButton("Take a break from work").onClick.Invoke();
                yield return null;
                Require(!p.Works && !plugin.ConversationOpen,
                    "Work-break command releases dialogue immediately.");
                conversation.OpenCommands(actor);
                yield return null;
                ConversationButton("Return to work").onClick.Invoke();
                yield return null;
                Require(p.Works && !plugin.ConversationOpen,
                    "Return-to-work command releases dialogue immediately.");
                // Saves p's age, first parent and ceremony flag, plus the active head's spouse and
                // parents, all restored once the ceremony checks finish.
                var oldAge = p.Age;
                var oldMother = p.ParentA;
                var oldCeremony = p.CameOfAge;
                var oldSpouse = family.Active.Spouse;
                var oldParentA = family.Active.ParentA;
                var oldParentB = family.Active.ParentB;
                // Turns p into a 14-year-old child whose ParentA is the active head, with the
                // head's spouse and parents cleared, so the Legacy page offers p's ceremony.
                family.Active.Spouse = "";
                family.Active.ParentA = "";
                family.Active.ParentB = "";
                p.Age = 14f;
                p.ParentA = family.ActiveId;
                p.CameOfAge = false;
                plugin.Select(p);
                plugin.GetComponent<FamilyPanel>().SwitchPage("Legacy");
                plugin.Panel = true;
                var originalPosition = actor.transform.position;
                // 8 m to the player's right is outside the five-metre range that the expected hint
                // text names, so the ceremony button should be disabled.
                actor.transform.position = player.transform.position + Vector3.right * 8f;
                actor.GetComponent<Rigidbody>().position = actor.transform.position;
                yield return new WaitForSeconds(.3f);
                var legacyPanel = GameObject.Find("DynastiesFamilyPanel");
                // Looks up a button by exact caption inside the family panel. A missing caption
                // makes First throw, which ends the run without a FAIL line.
                Button LegacyButton(string caption) =>
                    legacyPanel.GetComponentsInChildren<Button>()
                        .First(b => b.GetComponentInChildren<TMP_Text>().text == caption);
                Require(!LegacyButton("Hold coming-of-age ceremony").interactable &&
                        legacyPanel.GetComponentsInChildren<TMP_Text>().Any(t =>
                            t.text.Contains("Come within five metres")),
                    "Distant ceremony shows its proximity requirement beside a disabled button.");
                // After the actor returns within range, the same panel must enable the button once
                // it refreshes, with no reopen in between.
                actor.transform.position = originalPosition;
                actor.GetComponent<Rigidbody>().position = originalPosition;
                yield return new WaitForSeconds(.3f);
                Require(LegacyButton("Hold coming-of-age ceremony").interactable,
                    "Moving near the child enables the ceremony without reopening F6.");
                // The ceremony takes two clicks. The first only reveals the confirm button, and
                // CameOfAge must stay false until that confirm button is pressed.
                LegacyButton("Hold coming-of-age ceremony").onClick.Invoke();
                yield return new WaitForSeconds(.3f);
                Require(!p.CameOfAge && LegacyButton("Confirm ceremony and enable succession").interactable,
                    "First ceremony click opens the explicit succession confirmation.");
                LegacyButton("Confirm ceremony and enable succession").onClick.Invoke();
                yield return new WaitForSeconds(.3f);
                Require(p.CameOfAge && legacyPanel.GetComponentsInChildren<TMP_Text>().Any(t =>
                            t.text.Contains("ceremony completed")),
                    "Confirmed F6 ceremony marks the child eligible and shows completion.");
                // CameOfAge and Wish are reset so the same ceremony can be repeated from the
                // in-world conversation, and the F6 panel is closed.
                p.CameOfAge = false;
                plugin.Panel = false;
                p.Wish = "";
                conversation.Open(actor);
                yield return null;
                // Age must appear both in the dialogue text and in the actor's native hover text.
                Require(GameObject.Find("DynastiesConversation")
                    .GetComponentsInChildren<TMP_Text>()
                    .Any(t => t.text.Contains("Age 14 years")) &&
                    actor.Pack.GetHoverText().Contains("Age 14 years"),
                    "Age is visible in direct conversation and the native NPC hover.");
                // "Not yet" cancels the first attempt. The second attempt is confirmed, and the
                // flag is then checked after a round trip through FamilyJson.Write and Read, so it
                // has to survive serialization.
                ConversationButton("Hold coming-of-age ceremony").onClick.Invoke();
                yield return null;
                ConversationButton("Not yet").onClick.Invoke();
                yield return null;
                Require(!p.CameOfAge,
                    "Cancelling the in-world ceremony leaves succession disabled.");
                ConversationButton("Hold coming-of-age ceremony").onClick.Invoke();
                yield return null;
                ConversationButton("Confirm ceremony and enable succession").onClick.Invoke();
                yield return null;
                Require(p.CameOfAge && FamilyJson.Read(FamilyJson.Write(family, false))
                        .People.First(other => other.Id == p.Id).CameOfAge,
                    "In-world ceremony confirms and persists eligibility.");
                conversation.Close();
                // The family and p are restored, and the Work/General request is set again, so the
                // persisted state matches what the reload check at the start of this branch
                // expects.
                family.Active.Spouse = oldSpouse;
                family.Active.ParentA = oldParentA;
                family.Active.ParentB = oldParentB;
                p.Age = oldAge;
                p.ParentA = oldMother;
                p.CameOfAge = oldCeremony;
                p.Wish = "Work";
                p.WishValue = "General";
                plugin.Persist();
                // The marker is spawned 1 m to the player's right and credited to the local player
                // with a default platform user id.
                var marker = UnityEngine.Object.Instantiate(
                    ZNetScene.instance.GetPrefab("Dynasties_LoggingMarker"),
                    player.transform.position + Vector3.right,
                    Quaternion.identity);
                marker.GetComponent<Piece>().SetCreator(player.GetPlayerID(),
                    default(PlatformUserID));
                var loggingMarker = marker.GetComponent<LoggingMarker>();
                // The four checks trace a toggle sequence. It starts Active with planted trees
                // protected, the alternate interaction flips AllowPlanted to true, the ordinary
                // one pauses, and the alternate one flips AllowPlanted back while the marker stays
                // paused.
                Require(loggingMarker.Active && !loggingMarker.AllowPlanted,
                    "New logging marker protects planted trees by default.");
                Require(loggingMarker.Interact(player, false, true) &&
                        loggingMarker.AllowPlanted && loggingMarker.Active,
                    "Alternate marker interaction permits planted trees without pausing logging.");
                Require(loggingMarker.Interact(player, false, false) &&
                        !loggingMarker.Active && loggingMarker.AllowPlanted,
                    "Ordinary marker interaction pauses logging without changing planted-tree permission.");
                Require(loggingMarker.Interact(player, false, true) &&
                        !loggingMarker.AllowPlanted && !loggingMarker.Active,
                    "Paused marker can restore planted-tree protection without resuming work.");
                Require(loggingMarker.GetHoverText().Contains("protected"),
                    "Marker hover explains planted-tree protection.");
                ZNetScene.instance.Destroy(marker);
                // yield break stops the reload phase here, so the first-phase code below never
                // runs in the same process.
                File.AppendAllText(report, "CONVERSATION_RELOAD_PASSED\n");
                Application.Quit();
                yield break;
            }

            // Sets up a pending request: p works as Woodcutter but wishes to switch to Forage.
            // Agreeing later should move WorkPriority to Forage.
            p.Wish = "Work";
            p.WishValue = "Forage";
            p.WorkPriority = "Woodcutter";
            p.Works = true;
            actor.Pack.Interact(player, false, true);
            yield return new WaitForSeconds(.4f);
            // The failure message lists each underlying flag, so a failing report line shows which
            // condition broke.
            Require(plugin.ConversationOpen && plugin.InputBlocked &&
                    CompanionConversation.SpeakingTo == actor &&
                    !InventoryGui.IsVisible(),
                "Alternate native interaction opens conversation and blocks game input. Open=" +
                plugin.ConversationOpen + " blocked=" + plugin.InputBlocked +
                " same=" + (CompanionConversation.SpeakingTo == actor) +
                " inventory=" + InventoryGui.IsVisible() + " safe=" +
                actor.Brain.CanSocialize + " near=" + plugin.Near(p) +
                " canplay=" + plugin.CanPlay);
            // This is the same hold test as in the reload phase, but with dialogue open. Besides
            // position drift below 0.15 m, the remaining horizontal velocity must fall below 0.05
            // m/s.
            var conversationBody = actor.GetComponent<Rigidbody>();
            conversationBody.isKinematic = false;
            actor.Body.SetMoveDir(Vector3.right);
            conversationBody.linearVelocity = Vector3.right * 3f;
            AccessTools.Field(typeof(Character), "m_currentVel")
                .SetValue(actor.Body, Vector3.right * 3f);
            var heldPosition = actor.transform.position;
            yield return new WaitForSeconds(.6f);
            Require(Vector2.Distance(new Vector2(heldPosition.x,heldPosition.z),
                        new Vector2(actor.transform.position.x,
                            actor.transform.position.z)) < .15f &&
                    new Vector2(conversationBody.linearVelocity.x,
                        conversationBody.linearVelocity.z).magnitude < .05f,
                "Conversation stops existing horizontal motion using a real non-kinematic body.");
            Require(actor.Brain.HoldingInteraction,
                "Dialogue keeps the villager held throughout native physics updates.");
            // The body goes back to kinematic once the hold has been shown, so later dialogue
            // steps do not let physics move the actor.
            conversationBody.isKinematic = true;
            Require(actor.Body.GetHoverText().Contains("Talk"),
                "NPC hover advertises direct conversation.");
            var root = global::ZalvaTor.NativeFixture.Require(
                GameObject.Find("DynastiesConversation"),
                    "conversation root after opening");
            // The root's truth test comes first, so a missing conversation object fails this check
            // before its children are searched.
            Require(root && root.GetComponentsInChildren<TMP_Text>().Any(t =>
                        t.text.Contains("struggling with my work")),
                "NPC explains their own work request.");
            Require(root.GetComponentsInChildren<Button>().Any(b =>
                        b.GetComponentInChildren<TMP_Text>().text == "Come with me"),
                "Movement commands are visible on the first conversation screen, including pending wishes.");
            // The first screen is saved under the default file name. The later capture of the
            // commands screen uses the same name and overwrites it.
            Capture(root);
            // Matching by prefix accepts buttons whose captions carry longer text after the given
            // words.
            ConversationButtonStarting("Let's try").onClick.Invoke();
            yield return null;
            // Agreeing must clear the wish and set NextWishDay past the family's last day, which
            // is the cooldown before the next request.
            Require(p.WorkPriority == "Forage" && p.Wish == "" &&
                    p.NextWishDay > family.LastDay,
                "Agreeing applies the requested job and cooldown.");
            // NextTalk is zeroed before the first talk, which must add 15 affection capped at 100:
            // 40 becomes 55, and 90 becomes 100.
            int affection = p.Affection;
            p.NextTalk = 0;
            ConversationButtonStarting("Spend a moment").onClick.Invoke();
            yield return null;
            Require(p.Affection == Math.Min(100, affection + 15),
                "Direct conversation uses the existing relationship rules.");
            int repeated = p.Affection;
            // An immediate second talk must leave affection unchanged and show a text containing
            // "little time".
            ConversationButtonStarting("Spend a moment").onClick.Invoke();
            yield return null;
            Require(p.Affection == repeated && GameObject
                    .Find("DynastiesConversation").GetComponentsInChildren<TMP_Text>()
                    .Any(t => t.text.Contains("little time")),
                "Repeated conversation respects cooldown and shows its reason.");
            ConversationButtonStarting("Commands & work").onClick.Invoke();
            yield return null;
            Require(GameObject.Find("DynastiesConversation").GetComponentsInChildren<Button>()
                    .Any(b => b.GetComponentInChildren<TMP_Text>().text == "Work: Hunt"),
                "Conversation exposes ordinary occupations directly.");
            Capture(GameObject.Find("DynastiesConversation"));
            // The meal setting is toggled to rich food and back, returning to the commands screen
            // between the two choices.
            ConversationButtonStarting("Meals:").onClick.Invoke();
            yield return null;
            ConversationButtonStarting("You may eat").onClick.Invoke();
            yield return null;
            Require(p.AllowRichMeals, "Conversation permits all available food.");
            ConversationButtonStarting("Commands & work").onClick.Invoke();
            yield return null;
            ConversationButtonStarting("Meals:").onClick.Invoke();
            yield return null;
            ConversationButtonStarting("Keep to basic").onClick.Invoke();
            yield return null;
            Require(!p.AllowRichMeals, "Conversation restores basic food permission.");
            // At age 10, the commands screen must offer foraging but neither Hunt nor Woodcutter.
            float originalAge = p.Age;
            p.Age = 10f;
            ConversationButtonStarting("Commands & work").onClick.Invoke();
            yield return null;
            var childActions = GameObject.Find("DynastiesConversation")
                .GetComponentsInChildren<Button>().Select(b =>
                    b.GetComponentInChildren<TMP_Text>().text).ToArray();
            Require(childActions.Contains("Work: Forage") &&
                    !childActions.Contains("Work: Hunt") &&
                    !childActions.Contains("Work: Woodcutter"),
                "Children can forage and take work breaks without adult occupations.");
            ConversationButtonStarting("Take a break").onClick.Invoke();
            yield return null;
            Require(!p.Works && !plugin.ConversationOpen,
                "Child conversation pauses household work.");
            // The conversation is reopened before age and Works are restored. The button search
            // below relies on GameObject.Find, which only sees active objects.
            conversation.Open(actor);
            p.Age = originalAge;
            p.Works = true;
            ConversationButtonStarting("Commands & work").onClick.Invoke();
            yield return null;
            // "Wait here" must set the Stay order. The occupation choice further down is then
            // expected to move the order from Stay back to Home.
            ConversationButtonStarting("Wait here").onClick.Invoke();
            yield return null;
            Require(p.Order == "Stay" && !plugin.ConversationOpen,
                "Wait command closes dialogue and releases the villager.");
            conversation.Open(actor);
            ConversationButtonStarting("Commands & work").onClick.Invoke();
            yield return null;
            ConversationButtonStarting("Take a break").onClick.Invoke();
            yield return null;
            Require(!p.Works && !plugin.ConversationOpen,
                "Direct conversation pauses work.");
            conversation.Open(actor);
            ConversationButtonStarting("Commands & work").onClick.Invoke();
            yield return null;
            ConversationButtonStarting("Work: Forage").onClick.Invoke();
            yield return null;
            Require(p.Works && p.WorkPriority == "Forage" && p.Order == "Home",
                "Choosing an occupation resumes physical work. Works=" + p.Works +
                " role=" + p.WorkPriority + " order=" + p.Order + " open=" +
                plugin.ConversationOpen);
            Require(!plugin.ConversationOpen,
                "Job order closes dialogue so work can start.");
            conversation.Open(actor);
            // Refresh is called directly so that happiness is recomputed before its 0 to 100 range
            // is checked.
            VillageLife.Refresh(actor);
            Require(p.Happiness >= 0 && p.Happiness <= 100,
                "Native home observation provides a bounded happiness level.");
            // "Let me see" must close the dialogue and show the inventory for this same actor
            // through CompanionInventoryPanel.
            ConversationButtonStarting("Let me see").onClick.Invoke();
            yield return new WaitForSeconds(.5f);
            Require(!plugin.ConversationOpen && InventoryGui.IsVisible() &&
                    plugin.GetComponent<CompanionInventoryPanel>().Actor == actor,
                "Conversation opens the same equipment and cargo screen.");
            GameObject.Find("DynastiesCompanionEquipment")
                .GetComponentsInChildren<Button>()
                .First(b => b.GetComponentInChildren<TMP_Text>()?.text ==
                    "Commands & work").onClick.Invoke();
            yield return new WaitForSeconds(.4f);
            Require(plugin.ConversationOpen && !InventoryGui.IsVisible() &&
                    GameObject.Find("DynastiesConversation")
                        .GetComponentsInChildren<Button>().Any(b =>
                            b.GetComponentInChildren<TMP_Text>().text == "Work: Hunt"),
                "Equipment Commands button opens job and movement orders directly.");
            ConversationButtonStarting("Come with me").onClick.Invoke();
            yield return null;
            Require(p.Order == "Follow" && !plugin.ConversationOpen,
                "Follow order releases the interaction immediately.");
            conversation.Open(actor);
            ConversationButtonStarting("Go home").onClick.Invoke();
            yield return null;
            Require(p.Order == "Home" && !plugin.ConversationOpen,
                "Home order is available on the first screen and releases the interaction.");
            // Moving the actor 12 m away must close the conversation within one frame. Only the
            // transform moves here, since the body is still kinematic.
            InventoryGui.instance.Hide();
            conversation.Open(actor);
            actor.transform.position += Vector3.right * 12f;
            yield return null;
            Require(!plugin.ConversationOpen, "Walking apart closes conversation safely.");
            // The actor is put back in front of the player with physics enabled before the nested
            // smoke tests take over.
            actor.transform.position = player.transform.position + player.transform.forward * 2;
            actor.GetComponent<Rigidbody>().position = actor.transform.position;
            actor.GetComponent<Rigidbody>().isKinematic = false;
            // The nested coroutines are stepped by hand and each yielded value is passed on, so
            // Unity still honours their waits. An exception inside them ends this run too.
            var lifeSmoke = VillageLifeSmoke.Run(actor, report);
            while (lifeSmoke.MoveNext()) yield return lifeSmoke.Current;
            var roadSmoke = VillageRoadSmoke.Run(actor, report);
            while (roadSmoke.MoveNext()) yield return roadSmoke.Current;
            // This is the pending request that the reload phase checks. It is written through
            // Persist, the player profile save and the world save before the 3 s wait and quit.
            p.Wish = "Work";
            p.WishValue = "General";
            plugin.Persist();
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
            yield return new WaitForSeconds(3f);
            File.AppendAllText(report, "CONVERSATION_FIRST_PASSED\n");
            Application.Quit();
        }

        /// <summary>
        /// Renders the UI under root, off-screen, into a 1280×800 PNG in the base directory. It
        /// moves every descendant (inactive ones included) to layer 31, points the canvas at a
        /// disabled temporary camera and renders one frame by hand.
        /// </summary>
        internal static void Capture(GameObject root, string fileName = "dynasties-conversation.png")
        {
            var canvas = root.GetComponent<Canvas>();
            var camera = new GameObject("Conversation capture").AddComponent<Camera>();
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.black;
            // int.MinValue has only bit 31 set, so the camera draws layer 31 alone, which is the
            // layer every captured object is moved to.
            camera.cullingMask = int.MinValue;
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 10f;
            // Descendants are gathered with inactive ones included, and their original layers are
            // stored index by index so the finally block can restore them exactly.
            var rects = root.GetComponentsInChildren<Transform>(true);
            var originalLayers = rects.Select(t => t.gameObject.layer).ToArray();
            var target = new RenderTexture(1280, 800, 24);
            var image = new Texture2D(1280, 800, TextureFormat.RGB24, false);
            var previous = RenderTexture.active;
            try
            {
                foreach (var transform in rects) transform.gameObject.layer = 31;
                camera.targetTexture = target;
                // In ScreenSpaceCamera mode the canvas is placed 1 unit in front of the camera,
                // inside the 0.1 to 10 clip range set above.
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = camera;
                canvas.planeDistance = 1f;
                Canvas.ForceUpdateCanvases();
                camera.Render();
                // ReadPixels copies from whichever RenderTexture is active, so the target is made
                // active first. The previous one is restored in finally.
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, 1280, 800), 0, 0);
                image.Apply();
                File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    fileName), image.EncodeToPNG());
            }
            finally
            {
                // Cleanup runs even when rendering or writing fails. The canvas always ends in
                // ScreenSpaceOverlay mode, and the camera, texture and render target are
                // destroyed.
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.worldCamera = null;
                for (int i = 0; i < rects.Length; i++)
                    rects[i].gameObject.layer = originalLayers[i];
                RenderTexture.active = previous;
                camera.targetTexture = null;
                target.Release();
                UnityEngine.Object.Destroy(camera.gameObject);
                UnityEngine.Object.Destroy(image);
                UnityEngine.Object.Destroy(target);
            }
        }

        /// <summary>
        /// Exact caption match within the conversation root. First throws if the root has no such
        /// button.
        /// </summary>
        internal static Button ConversationButton(string caption) =>
            GameObject.Find("DynastiesConversation").GetComponentsInChildren<Button>()
                .First(b => b.GetComponentInChildren<TMP_Text>().text == caption);

        /// <summary>
        /// Ordinal prefix match. When several buttons share the prefix, the first in hierarchy
        /// order wins.
        /// </summary>
        internal static Button ConversationButtonStarting(string starts) =>
            GameObject.Find("DynastiesConversation").GetComponentsInChildren<Button>()
                .First(b => b.GetComponentInChildren<TMP_Text>().text.StartsWith(
                    starts, StringComparison.Ordinal));
    }
}
