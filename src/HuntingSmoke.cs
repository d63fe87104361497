using System;
using System.Collections;
using System.Linq;
using System.IO;
using Splatform;
using UnityEngine;

namespace ZalvaTor
{
    // Native-control proof that existing huntable animals are selected, tamed
    // ones are excluded, usable native weapons and projectiles resolve the
    // real combat and native loot is delivered to household storage without
    // a cooking station.
    internal static class HuntingSmoke
    {
        /// <summary>
        /// Runs as a coroutine and writes PASS/FAIL lines to a report beside the game executable;
        /// the first failure throws and ends the run, so the report always stops at the failing
        /// check.
        /// </summary>
        internal static IEnumerator Run()
        {
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "dynasties-hunting-test.txt");
            // Overwrites any previous report so each run starts from a fresh file.
            File.WriteAllText(report, "Hunting selection, native combat, loot and delivery.\n");
            void Check(bool ok, string why)
            {
                File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + why + "\n");
                if (!ok)
                {
                    throw new Exception(why);
                }
            }

            // The same production components the game is using, driven here.
            DynastyPlugin plugin = DynastyPlugin.Instance;
            Player player = Player.m_localPlayer;
            // God and ghost mode keep the player from dying or drawing the prey's attention while
            // the hunter works.
            player.SetGodMode(true);
            player.SetGhostMode(true);
            plugin.Panel = false;
            EnvMan.instance.m_debugTimeOfDay = true;
            // Time of day is pinned to the middle of the day so the run does not depend on the
            // day/night cycle.
            EnvMan.instance.m_debugTime = 0.5f;
            // Existing actors are switched off and held in place; the hunter's
            // brain is driven deliberately below.
            foreach (FamilyActor existing in plugin.Actors.Values)
            {
                existing.enabled = false;
                existing.Brain.enabled = false;
                existing.Person.Order = "Stay";
                // Marking the meal and relief as done today keeps needs from pulling the other
                // actors away while they are paused.
                existing.Person.LastMealDay = existing.Person.LastReliefDay = plugin.WorldDays;
                existing.SocialPartner = null;
            }
            // Throws if no actor is at least 18, since First has no fallback.
            FamilyActor resident = plugin.Actors.Values.First(a => a.Person.Age >= 18f);
            Person person = resident.Person;
            Vector3 home = Settlement.HomeFor(person);

            // Places a prefab on the ground at an offset from home; pieces are
            // credited to the local player.
            GameObject Place(string prefab, Vector3 offset)
            {
                GameObject placed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),
                    Ground(home + offset), Quaternion.identity);
                Piece piece = placed.GetComponent<Piece>();
                if (piece == null)
                {
                    return placed;
                }
                piece.SetCreator(player.GetPlayerID(), default(PlatformUserID));
                return placed;
            }

            person.WorkPriority = "Hunt";
            person.Order = "Home";
            person.Works = true;
            person.RecoverySeconds = 0f;
            resident.Body.SetHealth(resident.Body.GetMaxHealth());
            resident.Brain.ClearTarget();
            resident.Pack.GetInventory().RemoveAll();
            person.Wear("Weapon", "Club", 1, "");
            person.Wear("Chest", "ArmorLeatherChest", 1, ""); person.Wear("Legs", "ArmorLeatherLegs", 1, "");
            resident.ApplyGear();
            resident.transform.position = Ground(home);
            // The rigidbody is moved as well as the transform, so physics does not pull the hunter
            // back to its old position.
            resident.GetComponent<Rigidbody>().position = resident.transform.position;
            player.transform.position = Ground(home + Vector3.back * 12f);

            // The work range accepts large values without clamping.
            plugin.WorkRadius.Value = 1000f;
            Check(plugin.WorkRadius.Value == 1000f,
                "Work range accepts 1000 metres without clamping.");

            // Remove any naturally wandering targets from the sandbox
            // precisely before injecting fresh prey.
            foreach (Character wild in Character.GetAllCharacters().Where(FamilyHunting.IsPrey).ToArray())
            {
                ZNetScene.instance.Destroy(wild.gameObject);
            }
            // No cooking station: delivery must still succeed without one.
            foreach (CookingStation cooking in SceneIndex.Get<CookingStation>())
            {
                if (cooking)
                {
                    ZNetScene.instance.Destroy(cooking.gameObject);
                }
            }
            // Cached work targets are cleared so the prey and station removals above are seen at
            // once.
            FamilyWork.Forget();
            // A real placed chest serves as household storage.
            Container chest = Place("piece_chest_wood", Vector3.back * 4f).GetComponent<Container>();

            // The wait lets the new chest register before its inventory is emptied and household
            // storage is worked out again.
            yield return new WaitForSeconds(2f);
            chest.GetInventory().RemoveAll();

            // No cooking station exists here.
            FamilyHome.Forget();
            Check(FamilyHunting.Ready(resident, null),
                "Equipped hunter with household storage is ready without a cooking station.");
            Check(!resident.AcceptsWorkPrefab(ZNetScene.instance.GetPrefab("Resin")) &&
                !resident.AcceptsWorkPrefab(ZNetScene.instance.GetPrefab("Raspberry")),
                "Hunt assignment rejects unrelated monster loot and forage.");

            string[] species = { "Boar", "Deer" };
            for (int turn = 0; turn < species.Length; turn++)
            {
                string name = species[turn];
                resident.Brain.ClearTarget();
                // Any journey a previous case left mid-flight is cancelled first.
                resident.ResetTravel();
                resident.Chore = "";
                resident.ChorePoint = null;
                // The boar case covers melee with the club; the deer case covers a bow with
                // arrows, and it first checks that the missing arrows are reported.
                bool hasBow = name == "Deer";
                person.Wear("Weapon", hasBow ? "Bow" : "Club", 1, "");
                resident.ApplyGear();
                if (hasBow)
                {
                    Check(!FamilyHunting.Ready(resident, null) && resident.WorkStatus.Contains("arrows"),
                        "Hunter reports missing arrows.");
                    resident.Pack.GetInventory().AddItem(FamilyGear.Build(new PackItem
                    {
                        Prefab = "ArrowWood",
                        Stack = 30
                    }));
                }

                // Spawn prey close enough for the bounded autonomous search
                // to discover.
                Vector3 at = Vector3.forward * (hasBow ? 20 : 7);
                Character wildPrey = Place(name, at).GetComponent<Character>();
                // The sandbox proves the hunter's work, not the prey's: a wild
                // animal that happens to attack first would strip its target
                // to a fleeing one and never be found by the search at all.
                wildPrey.GetComponent<BaseAI>().enabled = false;
                // Prey are left at 5 health, so the fight ends quickly and the 100-second deadline
                // is about movement and delivery rather than damage.
                wildPrey.SetHealth(5f);
                CharacterDrop drops = wildPrey.GetComponent<CharacterDrop>();
                // Every drop is forced to exactly one item at 100% chance, so each loot type must
                // arrive and the result is the same on every run.
                drops.m_drops = drops.m_drops.Select(d => new CharacterDrop.Drop
                {
                    m_prefab = d.m_prefab,
                    m_amountMin = 1,
                    m_amountMax = 1,
                    m_chance = 1f
                }).ToList();
                // Only drops the hunt counts as loot are expected in the chest; duplicate prefab
                // names count once.
                string[] inputs = drops.m_drops.Where(
                    d => d.m_prefab && FamilyHunting.IsLoot(d.m_prefab.name))
                    .Select(d => d.m_prefab.name).Distinct().ToArray();

                yield return new WaitForSeconds(2f);
                // Taming is checked both through IsPrey and through Quarry, then undone so the
                // same animal is the wild target next.
                wildPrey.SetTamed(true);
                Check(!FamilyHunting.IsPrey(wildPrey) &&
                    !FamilyWork.Quarry(home, resident.transform.position, resident),
                    "Tamed " + name + " is excluded.");
                wildPrey.SetTamed(false);
                Check(FamilyWork.Quarry(home, resident.transform.position, resident) == wildPrey,
                    "Wild " + name + " is selected without food or cooking prerequisites.");
                float deadline = Time.time + 100f;
                // The first trace is written at once, then one every 5 seconds.
                float progress = Time.time;

                // The hunter's brain is driven until every loot item reaches
                // the chest or the deadline passes.
                while (Time.time < deadline && inputs.Any(n => chest.GetInventory().CountItems(
                    ZNetScene.instance.GetPrefab(n).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, true) == 0))
                {
                    // The brain component is disabled, so its update is called by hand once per
                    // frame.
                    resident.Brain.UpdateAI(Time.deltaTime);
                    if (Time.time >= progress)
                    {
                        progress = Time.time + 5f;
                        // Periodic trace of the hunter's progress.
                        File.AppendAllText(report,
                            "TRACE " + name + " " + resident.Activity +
                            " chore=" + resident.Chore + " status=" + resident.WorkStatus +
                            " at=" + resident.transform.position +
                            " prey=" + (resident.Brain.Prey ? resident.Brain.Prey.name : "none") + "\n");
                    }
                    yield return null;
                }
                // A prey object that has already been destroyed also counts as killed.
                Check(!wildPrey || wildPrey.IsDead(), name + " killed through autonomous native combat.");
                // At least three distinct loot types (meat, hide and trophy) are required, so a
                // prey whose drop table is too small fails here.
                Check(inputs.Length >= 3 && inputs.All(n => chest.GetInventory().CountItems(
                    ZNetScene.instance.GetPrefab(n).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, true) > 0),
                    name + " meat, hide and trophy collected and delivered to the household chest.");
                wildPrey = null;
            }

            File.AppendAllText(report, "HUNTING_PASSED\n");
            Application.Quit();
        }

        internal static Vector3 Ground(Vector3 at)
        {
            // The ray starts 100 m above the point and only hits the terrain layer; a point with
            // no terrain under it throws.
            if (!Physics.Raycast(at + Vector3.up * 100f, Vector3.down, out RaycastHit hit, 200f,
                LayerMask.GetMask("terrain")))
            {
                throw new Exception("No ground");
            }
            return hit.point + Vector3.up * 0.05f;
        }
    }
}
