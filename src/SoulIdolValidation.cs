/*
 * Runs an in-game Soul Idol test over several restarts, choosing its phase from markers in the
 * player's custom data. The first run creates a living and a dead fixture, binds both into idols,
 * saves and quits. A later run releases both at a spawned altar, checks the results and a token
 * replay, sets the completed marker, saves and quits. The final run checks that state survived.
 * Each check appends PASS to a report in the game root, and any exception appends FAILED and
 * quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using System.IO;
namespace ZalvaTor {
internal static class SoulIdolValidation {
    static string Report=>Path.Combine(BepInEx.Paths.GameRootPath,"soul-validation.txt");
    /// <summary>
    /// Throws on failure, so the report lists passes only up to the failing step.
    /// </summary>
    static void Check(bool value,string message){if(!value)throw new InvalidOperationException(message);File.AppendAllText(Report,"PASS "+message+"\n");}
    /// <summary>
    /// C# forbids yield return inside a try with catch, so each MoveNext is wrapped separately and
    /// the yield happens outside it.
    /// </summary>
    internal static IEnumerator Run(){Check(RemovedContentMigration.IsolatedTest,"Strict isolated-copy gate enforced.");var suite=Steps();while(true){object current;try{if(!suite.MoveNext())yield break;current=suite.Current;}catch(Exception e){File.AppendAllText(Report,"FAILED "+e+"\n");Application.Quit();yield break;}yield return current;}}
    static IEnumerator Steps()
    {
        // Overwrites the report at the start of every phase.
        File.WriteAllText(Report,"SOUL IDOL NATIVE VALIDATION\n");
        var plugin=DynastyPlugin.Instance;var f=plugin.Family;var p=Player.m_localPlayer;var inv=p.GetInventory();
        Check(ObjectDB.instance.GetItemPrefab("Dynasties_SoulIdol")!=null,"Native reused-idol item registered.");
        Check(ObjectDB.instance.m_recipes.Any(r=>r.m_item!=null&&r.m_item.name=="Dynasties_SoulIdol"),"Crafting recipe registered.");
        Check(ObjectDB.instance.GetItemPrefab("Dynasties_SoulIdol").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize==1,"Soul Idols cannot stack.");
        if(!p.m_customData.ContainsKey("soul.validation.living")){
            // The actor and its brain are disabled so the fixture stays two units beside the
            // player for binding; the two-second wait lets it spawn.
            var living=new Person{Name="Soul validation living",Age=57,HealthFraction=.7f,Temperament="Bold",X=p.transform.position.x+2,Y=p.transform.position.y,Z=p.transform.position.z};f.People.Add(living);plugin.RefreshActors();yield return new WaitForSeconds(2);Check(plugin.Actors.TryGetValue(living.Id,out var actor)&&actor!=null,"Living fixture spawns.");actor=NativeFixture.Require(actor,"living soul fixture actor");actor.enabled=false;actor.Brain.enabled=false;actor.transform.position=p.transform.position+Vector3.right*2;
            // Seven coins and thirteen wood are seeded so the payload can be checked for NPC
            // inventories.
            actor.PersonalInventory.AddItem(FamilyGear.Build(new PackItem{Prefab="Coins",Stack=7}));NativeFixture.Require(actor.Pack,"living soul fixture pack").GetInventory().AddItem(FamilyGear.Build(new PackItem{Prefab="Wood",Stack=13}));actor.SavePack();actor.CaptureState();
            // Each Bind is called twice: the first call only asks for confirmation.
            var item=NativeFixture.Require(FamilyGear.Build(new PackItem{Prefab="Dynasties_SoulIdol"}),"living Soul Idol item");Check(inv.AddItem(item),"Empty native idol fits player inventory.");SoulIdol.Bind(item,living);Check(living.SoulToken=="","First use asks for confirmation without removing NPC.");SoulIdol.Bind(item,living);Check(living.Alive&&living.SoulToken!=""&&!plugin.Actors.ContainsKey(living.Id),"Confirmed living binding retires actor without death.");Check(SoulIdol.Label(item).Contains(living.Name)&&item.GetTooltip(-1).Contains(living.Name),"Native tooltip identifies the stored follower.");
            // Rebuilding the item from its saved cargo must reproduce the payload string exactly.
            var carried=SoulIdolRules.Decode(item.m_customData["dynasties.soul.v1"]);Check(carried.Person.Pack.Any(x=>x.Prefab=="Wood"&&x.Stack==13)&&carried.Person.Personal.Any(x=>x.Prefab=="Coins"&&x.Stack==7),"Native NPC inventories enter the payload intact.");Check(NativeFixture.Require(FamilyGear.Build(FamilyGear.SaveCargo(item)),"rebuilt native Soul Idol package").m_customData["dynasties.soul.v1"]==item.m_customData["dynasties.soul.v1"],"Native item package preserves soul custom data.");
            // RecordDeath followed by Ashes remains meets the pyre rule for collecting a dead
            // soul.
            var dead=new Person{Name="Soul validation elder",Age=80,X=p.transform.position.x,Y=p.transform.position.y,Z=p.transform.position.z};f.People.Add(dead);f.RecordDeath(dead,true,true);dead.Remains="Ashes";var remains=NativeFixture.Require(FamilyGear.Build(new PackItem{Prefab="Dynasties_SoulIdol"}),"memorial Soul Idol item");Check(inv.AddItem(remains),"Second non-stackable idol fits.");SoulIdol.Bind(remains,dead);SoulIdol.Bind(remains,dead);Check(dead.SoulCollected&&!dead.Alive&&dead.Remains=="Ashes","Soul collection leaves a named memorial.");
            // Fixture ids and gear JSON are stored on the player so the next phase can compare
            // them after restart.
            p.m_customData["soul.validation.living"]=living.Id;p.m_customData["soul.validation.dead"]=dead.Id;p.m_customData["soul.validation.gear"]=JsonConvert.SerializeObject(carried.Person.Gear);plugin.Persist();Game.instance.SavePlayerProfile(true,false);ZNet.instance.Save(true,false,false);yield return new WaitForSeconds(10);File.AppendAllText(Report,"SOUL_BIND_SAVE_PASSED\n");Application.Quit();yield break;
        }
        // Single throws if a fixture is missing or duplicated, which Run reports as FAILED.
        var storedLiving=f.People.Single(x=>x.Id==p.m_customData["soul.validation.living"]);var storedDead=f.People.Single(x=>x.Id==p.m_customData["soul.validation.dead"]);
        if(p.m_customData.ContainsKey("soul.validation.completed")){
            // Age is checked as 24 up to but excluding 25, allowing ageing after resurrection.
            Check(storedLiving.Present&&storedDead.Present&&storedDead.Age>=24&&storedDead.Age<25,"Released and resurrected NPCs survive a further restart.");Check(inv.GetAllItems().Count(i=>SoulIdol.IsIdol(i)&&!i.m_customData.ContainsKey("dynasties.soul.v1"))==2,"Both empty idols persist after release.");Check(f.Version==2&&f.ConsumedSouls.Count>=2,"Save-version guard and consumption receipts survive restart.");File.AppendAllText(Report,"SOUL_FINAL_RESTART_PASSED\n");Application.Quit();yield break;
        }
        if(storedLiving.Present){
            // The Rigidbody position is set too, so physics does not move the actor back before
            // binding.
            var remaining=inv.GetAllItems().First(i=>SoulIdol.IsIdol(i)&&!i.m_customData.ContainsKey("dynasties.soul.v1"));plugin.Actors[storedLiving.Id].transform.position=p.transform.position+Vector3.right*2;plugin.Actors[storedLiving.Id].GetComponent<Rigidbody>().position=plugin.Actors[storedLiving.Id].transform.position;SoulIdol.Bind(remaining,storedLiving);SoulIdol.Bind(remaining,storedLiving);
            p.m_customData["soul.validation.gear"]=JsonConvert.SerializeObject(SoulIdolRules.Decode(remaining.m_customData["dynasties.soul.v1"]).Person.Gear);plugin.Persist();Game.instance.SavePlayerProfile(true,false);yield return new WaitForSeconds(10);File.AppendAllText(Report,"SOUL_REBIND_SAVE_PASSED\n");Application.Quit();yield break;
        }
        Check(storedLiving.Alive&&storedLiving.SoulToken!=""&&!plugin.Actors.ContainsKey(storedLiving.Id),"Reload keeps stored living NPC inactive.");
        var items=inv.GetAllItems().Where(SoulIdol.IsIdol).Where(i=>i.m_customData.ContainsKey("dynasties.soul.v1")).ToArray();
        Check(items.Length==2,"Both occupied native items survive full game restart.");
        // Single also asserts exactly one living and one deceased payload.
        var liveItem=items.Single(i=>!SoulIdolRules.Decode(i.m_customData["dynasties.soul.v1"]).Deceased);
        var deadItem=items.Single(i=>SoulIdolRules.Decode(i.m_customData["dynasties.soul.v1"]).Deceased);
        // Searches a 7×7 grid, five units apart within ±15, for the first spot where the altar may
        // land.
        var ground=p.transform.position;bool landed=false;for(int dx=-15;dx<=15&&!landed;dx+=5)for(int dz=-15;dz<=15&&!landed;dz+=5){var candidate=p.transform.position+new Vector3(dx,0,dz);if(SummonAltar.TryLanding(candidate,out _)){ground=candidate;landed=true;}}
        // Making the player the creator lets the altar pass its access check.
        Check(landed,"Safe altar landing area exists in copied world.");var go=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_SummonAltar"),ground,Quaternion.identity);go.GetComponent<Piece>().SetCreator(p.GetPlayerID(),default(Splatform.PlatformUserID));p.transform.position=ground+Vector3.right;yield return new WaitForSeconds(1);
        var altar=go.GetComponent<SummonAltar>();p.transform.position=ground+Vector3.right;p.GetComponent<Rigidbody>().position=p.transform.position;go.GetComponent<ZNetView>().ClaimOwnership();Check(altar.Accessible,"Test altar passes ordinary creator, ownership and ward access checks.");
        // The original payload is kept so it can be replayed after release.
        var before=liveItem.m_customData["dynasties.soul.v1"];var soul=SoulIdolRules.Decode(before);var generation=f.Generation;var active=f.ActiveId;
        altar.UseItem(p,liveItem);Check(storedLiving.SoulToken!="","First release use asks confirmation.");altar.UseItem(p,liveItem);
        Check(storedLiving.Present&&storedLiving.Age==soul.Person.Age&&!liveItem.m_customData.ContainsKey("dynasties.soul.v1"),"Living release preserves age and empties idol.");
        Check(JsonConvert.SerializeObject(storedLiving.Gear)==p.m_customData["soul.validation.gear"],"Native gear metadata survives binding and release.");
        Check(storedLiving.Pack.Any(x=>x.Prefab=="Wood"&&x.Stack==13)&&storedLiving.Personal.Any(x=>x.Prefab=="Coins"&&x.Stack==7),"Living cargo and coins survive full restart and release.");
        // The family JSON is captured so a refused replay can be shown to change nothing.
        var snapshot=FamilyJson.Write(f,false);bool rejected=false;
        // The token is already consumed, so Release must throw.
        try{SoulIdolRules.Release(f,SoulIdolRules.Decode(before),p.GetPlayerID(),false);}catch(InvalidOperationException){rejected=true;}
        Check(rejected&&snapshot==FamilyJson.Write(f,false),"Consumed token replay is refused without changing family.");
        Check(inv.AddItem(FamilyGear.Build(new PackItem{Prefab="Resin",Stack=10}))&&inv.AddItem(FamilyGear.Build(new PackItem{Prefab="GreydwarfEye",Stack=5})),"Resurrection offering fits native inventory.");
        // Resin and eyes were added to the inventory just before this resurrection use.
        altar.UseItem(p,deadItem);altar.UseItem(p,deadItem);
        // Matches the deceased path of Release: age 24 and all items cleared.
        Check(storedDead.Present&&storedDead.Age==24&&storedDead.Gear.Count==0&&storedDead.Pack.Count==0&&!deadItem.m_customData.ContainsKey("dynasties.soul.v1"),"Old-age soul resurrects as young adult without recovered property.");
        Check(f.Generation==generation&&f.ActiveId==active,"Player succession and generation remain unchanged.");
        // The completed marker sends the next run to the final restart checks.
        p.m_customData["soul.validation.completed"]="true";plugin.Persist();Game.instance.SavePlayerProfile(true,false);ZNet.instance.Save(true,false,false);yield return new WaitForSeconds(10);File.AppendAllText(Report,"SOUL_RELEASE_RESTART_PASSED\n");Application.Quit();
    }
}
}
