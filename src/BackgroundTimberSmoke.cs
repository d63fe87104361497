/*
 * Runs an in-game smoke test of background timber harvesting in two separate game processes,
 * selected by `reload`. The first pass starts a fresh report and saves the world. It checks that a
 * visited logging marker remembers a reachable tree. It then builds an unloaded tree, marker,
 * stockpile and pantry as bare ZDOs far from the player and steps `BackgroundTimber.Tick` one
 * second at a time, checking each guard before checking the harvest itself. It then persists
 * family state, saves and quits. The second pass checks that the saved wood store, its count and
 * the harvest receipt survive the restart, and that loaded trees still take ordinary chop damage.
 */
namespace ZalvaTor;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

internal static class BackgroundTimberSmoke
{
    internal static System.Collections.IEnumerator Run(bool reload)
    {
        var report = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"dynasties-background-test.txt");
        // Each result line is written before any throw, so a failure ends the coroutine with its
        // reason on record and the final PASSED marker is never written.
        void ck(bool value,string reason){System.IO.File.AppendAllText(report,(value?"PASS ":"FAIL ")+reason+"\n");if(!value)throw new Exception(reason);}
        if(!reload)System.IO.File.WriteAllText(report,"Unloaded background timber native test\n");
        var plugin=DynastyPlugin.Instance;var state=plugin.Family;
        if(!reload)ZNet.instance.Save(true,false,false);
        EnvMan.instance.m_debugTimeOfDay=true;
        EnvMan.instance.m_debugTime=0.5f;
        yield return new WaitForSeconds(2f);
        if(reload)
        {
            ck(state.BackgroundStores.Any(s=>s.Resource=="Wood"),"Recorded distant storage survives a fresh game process.");
            var store=state.BackgroundStores.First(s=>s.Resource=="Wood");
            var restored=BackgroundTimber.Resolve(store.Key);
            ck(restored!=null&&restored.GetInt("dynasties.stockpile.count")>0,"Delivered timber survives world save/reload.");
            // The restored ZDO's user id must differ from the one stored before the restart, so
            // the lookup has to go through `store.Key` rather than the raw uid.
            ck(restored.m_uid.UserID!=store.User,"Persistent storage identity resolves after native ZDO IDs change on restart.");
            var before=restored.GetInt("dynasties.stockpile.count");
            BackgroundTimber.Tick(plugin,1f);
            // One tick after restart must leave the count unchanged, because the tree harvested in
            // the first pass must not be credited twice.
            ck(restored.GetInt("dynasties.stockpile.count")==before,"Reload cannot credit the same harvested tree again.");
            // Picks any loaded tree needing tool tier 0 with a valid network view; the hit below
            // uses tool tier 1, which meets that requirement.
            var tree=SceneIndex.Get<TreeBase>().First(t=>t&&t.m_minToolTier==0&&t.GetComponent<ZNetView>()?.IsValid()==true);
            var treeZdo=tree.GetComponent<ZNetView>().GetZDO();
            var originalHealth=treeZdo.GetFloat(ZDOVars.s_health,tree.m_health);
            tree.GetComponent<ZNetView>().ClaimOwnership();
            tree.Damage(new HitData{m_toolTier=1,m_point=tree.transform.position+Vector3.up,m_damage=new HitData.DamageTypes{m_chop=5f}});
            yield return new WaitForSeconds(.5f);
            // Health is read from the ZDO half a second after the hit, comparing it with the value
            // taken before the hit.
            ck(treeZdo.GetFloat(ZDOVars.s_health,tree.m_health)<originalHealth,"Ordinary loaded trees still take native chopping damage after adding receipt protection.");
            System.IO.File.AppendAllText(report,"BACKGROUND_RELOAD_PASSED\n");
            UnityEngine.Application.Quit();yield break;
        }
        // Takes the first tree within 80 m of the player that has a humanoid path from a point 3 m
        // to its right; the marker is placed at that same point. `First` throws if no tree
        // qualifies.
        var t=SceneIndex.Get<TreeBase>().Where(t=>t&&Vector3.Distance(t.transform.position,Player.m_localPlayer.transform.position)<80).First(t=>Pathfinding.instance.HavePath(t.transform.position+Vector3.right*3f,t.transform.position,Pathfinding.AgentType.Humanoid));
        var marker=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_LoggingMarker"),t.transform.position+Vector3.right*3f,Quaternion.identity);
        marker.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(),default);
        SceneIndex.Forget<LoggingMarker>();
        yield return new WaitForSeconds(.5f);
        BackgroundTimber.Remember(plugin);
        var observedId=t.GetComponent<ZNetView>().GetZDO().m_uid;
        // The remembered entry must match both the user id and the id of the tree's ZDO uid.
        ck(state.BackgroundTimber.Any(e=>e.User==observedId.UserID&&e.Id==observedId.ID),"Visited native marker records a reachable real tree for background work.");
        ZNetScene.instance.Destroy(marker);
        // Despawns every actor and takes all residents off work, so the resident chosen next is
        // the only possible background worker.
        foreach(var a in plugin.Actors.Values.ToArray())a.Despawn();
        plugin.Actors.Clear();
        foreach(var p in state.Residents)p.Works=false;
        // The worker settings match every field that `BackgroundTimberRules.Eligible` tests: age
        // of at least 13, "Home" order, "Woodcutter" priority and zero recovery time.
        var person=state.Residents.First(p=>p.Age>=18);person.Works=true;person.WorkPriority="Woodcutter";person.Order="Home";
        person.RecoverySeconds=0;person.LastMealDay=plugin.WorldDays;person.LastReliefDay=plugin.WorldDays;person.Pack.Clear();
        person.Wear("Tool","AxeStone",1);
        var far=Player.m_localPlayer.transform.position+Vector3.right*5000;
        state.Homes.Clear();state.HomeX=far.x;state.HomeY=far.y;state.HomeZ=far.z;state.HasHome=true;
        person.X=far.x;person.Y=far.y;person.Z=far.z;plugin.WorkRadius.Value=1000;
        // Uses a tier-0 Beech prefab whose only product is "Wood", so the whole recorded loot can
        // be compared with a single stockpile count.
        var wood=ZNetScene.instance.m_prefabs.First(p=>p&&p.GetComponent<TreeBase>()&&p.GetComponent<TreeBase>().m_minToolTier==0&&p.name.StartsWith("Beech")&&FamilyWoodcutting.Products(p,0).Distinct().SequenceEqual(new[]{"Wood"}));
        var native=Make(wood,far+Vector3.forward*950);
        var dynasties=Make(ZNetScene.instance.GetPrefab("Dynasties_LoggingMarker"),native.GetPosition());
        var stockpile=Make(ZNetScene.instance.GetPrefab(MeadowsPieces.Pile("Wood")),far);stockpile.Set("dynasties.stockpile",true);
        state.BackgroundTimber.Clear();state.BackgroundStores.Clear();
        // The record holds both a Key from `Identify` and the raw user/id pairs for the tree and
        // its marker, plus the prefab hash and position, so nothing needs the objects to be
        // loaded.
        var item=new RememberedTimber{Key=BackgroundTimber.Identify(native),MarkerKey=BackgroundTimber.Identify(dynasties),
            User=native.m_uid.UserID,Id=native.m_uid.ID,MarkerUser=dynasties.m_uid.UserID,MarkerId=dynasties.m_uid.ID,
            Prefab=native.GetPrefab(),X=native.GetPosition().x,Y=native.GetPosition().y,Z=native.GetPosition().z};
        state.BackgroundTimber.Add(item);
        state.BackgroundStores.Add(new RememberedStore{Key=BackgroundTimber.Identify(stockpile),User=stockpile.m_uid.UserID,Id=stockpile.m_uid.ID,Prefab=stockpile.GetPrefab(),Resource="Wood",HomeX=far.x,HomeY=far.y,HomeZ=far.z});
        ck(ZNetScene.instance.FindInstance(native.m_uid)==null&&ZNetScene.instance.FindInstance(stockpile.m_uid)==null,"Test tree and stockpile have no loaded GameObjects.");
        // Each guard below is tested with a single one-second tick and must leave `Seconds` at 0;
        // the blocking setting is restored before the next case.
        dynasties.Set("dynasties.logging.enabled",false);BackgroundTimber.Tick(plugin,1);
        ck(item.Seconds==0,"Paused marker forbids background work.");
        dynasties.Set("dynasties.logging.enabled",true);
        native.Set("dynasties.tree.planted",true);BackgroundTimber.Tick(plugin,1);
        ck(item.Seconds==0,"Planted-tree protection applies while unloaded.");native.Set("dynasties.tree.planted",false);
        plugin.WorkRadius.Value=500;BackgroundTimber.Tick(plugin,1);
        ck(item.Seconds==0,"Background work respects configured home range.");
        plugin.WorkRadius.Value=1000;BackgroundTimber.Tick(plugin,1);
        // After the first allowed tick, progress must be exactly 1 and the claim must name the
        // worker. The failure text dumps status, prefab, age, chop damage and night state.
        ck(item.Seconds==1&&item.Worker==person.Id,$"A real woodcutter claims unloaded timber 950 metres from home. progress={item.Seconds} status={(BackgroundTimber.Status.TryGetValue(person.Id,out var status)?status:"none")} prefab={native.GetPrefab()} name={wood.name} age={person.Age} chop={FamilyGear.Build(person.Worn("Tool")).GetDamage().m_chop} night={EnvMan.IsNight()}");
        // A second eligible woodcutter is added. The next check expects it to stay idle while the
        // first worker keeps the claim and progress reaches 2.
        var second=new Person{Name="Second background worker",Age=24,Works=true,Order="Home",WorkPriority="Woodcutter",LastMealDay=plugin.WorldDays,LastReliefDay=plugin.WorldDays,X=far.x,Y=far.y,Z=far.z};
        second.Wear("Tool","AxeStone",1);state.People.Add(second);
        BackgroundTimber.Tick(plugin,1);
        ck(item.Worker==person.Id&&item.Seconds==2,"Two woodcutters cannot work the same tree simultaneously.");
        second.Works=false;stockpile.Set("dynasties.stockpile.count",1000);
        // A stockpile count of 1000 and a huge `Seconds` value force completion on the next tick.
        // Full storage must then leave no receipt and no change in the count.
        item.Seconds=100000;BackgroundTimber.Tick(plugin,1);
        ck(stockpile.GetInt("dynasties.stockpile.count")==1000&&native.GetString("dynasties.background.receipt")=="","Full storage stops harvest before resource destruction.");
        // Durability is changed on a rebuilt item and written back into the worn slot's saved
        // data, because that data is what background work reads.
        var axe=FamilyGear.Build(person.Worn("Tool"));axe.m_durability=0f;person.Worn("Tool").Data=FamilyGear.SaveItem(axe);
        // The stockpile is emptied so that only the broken axe can block the harvest.
        stockpile.Set("dynasties.stockpile.count",0);BackgroundTimber.Tick(plugin,1);
        ck(native.GetString("dynasties.background.receipt")=="","Broken axe stops background harvest.");
        axe.m_durability=axe.GetMaxDurability();person.Worn("Tool").Data=FamilyGear.SaveItem(axe);
        person.LastMealDay=-1;BackgroundTimber.Tick(plugin,1);
        ck(native.GetString("dynasties.background.receipt")=="","Hungry worker cannot conjure food or continue chopping.");
        // A carried Carrot must stay uneaten, with the meal day still -1 and the stack still 1.
        person.Pack.Add(new PackItem{Prefab="Carrot",Stack=1});BackgroundTimber.Tick(plugin,1);
        ck(person.LastMealDay==-1&&person.Pack.Single().Stack==1,"Background meals preserve crop roots for planting while seed plots are unloaded.");
        // With 2 Raspberries carried, one tick must mark the worker fed today and leave a stack of
        // 1.
        person.Pack.Clear();person.Pack.Add(new PackItem{Prefab="Raspberry",Stack=2});
        BackgroundTimber.Tick(plugin,1);
        ck(person.LastMealDay==plugin.WorldDays&&person.Pack.Single().Stack==1,"Hungry background worker can consume a real carried portion.");
        person.Pack.Clear();person.LastMealDay=-1;
        var pantry=Make(ZNetScene.instance.GetPrefab("piece_chest_wood"),far);
        // The pantry's 5x2 inventory is serialized into the ZDO's item bytes. The store record
        // below repeats Width 5 and Height 2 and has no Resource, unlike the wood stockpile.
        var real=new Inventory("Test pantry",null,5,2);real.AddItem(FamilyGear.Build(new PackItem{Prefab="Raspberry",Stack=2}));
        var inventoryPackage=new ZPackage();real.Save(inventoryPackage);pantry.Set(ZDOVars.s_items,inventoryPackage.GetArray());
        state.BackgroundStores.Add(new RememberedStore{Key=BackgroundTimber.Identify(pantry),User=pantry.m_uid.UserID,Id=pantry.m_uid.ID,Prefab=pantry.GetPrefab(),Width=5,Height=2,HomeX=far.x,HomeY=far.y,HomeZ=far.z});
        BackgroundTimber.Tick(plugin,1);
        var after=new Inventory("Check pantry",null,5,2);after.Load(new ZPackage(pantry.GetByteArray(ZDOVars.s_items)));
        // With 2 Raspberries stored and nothing carried, a sum of 1 after the tick means exactly
        // one portion was eaten from the unloaded chest.
        ck(after.GetAllItems().Sum(i=>i.m_stack)==1&&person.LastMealDay==plugin.WorldDays,"Background meal consumes one real portion from unloaded native storage.");
        // The loot recorded on the tree is read before the deposit tick, so the next check
        // compares the stockpile with what was recorded rather than with a recomputed value.
        var loot=Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string,int>>(native.GetString("dynasties.background.loot"));
        BackgroundTimber.Tick(plugin,1);
        var count=stockpile.GetInt("dynasties.stockpile.count");
        ck(count>0&&count==loot["Wood"],"Background harvest deposits exactly the recorded native timber drops.");
        ck(FamilyGear.Build(person.Worn("Tool")).m_durability<axe.m_durability,"Background harvest consumes saved native axe durability.");
        yield return new WaitForSeconds(2);
        // Waits 2 seconds, then expects the tree's ZDO to be gone from `ZDOMan`.
        ck(ZDOMan.instance.GetZDO(native.m_uid)==null,"Harvested native tree is removed from world data without loading it.");
        BackgroundTimber.Tick(plugin,1);
        ck(stockpile.GetInt("dynasties.stockpile.count")==count,"Repeated background ticks cannot duplicate timber.");
        // Takes the worker off duty, persists family state and saves both the profile and the
        // world, so the reload pass sees the store and the receipt.
        person.Works=false;plugin.Persist(null);
        Game.instance.SavePlayerProfile(true,false);ZNet.instance.Save(true,false,false);
        yield return new WaitForSeconds(3);
        System.IO.File.AppendAllText(report,"BACKGROUND_FIRST_PASSED\n");UnityEngine.Application.Quit();
    }
    /// <summary>
    /// Creates a persistent ZDO whose prefab is the stable hash of the prefab's name, giving a
    /// world object that has no GameObject.
    /// </summary>
    internal static ZDO Make(GameObject prefab,Vector3 at)
    {var z=ZDOMan.instance.CreateNewZDO(at,prefab.name.GetStableHashCode());
    z.SetPrefab(prefab.name.GetStableHashCode());z.Persistent=true;return z;}
}
