/*
 * Runs an in-game integration test of death, carried remains and funerals across three separate
 * launches against the same save, with companion ageing, gear and household checks along the way.
 * Run picks its stage from the saved state of the resident named FuneralTest. If that resident is
 * missing or alive, stage one kills them and saves while carrying the body. If the body is
 * Carried, stage two reloads it and saves with a pyre burning. Otherwise stage three finishes the
 * funeral and tests player death. Require throws on the first failed check, Pass appends a line to
 * the report, and each stage that completes persists the family and a backup for the next launch.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// Real-login, real-save, fresh-process exercise of the funeral system.
/// DYNASTIES_FUNERAL_PASSED is written only after a separate process has reloaded
/// the carried and burning remains.
/// </summary>
internal static class FuneralSmoke
{
    /// <summary>
    /// Stage one overwrites this file and every Pass appends to it, so one report builds up over
    /// all three launches.
    /// </summary>
    private static string Report => Path.Combine(Paths.GameRootPath, "dynasties-funeral-test.txt");

    /// <summary>
    /// A Unity coroutine, so each yield waits for game time or a frame. A Require failure throws
    /// out of the enumerator and ends the run before the Persist and SaveBackup calls at the
    /// bottom, so a failed stage leaves no new save for the next launch.
    /// </summary>
    internal static IEnumerator Run()
    {
        var plugin = DynastyPlugin.Instance;
        var f = plugin.Family;
        var player = Player.m_localPlayer;
        plugin.Panel = false;
        // God mode stays on through stages one and two and most of stage three, and is only turned
        // off just before the deliberate player death.
        player.SetGodMode(true);
        player.SetGhostMode(true);

        // The test resident is found by name alone; if several share it, the first in the list is
        // used.
        var p = f.People.FirstOrDefault(x => x.Name == "FuneralTest");
        // Reused for two things: the health reading for the heal check in stage one, and the
        // respawn deadline in stage three.
        float injured;
        // A living FuneralTest left by an earlier aborted run is reused rather than added again.
        // Only a dead one sends the run to the later stages.
        if (p == null || p.Alive)
        {
            File.WriteAllText(Report, "Funeral integration test started.\n");
            if (p == null)
            {
                // Spawned two metres along world x from the player, at the player's height.
                p = new Person
                {
                    Name = "FuneralTest", Age = 24f, Order = "Stay",
                    X = player.transform.position.x + 2f, Y = player.transform.position.y,
                    Z = player.transform.position.z,
                };
                f.People.Add(p);
            }
            plugin.RefreshActors();
            // The one-second wait comes before reading the actor table, since RefreshActors is
            // expected to have spawned the actor by then.
            yield return new WaitForSeconds(1f);

            var actor = plugin.Actors[p.Id];
            // The brain stays off while damage is measured, so nothing but the hit changes health.
            // It is switched back on before the heal wait.
            actor.Brain.enabled = false;
            actor.Body.SetHealth(actor.Body.GetMaxHealth());
            // The test checks for exact float equality with the configured value, so any scaling
            // of max health fails it.
            Require(actor.Body.GetMaxHealth() == plugin.ResidentHealth.Value,
                "Health config not applied.");
            var modest = new HitData();
            modest.m_damage.m_damage = 20f;
            float before = actor.Body.GetHealth();
            actor.Body.ApplyDamage(modest, false, false, default);
            // Expected loss is 20 times the damage factor, within 0.2. For example, with a factor
            // of 0.5 health should drop by 10, so a reading of 9.9 passes and 9.7 fails.
            Require(Mathf.Abs(before - actor.Body.GetHealth() - 20f * plugin.ResidentDamage.Value) < 0.2f,
                "Damage resistance wrong.");
            Pass("Configured base health and half-damage resistance verified.");
            // This is informational only and asserts nothing. With no EnvMan the day length is 0,
            // so years per hour becomes 0 and the Mathf.Max floor of 0.01 avoids a division by
            // zero. For example, a 1800 s day at 1 day per year gives 3600/1800/1 = 2 years per
            // hour, so an age limit of 80 takes 40 hours.
            long dayLength = EnvMan.instance ? EnvMan.instance.m_dayLengthSec : 0L;
            float gameYearsPerHour = dayLength > 0L
                ? 3600f / dayLength / plugin.DaysPerYear.Value : 0f;
            Pass("A Valheim day is " + dayLength + "s. At " + plugin.DaysPerYear.Value +
                " day(s) per year that is " + gameYearsPerHour.ToString("0.0") +
                " years per hour awake, and a life of " + plugin.MaxAge.Value + " takes " +
                (plugin.MaxAge.Value / Mathf.Max(0.01f, gameYearsPerHour)).ToString("0.0") +
                " hours.");
            // Audit returns an empty string when everything resolved; anything else is shown in
            // the failure text.
            string namedMissing = FamilyAudio.Audit();
            Require(namedMissing == "", "Family sounds did not resolve: " + namedMissing);
            Pass("Every family sound resolved from a native game prefab.");
            actor.Brain.enabled = true;
            injured = actor.Body.GetHealth();
            yield return new WaitForSeconds(5f);
            // The 5 s wait must leave the resident alive and with more health than the post-hit
            // reading taken just before.
            Require(p.Alive && actor.Body.GetHealth() > injured, "Injury did not heal.");
            Pass("Nonlethal injury heals while the family member remains alive.");

            var lethal = new HitData();
            lethal.m_damage.m_damage = 99999f;
            // Damage is used here rather than ApplyDamage, so the resident dies through the game's
            // ordinary hit path. The damage figure is far above any health the config would give.
            actor.Body.Damage(lethal);
            yield return new WaitForSeconds(2f);
            // Death must set Remains to Ground and drop the actor from the table, and exactly one
            // RemainsInteraction must point at this person.
            Require(!p.Alive && p.Remains == "Ground" && !plugin.Actors.ContainsKey(p.Id),
                "Permanent death or actor removal failed.");
            Require(UnityEngine.Object.FindObjectsByType<RemainsInteraction>(FindObjectsSortMode.None)
                    .Count(x => x.Person.Id == p.Id) == 1, "Body missing or duplicated.");
            Pass("Lethal native damage produces one body and permanently removes the resident.");

            // The body is found by the name "Remains of " plus the person's name. The `v &&` test
            // skips destroyed objects that FindObjectsByType can still return.
            var corpses = UnityEngine.Object.FindObjectsByType<VisEquipment>(FindObjectsSortMode.None)
                .Where(v => v && v.name == "Remains of " + p.Name).ToArray();
            Require(corpses.Length == 1, "Expected exactly one body for " + p.Name +
                ", found " + corpses.Length + ".");
            Require(corpses[0].GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0,
                "Body has no skinned mesh.");
            // More than two rigidbodies means a real bone chain rather than a single collider
            // body.
            Require(corpses[0].GetComponentsInChildren<Rigidbody>(true).Length > 2,
                "Body has no physics bones.");
            Require(!corpses[0].GetComponent<Ragdoll>(), "Body kept its Ragdoll component.");
            // Any Ragdoll within 10 m of the lasting body counts as a leftover death ragdoll.
            Require(!UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None)
                    .Any(r => r && Vector3.Distance(r.transform.position,
                        corpses[0].transform.position) < 10f),
                "A temporary ragdoll was left in the world beside the lasting body.");
            Pass("The body is the real skinned character with physics bones, and no duplicate " +
                "ragdoll remains.");

            // Launching with -dynasties-carry-test skips the long AgeCheck sequence.
            if (!Environment.GetCommandLineArgs().Contains("-dynasties-carry-test"))
            {
                var ageCheck = AgeCheck(plugin, f);
                // The nested enumerator is stepped by hand and each of its yield values is passed
                // on, so the outer coroutine waits exactly as AgeCheck asks. An exception from
                // AgeCheck surfaces through MoveNext and ends Run as well.
                while (ageCheck.MoveNext())
                {
                    yield return ageCheck.Current;
                }
            }
            FamilyRemains.PickUp(p);
            yield return new WaitForSeconds(2f);
            // StartAttack must return false while carrying; with null as its first argument the
            // attack is simply refused.
            Require(FamilyRemains.IsCarrying && !player.StartAttack(null, false),
                "Carry did not block weapon attacks.");
            var bones = player.GetComponentInChildren<Animator>();
            Require(bones && bones.isHuman, "Carry skeleton unavailable.");
            // Measurements wait until the end of the frame, so the carry pose applied during the
            // frame is in place when positions are read.
            yield return new WaitForEndOfFrame();
            // Single throws if the body is missing or duplicated, which also ends the test.
            var carried = UnityEngine.Object.FindObjectsByType<VisEquipment>(FindObjectsSortMode.None)
                .Single(v => v.name == "Remains of " + p.Name).gameObject;
            Require(carried.GetComponentsInChildren<Collider>(true).All(c => !c.enabled),
                "Carried corpse still collides with placement or the player.");
            // It must be held by the centre of its torso and lie face up.
            Require(Vector3.Dot(carried.transform.forward, Vector3.up) > .99f,
                "Carried corpse is not face-up.");
            // CarryAnchor gives a point in the corpse's local space. TransformPoint moves it into
            // world space, and it must lie within 5 cm of the player's carry point.
            Require(Vector3.Distance(carried.transform.TransformPoint(
                    FamilyCorpse.CarryAnchor(carried)), FamilyRemains.CarryPoint(player)) < .05f,
                "Corpse is held by its model root instead of its torso.");
            Pass("Carried body is centred at its torso, face-up, with collisions disabled.");
            FamilyRemains.Place();
            yield return new WaitForSeconds(.5f);
            Require(!FamilyRemains.IsCarrying && p.Remains == "Ground",
                "Manual placement did not release the carried body.");
            // Placement must turn at least one collider back on; while carried, all of them had to
            // be off.
            Require(UnityEngine.Object.FindObjectsByType<VisEquipment>(FindObjectsSortMode.None)
                    .Single(v => v.name == "Remains of " + p.Name)
                    .GetComponentsInChildren<Collider>(true).Any(c => c.enabled),
                "Placed corpse did not regain physical collisions.");
            // The body is picked up again so that equipping an item can be tested as a second way
            // of releasing it.
            FamilyRemains.PickUp(p);
            yield return new WaitForSeconds(.5f);

            // Now a genuine native tool, not a synthesised animation parameter.
            var axe = ObjectDB.instance.GetItemPrefab("AxeStone").GetComponent<ItemDrop>().m_itemData.Clone();
            // The cloned item data gets its drop prefab set explicitly.
            axe.m_dropPrefab = ObjectDB.instance.GetItemPrefab("AxeStone");
            Require(player.GetInventory().AddItem(axe), "Test axe did not fit the player inventory.");
            // A single successful EquipItem call must do all of this at once: drop the body to the
            // ground, end carrying, and leave the axe equipped.
            Require(player.EquipItem(axe, false) && !FamilyRemains.IsCarrying &&
                    p.Remains == "Ground" && player.IsItemEquiped(axe),
                "Equipping an item did not place the corpse down and release the hands.");
            yield return new WaitForSeconds(.5f);
            // ReferenceEquals checks that the held weapon is the same instance that was equipped,
            // not a copy.
            Require(ReferenceEquals(player.GetCurrentWeapon(), axe),
                "Equipped axe was hidden again after releasing the corpse.");
            Require(UnityEngine.Object.FindObjectsByType<VisEquipment>(FindObjectsSortMode.None)
                    .Count(v => v.name == "Remains of " + p.Name) == 1,
                "Dropping and equipping duplicated the corpse.");
            Pass("Manual placement restores corpse collisions; equipping a real axe places it " +
                "down and frees the hands without duplication.");
            // This third pickup leaves the body Carried at save time, which sends the next launch
            // into the second branch.
            FamilyRemains.PickUp(p);
            yield return new WaitForSeconds(.5f);

            yield return new WaitForEndOfFrame();
            CaptureCarry(player);
            Pass("Picked up body, applied carry pose and blocked weapon attacks; " +
                "saving while carried.");
        }
        else if (p.Remains == "Carried")
        {
            // This stage is only reached after a reload, so the carry state must have been rebuilt
            // from the save.
            Require(FamilyRemains.IsCarrying, "Carried state did not restore.");
            Pass("Fresh-process reload retained carried remains and identity.");

            yield return new WaitForSeconds(1f);
            yield return new WaitForEndOfFrame();
            // Hand positions come from the humanoid rig of the first Animator under the player.
            var bones = player.GetComponentInChildren<Animator>();
            CaptureCarry(player);
            var carried = UnityEngine.Object.FindObjectsByType<VisEquipment>(FindObjectsSortMode.None)
                .Single(v => v.name == "Remains of " + p.Name).gameObject;
            // The torso anchor is computed once and used for two tests: within 5 cm of the carry
            // point, and within half a metre of each hand bone.
            var anchor = carried.transform.TransformPoint(FamilyCorpse.CarryAnchor(carried));
            Require(Vector3.Distance(anchor, FamilyRemains.CarryPoint(player)) < .05f,
                "Reloaded body is not supported at the centre of the hands.");
            foreach (var hand in new[] { HumanBodyBones.LeftHand, HumanBodyBones.RightHand })
            {
                Require(Vector3.Distance(bones.GetBoneTransform(hand).position, anchor) < .5f,
                    "Carrying hand does not support the torso.");
            }
            Pass("Both hands support the torso after native animation and fresh-process reload.");

            // Another still is rendered after more animation time. It overwrites the same image
            // file, so only the last capture of a launch is kept.
            yield return new WaitForSeconds(2f);
            yield return new WaitForEndOfFrame();
            CaptureCarry(player);
            yield return new WaitForSeconds(1f);
            FamilyRemains.Place();

            // Materials in the player's own pack.
            var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>()
                .m_itemData.Clone();
            wood.m_stack = 10;
            player.GetInventory().AddItem(wood);
            var resin = ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>()
                .m_itemData.Clone();
            resin.m_stack = 5;
            player.GetInventory().AddItem(resin);

            FamilyRemains.Prepare(p);
            FamilyRemains.Light(p);
            yield return new WaitForSeconds(3f);
            // Three seconds after lighting, Remains must be Burning with BurnSeconds strictly
            // between 0 and 30. The save made at the end of this stage is taken mid-funeral.
            Require(p.Remains == "Burning" && p.BurnSeconds < 30f &&
                    p.BurnSeconds > 0f, "Pyre did not burn.");
            UnityEngine.ScreenCapture.CaptureScreenshot(Path.Combine(Paths.GameRootPath,
                "dynasties-pyre.png"));
            Pass("Placed remains, spent materials and lit pyre; saving mid-funeral.");
        }
        else
        {
            // Either state is accepted, because the pyre's progress at reload depends on what the
            // last save held.
            Require(p.Remains == "Burning" ||
                    p.Remains == "Ashes", "Unexpected funeral reload state.");
            Pass("Fresh-process reload retained funeral progress.");
            yield return new WaitForSeconds(2f);
            UnityEngine.ScreenCapture.CaptureScreenshot(Path.Combine(Paths.GameRootPath,
                "dynasties-pyre.png"));
            yield return new WaitForSeconds(30f);
            // After another 30 s the funeral must have reached Ashes, and exactly one
            // RemainsInteraction may remain for the person.
            Require(p.Remains == "Ashes" && !p.Alive,
                "Funeral did not finish.");
            Require(UnityEngine.Object.FindObjectsByType<RemainsInteraction>(FindObjectsSortMode.None)
                    .Count(x => x.Person.Id == p.Id) == 1, "Memorial duplicated.");
            Pass("Funeral finishes as one persistent ash memorial.");

            // The first dead person whose body is still on the ground or carried is used. First
            // throws when there is none.
            var parent = f.People.First(x => !x.Alive &&
                (x.Remains == "Ground" ||
                 x.Remains == "Carried"));
            var deathPoint = new Vector3(parent.X, parent.Y, parent.Z) + Vector3.right;
            player.transform.position = deathPoint;
            // The transform and the Rigidbody are both moved so the body and its physics agree on
            // the new spot, one metre along x from that body.
            player.GetComponent<Rigidbody>().position = deathPoint;
            // A body already restored as Carried is not picked up a second time.
            if (parent.Remains == "Ground")
            {
                FamilyRemains.PickUp(parent);
            }
            yield return new WaitForSeconds(2f);
            yield return new WaitForEndOfFrame();
            CaptureCarry(player);
            yield return new WaitForSeconds(1f);
            // The Id is kept so the same person can be found again in plugin.Family after the
            // respawn.
            var parentId = parent.Id;

            player.SetGodMode(false);
            player.SetGhostMode(false);
            // A Self hit of the same huge damage kills the player now that god mode is off.
            var playerDeath = new HitData { m_hitType = HitData.HitType.Self };
            playerDeath.m_damage.m_damage = 99999f;
            player.Damage(playerDeath);
            yield return new WaitForSeconds(.5f);
            Require(parent.Remains == "Ground" && !FamilyRemains.IsCarrying,
                "Player death did not drop carried remains.");
            // The variable now holds a deadline 90 real-time seconds ahead. realtimeSinceStartup
            // ignores time scale, so the wait holds even if game time is slowed around death.
            injured = Time.realtimeSinceStartup + 90f;
            // The loop waits while there is no local player or it is still the dead one, and stops
            // once a new Player object exists or the deadline passes. A timeout shows up as a
            // failure in the check below.
            while ((!Player.m_localPlayer || Player.m_localPlayer == player) &&
                   Time.realtimeSinceStartup < injured)
            {
                yield return null;
            }
            yield return new WaitForSeconds(5f);
            // After respawn the family generation must be exactly 2, the active member alive, and
            // the dropped body still on the ground.
            Require(Player.m_localPlayer && plugin.Family.Generation == 2 &&
                    plugin.Family.Active.Alive && plugin.Family.People.Single(
                        x => x.Id == parentId).Remains == "Ground",
                "Ordinary respawn lost remains or changed generation.");
            player = Player.m_localPlayer;
            // The closing marker appears only in this stage's message, so it reaches the report
            // only after all three launches pass.
            Pass("Player death drops carried remains; ordinary respawn preserves both identity " +
                "and body. DYNASTIES_FUNERAL_PASSED");
        }

        if (Player.m_localPlayer)
        {
            // Checked again because the player may be the respawned one. This clears ghost mode on
            // whichever local player exists at the end of any stage.
            Player.m_localPlayer.SetGhostMode(false);
        }
        // The family is persisted first, then the backup is made.
        plugin.Persist();
        plugin.SaveBackup();
    }

    /// <summary>
    /// Runs inside stage one. It adds temporary people, checks ageing, gear, cargo and household
    /// work, and removes each of them again before returning.
    /// </summary>
    private static IEnumerator AgeCheck(DynastyPlugin plugin, FamilyState f)
    {
        // An elder close to the end of life.
        var elder = new Person
        {
            Name = "AgeTest", Age = plugin.MaxAge.Value - 4f,
            Order = "Stay",
            X = Player.m_localPlayer.transform.position.x + 3f,
            Y = Player.m_localPlayer.transform.position.y,
            Z = Player.m_localPlayer.transform.position.z,
        };
        // The elder starts 4 years short of the age limit, placed 3 m along x from the player.
        f.People.Add(elder);
        plugin.RefreshActors();
        yield return new WaitForSeconds(1f);

        var a = plugin.Actors[elder.Id];
        Require(!a.CanFight && a.IsElder, "An elder should be out of the fight.");
        // The expected ceiling is the configured health scaled by the Frailty factor for this age.
        // The actor's MaxHealth must match it within 0.5 and stay below an adult's.
        float capped = plugin.ResidentHealth.Value *
            FamilyState.Frailty(elder.Age, plugin.ElderAge.Value, plugin.MaxAge.Value);
        Require(capped < plugin.ResidentHealth.Value,
            "An elder should be frailer than an adult.");
        Require(Mathf.Abs(a.MaxHealth - capped) < .5f, "Elder health ceiling wrong: " +
            a.MaxHealth + " vs " + capped);
        Pass("Elders are frail and stay out of fighting.");

        // An old age: it must end peacefully.
        elder.Age = plugin.MaxAge.Value + 1f;
        // An Iron stack of 3, tagged in custom data with the elder's Id, goes into the pack before
        // ageing. Afterwards the saved pack must be empty.
        var keepsake = FamilyGear.Build(new GearSlot { Prefab = "Iron", Quality = 1 });
        keepsake.m_stack = 3;
        keepsake.m_customData["DynastiesAgeTest"] = elder.Id;
        a.Pack.GetInventory().AddItem(keepsake);
        // The empty-pack check runs straight after this call, before any wait, so AgeTheFamily
        // must clear the saved pack itself.
        plugin.AgeTheFamily();
        Require(elder.Pack.Count == 0, "Old age stranded cargo in the family save.");
        plugin.Persist();
        yield return new WaitForSeconds(2f);
        // A death from old age must be flagged DiedOfAge and leave exactly one named body on the
        // ground.
        Require(!elder.Alive && elder.DiedOfAge && elder.Remains == "Ground",
            "A peaceful death left no body.");
        int bodies = UnityEngine.Object.FindObjectsByType<VisEquipment>(FindObjectsSortMode.None)
            .Count(v => v && v.name == "Remains of " + elder.Name);
        Require(bodies == 1, "A peaceful death should leave exactly one body, found " +
            bodies + ".");
        Pass("A long life ends peacefully and leaves a real body to bury.");

        // Native equipment: a companion armed up must wield, wear and defend with the
        // exact item they were given.
        var armed = new Person
        {
            Name = "GearTest", Age = 30f, Order = "Stay",
            X = Player.m_localPlayer.transform.position.x + 4f,
            Y = Player.m_localPlayer.transform.position.y,
            Z = Player.m_localPlayer.transform.position.z,
        };
        // The quality given here, 2 for the sword, must survive equipping; it is checked on the
        // equipped weapon below.
        armed.Wear("Weapon", "SwordIron", 2);
        armed.Wear("Shield", "ShieldWood", 1);
        armed.Wear("Chest", "ArmorIronChest", 1);
        f.People.Add(armed);
        plugin.RefreshActors();
        yield return new WaitForSeconds(1f);
        var soldier = plugin.Actors[armed.Id];
        soldier.ApplyGear();
        yield return new WaitForSeconds(1f);

        var weapon = soldier.Body.GetCurrentWeapon();
        // `weapon.m_dropPrefab &&` tests for a live Unity object before its name is read.
        Require(weapon != null && weapon.m_dropPrefab &&
                weapon.m_dropPrefab.name == "SwordIron",
            "Given weapon not equipped, got " + (weapon?.m_dropPrefab
                ? weapon.m_dropPrefab.name : "nothing"));
        Require(weapon.m_quality == 2, "Weapon quality lost, got " + weapon.m_quality);
        Require(soldier.HasShield,
            "Given shield not equipped.");
        Require(soldier.Body.GetBodyArmor() > 0f, "Given armour gives no protection.");
        // Blocking is switched on only to confirm the body reports IsBlocking, then switched off
        // again.
        soldier.SetBlocking(true);
        Require(soldier.Body.IsBlocking(), "A companion with a shield could not raise it.");
        soldier.SetBlocking(false);
        Pass("Equipment handed to a companion becomes real gear with native armour " +
            "and blocking.");

        // Worn equipment must not weigh on them, and an old one must not carry as much.
        Require(!soldier.Overloaded, "A normal load should not encumber an adult: " +
            soldier.Load + " of " + soldier.Capacity);
        Require(soldier.GearWeight > 0f, "Worn equipment should weigh something on its own.");
        // Worn gear has weight of its own but must add nothing to Load, which only cargo raises.
        Require(soldier.Load == 0f, "Worn equipment must not count against what they can haul.");
        Require(!soldier.Body.IsEncumbered(), "An unloaded companion reported as encumbered.");

        // Now give them a whole set, and compare with what an elder can haul.
        armed.Wear("Weapon", "SledgeIron", 1);
        armed.Wear("Shield", "ShieldIronTower", 1);
        armed.Wear("Chest", "ArmorIronChest", 1);
        armed.Wear("Legs", "ArmorIronLegs", 1);
        armed.Wear("Helmet", "HelmetIron", 1);
        soldier.ApplyGear();
        yield return new WaitForSeconds(.5f);

        // The capacity of an age-79 person is computed directly from the config and must come out
        // below the adult's.
        float old = FamilyState.Capacity(new Person { Age = 79f },
            plugin.CarryCapacity.Value, plugin.ElderAge.Value, plugin.MaxAge.Value);
        Require(old < soldier.Capacity, "An elder should not carry as much as an adult.");
        Require(!soldier.Overloaded, "Worn equipment must never encumber anyone: " +
            soldier.Load + " of " + soldier.Capacity);
        Require(soldier.WornArmor > 0f, "A full iron set gives no armour.");
        Pass("A full iron set weighs " + Mathf.RoundToInt(soldier.GearWeight) + " and gives " +
            Mathf.RoundToInt(soldier.WornArmor) + " armour, none of it counted against " +
            "hauling. An adult hauls " + Mathf.RoundToInt(soldier.Capacity) + ", an elder " +
            Mathf.RoundToInt(old) + ".");

        // Cargo, and what it costs to carry.
        var pack = soldier.Pack;
        Require(pack != null && pack.GetInventory() != null, "A companion has no pack.");
        var iron = NativeFixture.Require<GameObject>(ObjectDB.instance.GetItemPrefab("Iron"),
            "native Iron prefab");
        // The second test catches a destroyed Unity object that a plain null comparison would
        // miss.
        Require(iron != null && iron, "Iron prefab missing from the object database.");
        float before = soldier.Load;
        var cargo = iron.GetComponent<ItemDrop>().m_itemData.Clone();
        cargo.m_dropPrefab = iron;
        cargo.m_stack = 20;
        pack.GetInventory().AddItem(cargo);
        Require(soldier.PackWeight > 0f, "Cargo in the pack weighs nothing.");
        Require(soldier.Load > before, "Cargo did not add to what they are carrying.");
        // Twenty iron plus the full iron set must push Load past Capacity. The game's own
        // IsEncumbered must agree.
        Require(soldier.Overloaded, "Twenty iron plus a full iron set should overload a " +
            "companion at " + soldier.Load + " of " + soldier.Capacity);
        Require(soldier.Body.IsEncumbered(), "An overloaded companion is not encumbered by the game.");

        // The pack must survive a save.
        soldier.SavePack();
        // After SavePack the family record must hold one entry with a stack of 20. LoadPack must
        // rebuild it at the clone's weight within 0.5.
        Require(armed.Pack.Count == 1 && armed.Pack[0].Stack == 20,
            "Cargo did not reach the family save.");
        soldier.LoadPack();
        Require(Mathf.Abs(soldier.PackWeight - cargo.GetWeight(-1)) < .5f,
            "Cargo changed weight on reload.");
        Pass("A companion hauls real cargo, its weight counts, and it survives a save.");

        // Empty the pack again before the home test, so it cannot be carried back
        // into the family save after the soldier is despawned.
        pack.GetInventory().RemoveAll();
        soldier.SavePack();

        // The actor is despawned only if it is present and not destroyed. It is then removed from
        // the actor table and the family, and persisted.
        if (plugin.Actors.TryGetValue(armed.Id, out var dispatched) && dispatched)
        {
            dispatched.Despawn();
        }
        plugin.Actors.Remove(armed.Id);
        f.People.Remove(armed);
        plugin.Persist();
        yield return new WaitForSeconds(1f);

        // And the household: a bed claimed, and a meal taken from a real chest.
        var here = Player.m_localPlayer.transform.position;
        // A second resident with the Home order, placed 2 m along x. SetHome is called after
        // adding them.
        var keeper = new Person
        {
            Name = "HomeTest", Age = 30f, Order = "Home",
            X = here.x + 2f, Y = here.y, Z = here.z,
        };
        f.People.Add(keeper);
        plugin.SetHome();
        plugin.RefreshActors();
        yield return new WaitForSeconds(1f);
        var worker = plugin.Actors[keeper.Id];

        // A bed, a chest and a hearth of their own, so the checks below do not depend on
        // whatever the world happens to have around the start.
        var bedPrefab = NativeFixture.Require<GameObject>(ZNetScene.instance.GetPrefab("bed"),
            "native bed prefab");
        var chestPrefab = NativeFixture.Require<GameObject>(
            ZNetScene.instance.GetPrefab("piece_chest_wood"), "native wood chest prefab");
        var firePrefab = NativeFixture.Require<GameObject>(ZNetScene.instance.GetPrefab("fire_pit"),
            "native firepit prefab");
        Require(bedPrefab && chestPrefab && firePrefab,
            "A household prefab is missing from the scene.");
        // The bed, chest and hearth are placed 4 m right, left and forward of the player, so each
        // has a fixed, known position.
        var bed = UnityEngine.Object.Instantiate(bedPrefab, here + Vector3.right * 4f,
            Quaternion.identity);
        var chest = UnityEngine.Object.Instantiate(chestPrefab, here + Vector3.left * 4f,
            Quaternion.identity);
        var hearth = UnityEngine.Object.Instantiate(firePrefab, here + Vector3.forward * 4f,
            Quaternion.identity);
        // The chest's creator is set to the local player's ID.
        chest.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(), default);
        yield return new WaitForSeconds(1f);
        // Forget and Invalidate clear the cached household lookups so the newly spawned bed, chest and hearth
        // are found.
        FamilyHome.Forget(); PlayerHomeStorage.Invalidate();

        // Claiming a bed, keeping it, and no one else being able to take it.
        var claimed = FamilyHome.ClaimBed(keeper, plugin.Home, f);
        Require(claimed, "No bed was claimed even though one stands nearby.");
        Require(keeper.HasBed, "The claim was not recorded on the family member.");
        Require(FamilyHome.ClaimBed(keeper, plugin.Home, f) == claimed,
            "A second look claimed a different bed.");
        // The rival is added to the family only, never spawned, and is removed right after the
        // check.
        var rival = new Person { Name = "RivalTest", Age = 30f };
        f.People.Add(rival);
        Require(FamilyHome.ClaimBed(rival, plugin.Home, f) == null,
            "Two family members claimed the same bed.");
        f.People.Remove(rival);
        Pass("A family member claims a bed of their own and keeps it.");

        // Eating: an empty belly with food in a chest, and a real meal afterwards.
        var meal = NativeFixture.Require<GameObject>(
            ZNetScene.instance.GetPrefab("Honey") ?? ZNetScene.instance.GetPrefab("Raspberry"),
            "native meal prefab");
        Require(meal, "No food prefab available for the meal check.");
        var portion = meal.GetComponent<ItemDrop>().m_itemData.Clone();
        portion.m_dropPrefab = meal;
        portion.m_stack = 3;
        // Three portions go into the new chest, so Pantry must now find a chest holding food.
        chest.GetComponent<Container>().GetInventory().AddItem(portion);
        Require(FamilyHome.Pantry(plugin.Home) != null,
            "A chest with food in it was not recognised as a pantry.");

        keeper.LastMealDay = -1;          // they have not eaten in their whole life
        Require(FamilyState.WantsAMeal(keeper, plugin.WorldDays,
                    plugin.DaysBetweenMeals.Value),
            "Someone who has never eaten is not hungry.");
        // Health is halved first, so the meal has room to show a measurable restore.
        worker.Body.SetHealth(worker.Body.GetMaxHealth() * .5f);
        float healthBefore = worker.Body.GetHealth();
        int stock = chest.GetComponent<Container>().GetInventory().NrOfItems();
        Require(FamilyHome.Eat(worker, FamilyHome.Pantry(plugin.Home)),
            "The meal was refused.");
        Require(chest.GetComponent<Container>().GetInventory().NrOfItems() <= stock,
            "Eating did not consume anything.");
        Require(worker.Body.GetHealth() > healthBefore, "Eating did not restore any health.");
        // Eating must also update the meal record, so WantsAMeal turns false for the same day
        // count.
        Require(!FamilyState.WantsAMeal(keeper, plugin.WorldDays, plugin.DaysBetweenMeals.Value),
            "They are still hungry after eating.");
        Pass("A family member eats from a household chest and is the better for "
            + "it.");

        // Tending the fire: a cold hearth, and wood in the house, but not in their pack.
        var fire = hearth.GetComponent<Fireplace>();
        var fireView = hearth.GetComponent<ZNetView>();
        // The fuel value is written straight to the hearth's ZDO to make it cold. The firewood is
        // cloned from that fireplace's own fuel item, so it is always a fuel the hearth accepts.
        fireView.GetZDO().Set(ZDOVars.s_fuel, 0f);
        var wood = fire.m_fuelItem.m_itemData.Clone();
        wood.m_dropPrefab = fire.m_fuelItem.gameObject;
        wood.m_stack = 5;
        chest.GetComponent<Container>().GetInventory().AddItem(wood);
        // The cache is cleared so HungryFire sees the emptied hearth and the wood just added.
        FamilyHome.Forget();
        var cold = FamilyHome.HungryFire(plugin.Home);
        Require(cold, "A fire with no fuel and wood in the house was not noticed.");
        // The worker is moved next to the chest for the fetch, and next to the hearth for
        // refuelling, so each step is tried from where it would happen.
        worker.transform.position = chest.transform.position;
        // BeginSupply names the target, the source container, the item and the amount, here 5
        // logs. FetchSupplies then takes them from the chest.
        Require(worker.BeginSupply(cold, chest.GetComponent<Container>(), wood, 5) &&
                worker.FetchSupplies(chest.GetComponent<Container>()),
            "Firewood fetch failed.");
        worker.transform.position = cold.transform.position;
        Require(FamilyHome.Refuel(worker, cold), "Feeding the fire was refused.");
        yield return new WaitForSeconds(.5f);
        // Success is read back from the ZDO fuel value after half a second, not from Refuel's
        // return value.
        Require(fireView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f,
            "The fire was not actually fed.");
        Pass("A family member fetches firewood and feeds a cold hearth.");

        // They can pick what is ripe around the house themselves ...
        var pickable = ZNetScene.instance.GetPrefab("RaspberryBush")
            ?? ZNetScene.instance.GetPrefab("Pickable_Mushroom");
        Require(pickable, "No pickable food prefab available.");
        // A berry bush, or a mushroom if the bush prefab is missing, is placed 3 m to the right.
        var bush = UnityEngine.Object.Instantiate(pickable,
            here + Vector3.right * 3f, Quaternion.identity);
        var cookingPrefab = NativeFixture.Require<GameObject>(
            ZNetScene.instance.GetPrefab("piece_cookingstation"), "native cooking station prefab");
        Require(cookingPrefab, "No cooking station prefab available.");
        var underFire = UnityEngine.Object.Instantiate(firePrefab,
            here + Vector3.back * 3f, Quaternion.identity);
        // A second fire pit goes 3 m behind the player and is filled to its maximum fuel. The
        // cooking station sits 0.3 m above it, so it has a lit fire under it.
        underFire.GetComponent<ZNetView>().GetZDO()
            .Set(ZDOVars.s_fuel, underFire.GetComponent<Fireplace>().m_maxFuel);
        var cooker = UnityEngine.Object.Instantiate(cookingPrefab,
            here + Vector3.back * 3f + Vector3.up * .3f, Quaternion.identity);

        yield return new WaitForSeconds(2f);
        yield return new WaitForSeconds(1f);
        // Both caches are cleared after the three-second wait, so the new bush and station are
        // found.
        FamilyHome.Forget();
        FamilyWork.Forget();
        var ripe = NativeFixture.Require<Pickable>(bush.GetComponentInChildren<Pickable>(),
            "native pickable berry bush");
        // The bush must start unpicked. Harvest must then leave it picked after a one-second wait.
        Require(ripe && !ripe.GetPicked(), "The bush is not pickable.");
        Require(FamilyWork.RipeCrop(plugin.Home, worker.transform.position) != null,
            "A ripe bush beside them was not noticed.");
        Require(FamilyWork.Harvest(worker, ripe), "Picking the bush was refused.");
        yield return new WaitForSeconds(1f);
        Require(ripe.GetPicked(), "The bush was not actually picked.");
        Pass("A family member picks ripe food from the land.");

        // ... and carry what they pick rather than eating it standing there.
        var loose = FamilyWork.LooseSupplies(plugin.Home, worker.transform.position);
        Require(loose, "The picked food was not found lying on the ground.");
        // The pack is emptied first, so CarryingSupplies can only be true for what Gather just
        // collected.
        worker.Pack.GetInventory().RemoveAll();
        Require(FamilyWork.Gather(worker, loose), "Gathering the food was refused.");
        Require(FamilyWork.CarryingSupplies(worker), "The gathered food is not in their pack.");
        Pass("A family member gathers what they picked into their own pack.");

        // Coming back to the house, they stock the pantry with it ...
        var pantry = FamilyHome.NearestChest(plugin.Home, worker.transform.position);
        Require(pantry, "No household chest to stock.");
        // Stock returns the amount moved into the chest, which must be above zero, and the pack
        // must end up with nothing left.
        Require(FamilyWork.Stock(worker, pantry) > 0,
            "Nothing was stocked into the pantry.");
        Require(!FamilyWork.CarryingSupplies(worker),
            "They kept the food instead of stocking it.");
        Pass("A family member stocks the household pantry with what they gathered.");

        // ... and a meal is put on to cook from what it holds.
        worker.Person.LastMealDay = -1;
        // The first conversion with both a raw and a cooked prefab is used, and two raw items are
        // put in the pantry.
        var ingredient = cooker.GetComponent<CookingStation>().m_conversion
            .FirstOrDefault(c => c.m_from && c.m_to);
        Require(ingredient != null, "The cooking station knows no recipes.");
        var food = ingredient.m_from.GetComponent<ItemDrop>().m_itemData.Clone();
        food.m_dropPrefab = ingredient.m_from.gameObject;
        food.m_stack = 2;
        pantry.GetInventory().AddItem(food);
        FamilyWork.Forget();
        var roasting = FamilyWork.FreeStation(plugin.Home);
        Require(roasting, "A lit station with a free slot and raw food in the house "
            + "was not noticed.");
        // The ingredient's count is taken before the fetch, so the drop after cooking can be
        // measured.
        int others = pantry.GetInventory().CountItems(food.m_shared.m_name);
        // Any earlier supply job, such as the firewood run, is cancelled before the new fetch
        // begins.
        worker.CancelSupply();
        worker.transform.position = pantry.transform.position;
        Require(worker.BeginSupply(roasting, pantry, food, 1) && worker.FetchSupplies(pantry),
            "Ingredient fetch failed.");
        worker.transform.position = roasting.transform.position;
        Require(FamilyWork.StartCooking(worker, roasting), "Putting food on to cook was refused.");
        Require(pantry.GetInventory().CountItems(food.m_shared.m_name) < others,
            "Cooking did not take the ingredient from the chest.");
        Pass("A family member takes a raw ingredient from the pantry and puts it on to cook.");

        // Leave nothing behind for the next checks, and no bed or chest of their own.
        foreach (var junk in new[] { bush, cooker, underFire })
        {
            if (junk)
            {
                ZNetScene.instance.Destroy(junk);
            }
        }
        // The keeper is removed from the family before despawning; this order is the reverse of
        // the soldier's cleanup.
        f.People.Remove(keeper);
        if (plugin.Actors.TryGetValue(keeper.Id, out var gone) && gone)
        {
            gone.Despawn();
        }
        plugin.Actors.Remove(keeper.Id);
        foreach (var junk in new[] { bed, chest, hearth })
        {
            if (junk)
            {
                ZNetScene.instance.Destroy(junk);
            }
        }
        plugin.Persist();
        yield return new WaitForSeconds(1f);

        // The elder who died of old age is removed last, after the household objects are gone.
        f.People.Remove(elder);
        plugin.Persist();
        yield return new WaitForSeconds(1f);
    }

    /// <summary>
    /// Renders one still of the player from a temporary camera and light into a PNG in the game
    /// root, overwriting the previous one.
    /// </summary>
    private static void CaptureCarry(Player player)
    {
        var cameraObject = new GameObject("Carry verification camera");
        var camera = cameraObject.AddComponent<Camera>();
        // The camera stays disabled, so it draws only on the explicit Render call and never into
        // the game view.
        camera.enabled = false;
        // The camera position is in the player's local space, 2.4 right, 1.8 up and 3.4 forward,
        // aimed 1.05 m above the player's origin.
        camera.transform.position = player.transform.TransformPoint(
            new Vector3(2.4f, 1.8f, 3.4f));
        camera.transform.LookAt(player.transform.position + Vector3.up * 1.05f);
        camera.fieldOfView = 48f;
        camera.farClipPlane = 100f;
        camera.clearFlags = CameraClearFlags.Skybox;
        var lightObject = new GameObject("Carry verification light");
        lightObject.transform.position = player.transform.TransformPoint(
            new Vector3(0f, 3f, 2f));
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.intensity = 2f;
        light.range = 8f;

        // The render target is 1000 by 800 with a 24-bit depth buffer. The readable texture has
        // the same size, and ReadPixels copies the whole rectangle from the active target.
        var target = new RenderTexture(1000, 800, 24);
        var image = new Texture2D(1000, 800, TextureFormat.RGB24, false);
        // ReadPixels reads from the active render texture, so the previous one is saved here and
        // put back in the finally block.
        var previous = RenderTexture.active;
        try
        {
            camera.targetTexture = target;
            camera.Render();
            RenderTexture.active = target;
            image.ReadPixels(new Rect(0, 0, 1000, 800), 0, 0);
            image.Apply();
            File.WriteAllBytes(Path.Combine(Paths.GameRootPath, "dynasties-carry.png"),
                image.EncodeToPNG());
        }
        finally
        {
            // All cleanup runs even if rendering or writing fails: the render texture is released,
            // and every temporary object is destroyed.
            RenderTexture.active = previous;
            camera.targetTexture = null;
            target.Release();
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(image);
            UnityEngine.Object.Destroy(cameraObject);
            UnityEngine.Object.Destroy(lightObject);
        }
    }

    /// <summary>
    /// DoesNotReturnIf(false) tells nullable flow analysis that the condition holds after the call.
    /// A failure throws a plain Exception carrying the message, which ends the coroutine.
    /// </summary>
    private static void Require([DoesNotReturnIf(false)] bool result, string failure)
    {
        if (!result)
        {
            throw new Exception(failure);
        }
    }

    /// <summary>
    /// Each message is written to the report with a PASS prefix and to the Unity log with a
    /// DYNASTIES_FUNERAL tag.
    /// </summary>
    private static void Pass(string message)
    {
        File.AppendAllText(Report, "PASS " + message + "\n");
        UnityEngine.Debug.Log("DYNASTIES_FUNERAL: " + message);
    }
}
