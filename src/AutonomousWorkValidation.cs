/*
 * Runs an in-game validation scenario for one settler's autonomous work, meals, sleep and paid
 * following, and writes PASS, FAIL and sample lines to a report in the game root. Run drives
 * either the pantry scenario or the main scenario by stepping nested enumerators itself, so an
 * exception thrown by any Check stops the run and quits the game. Steps has two phases split by a
 * native restart. The first phase builds the fixture, runs three accelerated days, checks the
 * results, stores the expected values in the player's custom data and saves. The next launch sees
 * the stored stage and only checks that those values survived.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZalvaTor;

internal static class AutonomousWorkValidation
{
    /// <summary>
    /// The path is rebuilt on every access. Checks and samples append to this file, and only the
    /// first phase of Steps truncates it, so the restart phase adds its lines after the earlier
    /// run's lines.
    /// </summary>
    private static string Report => Path.Combine(Paths.GameRootPath, "autonomous-work-validation.txt");

    /// <summary>
    /// Logs the result first and then throws on failure. Run's catch turns that throw into a FAILED
    /// line and a quit, so the first failing check ends the whole scenario.
    /// </summary>
    private static void Check(bool ok, string message)
    {
        File.AppendAllText(Report, (ok ? "PASS " : "FAIL ") + message + "\n");
        if (!ok) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Splits the count into stacks no larger than the item's max stack size. For example, with a
    /// max stack of 20, a count of 40 becomes two stacks of 20. Any AddItem that fails, such as one
    /// into a full inventory, fails a check.
    /// </summary>
    internal static void AddSupplies(Inventory inv, string prefab, int count)
    {
        while (count > 0)
        {
            ItemDrop.ItemData item = FamilyGear.Build(new PackItem { Prefab = prefab, Stack = 1 });
            item.m_stack = Math.Min(count, item.m_shared.m_maxStackSize);
            Check(inv.AddItem(item), "Native fixture supply " + prefab + " x" + item.m_stack);
            count -= item.m_stack;
        }
    }

    internal static IEnumerator Run()
    {
        // Does nothing unless the isolated-test mode is on.
        if (!RemovedContentMigration.IsolatedTest) yield break;
        // One controlled isolated case owns each otherwise-complete native restart.
        Stack<IEnumerator> steps = new();
        // The pantry scenario runs only when the command line carries its flag; otherwise the main
        // scenario runs.
        steps.Push(Environment.GetCommandLineArgs().Contains("-dynasties-pantry-route") ? Pantry() : Steps());
        // Runs a trampoline over nested enumerators. When the top enumerator yields another
        // enumerator, that one is pushed and run first. Any other yielded value, such as
        // WaitForSeconds, is passed up to Unity. When an enumerator finishes, it is popped and its
        // parent resumes.
        while (steps.Count > 0)
        {
            bool moved;
            object current = null;
            // Only MoveNext sits inside the try, because C# does not allow yield return inside a
            // try block that has a catch clause.
            try
            {
                moved = steps.Peek().MoveNext();
                if (moved) current = steps.Peek().Current;
            }
            catch (Exception exception)
            {
                File.AppendAllText(Report, "FAILED " + exception + "\n");
                // Both scenarios run at time scale 10, so normal speed is restored before
                // quitting.
                Game.FadeTimeScale(1f, 0f);
                Application.Quit();
                yield break;
            }
            if (!moved)
            {
                steps.Pop();
                continue;
            }
            if (current is IEnumerator nested) steps.Push(nested);
            else yield return current;
        }
    }

    /// <summary>
    /// Places the worker near its house, freezes all other actors, strips the food from the
    /// worker's pack and makes a meal overdue. It then waits until the worker eats and checks that
    /// exactly one CookedMeat left the house pantry.
    /// </summary>
    private static IEnumerator Pantry()
    {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        FamilyState f = plugin.Family;
        Player player = Player.m_localPlayer;
        // The worker is found by the id stored under this custom-data key. Single throws unless
        // exactly one person matches, which Run reports as a failure.
        Person person = f.People.Single(p =>p. Id == player.m_customData["board.services.worker"]);
        HouseholdSite home = f.HomeOf(person);
        Vector3 center = Settlement.Position(home);
        player.SetGodMode(true);player.SetGhostMode(true);player.m_autoPickupRange=0f;
        player.transform.position = center + Vector3.back * 6f;
        // The rigidbody is moved as well as the transform so the physics body starts from the same
        // spot.
        player.GetComponent<Rigidbody>().position = player.transform.position;
        person.X = center.x - 2f;person.Y = center.y;person.Z = center.z - 6f;
        plugin.RefreshActors();
        FamilyActor actor = plugin.Actors[person.Id];
        actor.enabled = actor.Brain.enabled = actor.Body.enabled = true;actor.GetComponent<Rigidbody>().isKinematic = false;
        actor.transform.position = new(person.X, person.Y, person.Z);
        actor.GetComponent<Rigidbody>().position = actor.transform.position;
        // Every other actor is sent Home, disabled and made kinematic, so only this worker moves,
        // eats and changes the pantry.
        foreach (var other in plugin.Actors.Values.Where(a => a != actor))
        {
            other.Person.Order = "Home";
            other.enabled = other.Brain.enabled = other.Body.enabled = false;
            other.GetComponent<Rigidbody>().isKinematic = true;
        }
        yield return new WaitForSeconds(3f);
        SceneIndex.Clear();
        Container pantry = Settlement.Chest(home);
        int before = VillageRequestRuntime.Count(pantry.GetInventory(), "CookedMeat");
        Check(before > 0, "Existing house pantry contains real native cooked meals");
        // With no food left in its own pack, the worker can only meet its hunger from the pantry
        // chest.
        actor.Pack.GetInventory().GetAllItems().Where(i=>i.m_shared.m_food>0).ToList().ForEach(i=>actor.Pack.GetInventory().RemoveItem(i));
        // This places the last meal 0.1 days past the meal interval. For example, at world day
        // 12.0 with an interval of 1, it becomes 10.9, so the worker is already due to eat.
        person.LastMealDay = plugin.WorldDays - plugin.DaysBetweenMeals.Value - 0.1;
        double initial = person.LastMealDay;
        // Allows 120 real seconds, which at time scale 10 is about 1200 seconds of game time.
        float deadline = Time.realtimeSinceStartup + 120f;
        Game.FadeTimeScale(10f, 0f);
        // The loop ends on either a new meal or the timeout. The Check after it decides which one
        // happened.
        while (person.LastMealDay <= initial && Time.realtimeSinceStartup < deadline)
        {
            yield return new WaitForSeconds(3f);
            File.AppendAllText(Report, "PANTRY_SAMPLE position=" + actor.transform.position + " chore=" + actor.Chore + " activity=" + actor.Activity + " cooked=" + VillageRequestRuntime.Count(pantry.GetInventory(),"CookedMeat") + "\n");
        }
        Game.FadeTimeScale(1f, 0f);
        // The pantry must hold exactly one fewer meal than the count taken before the run.
        Check(person.LastMealDay > initial && VillageRequestRuntime.Count(pantry.GetInventory(), "CookedMeat") == before - 1,
            "Worker walks inside the native house and eats exactly one pantry meal without a manual work call");
        // Saves the actor's pack and personal items, the family state, the player profile and the
        // world. The wait gives the saves time before the pass marker is written.
        actor.SavePack();actor.SavePersonal();plugin.Persist(null);Game.instance.SavePlayerProfile(true, false);
        ZNet.instance.Save(true, false, false);
        yield return new WaitForSeconds(10f);
        File.AppendAllText(Report, "AUTONOMOUS_PANTRY_ROUTE_PASSED\n");
    }

    /// <summary>
    /// In its first phase, it sets up a built house, posts paid board jobs, hires a second settler,
    /// runs three world days at time scale 10 and checks movement, meals, sleep, wages and tool
    /// wear. It then records the jobs and wallet in custom data. In the restart phase, it only
    /// checks that those recorded values persisted.
    /// </summary>
    private static IEnumerator Steps()
    {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        FamilyState f = plugin.Family;
        Player player = Player.m_localPlayer;
        player.SetGodMode(true);
        player.SetGhostMode(true);
        player.m_autoPickupRange=0f;
        // Uses the most recent completed FourBedHome build request. Last throws if none exists.
        VillageRequest built = f.Requests.Last(q=>q.Task=="Build"&&q.State=="Completed"&&q.Item=="FourBedHome");
        Person person=f.People.Single(p=>p.Id==player.m_customData["board.services.worker"]);
        player.transform.position = new Vector3(person.X, person.Y, person.Z) + Vector3.back * 3f;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        plugin.RefreshActors();
        FamilyActor actor=plugin.Actors[person.Id];

        // A stage of "saved" or "complete" means the first phase already ran, so only the
        // persistence checks run. Setting "complete" below keeps later launches on this branch.
        if (player.m_customData.TryGetValue("autonomous.work.stage", out string saved) &&
            (saved=="saved" || saved=="complete"))
        {
            // The job ids were joined with '|' before the save in the first phase, and every one
            // must still be Completed.
            Check(player.m_customData["autonomous.work.jobs"].Split('|').All(s=>f.Requests.Single(q=>q.Id==s).State=="Completed"),
                "Autonomous jobs survive native restart");
            Check(actor.PersonalCoins == int.Parse(player.m_customData["autonomous.work.wallet"]),
                "Private Coins survive restart without replay");
            Check(!actor.Pack.GetInventory().GetAllItems().Any(BoardJobs.Reserved),
                "No phantom reserved cargo after restart");
            // The treasury was seeded with 50 Coins in the first phase, so 20 Coins paid out in
            // wages leave 30.
            Check(f.People.Single(p=>p.Name=="Autonomous wage fixture").Personal
                    .Where(i=>i.Prefab=="Coins").Sum(i=>i.Stack)==20 &&
                  WageTreasury.Chest!=null && VillageRequestRuntime.Count(WageTreasury.Chest.GetInventory(),"Coins")==30,
                "Four paid daily wages and remaining treasury Coins survive restart: 20 private, 30 treasury");
            player.m_customData["autonomous.work.stage"] = "complete";
            plugin.Persist(null);
            Game.instance.SavePlayerProfile(true, false);
            yield return new WaitForSeconds(5f);
            File.AppendAllText(Report, "AUTONOMOUS_WORK_RESTART_PASSED\n");
            yield break;
        }

        // Truncates the report so the first phase starts a fresh file.
        File.WriteAllText(Report, "ISOLATED autonomous movement, needs and three days. Unity time scale 10; accelerated simulation, not normal-speed performance coverage.\n");
        foreach (FamilyActor other in plugin.Actors.Values.Where(a=>a!=actor))
        {
            other.Person.Order = "Home";
            other.enabled = other.Brain.enabled = other.Body.enabled = false;
            other.GetComponent<Rigidbody>().isKinematic = true;
        }
        // The house center is the build request's target, and all fixtures below are placed
        // relative to it.
        Vector3 center = new(built.Target.X, built.Target.Y, built.Target.Z);
        actor.transform.position = center + Vector3.back * 6f;
        actor.GetComponent<Rigidbody>().position = actor.transform.position;
        person.X = actor.transform.position.x;person.Y = actor.transform.position.y;person.Z = actor.transform.position.z;
        player.transform.position = center + Vector3.back * 8f;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        yield return new WaitForSeconds(5f);

        SceneIndex.Clear();
        // The house pieces are those whose ZDO carries the build request's id under this key. The
        // chest and hearth lookups use First, which throws if either is absent.
        Piece[] fixtures = SceneIndex.Get<Piece>().Where(p=>p&&p.GetComponent<ZNetView>()?.GetZDO()?.GetString("dynasties.board.built","")==built.Id).ToArray();
        Bed[] beds = fixtures.Select(p=>p.GetComponent<Bed>()).Where(b=>(bool)b).ToArray();
        Container chest = fixtures.Select(p=>p.GetComponent<Container>()).First(c=>(bool)c);
        Fireplace hearth = fixtures.Select(p=>p.GetComponent<Fireplace>()).First(c=>(bool)c);
        HouseholdSite home = f.HomeOf(person);
        // Rebinds the worker's household to this house's beds and first chest. Settlement.Status
        // must then return an empty string for the house to count as usable.
        home.X = center.x;home.Y = center.y;home.Z = center.z;
        home.Beds = beds.Select(b=>Settlement.Fixture(b)).ToList();
        home.Chests = new() { Settlement.Fixture(chest) };
        home.Chest = home.Chests[0];
        Settlement.Forget();
        Check(Settlement.Status(home)=="", "Native house usable: "+Settlement.Status(home));
        // The chest is emptied before restocking, so it holds exactly 40 meals and 40 Wood
        // whatever an earlier run left in it.
        chest.GetInventory().RemoveAll();AddSupplies(chest.GetInventory(), "CookedMeat", 40);AddSupplies(chest.GetInventory(), "Wood", 40);
        person.Order = "Home";
        person.Works = true;
        person.HealthFraction=1f;
        // The meal is made overdue in the same way as in the pantry scenario, while the relief
        // time is set to now.
        person.LastMealDay = plugin.WorldDays - plugin.DaysBetweenMeals.Value - 0.1;
        person.LastReliefDay = plugin.WorldDays;
        // Swaps any tool for a Hammer. The durability check at the end reads this Hammer.
        person.Gear.RemoveAll(g=>g.Slot=="Tool");
        person.Wear("Tool","Hammer",1,"");
        actor.ApplyGear();
        actor.enabled = actor.Brain.enabled = actor.Body.enabled = true;actor.GetComponent<Rigidbody>().isKinematic = false;
        actor.transform.position = center + Vector3.back * 6f;
        actor.GetComponent<Rigidbody>().position = actor.transform.position;
        // Pushes the moved transforms to the physics scene immediately, rather than waiting for
        // the next simulation step.
        Physics.SyncTransforms();

        // An existing board or household chest within 3 units of its spot is reused, so repeated
        // runs do not stack duplicates. SpawnFixture is called only when nothing is found.
        SettlementBoard board = SceneIndex.Get<SettlementBoard>().FirstOrDefault(b=>b&&Vector3.Distance(b.transform.position,center+new Vector3(-2,0,-8))<3f) ??
            SpawnFixture("Dynasties_NoticeBoard", center + new Vector3(-2, 0, -8)).GetComponent<SettlementBoard>();
        Container outside = SceneIndex.Get<Container>().FirstOrDefault(c=>c&&FamilyHome.IsHouseholdChest(c,false)&&Vector3.Distance(c.transform.position,center+new Vector3(1,0,-8))<3f) ??
            SpawnFixture("piece_chest_wood", center + new Vector3(1, 0, -8)).GetComponent<Container>();
        yield return new WaitForSeconds(3f);
        SceneIndex.Clear();
        AddSupplies(outside.GetInventory(), "Wood", 10);
        int initialWallet = actor.PersonalCoins;
        List<VillageRequest> jobs=new();
        double initialMeal = person.LastMealDay;
        Vector3 previous = actor.transform.position;
        float travel=0f;
        bool sleptNative=false;
        // Uses the first house piece whose name starts with woodwall. It is fully repaired and
        // then damaged by half its health, so a repair job has real work to do.
        WearNTear workingWall = fixtures.First(p=>p.name.StartsWith("woodwall", StringComparison.Ordinal)).GetComponent<WearNTear>();
        workingWall.Repair();
        workingWall.Damage(new(){m_point=workingWall.transform.position,m_damage=new(){m_blunt=workingWall.m_health*.5f}});
        // Let native damage settle, then remove any previous isolated fixture's jobs.
        yield return new WaitForSeconds(2f);
        player.transform.position = board.transform.position + Vector3.back;
        player.GetComponent<Rigidbody>().position = player.transform.position;
        // Cancels open or accepted repair requests left on this wall by earlier runs. The player
        // is moved to each request's own board before the request is cancelled.
        foreach (VillageRequest old in f.Requests.Where(q=>q.Task=="Repair"&&(q.State=="Open"||q.State=="Accepted")&&q.Target.Key==Settlement.Key(workingWall)).ToArray())
        {
            player.transform.position = new Vector3(old.Board.X, old.Board.Y, old.Board.Z) + Vector3.back;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            VillageRequestRuntime.Cancel(old);
        }
        
        // Funds and posts a one-item job from the board, with the outside chest as the source and
        // 2 Coins as the pay. Each posted job is added to jobs, and the final checks expect
        // exactly 2 Coins paid per job.
        Action<string,string,Component> start=(task,item,target)=>
        {
            // The board distance test intentionally uses the player. Every advertised
            // job must be local enough to complete without native terrain travel mixed
            // into the deterministic paid-work fixture.
            player.transform.position = board.transform.position + Vector3.back;
            player.GetComponent<Rigidbody>().position = player.transform.position;
            AddSupplies(player.GetInventory(), "Coins", 2);
            VillageRequest q=VillageRequestRuntime.Post(board, outside, item, 1, "Coins",2,task,Settlement.Fixture(target),0f,false,1,"Meadows",false);
            jobs.Add(q);
        };
        // Exercise native repair, not finished construction decay.
        start("Repair","Repair",workingWall);
        // The wage settler is found by name, so later runs reuse the same person instead of adding
        // another.
        Person employed = f.People.FirstOrDefault(p=>p.Name=="Autonomous wage fixture");
        if (employed==null)
        {
            employed=new(){Name="Autonomous wage fixture",Age=24,Affection=75};
        }
        Person employee=employed;
        if (!f.People.Contains(employee)) f.People.Add(employee);
        employee.HouseholdId=home.Id;
        employee.Order="Home";
        employee.X=player.transform.position.x+1f;employee.Y=player.transform.position.y;employee.Z=player.transform.position.z;
        employee.LastMealDay=plugin.WorldDays;
        employee.HireUntil=-1; // validation only: every renewed day is charged by the normal wage hook
        plugin.RefreshActors();
        FamilyActor employedActor=plugin.Actors[employee.Id];
        employedActor.PersonalInventory.RemoveAll();
        // The treasury starts with 50 Coins, which is the base for every wage check below.
        AddSupplies(outside.GetInventory(), "Coins", 50);
        WageTreasury.Designate(outside);
        plugin.Select(employee);
        // Selecting the settler and ordering Follow is what starts the paid hire.
        Check(plugin.SetOrder("Follow", null), "Nearby friendly unrelated settler voluntarily accepts paid following");
        // A second EnsureHire on the same day must move no Coins, which leaves the settler holding
        // exactly one day's wage.
        int repeatedHireWallet = VillageRequestRuntime.Count(outside.GetInventory(), "Coins");
        WageTreasury.EnsureHire(employee, null);
        
        Check(VillageRequestRuntime.Count(outside.GetInventory(), "Coins") == repeatedHireWallet &&
              employedActor.PersonalCoins == WageTreasury.Daily,
              "Same-day request does not charge twice");
        // This is the day the three-day run starts. Flooring it gives the whole day the hire is
        // counted from.
        double four = plugin.WorldDays;
        double hireDay=Math.Floor(four);
        // The run may take at most 5400 real seconds.
        float deadline=Time.realtimeSinceStartup+5400f;
        double observedDay=Math.Floor(four);
        Game.FadeTimeScale(10f, 0f);
        while (plugin.WorldDays-four < 3.0)
        {
            yield return new WaitForSeconds(20f);
            // Unity treats a destroyed actor as false, so the worker is fetched again from the
            // actor table.
            if (!actor)
            {
                Check(plugin.Actors.TryGetValue(person.Id, out actor), "Worker remains loaded near observed village");
            }
            Vector3 currentPosition=actor.transform.position;
            travel += Vector3.Distance(previous,currentPosition);previous=currentPosition;
            // Sleep is latched: a single sample in bed is enough to pass the sleep check.
            sleptNative |= actor.Sleeping;
            File.AppendAllText(Report,"SAMPLE scale=" + Time.timeScale + " day=" + plugin.WorldDays.ToString("F3") + " pos=" + actor.transform.position + " activity=" + actor.Activity + " chore=" + actor.Chore + " work=" + actor.WorkStatus + " meal=" + person.LastMealDay + " sleeping=" + actor.Sleeping + " jobs=" + string.Join(",", jobs.Select(q=>q.State+":"+q.Delivered+":"+(RequestEmployment.CanAccept(actor,q,out string a)?"ready":a)+":"+q.Blocker)) + "\n");
            Check(person.Alive && actor.Body.GetHealth() > 0f, "Worker survives with normal needs");
            Check(Time.realtimeSinceStartup < deadline, "Three native days complete within bounded runtime");
            // Post the next Wood only after every earlier job is complete.
            if (Math.Floor(plugin.WorldDays)>observedDay)
            {
                observedDay=Math.Floor(plugin.WorldDays);
                if (jobs.All(q=>q.State=="Completed") &&
                    hearth.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel,0f)<19f)
                    start("Refuel","Wood",hearth);
            }
        }
        Game.FadeTimeScale(1f, 0f);
        // Counts the whole days the hire was extended past the hire day. For example, hired on day
        // 12 and renewed through day 15 gives 3. The settler's Coins and the treasury must then
        // both match 3 times the daily wage.
        int paidDays=(int)(employee.HireUntil-hireDay);
        Check(paidDays>=3 && employedActor.PersonalCoins==paidDays*WageTreasury.Daily &&
              VillageRequestRuntime.Count(outside.GetInventory(),"Coins")==(50-paidDays*WageTreasury.Daily),
              "Automatic daily renewals transfer exact real Coins across native day boundaries");
        
        int repeatedRenewalWallet=VillageRequestRuntime.Count(outside.GetInventory(),"Coins");
        // Saves the settler's wallet and fills every slot with Stone, so a forced renewal has
        // nowhere to put Coins.
        ZPackage savedWallet=new();employedActor.PersonalInventory.Save(savedWallet);employedActor.PersonalInventory.RemoveAll();
        for (int empty=0; empty < employedActor.PersonalInventory.GetWidth()*employedActor.PersonalInventory.GetHeight(); empty++)
            AddSupplies(employedActor.PersonalInventory, "Stone", 50);
        // Setting the hire to expire now forces a renewal on the next wage hook.
        employee.HireUntil=plugin.WorldDays;
        yield return new WaitForSeconds(3f);
        Check(employee.Order=="Home" && VillageRequestRuntime.Count(outside.GetInventory(),"Coins")==repeatedRenewalWallet,
              "Automatic renewal with full private wallet stops following and leaves treasury unchanged");
        // Puts the real wallet back from the saved package and persists it.
        employedActor.PersonalInventory.Load(new(savedWallet.GetArray()));
        employedActor.SavePersonal();
        
        HomeFixture savedTreasury = f.Treasury;
        // Deactivating the chest and dropping cached containers makes the treasury unavailable.
        // The treasury fixture saved beforehand is restored after the check.
        outside.gameObject.SetActive(false);SceneIndex.Forget<Container>();
        employee.Order="Follow";
        yield return new WaitForSeconds(3f);
        Check(employee.Order=="Home" && employedActor.PersonalCoins==paidDays*WageTreasury.Daily,
              "Unavailable treasury stops unpaid following without inventing wages");
        outside.gameObject.SetActive(true);SceneIndex.Forget<Container>();
        f.Treasury=savedTreasury;
        Check(VillageRequestRuntime.Count(outside.GetInventory(),"Coins")==repeatedRenewalWallet,
              "Returning treasury retains every unpaid Coin");
        
        Check(travel>10f, "Actual sampled walking distance " + travel);
        Check(person.LastMealDay>initialMeal, "Autonomous real meals");
        Check(sleptNative, "Autonomous native bed sleep");
        Check(jobs.Count>=2 && jobs.All(q=>q.State=="Completed" && q.Paid==2), "Voluntary repair and daily refuel complete without manual work calls");
        // Earnings must equal exactly 2 Coins per job on top of the starting wallet, so no job
        // paid twice.
        Check(actor.PersonalCoins==initialWallet+jobs.Count*2, "Exact escrow earnings, no repeat payment");
        var tool=actor.Body.GetInventory().GetAllItems().FirstOrDefault(i=>FamilyGear.PrefabName(i)=="Hammer");
        Check(tool!=null && tool.m_durability<tool.GetMaxDurability(), "Native Hammer durability wears");
        // Records the stage, job ids and wallet for the restart phase to check after the native
        // reload.
        player.m_customData["autonomous.work.stage"] = "saved";
        player.m_customData["autonomous.work.jobs"] = string.Join("|", jobs.Select(q=>q.Id));
        player.m_customData["autonomous.work.wallet"] = actor.PersonalCoins.ToString();
        actor.SavePack();actor.SavePersonal();FamilyGear.Capture(actor);f.Validate();
        plugin.Persist(null);
        
        Game.instance.SavePlayerProfile(true, false);
        ZNet.instance.Save(true, false, false);
        yield return new WaitForSeconds(10f);
        File.AppendAllText(Report, "AUTONOMOUS_WORK_NATIVE_PASSED\n");

        // Drops the prefab just above the sampled ground height and credits it to the player as
        // its creator. The placement fails its check if no ground is found.
        GameObject SpawnFixture(string prefab, Vector3 at)
        {
            Check(CottagePlot.Ground(at, out float ground), "Native ground for local board fixtures");
            at.y = ground + 0.05f;
            GameObject spawned = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            spawned.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default(Splatform.PlatformUserID));
            return spawned;
        }
    }
}
