/*
 * Runs an in-game check, as a Unity coroutine, that two saved households can be joined by a road,
 * and logs each assertion to the report file as a PASS or FAIL line. It reads the two household
 * keys that an earlier expansion run stored on the owner's anchor. It lends shared tools from the
 * child household to the parent, builds the parent's cottage if needed, then surveys and connects
 * the two homes. It has the parent's residents dig the road while the player is far away, and
 * finally checks that the road was painted once the player is back. A completion marker saved on
 * the anchor makes the next process take the reload branch, which expects no further road work.
 */
namespace ZalvaTor;

internal static class ConnectionSmoke
{
    internal static System.Collections.IEnumerator Run(
        IslandSettlement owner,
        string report)
    {
        var keys = IslandSettlements.Anchor(owner)
            .GetString("dynasties.expansion.probe", "")
            .Split('|');
        // Records one assertion and throws on failure, which ends the coroutine; the outer finally
        // still returns loaned tools and restores the simulation gate.
        void Expect(bool ok, string text)
        {
            System.IO.File.AppendAllText(
                report, (ok ? "PASS " : "FAIL ") + text + "\n");
            if (!ok) throw new System.Exception(text);
        }

        // The probe value must split into exactly two keys: index 0 is the parent household and
        // index 1 is the child.
        Expect(keys.Length == 2,
            "Connection check has a saved independently constructed household fixture.");
        var instance = DynastyPlugin.Instance;
        var family = instance.Family;
        // Advances the plugin 25 times by one unit each before the households are looked up.
        for (var i = 0; i < 25; i++)
            IslandSettlements.Tick(instance, 1f);
        // First throws if no island link has the stored key, so a missing household aborts the run
        // here instead of failing an assertion.
        var parent = IslandSettlements.FromLink(
            System.Linq.Enumerable.First(family.Islands, l =>
                l.Key == keys[0]));
        var child = IslandSettlements.FromLink(
            System.Linq.Enumerable.First(family.Islands, l =>
                l.Key == keys[1]));
        var anchor = IslandSettlements.Anchor(owner);
        var completed = keys[0] + "|" + keys[1];
        // True only when an earlier run saved this same parent|child pair after passing, so this
        // run is checking that the result survived a restart.
        var reload = anchor.GetString(
            "dynasties.connection.probe", "") == completed;
        var player = Player.m_localPlayer;
        // Places the player 8 units behind the parent's centre and 1 up, then waits 25 seconds so
        // that both homes load natively.
        Expect(player.TeleportTo(
                IslandSettlements.Center(parent) + UnityEngine.Vector3.back * 8f +
                UnityEngine.Vector3.up,
                UnityEngine.Quaternion.identity, true),
            "Native visit loads both neighboring household approaches for their connection survey.");
        yield return new UnityEngine.WaitForSeconds(25f);

        var gate = instance.GetComponent<IslandSimulation>();
        var wasEnabled = gate.enabled;
        gate.enabled = false;
        var loans = System.Array.Empty<PackItem>();
        // Moves each loaned prefab back from parent to child, matching by prefab name rather than
        // by reference, then empties the list so a second call only rewrites both pantries.
        void ReturnLoans()
        {
            foreach (var loan in loans)
            {
                var owned = System.Linq.Enumerable.FirstOrDefault(parent.Stock,
                    t => t.Prefab == loan.Prefab);
                if (owned != null) { parent.Stock.Remove(owned); child.Stock.Add(owned); }
            }
            loans = System.Array.Empty<PackItem>();
            IslandSettlements.WritePantry(child);
            IslandSettlements.WritePantry(parent);
        }
        try
        {
            IslandSettlements.Save(IslandSettlements.Anchor(parent), parent);
            IslandSettlements.ValidateLoadedHome(child);
            // Loans are hoes, hammers or pickaxe-skill gear that the parent does not already hold;
            // the parent keeps any tool it already owns.
            loans = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(child.Stock, i =>
                {
                    var shared = i.Prefab == "Hoe" || i.Prefab == "Hammer" ||
                        FamilyGear.Build(i)?.m_shared.m_skillType == Skills.SkillType.Pickaxes;
                    return shared && !System.Linq.Enumerable.Any(parent.Stock,
                        t => t.Prefab == i.Prefab);
                }));
            Expect(System.Linq.Enumerable.Any(
                System.Linq.Enumerable.Concat(loans, parent.Stock),
                i => i.Prefab == "Hoe"),
                "Connection fixture has a real shared hoe from a constructed household.");
            // Pantries are written right after the transfer so the stored stock matches the moved
            // items.
            foreach (var loan in loans) { child.Stock.Remove(loan); parent.Stock.Add(loan); }
            IslandSettlements.WritePantry(child);
            IslandSettlements.WritePantry(parent);

            // The cottage is built only when the parent has no finished parts; on a reload or a
            // rerun this whole block is skipped.
            if (parent.Built.Count == 0)
            {
                parent.Sheltered = parent.Validated = parent.Paused = false;
                parent.Source = parent.Job = "";
                parent.Progress = 0;
                parent.NextFuel = parent.NextMeal = instance.WorldDays + 1;
                IslandSettlements.RememberResources(
                    parent, IslandSettlements.Center(parent) + UnityEngine.Vector3.back * 6f);
                IslandSettlements.SurveyEarthworks(parent);
                // Each live actor's state is captured before it is despawned and dropped from the
                // table, so the household is advanced only by background steps.
                foreach (var person in parent.People)
                    if (instance.Actors.TryGetValue(person.Id, out var actor) && actor)
                    {
                        actor.CaptureState(); actor.Despawn();
                        instance.Actors.Remove(person.Id);
                    }
                var origin = player.transform.position;
                try
                {
                    // Moving the player 5000 units away keeps the parent out of the loaded area
                    // while it builds, so the work runs through background simulation.
                    player.transform.position = origin +
                        UnityEngine.Vector3.right * 5000f;
                    // Picks the first Beech tree prefab that needs tool tier 0 and whose distinct
                    // products are exactly Wood.
                    var megingjord = System.Linq.Enumerable.First(
                        ZNetScene.instance.m_prefabs, p =>
                        {
                            var plant = p.GetComponent<TreeBase>();
                            return plant != null && plant.m_minToolTier == 0 &&
                                p.name.StartsWith("Beech") &&
                                System.Linq.Enumerable.SequenceEqual(
                                    System.Linq.Enumerable.Distinct(
                                        FamilyWoodcutting.Products(p, 0)),
                                    new[] { "Wood" });
                        });
                    for (var i = 0; i < 30; i++)
                    {
                        // Lays the 30 trees out in a grid three wide; for example i = 7 gives an
                        // offset of (8 + 1, 0, 8 + 2) = (9, 0, 10), and z runs from 8 to 17.
                        var site = IslandSettlements.Center(parent) +
                            new UnityEngine.Vector3(8 + i % 3, 0, 8 + i / 3);
                        var zdo = ZDOMan.instance.CreateNewZDO(
                            site, megingjord.name.GetStableHashCode());
                        zdo.SetPrefab(megingjord.name.GetStableHashCode());
                        zdo.Persistent = true;
                        zdo.Type = megingjord.GetComponent<ZNetView>().m_type;
                        // Each tree ZDO is registered as a Tree source yielding Wood, keyed by its
                        // identity, so the household can harvest it.
                        parent.Sources.Add(new IslandSource
                        {
                            Key = BackgroundTimber.Identify(zdo),
                            Prefab = zdo.GetPrefab(), Kind = "Tree",
                            Item = "Wood", X = site.x, Y = site.y, Z = site.z
                        });
                    }
                    var stone = ZNetScene.instance.GetPrefab("Stone");
                    var quarry = IslandSettlements.Center(parent) + UnityEngine.Vector3.left * 6f;
                    var stack = ZDOMan.instance.CreateNewZDO(
                        quarry, "Stone".GetStableHashCode());
                    stack.SetPrefab("Stone".GetStableHashCode());
                    stack.Persistent = true;
                    stack.Type = stone.GetComponent<ZNetView>().m_type;
                    // A single Stone drop stacked to 30 gives the household stone as well, and is
                    // listed with Amount 30.
                    stack.Set(ZDOVars.s_stack, 30);
                    parent.Sources.Add(new IslandSource
                    {
                        Key = BackgroundTimber.Identify(stack),
                        Prefab = stack.GetPrefab(), Kind = "Drop", Item = "Stone",
                        Amount = 30, X = quarry.x, Y = quarry.y, Z = quarry.z
                    });
                    // Steps of 5 run at most 4000 times and stop as soon as the parent is
                    // sheltered.
                    for (var i = 0; i < 4000 && !parent.Sheltered; i++)
                        IslandSettlements.Step(instance, parent, 5, instance.WorldDays);
                    Expect(parent.Sheltered && parent.Built.Count == Cottage.Parts.Length,
                        "Both neighboring households complete actual native cottages before their entrance connection is tested.");
                    // Another 100 steps advance the day by 1/360 each, about 0.275 days in all, so
                    // that time-based needs can run after sheltering.
                    for (var i = 0; i < 100; i++)
                        IslandSettlements.Step(
                            instance, parent, 5, instance.WorldDays + i / 360.0);
                }
                finally
                {
                    player.transform.position = origin;
                    // Pausing the parent in finally keeps it from doing more work while its
                    // earthworks are applied below.
                    parent.Paused = true;
                }
                var migrationDeadline = UnityEngine.Time.realtimeSinceStartup + 35f;
                // Applies up to two finished but unapplied earthworks per frame, for at most 35
                // real seconds.
                while (System.Linq.Enumerable.Any(parent.Earthworks,
                           e => e.Done && !e.Applied) &&
                       UnityEngine.Time.realtimeSinceStartup < migrationDeadline)
                {
                    IslandSettlements.ApplyEarthworks(parent, 2);
                    yield return null;
                }
                yield return new UnityEngine.WaitForSeconds(20f);
                IslandSettlements.ValidateLoadedHome(parent);
                Expect(parent.Validated,
                    "Parent household has a physically valid prepared home entrance.");
            }

            if (!reload)
            {
                // On a first run, any earlier road to the child and any stored link to the child's
                // home are removed, so the survey below runs from scratch.
                parent.Earthworks.RemoveAll(e => e.Kind == "Road" && e.Source == keys[1]);
                parent.Sources.RemoveAll(r => r.Kind == "Home" && r.Key == keys[1]);
            }
            // On a reload run the stored home link is normally still present, so no new survey or
            // connection is made.
            if (!System.Linq.Enumerable.Any(parent.Sources,
                    r => r.Kind == "Home" && r.Key == keys[1]))
            {
                var fresh = new IslandPlot
                {
                    Connection = IslandSettlements.SurveyHomeConnection(
                        parent, IslandSettlements.Center(child))
                };
                System.IO.File.AppendAllText(report,
                    "Connection survey: cells=" + fresh.Connection.Count +
                    " reason=" + parent.ConnectionIssue + "\n");
                if (fresh.Connection.Count == 0)
                {
                    // An empty survey passes only if a blocker reason is reported.
                    Expect(parent.ConnectionIssue != "",
                        "Unsafe road surveys expose a blocker instead of silently building through natural obstacles.");
                    var corridor =
                        new System.Collections.Generic.List<UnityEngine.Vector3>();
                    // Both ends of the corridor sit 2 units left and 6 back from each home's
                    // centre, snapped to the ground height.
                    var left = IslandSettlements.Center(parent) +
                        new UnityEngine.Vector3(-2f, 0f, -6f);
                    var right = IslandSettlements.Center(child) +
                        new UnityEngine.Vector3(-2f, 0f, -6f);
                    CottagePlot.Ground(left, out var leftGround);
                    left.y = leftGround;
                    CottagePlot.Ground(right, out var rightGround);
                    right.y = rightGround;
                    // The native humanoid pathfinder must already find a route between the two
                    // points, and its waypoints make up the corridor.
                    Expect(Pathfinding.instance.GetPath(left, right, corridor,
                               Pathfinding.AgentType.Humanoid, true, true),
                        "Player-prepared road fixture begins with an existing complete native walking route.");
                    var clear = new System.Collections.Generic.HashSet<ZNetView>();
                    foreach (var waypoint in corridor)
                    {
                        // Each leg of the route is sampled about once per unit of length, at least
                        // once; a 3.4-unit leg gives 4 steps and 5 sample points.
                        var steps = UnityEngine.Mathf.Max(
                            1, UnityEngine.Mathf.CeilToInt(
                                UnityEngine.Vector3.Distance(left, waypoint)));
                        for (var i = 0; i <= steps; i++)
                        {
                            var lane = UnityEngine.Vector3.Lerp(
                                left, waypoint, i / (float)steps);
                            CottagePlot.Ground(lane, out var ground);
                            lane.y = ground;
                            // The box has half-extents of 2.5 × 2 × 2.5 and is lifted 1 unit, so
                            // it covers a 5-unit-wide lane along the route.
                            foreach (var hit in UnityEngine.Physics.OverlapBox(
                                         lane + UnityEngine.Vector3.up,
                                         new UnityEngine.Vector3(2.5f, 2f, 2.5f),
                                         UnityEngine.Quaternion.identity,
                                         UnityEngine.LayerMask.GetMask("piece", "Default", "static_solid"),
                                         UnityEngine.QueryTriggerInteraction.Ignore))
                            {
                                TreeBase tree = hit.GetComponentInParent<TreeBase>();
                                var rock = FamilyMining.Rock(hit);
                                var view = tree ? tree.GetComponent<ZNetView>()
                                    : rock ? rock.GetComponent<ZNetView>() : null;
                                // Only trees and rocks with a valid view are collected, and trees
                                // flagged as planted are skipped; the set removes duplicates.
                                if (view && view.IsValid() &&
                                    !view.GetZDO().GetBool("dynasties.tree.planted", false))
                                    clear.Add(view);
                            }
                        }
                        // The leg just sampled ends at this waypoint, and the next leg starts from
                        // it.
                        left = waypoint;
                    }
                    // Between 1 and 24 obstacles must be found before any are destroyed.
                    Expect(clear.Count > 0 && clear.Count <= 24,
                        "Fixture corridor preparation targets bounded natural obstacles, preserving homes and planted trees.");
                    foreach (var plant in clear)
                        ZNetScene.instance.Destroy(plant.gameObject);
                    System.IO.File.AppendAllText(report,
                        "Fixture-only player corridor preparation: natural obstacles=" +
                        clear.Count + "\n");
                    // After waiting 20 seconds for the destruction to take effect, the connection
                    // is surveyed again.
                    yield return new UnityEngine.WaitForSeconds(20f);
                    fresh.Connection = IslandSettlements.SurveyHomeConnection(
                        parent, IslandSettlements.Center(child));
                    System.IO.File.AppendAllText(report,
                        "Prepared connection survey: cells=" + fresh.Connection.Count +
                        " reason=" + parent.ConnectionIssue + "\n");
                }
                // The new plot, prepared or not, is handed over as the link between the two homes.
                IslandSettlements.ConnectVillageHome(parent, child, fresh);
            }

            IslandSettlements.UpdateVillageRoutes(parent);
            var destination = System.Linq.Enumerable.FirstOrDefault(parent.Sources,
                r => r.Kind == "Home" && r.Key == keys[1]);
            // The child's home must be listed as a Ready source on the parent.
            Expect(destination != null && destination.Ready,
                "Home-to-home road demand requires an occupied verified destination.");
            var route = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(parent.Earthworks,
                    e => e.Kind == "Road" && e.Source == keys[1]));
            // The road for this link must have between 1 and 40 earthwork sections.
            Expect(route.Length > 0 && route.Length <= 40,
                "A complete bounded native path connects the separate household entrances.");
            // Each loan is rebound to the parent-stock item with the same prefab, or kept as it
            // was if no such item is found.
            for (var i = 0; i < loans.Length; i++)
                loans[i] = System.Linq.Enumerable.FirstOrDefault(parent.Stock,
                    t => t.Prefab == loans[i].Prefab) ?? loans[i];
            // At least one hoe must have as much durability as there are unfinished sections.
            Expect(System.Linq.Enumerable.Any(
                       parent.Stock,
                       i => i.Prefab == "Hoe" && FamilyGear.Build(i).m_durability >=
                           System.Linq.Enumerable.Count(route, e => !e.Done)),
                "Connection labor uses an actual shared hoe with sufficient durability.");
            var before = FamilyGear.Build(
                System.Linq.Enumerable.First(parent.Stock,
                    i => i.Prefab == "Hoe")).m_durability;
            var unfinished = System.Linq.Enumerable.Count(route, e => !e.Done);
            // A reload must find every section already done, while a first run must find none
            // done.
            Expect(reload
                ? unfinished == 0
                : unfinished == route.Length,
                reload
                    ? "Completed home connection survives a fresh process without requesting repeated labor."
                    : "Fresh road fixture begins with unpaid unfinished labor.");
            // The actors of both households are despawned so that the road work is done by
            // background steps alone.
            foreach (var person in System.Linq.Enumerable.Concat(
                         parent.People, child.People))
                if (instance.Actors.TryGetValue(person.Id, out var actor) && actor)
                {
                    actor.CaptureState(); actor.Despawn();
                    instance.Actors.Remove(person.Id);
                }
            // Resets the parent's job and progress, and pushes fuel and meal needs a day ahead, so
            // road work comes before other chores.
            parent.Paused = false;
            parent.Source = parent.Job = "";
            parent.Progress = 0;
            parent.NextFuel = parent.NextMeal = instance.WorldDays + 1;
            var position = player.transform.position;
            // Renderer and heightmap counts are taken here so the distant work can be checked for
            // leaving visual objects behind.
            var initialRenderers = UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(
                UnityEngine.FindObjectsSortMode.None).Length;
            var initialMeshes = UnityEngine.Object.FindObjectsByType<Heightmap>(
                UnityEngine.FindObjectsSortMode.None).Length;
            try
            {
                player.transform.position = position +
                    UnityEngine.Vector3.right * 5000f;
                // Runs up to 1000 steps at a fixed world day, stopping once every section is done.
                for (var i = 0; i < 1000 && System.Linq.Enumerable.Any(route, e => !e.Done); i++)
                    IslandSettlements.Step(instance, parent, 5, instance.WorldDays);
                System.IO.File.AppendAllText(report,
                    "Connection work: " + parent.Status + " completed=" +
                    System.Linq.Enumerable.Count(route, e => e.Done) + "/" +
                    route.Length + "\n");
                Expect(System.Linq.Enumerable.All(route, e => e.Done),
                    "Stable residents autonomously complete the new household connection while distant.");
                var after = FamilyGear.Build(
                    System.Linq.Enumerable.First(parent.Stock,
                        i => i.Prefab == "Hoe")).m_durability;
                // Durability must fall by exactly the number of unfinished sections; for example
                // 100 before and 12 sections gives 88. On a reload 0 sections means it stays the
                // same.
                Expect(after == before - unfinished,
                    "Every new path section consumes exactly one shared-hoe durability.");
                Expect(UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(
                           UnityEngine.FindObjectsSortMode.None).Length == initialRenderers &&
                       UnityEngine.Object.FindObjectsByType<Heightmap>(
                           UnityEngine.FindObjectsSortMode.None).Length == initialMeshes,
                    "Distant village connection adds no renderers or terrain meshes.");
            }
            finally
            {
                player.transform.position = position;
                parent.Paused = true;
            }
            // Once the player is back, sections are painted two per frame for at most 25 real
            // seconds.
            var buildDeadline = UnityEngine.Time.realtimeSinceStartup + 25f;
            while (System.Linq.Enumerable.Any(route, e => !e.Applied) &&
                   UnityEngine.Time.realtimeSinceStartup < buildDeadline)
            {
                IslandSettlements.ApplyEarthworks(parent, 2);
                yield return null;
            }
            yield return new UnityEngine.WaitForSeconds(2f);
            // Each section is probed 0.15 above its stored height to check that the road system
            // recognises it.
            Expect(System.Linq.Enumerable.All(route, e => e.Applied) &&
                   System.Linq.Enumerable.All(route, e => VillageRoads.At(
                       new UnityEngine.Vector3(e.X, e.Y + 0.15f, e.Z))),
                "Returning paints a complete native dirt connection recognized by the movement system.");
            ReturnLoans();
            // Saving the pair as completed makes the next process take the reload branch.
            anchor.Set("dynasties.connection.probe", completed);
            // The households, the plugin, the player profile and the world are all saved, and the
            // run waits 3 seconds before writing its final marker.
            IslandSettlements.Flush();
            instance.Persist();
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
            yield return new UnityEngine.WaitForSeconds(3f);
            System.IO.File.AppendAllText(report,
                reload ? "VILLAGE_CONNECTION_RELOAD_PASSED\n"
                    : "VILLAGE_CONNECTION_PASSED\n");
        }
        finally
        {
            // This runs on failure too; after a full pass the loans are already empty, so it only
            // rewrites the pantries.
            ReturnLoans();
            gate.enabled = wasEnabled;
        }
    }
}
