/*
 * Runs an in-game smoke test as a coroutine. It drives one adult companion through several cases:
 * passive durability drain, shield blocking and armour hits, bow fire at a spawned troll, backing
 * away, withdrawal guards, wounded retreat and dodging a troll attack. Each passing Check appends
 * a line to a text report, and the first failure throws. Run is entered twice, with reload false
 * and then true. The first pass ends by saving a broken bow and 7 arrows, and the reload pass
 * first asserts that this state survived. Both passes finish by saving and quitting the
 * application.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

/// <summary>Native bow/melee/retreat/durability integration.</summary>
internal static class ArcherySmoke
{
    /// <summary>
    /// The report sits beside the executable. The first pass overwrites it, and every other write
    /// appends.
    /// </summary>
    static string Report => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dynasties-archery-test.txt");
    static void Check(bool ok, string text)
    {
        // Throwing stops the coroutine, so later checks and the pass markers are never written. A
        // missing marker in the report therefore means a failure.
        if (!ok) throw new Exception("Archery: " + text);
        File.AppendAllText(Report, "PASS " + text + "\n");
    }
    static void Put(FamilyActor actor, Vector3 at)
    {
        // The move direction is cleared first so the body does not keep walking. Transform and
        // Rigidbody positions are both set and velocity is zeroed. SyncTransforms makes physics
        // see the new spot in the same frame.
        actor.Body.SetMoveDir(Vector3.zero);
        actor.transform.position = at;
        actor.GetComponent<Rigidbody>().position = at;
        actor.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        Physics.SyncTransforms();
    }

    internal static IEnumerator Run(bool reload)
    {
        var plugin = DynastyPlugin.Instance;
        var player = Player.m_localPlayer; var family = plugin.Family;
        // God and ghost mode keep the player out of the fight. The panel is closed before driving
        // the actors.
        player.SetGodMode(true); player.SetGhostMode(true); plugin.Panel = false;
        foreach (var other in plugin.Actors.Values)
        {
            // Disabling every actor component and brain means AI only ticks when this test calls
            // it. Resetting meal and relief days to today keeps needs from interrupting combat.
            other.enabled = false; other.Brain.enabled = false;
            other.Person.Order = "Stay";
            other.Person.LastMealDay = other.Person.LastReliefDay = plugin.WorldDays;
        }
        // First() throws if no adult exists, which fails the run.
        var actor = plugin.Actors.Values.First(a => a.Person.Age >= 18f);
        var person = actor.Person;
        if (reload)
        {
            // These expectations mirror how the first pass ends: 7 arrows added and bow durability
            // forced to 0.
            var restoredBow = FamilyArchery.Bow(actor);
            Check(restoredBow != null && restoredBow.m_durability == 0f,
                "Broken bow survives restart without repair or replacement.");
            Check(actor.Pack.GetInventory().CountItems("$item_arrow_wood", -1, true) == 7,
                "Remaining arrows survive restart exactly.");
            Check(FamilyGear.SlotFor(restoredBow) == "Weapon", "Saved bow remains a supported weapon.");
            File.AppendAllText(Report, "ARCHERY_RELOAD_PASSED\n");
        }
        if (!reload) File.WriteAllText(Report, "Native bow and troll combat integration.\n");
        else File.AppendAllText(Report, "Rerunning combat checks after reload.\n");

        // NPC durability does not drain from ordinary activity.
        var worn = FamilyGear.Build(new PackItem { Prefab = "Torch", Stack = 1 });
        worn.m_durability = 20f;
        // The same torch at durability 20 is drained first by the NPC body, which must leave it
        // unchanged, then by the player, which must lower it.
        var drain = AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability");
        drain.Invoke(actor.Body, new object[] { worn, 1f });
        Check(worn.m_durability == 20f, "NPC passive equipment drain is skipped.");
        drain.Invoke(player, new object[] { worn, 1f });
        Check(worn.m_durability < 20f, "Player passive durability drain remains active.");

        // Native block and armour-hit paths use the actual NPC shield and armour.
        person.Wear("Shield", "ShieldWood", 1, "");
        person.Wear("Chest", "ArmorLeatherChest", 1, "");
        actor.ApplyGear();
        var shield = actor.Body.GetInventory().GetAllItems().First(i => FamilyGear.PrefabName(i) == "ShieldWood");
        // Fractional durabilities make any write, including a repair to full, detectable by exact
        // equality.
        shield.m_durability = 12.25f;
        // The direction is the reverse of the actor's facing, so the hit comes from the front.
        var hit = new HitData
        {
            m_dir = -actor.transform.forward,
            m_point = actor.transform.position,
            m_damage = new HitData.DamageTypes { m_blunt = 5f },
        };
        AccessTools.Method(typeof(Humanoid), "BlockAttack").Invoke(actor.Body, new object[] { hit, (Character)player });
        Check(hit.GetTotalDamage() < 5f && shield.m_durability == 12.25f,
            "Native NPC blocking absorbs damage without shield wear.");
        var armour = actor.Body.GetInventory().GetAllItems().First(i => FamilyGear.PrefabName(i) == "ArmorLeatherChest");
        armour.m_durability = 15.5f;
        // The same HitData, already reduced by the block, is reused for the armour path.
        AccessTools.Method(typeof(Character), "DamageArmorDurability").Invoke(actor.Body, new object[] { hit });
        Check(armour.m_durability == 15.5f, "NPC armour damage hook preserves durability.");
        // Capture writes the live gear back into the person's slots. Rebuilding from those slots
        // shows whether durability round-trips.
        FamilyGear.Capture(actor);
        Check(FamilyGear.Build(person.Worn("Shield")).m_durability == 12.25f
            && FamilyGear.Build(person.Worn("Chest")).m_durability == 15.5f,
            "Equipment serialization preserves existing durability without free repairs.");
        person.TakeOff("Shield"); person.TakeOff("Chest"); actor.ApplyGear();

        person.Order = "Follow"; person.CombatMode = "Defend"; person.Works = true;
        // The cube is 30 by 60 and centred 5 m ahead of a point 12 m above the player. It spans
        // roughly 25 m behind to 35 m ahead, so both the actor and the troll at +20 stand on it.
        var origin = player.transform.position + Vector3.up * 12f;
        var deck = GameObject.CreatePrimitive(PrimitiveType.Cube);
        deck.name = "Disposable combat platform"; deck.layer = LayerMask.NameToLayer("piece");
        deck.transform.position = origin + new Vector3(0f, -0.5f, 5f);
        deck.transform.localScale = new Vector3(30f, 1f, 60f);
        Put(actor, origin); player.transform.position = origin + Vector3.left * 8f;
        person.Wear("Weapon", "Bow", 1, ""); actor.ApplyGear();
        var pack = actor.Pack.GetInventory(); pack.RemoveAll();
        pack.AddItem(FamilyGear.Build(new PackItem { Prefab = "ArrowWood", Stack = 20 }));
        var bowItem = FamilyArchery.Bow(actor);
        Check(bowItem != null && FamilyGear.SlotFor(bowItem) == "Weapon", "Ordinary bow equips through the companion weapon slot.");

        // The troll's BaseAI is disabled so it stands still. The 2 second wait lets it settle
        // before health is read.
        var troll = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), origin + Vector3.forward * 20f, Quaternion.identity).GetComponent<Humanoid>();
        troll.GetComponent<BaseAI>().enabled = false;
        yield return new WaitForSeconds(2f); troll.SetMoveDir(Vector3.zero);
        // Raising the actor's health to 1000 keeps it alive through the ranged phase.
        actor.Body.SetMaxHealth(1000f); actor.Body.SetHealth(1000f);
        // Private fields are set by reflection to force the target and an ordered attack.
        AccessTools.Field(typeof(FamilyAI), "_target").SetValue(actor.Brain, troll);
        AccessTools.Field(typeof(FamilyAI), "_orderedAttack").SetValue(actor.Brain, true);
        var health = troll.GetHealth(); var durability = bowItem.m_durability;
        var until = Time.time + 22f;
        // The loop ends after 22 seconds, or once at least 3 arrows are gone (17 or fewer left)
        // and the troll has lost health.
        while (Time.time < until && (pack.CountItems("$item_arrow_wood", -1, true) > 17 || troll.GetHealth() >= health))
        { actor.Brain.UpdateAI(Time.deltaTime); yield return null; }
        // For example, 16 arrows left gives used = 4.
        var used = 20 - pack.CountItems("$item_arrow_wood", -1, true);
        Check(used >= 3 && troll.GetHealth() < health, "Native drawn arrows damage a troll at ranged distance; arrows used=" + used + ", damage=" + (health - troll.GetHealth()));
        Check(Vector3.Distance(actor.transform.position, troll.transform.position) > 12f,
            "Archer stays outside troll melee range while firing.");
        Check(Mathf.Abs(durability - bowItem.m_durability) < 0.01f, "Released arrows do not wear NPC bows.");

        actor.Brain.CancelDraw();
        yield return new WaitForSeconds(5f);
        // Back is −z, so the actor stands 6 m from the troll on the origin side. It must end more
        // than 1 m farther away after 2 seconds of FightTarget.
        Put(actor, troll.transform.position + Vector3.back * 6f);
        var close = Vector3.Distance(actor.transform.position, troll.transform.position);
        until = Time.time + 2f;
        while (Time.time < until) { actor.Brain.FightTarget(Time.deltaTime, troll, false); yield return null; }
        Check(Vector3.Distance(actor.transform.position, troll.transform.position) > close + 1f,
            "Archer physically backs away when a troll gets close: " + actor.Activity);

        // Withdrawal guards.
        actor.Brain.CancelDraw(); pack.RemoveAll();
        // With an empty pack at 10 m, a single FightTarget tick must report the out-of-arrows
        // withdrawal.
        Put(actor, troll.transform.position + Vector3.back * 10f);
        actor.Brain.FightTarget(0.1f, troll, false);
        Check(actor.Activity.StartsWith("Out of arrows"), "Empty quiver triggers withdrawal instead of melee with the bow.");
        pack.AddItem(FamilyGear.Build(new PackItem { Prefab = "ArrowWood", Stack = 7 }));
        // Adding 7 arrows and breaking the bow is also the state the reload pass checks.
        bowItem.m_durability = 0f;
        actor.Brain.FightTarget(0.1f, troll, false);
        Check(actor.Activity.StartsWith("Bow needs repair"), "Broken bow triggers withdrawal rather than firing.");
        // HaveAmmo is invoked as a static method, so the instance argument is null.
        Check(!(bool)AccessTools.Method(typeof(Attack), "HaveAmmo").Invoke(null, new object[] { actor.Body, bowItem }),
            "Native attack gate rejects a broken companion bow.");

        person.Wear("Weapon", "Club", 1, ""); actor.ApplyGear();
        Put(actor, troll.transform.position + Vector3.back * 6f);
        // With a club equipped and health at 55 percent, one UpdateAI tick must start the wounded
        // retreat.
        actor.Body.SetHealth(actor.Body.GetMaxHealth() * 0.55f);
        actor.Brain.UpdateAI(0.1f);
        Check(actor.Activity == "Wounded, retreating", "Troll opponent triggers retreat at 55 percent health.");
        actor.Body.SetHealth(actor.Body.GetMaxHealth());
        // Health is restored and the flee flag from the retreat step is cleared before the wind-up
        // case.
        AccessTools.Field(typeof(FamilyAI), "_fleeing").SetValue(actor.Brain, false);
        troll.EquipBestWeapon(actor.Body, null, null, null);
        troll.SetLookDir(actor.transform.position - troll.transform.position, 0f);
        troll.StartAttack(actor.Body, false);
        until = Time.time + 2f;
        while (!troll.InAttack() && Time.time < until) yield return null;
        Check(troll.InAttack(), "Troll starts a native attack wind-up.");
        actor.Brain.FightTarget(0.1f, troll, false);
        Check(actor.Activity.StartsWith("Avoiding a heavy attack"), "Melee companion backs off from a troll attack wind-up.");
        person.Wear("Weapon", "Bow", 1, ""); actor.ApplyGear();
        // The broken bow, Stay order and cleared target are persisted as the state for the reload
        // pass.
        FamilyArchery.Bow(actor).m_durability = 0f;
        actor.Brain.ClearTarget(); person.Order = "Stay";
        actor.CaptureState(); plugin.Persist(null);
        ZNetScene.instance.Destroy(troll.gameObject);
        player.transform.position = origin - Vector3.up * 12f; // hand over to ordinary reload checks
        Put(actor, player.transform.position + Vector3.right * 2f);
        actor.CaptureState(); plugin.Persist(null);
        // The player profile and the world are both saved. The 3 second wait runs before the
        // marker is written and the game quits.
        Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        yield return new WaitForSeconds(3f);
        File.AppendAllText(Report, "ARCHERY_FIRST_PASSED\n"); Application.Quit();
    }
}
