/*
 * Drives an end-to-end test of the cottage-building feature as a Unity coroutine that spans
 * several game launches. With reload false, Run sets up a household and a gathering place,
 * searches for a flat plot, stocks materials, builds 29 parts, pauses the plot, saves and quits.
 * On a later launch with reload true, Run either finishes an unfinished plot through Complete or
 * checks the finished cottage: beds, warmth, night chores, routes, inspection and, in solo mode,
 * courtship. Command-line switches select the variant, which sets the blueprint, bed and resident
 * counts and the report file. Every Check writes PASS or FAIL to that report and throws on
 * failure, which ends the coroutine.
 */
using UnityEngine;
using System.Linq;

namespace ZalvaTor;
internal static class CottageSmoke
{
    /// <summary>
    /// Read from the command line on every access. The solo switch also turns on the four-bed
    /// settings through FourBeds.
    /// </summary>
    static bool Solo => System.Environment.GetCommandLineArgs().Contains("-dynasties-solo-home-test");
    static bool FourBeds => Solo || System.Environment.GetCommandLineArgs().Contains("-dynasties-four-bed-test");
    /// <summary>
    /// Solo runs use the settler blueprint as well, because Solo implies FourBeds.
    /// </summary>
    static CottagePart[] Parts => FourBeds ? Cottage.SettlerParts : Cottage.Parts;
    static int Beds => FourBeds ? 4 : 3;
    /// <summary>
    /// Expected occupants per variant: the default couple gives 2 and 3 beds; four-bed gives the
    /// couple plus the two children added later, so 4 residents and 4 beds; solo gives 1 resident
    /// in the 4-bed layout.
    /// </summary>
    static int Residents => Solo ? 1 : FourBeds ? 4 : 2;
    /// <summary>
    /// The report sits in the application base directory. The first launch truncates it, and later
    /// launches append to it, so one file collects results across restarts.
    /// </summary>
    static string Report => System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, Solo ? "dynasties-solo-home-test.txt" : FourBeds ? "dynasties-fourbed-test.txt" : "dynasties-cottage-test.txt");
    /// <summary>
    /// DoesNotReturnIf(false) tells the compiler's flow analysis that a call returning means ok was
    /// true. The result line is written before the throw, so the report names the failing step even
    /// though the coroutine stops.
    /// </summary>
    static void Check([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string text)
    {
        System.IO.File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + text + "\n");
        if (!ok) throw new System.Exception("Cottage: " + text);
    }
    /// <summary>
    /// Moves the builder one unit behind the plot origin along world axes, not plot axes, so it
    /// stays within build distance.
    /// </summary>
    static void PlaceBuilder(FamilyActor actor, CottagePlot plot)
    {
        var spot = plot.transform.position + UnityEngine.Vector3.back;
        actor.transform.position = spot;
        var body = actor.GetComponent<UnityEngine.Rigidbody>();
        // The rigidbody is moved as well and its velocities cleared, so physics does not carry the
        // actor back from the new spot.
        if (body) { body.position = spot; body.linearVelocity = UnityEngine.Vector3.zero; body.angularVelocity = UnityEngine.Vector3.zero; }
        // Makes the moved transforms visible to physics queries and distance checks right away,
        // without waiting for the next simulation step.
        UnityEngine.Physics.SyncTransforms();
    }
    /// <summary>
    /// Relocates each resident named "Cottage spouse" who is 90 or more units from the local player
    /// to the home Settlement gives for them, orders them Home, then rebuilds the actors from the
    /// updated data.
    /// </summary>
    internal static void LoadFixtures(DynastyPlugin plugin)
    {
        foreach (var p in plugin.Family.Residents.Where(p => p.Name == "Cottage spouse"))
            if (UnityEngine.Vector3.Distance(new(p.X, p.Y, p.Z), Player.m_localPlayer.transform.position) >= 90) { var s = Settlement.HomeFor(p); p.X = s.x; p.Y = s.y; p.Z = s.z; p.Order = "Home"; }
        plugin.RefreshActors();
    }
    internal static System.Collections.IEnumerator Run(bool reload)
    {
        var plugin = DynastyPlugin.Instance; var family = plugin.Family; var player = Player.m_localPlayer;
        // God mode keeps the player from taking damage during the unattended run.
        player.SetGodMode(true); player.SetGhostMode(true);
        plugin.Panel = false;
        foreach (var companion in plugin.Actors.Values)
        {
            // Turning off each companion and its brain stops autonomous behaviour from moving
            // actors between steps. Setting the relief and meal days to today keeps needs from
            // choosing chores.
            companion.enabled = false; companion.Brain.enabled = false;
            var p = companion.Person; p.LastReliefDay = p.LastMealDay = plugin.WorldDays;
        }
        // Vacant-home variant: after a 15 second settle, it forwards every step of the inner
        // enumerator so Unity runs it inside this coroutine, then stops.
        if (System.Environment.GetCommandLineArgs().Contains("-dynasties-vacant-home-test"))
        {
            yield return new UnityEngine.WaitForSeconds(15);
            var vacant = VacantHomeSmoke.Run(); while (vacant.MoveNext()) yield return vacant.Current; yield break;
        }
        if (reload)
        {
            // Single throws when no plot or more than one plot matches, so exactly one approved
            // plot without the named fixture flags must exist.
            var plot = SceneIndex.Get<CottagePlot>().Single(p => p && p.Approved && !p.Data.GetBool("dynasties.material.fixture") && !p.Data.GetBool("dynasties.retry.fixture") && !p.Data.GetBool("dynasties.quarry.home.fixture")); // Multiple exact fixtures can coexist; select the cottage they explicitly resume.
            if (System.Environment.GetCommandLineArgs().Contains("-dynasties-cottage-route-recovery-test"))
            {
                var validation = CottageRouteRecoverySmoke.Run(plot); while (validation.MoveNext()) yield return validation.Current;
                yield break;
            }
            // One-time migration for four-bed runs. Built pieces are moved onto the current
            // settler layout positions, and the marker value 2 stops a repeat on later loads.
            if (FourBeds && plot.Data.GetInt("cottage.test.fourLayout", 0) < 2)
            {
                foreach (var piece in plot.Built())
                {
                    // A piece without a saved part index reads -1, and the range check below skips
                    // it.
                    var z = piece.GetComponent<ZNetView>(); var part = z.GetZDO().GetInt("cottage.part", -1);
                    if (part < 0 || part >= Parts.Length) continue;
                    var target = plot.Center + plot.Rotation * Parts[part].At;
                    // Fireplaces stay in place, and pieces already within 5 mm of their target are
                    // left alone.
                    if (!piece.GetComponent<Fireplace>() && UnityEngine.Vector3.Distance(piece.transform.position, target) >= .005f)
                    { z.ClaimOwnership(); z.GetZDO().SetPosition(target); piece.transform.position = target; }
                }
                plot.Data.Set("cottage.test.fourLayout", 2);
                UnityEngine.Physics.SyncTransforms();
                // Clears the cached piece index, because positions changed.
                SceneIndex.Forget<Piece>();
            }
            if (!plot.Completed)
            {
                // The first launch builds exactly 29 parts and then pauses, so a normal resume
                // sees Progress 29 and Paused. A project that reached Parts.Length may be unpaused
                // while it waits for inspection.
                Check(plot.Progress >= 29 && plot.Progress <= Parts.Length && (plot.Paused || plot.Progress == Parts.Length), "Saved construction progress and reservation survive restart, including a completed project awaiting inspection.");
                // Comparing with the empty string shows the partner has no household assignment
                // yet.
                Check(family.People.First(p => p.Id == plot.PartnerA).HouseholdId == "", "Family retains old housing during incomplete construction.");
                // Pause toggles the state, so calling it on a paused plot resumes construction.
                if (plot.Paused) plot.Pause();
                var builder = plugin.Actors[plot.PartnerA]; builder.Person.Order = "Home"; builder.Person.Works = true;
                // Drive the actual roster command path after reload, through party framing and mode
                // selection, rather than assigning the reservation field directly in the fixture.
                if (Solo)
                {
                    // In solo runs, selecting the builder and giving a Stay order goes through the
                    // real command path; the reservation must keep the builder on Home.
                    plugin.Select(builder.Person); plugin.SetOrder("Stay");
                    Check(builder.Person.BuildingHome && builder.Person.Order == "Home", "Construction command reservation survives fresh-process reload.");
                }
                // Complete saves and quits the application itself, so nothing after it runs on
                // this launch.
                var done = Complete(plot, builder); while (done.MoveNext()) yield return done.Current;
                yield break;
            }
            // Gives the reloaded world 15 seconds to run before the persistence checks.
            yield return new UnityEngine.WaitForSeconds(15);
            SceneIndex.Forget<Piece>();
            // Drops cached scene and settlement lookups so the checks below query fresh state.
            Settlement.Forget();
            Check(plot.Completed && plot.Progress == Parts.Length, "Finished construction survives process restart.");
            Check(plot.Built().Length == Parts.Length, "Every native piece survives normal structural wear and reload.");
            var home = family.Homes.Single(h => h.Id == plot.Id);
            Check(family.Occupants(home).Count() == Residents && home.Beds.Count == Beds && Settlement.Status(home) == "", "Reserved family residents and all blueprint beds persist.");
            Check(home.Beds.All(b => FamilyHome.CanSleep(Settlement.ResolveBed(b))), "All beds remain warm and roofed after reload.");
            var sleeper = plugin.Actors[plot.PartnerA]; sleeper.Person.Order = "Home"; sleeper.Person.Works = true;
            var job = sleeper.Person; job.LastReliefDay = job.LastMealDay = plugin.WorldDays;
            // Sets the static night flag through reflection so chore choice takes the night
            // branch.
            HarmonyLib.AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, true);
            // Zeroing the chore timer lets ChooseChore decide immediately instead of waiting for
            // its next scheduled time.
            HarmonyLib.AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(sleeper, 0f);
            sleeper.ChooseChore();
            Check(sleeper.Chore == "Bed", "At night a companion selects their warm sheltered bed.");
            // Single requires exactly one fireplace among the built pieces.
            var fire = plot.Built().Select(p => p.GetComponent<Fireplace>()).Single(f => f);
            fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
            // Runs the private fireplace update at once so the empty fuel shows up as a cold fire
            // before the next chore choice.
            HarmonyLib.AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(fire, null);
            // Five wood in the pack makes refuelling a possible chore.
            sleeper.Pack.GetInventory().AddItem(FamilyGear.Build(new PackItem { Prefab = "Wood", Stack = 5 }));
            HarmonyLib.AccessTools.Field(typeof(FamilyActor), "_nextChore").SetValue(sleeper, 0f);
            sleeper.ChooseChore();
            Check(sleeper.Chore == "Fire", "A cold bed sends the companion to refuel before sleeping.");
            // Places the companion 1.4 units in front of the fire, along the plot's negative local
            // z, so FinishChore runs at the fireplace.
            sleeper.transform.position = fire.transform.position + plot.Rotation * new UnityEngine.Vector3(0, 0, -1.4f);
            UnityEngine.Physics.SyncTransforms();
            sleeper.FinishChore();
            Check(fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0) > 0, "Nighttime fire tending consumes carried wood and refuels the native fireplace.");
            // Waits 3 seconds so the refuelled fire can update before warmth is checked again.
            yield return new UnityEngine.WaitForSeconds(3);
            Check(home.Beds.All(b => FamilyHome.CanSleep(Settlement.ResolveBed(b))), "Refuelling restores warmth to every blueprint bed.");
            // Starting point outside the front, local (-2, 0.2, -5). When ground is found it is
            // lowered or raised to 0.1 above the surface.
            var from = plot.Center + plot.Rotation * new UnityEngine.Vector3(-2f, .2f, -5f);
            if (CottagePlot.Ground(from, out var dryEaveY)) from.y = dryEaveY + .1f;
            foreach (var local in FourBeds ? Cottage.SettlerWalkPoints : Cottage.WalkPoints)
            {
                var to = plot.Center + plot.Rotation * local;
                Check(Cottage.WalkRoute(from, to), "Final reloaded cottage route reaches " + local);
            }
            // Clearing the completion flag and calling Finish restarts inspection. The next check
            // expects Finish not to complete at once, and the 19 second wait lets the sustained
            // validation pass.
            plot.Data.Set("cottage.complete", false); plot.Finish();
            Check(!plot.Completed, "Move-in waits for sustained navigation validation.");
            yield return new UnityEngine.WaitForSeconds(19);
            Check(plot.Completed, "Stable routes pass the completed-cottage inspection.");
            if (Solo)
            {
                // Removes the longhouses so the marriage must form without a designated longhouse,
                // as the check below requires.
                family.Homes.RemoveAll(h => h.Longhouse);
                // Every other actor is ordered to Stay, leaving the sleeper and the new partner
                // for the courtship steps.
                foreach (var a in plugin.Actors.Values.Where(a => a != sleeper)) a.Person.Order = "Stay";
                // With models 0 and 1, 1 - Model flips the builder's model; for example 0 gives 1.
                // The partner shares the home and the builder's temperament.
                var partner = new Person { Name = "Single home courtship partner", Age = 25, Model = 1 - sleeper.Person.Model, Temperament = sleeper.Person.Temperament, HouseholdId = home.Id, HouseholdByChoice = true, Order = "Home", X = sleeper.transform.position.x, Y = sleeper.transform.position.y, Z = sleeper.transform.position.z };
                family.People.Add(partner); plugin.RefreshActors();
                var partnerActor = plugin.Actors[partner.Id]; partnerActor.enabled = false; partnerActor.Brain.enabled = false;
                var courtier = plot.Center + plot.Rotation * new UnityEngine.Vector3(-2, 0, -5);
                CottagePlot.Ground(courtier, out var courtierY); courtier.y = courtierY + .1f;
                // The pair stand 2 units apart along the plot's local right axis, at a grounded
                // point in front of the cottage.
                sleeper.transform.position = courtier; partnerActor.transform.position = courtier + plot.Rotation * UnityEngine.Vector3.right * 2;
                // Clears chores, prey and social state, refreshes village life, and requires
                // happiness of at least 60 plus the ability to socialize for both.
                foreach (var a in new[] { sleeper, partnerActor }) { a.Person.Order = "Home"; a.Person.Works = false; a.Person.LastReliefDay = a.Person.LastMealDay = plugin.WorldDays; a.Chore = ""; a.Brain.Prey = null; a.SocialPartner = null; a.SocialUntil = 0; VillageLife.Refresh(a); Check(a.Person.Happiness >= 60 && a.Brain.CanSocialize, "Native roofed beds and peaceful needs permit courtship: " + a.Person.Name + " happiness=" + a.Person.Happiness); }
                UnityEngine.Physics.SyncTransforms();
                HarmonyLib.AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
                // Up to 12 rounds. Each adds 61 played seconds and zeroes the static life timer so
                // Settlement.Tick runs a life step now. The loop stops once the two are married,
                // and the check below expects at least 10 meetings.
                for (var social = 0; social < 12 && !family.Married(job); ++social)
                {
                    family.PlayedSeconds += 61; HarmonyLib.AccessTools.Field(typeof(Settlement), "_nextLife").SetValue(null, 0f);
                    Settlement.Tick(); plugin.GetComponent<CompanionConversation>().UpdateWishes();
                }
                var courtship = family.Bond(job, partner);
                Check(family.Longhouse == null && courtship != null && courtship.Meetings >= 10 && job.Spouse == partner.Id && partner.Spouse == job.Id, "Repeated real nearby social encounters form a reciprocal NPC marriage without a designated longhouse.");
            }
            // Three screenshots: the default exterior view, a left exterior view and an interior
            // view looking toward the back.
            Capture(plot);
            Capture(plot, "dynasties-cottage-left.png", new(-9, 6, -10));
            Capture(plot, "dynasties-cottage-interior.png", new(-2, 1.65f, -2.7f), new(0, 1, 2));
            // Saves plugin data, the player profile and the world before quitting, so a later
            // launch can load this state.
            plugin.Persist(); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
            System.IO.File.AppendAllText(Report, Solo ? "SOLO_HOME_RELOAD_PASSED\n" : FourBeds ? "FOUR_BED_RELOAD_PASSED\n" : "COTTAGE_RELOAD_PASSED\n");
            UnityEngine.Application.Quit();
            yield break;
        }
        // Only the first launch truncates the report; every later write appends.
        System.IO.File.WriteAllText(Report, "Cottage native integration.\n");
        var scene = ZNetScene.instance;
        // Logs the names of hammer build pieces containing "wood", "roof" or "fire" as a
        // diagnostic catalogue.
        System.IO.File.AppendAllText(Report, "CATALOG " + string.Join(",", scene.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Where(p => p && (p.name.Contains("wood") || p.name.Contains("roof") || p.name.Contains("fire"))).Select(p => p.name)) + "\n");
        // For each distinct blueprint prefab, logs its snap points in prefab-local coordinates and
        // the bounds of up to two meshes.
        foreach (var prefab in Parts.Select(p => p.Prefab).Distinct())
        {
            var asset = NativeFixture.Require(scene.GetPrefab(prefab), "blueprint prefab " + prefab);
            Check(asset && asset, "Native blueprint prefab: " + prefab);
            var snaps = asset.GetComponentsInChildren<UnityEngine.Transform>(true).Where(t => t.CompareTag("snappoint")).Select(t => asset.transform.InverseTransformPoint(t.position).ToString());
            System.IO.File.AppendAllText(Report, "GEOMETRY " + prefab + " snaps=" + string.Join(";", snaps) + " meshes=" + string.Join(";", asset.GetComponentsInChildren<UnityEngine.MeshFilter>(true).Where(m => m.sharedMesh).Take(2).Select(m => m.sharedMesh.bounds.ToString()))+"\n");
        }
        // Solo runs create their own single requester at the player's position.
        if (Solo) { family.People.Add(new() { Name = "Single home requester", Age = 25, X = player.transform.position.x, Y = player.transform.position.y, Z = player.transform.position.z, Works = true, Order = "Home" }); plugin.RefreshActors(); }
        // Otherwise the first adult, age 18 or over, is the builder; First throws if there is
        // none. The builder's AI is turned off like the other companions.
        var actor = Solo ? plugin.Actors.Values.Single(a => a.Person.Name == "Single home requester") : plugin.Actors.Values.First(a => a.Person.Age >= 18); var person = actor.Person; actor.enabled = false; actor.Brain.enabled = false;
        // The spouse object is always built but joins the family only outside solo runs, so solo
        // leaves the builder unmarried.
        var spouse = new Person { Name = "Cottage spouse", Age = 25, X = player.transform.position.x, Y = player.transform.position.y, Z = player.transform.position.z, Model = 1 - person.Model, Spouse = person.Id, MarriedDay = family.LastDay, Order = "Stay" };
        if (!Solo) family.People.Add(spouse);
        // Four-bed runs add two children aged 8 and 11 (8 + child * 3 for child 0 and 1), bringing
        // residents to 4.
        if (FourBeds && !Solo) for (var child = 0; child < 2; ++child) family.People.Add(new() { Name = "Four-bed child " + (child + 1), Age = 8 + child * 3, ParentA = person.Id, ParentB = spouse.Id, X = player.transform.position.x, Y = player.transform.position.y, Z = player.transform.position.z, Order = "Stay" });
        person.Spouse = Solo ? "" : spouse.Id; person.MarriedDay = family.LastDay; person.Order = "Home"; person.Works = true;
        // This fixture models two eligible young adults arriving at an earlier long-house.
        // Native cottage completion must solve the general multi-home assignment, so their
        // old station membership must be absent rather than merely moved.
        family.Homes.Clear(); person.HouseholdId = "";
        // The gathering place sits at the player's position and is the home the new cottage must
        // face.
        var center = player.transform.position; family.HomeX = center.x; family.HomeY = center.y; family.HomeZ = center.z; family.HasHome = true;
        // A longhouse with two placeholder bed keys and a chest key.
        family.Homes.Add(new() { Name = "Test gathering place", Longhouse = true, X = center.x, Y = center.y, Z = center.z, Beds = { new() { Key = "temporary-bed-a" }, new() { Key = "temporary-bed-b" } }, Chest = new() { Key = "temporary-chest" } });

        CottagePlot? cottage = null;
        // Ring search: radii 12, 16 … 36 (7 rings) and angles 0 to 340 in 20 degree steps (18 per
        // ring), up to 126 candidates. It stops at the first valid site.
        for (var radius = 12; radius <= 36 && !cottage; radius += 4)
            for (var angle = 0; angle < 360 && !cottage; angle += 20)
            {
                var p = center + UnityEngine.Quaternion.Euler(0, angle, 0) * UnityEngine.Vector3.forward * radius;
                if (!CottagePlot.Ground(p, out var y)) continue; p.y = y;
                // Every candidate is a real plot instance with a fresh id. It is turned toward the
                // centre and kept only if SiteIssue reports nothing; otherwise it is destroyed.
                var obj = UnityEngine.Object.Instantiate(scene.GetPrefab(FourBeds ? "Dynasties_SettlerHomePlot" : "Dynasties_CottagePlot"), p, UnityEngine.Quaternion.identity);
                obj.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
                var c = obj.GetComponent<CottagePlot>(); c.Data.Set("dynasties.cottage.plot", System.Guid.NewGuid().ToString("N"));
                c.FaceCenter();
                UnityEngine.Physics.SyncTransforms();
                if (c.SiteIssue(false) == "") cottage = c; else scene.Destroy(obj);
            }
        Check(cottage, "Found a naturally flat, empty dry plot without terrain modification.");
        // Rejected plots were destroyed, so the cached plot index is cleared.
        SceneIndex.Forget<CottagePlot>();
        // A dot product above 0.9 means the plot's local back direction is within about 25.8
        // degrees of the direction to the gathering place.
        Check(UnityEngine.Vector3.Dot((plugin.Home - cottage.Center).normalized, cottage.Rotation * UnityEngine.Vector3.back) > .9f, "Front entrance faces gathering place.");
        if (Solo)
        {
            CompanionWishes.Refresh(family, person, false, "");
            Check(person.Wish == "OwnHome" && !person.BuildingHome && !family.Married(person), "An unmarried arrived settler asks for a home without starting before consent.");
        }
        // Approves the first request whose id is the builder's, or, outside solo runs, the
        // spouse's.
        cottage.Approve(Cottage.Requests(family).First(p => p.Id == person.Id || (!Solo && p.Id == spouse.Id)));
        if (Solo)
        {
            // Approval is not permission to move out; the original dwelling remains available.
            plugin.Select(person); plugin.SetOrder("Follow");
            Check(person.BuildingHome && person.Order == "Home", "Approval reserves construction and rejects follower commands.");
        }
        Check(person.HouseholdId == "", "Approval keeps the couple in their old home.");
        PlaceBuilder(actor, cottage);
        HarmonyLib.AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
        // With an empty container, Build must fail and leave Progress at 0.
        Check(!cottage.Build(actor) && cottage.Progress == 0, "Missing construction materials block building.");
        var inv = cottage.GetComponent<Container>().GetInventory();
        // Each material is stocked in batches of at most 50; for example, 120 units go in as 50,
        // 50 and 20. Every AddItem must succeed.
        foreach (var cost in Cottage.Cost(Parts, true))
            for (var missing = cost.Value; missing > 0;)
            {
                var batch = System.Math.Min(50, missing);
                Check(inv.AddItem(FamilyGear.Build(new PackItem { Prefab = cost.Key, Stack = batch })), "Stock construction " + cost.Key);
                missing -= batch;
            }
        // Pause toggles: the first call pauses, so Build must fail, and the second resumes.
        cottage.Pause();
        Check(!cottage.Build(actor), "Paused plot cannot build.");
        cottage.Pause(); // Resume for deterministic construction.
        cottage.HidePreview();
        // Builds 29 parts, which the resume launch checks as its minimum progress.
        for (var i = 0; i < 29; ++i)
        {
            // Zeroing the private build timer and clearing the night flag lets every attempt build
            // at once in daytime conditions.
            HarmonyLib.AccessTools.Field(typeof(CottagePlot), "_nextBuild").SetValue(cottage, 0f);
            HarmonyLib.AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            PlaceBuilder(actor, cottage);
            // On failure, the message carries the plot's problem, CanBuild and the builder's
            // distance.
            Check(cottage.Build(actor), "Construct piece " + i + ": " + Parts[i].Prefab + " (" + cottage.Problem + "; can=" + cottage.CanBuild(actor) + " distance=" + UnityEngine.Vector3.Distance(actor.transform.position, cottage.transform.position) + ")");
            UnityEngine.Physics.SyncTransforms();
            // A 0.1 second pause between pieces lets each placement register in the scene.
            yield return new UnityEngine.WaitForSeconds(.1f);
        }
        // Stores the bed count on the plot under the test layout key.
        cottage.Data.Set("cottage.test.layout", Beds);
        // Pauses again, so the resume launch expects the plot to be Paused.
        cottage.Pause();
        Check(person.HouseholdId == "", "An unfinished cottage does not take away the original beds.");
        System.IO.File.AppendAllText(Report, Solo ? "SOLO_HOME_PARTIAL_PASSED\n" : FourBeds ? "FOUR_BED_PARTIAL_PASSED\n" : "COTTAGE_PARTIAL_PASSED\n");
        plugin.Persist(); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        UnityEngine.Application.Quit();
    }
    /// <summary>
    /// Places the builder, builds every remaining part, and checks the materials, the cold-fire
    /// refusal, the unchanged terrain and the walking routes. It then waits for inspection, checks
    /// that the household moved in, saves and quits.
    /// </summary>
    static System.Collections.IEnumerator Complete(CottagePlot cottage, FamilyActor actor)
    {
        var plugin = DynastyPlugin.Instance; var family = plugin.Family;
        PlaceBuilder(actor, cottage);
        var inv = cottage.GetComponent<Container>().GetInventory();
        // Capture terrain samples that the real cut/fill construction must leave unchanged.
        var terrain = Enumerable.Range(0, 9).Select(i => cottage.Center + cottage.Rotation * new UnityEngine.Vector3(i % 3 * 3 - 3, 0, i / 3 * 3 - 3)).ToArray();
        var heights = terrain.Select(p => { CottagePlot.Ground(p, out var y); return y; }).ToArray();
        var attempts = 0;
        // Attempts are capped at twice the part count, so the loop ends even if Build succeeds but
        // Remaining does not shrink.
        while (cottage.Remaining().Length > 0 && attempts < Parts.Length * 2)
        {
            HarmonyLib.AccessTools.Field(typeof(CottagePlot), "_nextBuild").SetValue(cottage, 0f);
            HarmonyLib.AccessTools.Field(typeof(EnvMan), "s_isNight").SetValue(null, false);
            PlaceBuilder(actor, cottage);
            // Always builds the first remaining part index, which also selects its prefab name for
            // the message.
            var part = cottage.Remaining()[0];
            PlaceBuilder(actor, cottage);
            Check(cottage.Build(actor), "Construct piece " + part + ": " + Parts[part].Prefab + " (" + cottage.Problem + "; can=" + cottage.CanBuild(actor) + " distance=" + UnityEngine.Vector3.Distance(actor.transform.position, cottage.transform.position) + ")");
            UnityEngine.Physics.SyncTransforms();
            yield return new UnityEngine.WaitForSeconds(.1f);
            ++attempts;
        }
        // An empty container shows the stocked amounts matched the consumed costs exactly.
        Check(inv.GetAllItems().Count == 0, "Construction consumes precisely the native piece material costs.");
        SceneIndex.Forget<Piece>();
        var fire = cottage.Built().Select(p => p.GetComponent<Fireplace>()).Single(f => f);
        // Draining the fuel and forcing an update makes the fire cold before Finish, so inspection
        // must refuse and no one moves in.
        fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
        HarmonyLib.AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(fire, null);
        cottage.Finish();
        Check(!cottage.Completed && actor.Person.HouseholdId == "", "Cold cottage cannot move the family in.");
        // Five fuel relights the fire, and the 15 second wait lets warmth and structure settle
        // before the caches are cleared.
        fire.AddFuel(5);
        yield return new UnityEngine.WaitForSeconds(15);
        SceneIndex.Forget<Piece>(); Settlement.Forget(); FamilyHome.Forget();
        // Diagnostics: surviving part indices, and each bed's position with its roof and warmth
        // state.
        System.IO.File.AppendAllText(Report, "SURVIVORS " + string.Join(",", cottage.Built().Select(p => p.GetComponent<ZNetView>().GetZDO().GetInt("cottage.part"))) + "\n");
        foreach (var bed in cottage.Built().Select(p => p.GetComponent<Bed>()).Where(b => b)) System.IO.File.AppendAllText(Report, "BED " + bed.transform.position + " roof=" + FamilyHome.UnderRoof(bed) + " warm=" + FamilyHome.CanSleep(bed) + "\n");
        // Hides the preview and waits one frame so the screenshot shows only the built pieces.
        cottage.HidePreview(); yield return null; Capture(cottage);
        // Each terrain sample must stay within 0.001 of its height before construction.
        for (var i = 0; i < terrain.Length; ++i) { CottagePlot.Ground(terrain[i], out var y); Check(UnityEngine.Mathf.Abs(y - heights[i]) < .001f, "Construction leaves terrain sample " + i + " unchanged."); }
        var door = cottage.Built().Select(p => p.GetComponent<Door>()).Single(d => d);
        // A door state of 0 is treated as closed, and the builder's body opens it so routes can
        // pass through.
        if (door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0) == 0) door.Interact(actor.Body, false, false);
        UnityEngine.Physics.SyncTransforms();
        var from = cottage.Center + cottage.Rotation * new UnityEngine.Vector3(-2f, .2f, -5f);
        if (CottagePlot.Ground(from, out var dryEaveY)) from.y = dryEaveY + .1f;
        Capture(cottage, "dynasties-cottage-interior.png", new(-2f, 1.65f, -2.7f), new(0f, 1f, 2f));
        // Logs the solid colliders of beds and containers relative to the plot centre, for
        // diagnosing blocked paths.
        foreach (var fixture in cottage.Built().Where(p => p.GetComponent<Bed>() || p.GetComponent<Container>()))
            foreach (var c in fixture.GetComponentsInChildren<UnityEngine.Collider>()) if (!c.isTrigger) System.IO.File.AppendAllText(Report, "FIXTURE_COLLIDER " + fixture.name + " local=" + (c.bounds.center - cottage.Center) + " extents=" + c.bounds.extents + "\n");
        // Reads the humanoid agent settings through the private GetSettings method and logs their
        // radius, height and climb.
        var agent = HarmonyLib.AccessTools.Method(typeof(Pathfinding), "GetSettings").Invoke(Pathfinding.instance, new object[] { Pathfinding.AgentType.Humanoid });
        var native = agent.GetType().GetField("m_build").GetValue(agent);
        System.IO.File.AppendAllText(Report, "NATIVE_AGENT " + string.Join(" ", native.GetType().GetProperties().Where(p => p.Name is "agentRadius" or "agentHeight" or "agentClimb").Select(p => p.Name + "=" + p.GetValue(native))) + "\n");
        foreach (var c in door.GetComponentsInChildren<UnityEngine.Collider>()) if (!c.isTrigger) System.IO.File.AppendAllText(Report, "DOOR_COLLIDER " + c.name + " local=" + (c.bounds.center - cottage.Center) + " extents=" + c.bounds.extents + " enabled=" + c.enabled + "\n");
        foreach (var point in FourBeds ? Cottage.SettlerWalkPoints : Cottage.WalkPoints)
        {
            var to = cottage.Center + cottage.Rotation * point;
            // Each walk point gets up to 45 seconds, polled every 0.5 seconds, before the final
            // check.
            var until = UnityEngine.Time.time + 45f;
            // Allow the just-completed client collider transform to be accepted by the server and then the
            // native navmesh to run its real update cadence before sampling the humanoid path.
            while (!Cottage.WalkRoute(from, to) && UnityEngine.Time.time < until) yield return new UnityEngine.WaitForSeconds(.5f);
            var route = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var complete = Pathfinding.instance.GetPath(from, to, route, Pathfinding.AgentType.Humanoid, true, true, false);
            // A point just inside the entrance, local (-2, 0.2, -2.4), splits the route into
            // outside and inside halves for the logged boundary result.
            var just = cottage.Center + cottage.Rotation * new UnityEngine.Vector3(-2, .2f, -2.4f);
            System.IO.File.AppendAllText(Report, "NAV_BOUNDARY full=" + complete + " thresholdInside=" + Pathfinding.instance.HavePath(just, to, Pathfinding.AgentType.Humanoid) + " outsideThreshold=" + Pathfinding.instance.HavePath(from, just, Pathfinding.AgentType.Humanoid) + "\n");
            System.IO.File.AppendAllText(Report, "NAV_APPROACH from=" + from + " to=" + to + " inside=" + Pathfinding.instance.HavePath(to, cottage.Center + UnityEngine.Vector3.up * .2f, Pathfinding.AgentType.Humanoid) + " door=" + door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0) + "\n");
            Check(Cottage.WalkRoute(from, to), "Humanoid path from entrance to " + point + " is accessible.");
        }
        // Calls Finish every second for up to 30 seconds, until inspection completes the cottage.
        var inspectionUntil = UnityEngine.Time.time + 30f;
        while (!cottage.Completed && UnityEngine.Time.time < inspectionUntil) { cottage.Finish(); yield return new UnityEngine.WaitForSeconds(1f); }
        Check(cottage.Completed, "Completed cottage passes real housing inspection: " + cottage.Problem);
        Check(family.Occupants(family.Homes.Single(h => h.Id == cottage.Id)).Count() == Residents, "The entire reserved family moves into the completed home together.");
        if (Solo)
        {
            // In solo runs, the reservation must be released and the builder's home must be this
            // cottage.
            Check(!actor.Person.BuildingHome && family.HomeOf(actor.Person)?.Id == cottage.Id, "Single builder moves in and releases command reservation only after successful inspection.");
            plugin.Select(actor.Person); plugin.SetOrder("Stay");
            Check(actor.Person.Order == "Stay", "Commands resume after the home is finished.");
            // Sets the builder back to Home after the Stay command check.
            plugin.SetOrder("Home");
        }
        plugin.Persist(); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        System.IO.File.AppendAllText(Report, Solo ? "SOLO_HOME_COMPLETE_PASSED\n" : FourBeds ? "FOUR_BED_COMPLETE_PASSED\n" : "COTTAGE_COMPLETE_PASSED\n");
        UnityEngine.Application.Quit();
    }
    internal static void Capture(CottagePlot plot, string fileName = "dynasties-cottage.png", System.Nullable<UnityEngine.Vector3> from = null, System.Nullable<UnityEngine.Vector3> toward = null)
    {
        // Four-bed and solo runs rename the file; for example, "dynasties-cottage-left.png"
        // becomes "dynasties-fourbed-left.png".
        if (FourBeds) fileName = fileName.Replace("cottage", "fourbed");
        // The camera is created disabled so it renders only when Render is called below.
        var go = new UnityEngine.GameObject("Cottage camera"); var camera = go.AddComponent<UnityEngine.Camera>(); camera.enabled = false;
        // Positions are in plot-local space. The default view is from (9, 6, -9), aimed at a point
        // 1.5 units above the centre.
        var transform = camera.transform; transform.position = plot.Center + plot.Rotation * (from ?? new UnityEngine.Vector3(9, 6, -9));
        transform.LookAt(plot.Center + plot.Rotation * (toward ?? UnityEngine.Vector3.up * 1.5f));
        camera.fieldOfView = 50; camera.farClipPlane = 200; camera.clearFlags = UnityEngine.CameraClearFlags.Skybox;
        var target = new UnityEngine.RenderTexture(1280, 900, 24); var image = new UnityEngine.Texture2D(1280, 900, UnityEngine.TextureFormat.RGB24, false);
        // The previously active render texture is saved, and the target is made active so
        // ReadPixels copies the rendered frame.
        var old = UnityEngine.RenderTexture.active; camera.targetTexture = target; camera.Render(); UnityEngine.RenderTexture.active = target;
        image.ReadPixels(new(0, 0, 1280, 900), 0, 0); image.Apply(); System.IO.File.WriteAllBytes(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, fileName), image.EncodeToPNG());
        // Restores the previous render texture and destroys the texture, image and camera object,
        // so repeated captures leave nothing behind.
        UnityEngine.RenderTexture.active = old; camera.targetTexture = null; target.Release(); UnityEngine.Object.Destroy(target); UnityEngine.Object.Destroy(image); UnityEngine.Object.Destroy(go);
    }
}
