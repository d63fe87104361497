/*
 * Runs one integration pass over settlement polish. It throws on the first failed requirement and
 * appends a PASS line to a freshly started report after each group of checks. In order it checks
 * four things. First, a wall between an actor and its storage chore must cancel the chore after
 * repeated travel ticks and stop the same chest from being picked again. Second, a disabled bed
 * must be named in the home status, and showing the overlay must leave the saved family JSON
 * unchanged. Third, two actors must have distinct social lines. Fourth, each panel page must show
 * its content and the fixed tabs, with a screenshot captured per page. The finally blocks restore
 * the actor's position and work flag, remove the wall and reactivate the bed.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalvaTor
{
    internal static class PolishSmoke
    {
        static string Report { get { return Path.Combine(
            BepInEx.Paths.GameRootPath, "dynasties-polish-test.txt"); } }
        /// <summary>
        /// Failures throw without writing to the report, so a missing final PASS line marks the
        /// failed step.
        /// </summary>
        static void Require(bool value, string message)
        {
            if (!value) throw new Exception(message);
        }
        static void Pass(string message)
        {
            File.AppendAllText(Report, "PASS " + message + "\n");
        }

        internal static IEnumerator Run(FamilyActor actor, FamilyActor partner,
            HouseholdSite home)
        {
            // WriteAllText replaces any earlier report from a previous run.
            File.WriteAllText(Report,
                "Settlement polish integration started.\n");
            DynastyPlugin plugin = DynastyPlugin.Instance;
            FamilyPanel panel = plugin.GetComponent<FamilyPanel>();
            // The storage is already loaded inside the completed house;
            // this avoids pathing through unrelated terrain or buildings.
            Container chest = Settlement.Chest(home);
            // The actor's position and work flag are saved so the finally block can restore them.
            Vector3 original = actor.transform.position;
            bool work = actor.Person.Works;
            GameObject wall = null;
            try
            {
                actor.Person.Works = true;
                actor.transform.position =
                    chest.transform.position + Vector3.back * 3f;
                // SetChore and TrySetChore are non-public and are called through reflection by
                // name.
                AccessTools.Method(typeof(FamilyActor), "SetChore").Invoke(actor,
                    new object[] { "Store", chest });
                // Syncs transforms so physics queries see the moved actor, and later the new wall,
                // within the same frame.
                Physics.SyncTransforms();

                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.name = "Dynasties test obstruction";
                wall.layer = LayerMask.NameToLayer("piece");
                // The wall sits midway between the actor and the chest, raised one unit, 4 by 3 by
                // 0.3 in size, on the piece layer.
                wall.transform.position =
                    (actor.transform.position + chest.transform.position) * 0.5f
                    + Vector3.up;
                wall.transform.localScale = new Vector3(4f, 3f, 0.3f);
                Physics.SyncTransforms();
                Require(!actor.ChorePathClear(),
                    "A solid wall did not block interaction.");
                bool moving = true;
                // Allows up to 21 one-second travel ticks and stops as soon as TrackChoreTravel
                // returns false; a blocked chore should end within twenty seconds.
                for (int tick = 0; tick < 21 && moving; tick++)
                {
                    moving = actor.TrackChoreTravel(1f);
                }
                Require(!moving && actor.Chore == "" && !actor.ChorePoint.HasValue
                    && actor.TravelProblem.Contains("Cannot reach"),
                    "Blocked chore did not cancel and report its problem.");
                // TrySetChore must return false for the chest that just failed, showing the
                // blocked target is deferred.
                bool retry = (bool)AccessTools.Method(typeof(FamilyActor),
                    "TrySetChore").Invoke(actor,
                    new object[] { "Store", chest });
                Require(!retry,
                    "Blocked target was immediately selected again.");
                Pass("Native collision blocks through-wall interaction; twenty active seconds cancel the chore and defer the same target.");
            }
            finally
            {
                // DestroyImmediate removes the wall at once, so it cannot affect the checks that
                // follow.
                if (wall) UnityEngine.Object.DestroyImmediate(wall);
                actor.transform.position = original;
                actor.Person.Works = work;
            }

            Bed source = Settlement.ResolveBed(home.Beds[0]);
            try
            {
                source.gameObject.SetActive(false);
                // Settlement.Forget follows each activation change so that the status check sees
                // the bed as missing.
                Settlement.Forget();
                Require(Settlement.Status(home).StartsWith("Bed 1:"),
                    "Home status did not identify the specific missing bed.");
            }
            finally
            {
                source.gameObject.SetActive(true);
                Settlement.Forget();
            }

            // The family is serialized before and after the overlay is shown; any difference means
            // viewing changed saved state.
            string save = FamilyJson.Write(plugin.Family, false);
            SettlementOverlay.Show(home);
            Require(FamilyJson.Write(plugin.Family, false) == save,
                "Displaying home assignments mutated the family save.");
            SettlementOverlay.Clear();
            Pass("Missing fixture diagnostics identify Bed 1; viewing world assignments leaves the saved family unchanged.");

            Require(actor.SocialLine != "" && partner.SocialLine != ""
                && actor.SocialLine != partner.SocialLine,
                "Social encounter did not provide a two-person exchange.");
            Pass("A social encounter supplies two contextual speech lines.");

            plugin.Select(actor.Person);
            plugin.Panel = true;
            foreach (string page in new[] { "Companions", "Homes", "Relationships", "Family record" })
            {
                panel.SwitchPage(page);
                // Waits two frames after each page switch so the panel has rebuilt before it is
                // inspected.
                yield return null;
                yield return null;
                // Reads the panel's private _root and _right fields by reflection to reach the tab
                // buttons and the page text.
                GameObject root = (GameObject)AccessTools.Field(typeof(FamilyPanel),
                    "_root").GetValue(panel);
                string[] texts = ((RectTransform)AccessTools.Field(typeof(FamilyPanel),
                    "_right").GetValue(panel))
                    .GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
                // The three fixed tabs must be present on every page, matched by label prefix.
                foreach (string tab in new[] { "People", "Settlement", "Family" })
                {
                    Require(root.GetComponentsInChildren<Button>().Any(b =>
                        b.GetComponentInChildren<TMP_Text>()?.text.StartsWith(tab) ?? false),
                        "Fixed tab missing: " + tab);
                }
                // The Companions page must show the actor's full name; every other page must show
                // its own title.
                Require(texts.Any(t => t == (page == "Companions"
                    ? FamilyNames.FullName(actor.Person) : page)),
                    "Wrong page content for " + page);
                if (page == "Homes")
                {
                    Require(!texts.Contains("Marriage proposals"),
                        "Relationships still clutter the Homes page.");
                }
                if (page == "Companions")
                {
                    Require(!texts.Contains("Appearance") && !texts.Contains("Equipment"),
                        "Companion details were not collapsed initially.");
                }
                // Each page is captured at 1280 by 800 under a file name with spaces replaced by
                // hyphens.
                SettlementSmoke.CapturePanel(plugin,
                    "dynasties-polish-" + page.Replace(" ", "-") + ".png",
                    "People", 1280, 800);
            }
            Pass("All three primary F6 tabs stay visible; focused pages keep companion details separate. Offscreen captures saved.");
            Pass("DYNASTIES_POLISH_PASSED");
        }
    }
}
