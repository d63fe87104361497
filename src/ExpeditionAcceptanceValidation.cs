/*
 * Runs an in-game acceptance test of the companion, expedition, settlement and succession systems.
 * It only runs when the isolated test flag is set. Each assertion goes through Check, which
 * appends a PASS or FAIL line to a report in the game root and throws on failure, so the coroutine
 * stops at the first failed step. Without the restart argument, Run works through a fixed
 * sequence: find a Meadows/Black Forest boundary and test warnings and refusal returns, then
 * notice-board escorts, combat, death and resurrection, an independently built home with a day of
 * endurance, player succession, and finally a split-save snapshot. With the restart argument, a
 * new process checks that snapshot instead. The steps share settlementOrigin and pass the same
 * companion along, and some depend on links set by earlier steps, such as the spouse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Splatform;
using UnityEngine;
namespace ZalvaTor;
/// <summary>
/// Static harness with no instance state; every step is a coroutine yielded from Run, so steps run
/// one after another on Unity's coroutine scheduler.
/// </summary>
internal static class ExpeditionAcceptanceValidation
{
    private static DynastyPlugin Plugin => DynastyPlugin.Instance;
    private static FamilyState Family => Plugin.Family;
    private static Player Player => global::Player.m_localPlayer;
    /// <summary>
    /// Run overwrites this report at the start of each phase, and Check and Note append to it.
    /// </summary>
    private static string Report => Path.Combine(Paths.GameRootPath,"expedition-acceptance-validation.txt");
    /// <summary>
    /// Written once by PrepareSplitSave at the end of the first phase and read by Restart in the
    /// next process.
    /// </summary>
    private static string StatePath => Path.Combine(Paths.GameRootPath,"expedition-acceptance-state.json");
    /// <summary>
    /// Captured from Plugin.Home at the start of Run in both phases; the village survey hubs and
    /// both split-save steps are placed relative to it.
    /// </summary>
    private static Vector3 settlementOrigin;

    /// <summary>
    /// Records the outcome before throwing, so the report ends with the failing line. The exception
    /// ends the enclosing coroutine chain and no later step runs.
    /// </summary>
    private static void Check(bool ok, string why)
    {
        File.AppendAllText(Report,(ok?"PASS ":"FAIL ")+why+"\n");
        if(!ok)throw new InvalidOperationException(why);
    }
    private static void Note(string text)=>File.AppendAllText(Report,text+"\n");
    /// <summary>
    /// Snaps the point to the ground plus 0.15 m and writes it to both the transform and the
    /// Rigidbody, so the physics body starts the next step at the new spot. Requires the character
    /// to have a Rigidbody.
    /// </summary>
    private static void Place(Character body,Vector3 point)
    {
        point=AutonomousHousing.Ground(point)+Vector3.up*.15f;
        body.transform.position=point;body.GetComponent<Rigidbody>().position=point;
    }
    /// <summary>
    /// Builds a 30-year-old person whose home origin and saved position are both the spawn point,
    /// registers it in Family.People and in Plugin.Actors under its id, then freezes its behaviour
    /// and brain while leaving the body active. With relative set, ParentA is the active family
    /// member; CombatAndLoss uses this to make a relative and a non-relative.
    /// </summary>
    private static FamilyActor Spawn(string name,Vector3 at,bool relative=false)
    {
        Person p=new Person{Name=name,Age=30,Affection=80,Courage=100,Ambition="Adventure",Works=false,Order="Home",
            ParentA=relative?Family.ActiveId:"",LastMealDay=Plugin.WorldDays,HasHomeOrigin=true,
            HomeOriginX=at.x,HomeOriginY=at.y,HomeOriginZ=at.z,X=at.x,Y=at.y,Z=at.z};
        Family.People.Add(p);FamilyActor actor=FamilyActor.Create(p,Plugin);Plugin.Actors.Add(p.Id,actor);
        actor.enabled=false;actor.Brain.enabled=false;actor.Body.enabled=true;
        return actor;
    }
    /// <summary>
    /// Splits the quantity into stacks no larger than the prefab's max stack size, tags each with
    /// the mark under the expedition.acceptance key, and requires each whole stack to be inserted.
    /// For example, with a max stack of 50, a quantity of 120 gives stacks of 50, 50 and 20. A zero
    /// or negative quantity adds nothing.
    /// </summary>
    private static void Give(Inventory inventory,string prefab,int quantity,string mark)
    {
        while(quantity>0)
        {
            ItemDrop.ItemData item=FamilyGear.Build(new PackItem{Prefab=prefab,Stack=1});
            item.m_stack=Math.Min(quantity,item.m_shared.m_maxStackSize);item.m_customData["expedition.acceptance"]=mark;
            Check(NativePropertyTransfer.Insert(inventory,item)==item.m_stack,"Declared finite "+prefab+" fixture fits");
            quantity-=item.m_stack;
        }
    }
    /// <summary>
    /// Samples the centre and four points 8 m away along x and z; the area counts only if all five
    /// samples are the given biome.
    /// </summary>
    private static bool EntireBiome(Vector3 point,Heightmap.Biome biome)=>
        new[]{Vector3.zero,Vector3.left*8,Vector3.right*8,Vector3.forward*8,Vector3.back*8}
            .All(d=>WorldGenerator.instance.GetBiome(point.x+d.x,point.z+d.z)==biome);
    /// <summary>
    /// Samples the ground about once per metre, including both ends: ceil(36.2) = 37 steps gives 38
    /// samples. The path fails at the first sample with no loaded heightmap, ground within 1 m of
    /// water level, a height jump over 0.45 m from the previous sample, or a capsule overlap with
    /// pieces, default or static solid layers between 0.5 m and 1.6 m above ground.
    /// </summary>
    private static bool ClearWalkingCorridor(Vector3 from,Vector3 to)
    {
        int steps=Mathf.CeilToInt(Vector3.Distance(from,to));Vector3 previous=AutonomousHousing.Ground(from);
        int blockers=LayerMask.GetMask("piece","Default","static_solid");
        for(int i=0;i<=steps;i++)
        {
            Vector3 p=AutonomousHousing.Ground(Vector3.Lerp(from,to,i/(float)steps));
            if(!Heightmap.FindHeightmap(p)||p.y<=ZoneSystem.instance.m_waterLevel+1||Math.Abs(p.y-previous.y)>.45f||
                Physics.CheckCapsule(p+Vector3.up*.5f,p+Vector3.up*1.6f,.35f,blockers,QueryTriggerInteraction.Ignore))return false;
            previous=p;
        }
        return true;
    }
    /// <summary>
    /// Scans rings from 40 m to 1800 m in 40 m steps, each at 48 bearings 7.5 degrees apart. A ring
    /// point that is entirely Black Forest is tried against four neighbours 36 m away that are
    /// entirely Meadows. The post-decrement on skip passes over earlier matches: skip=2 rejects the
    /// first match (skip becomes 1) and the second (skip becomes 0), then accepts the third. Each
    /// call restarts the scan from the innermost ring.
    /// </summary>
    private static bool Boundary(Vector3 origin,out Vector3 safe,out Vector3 danger,int skip=0)
    {
        for(float radius=40;radius<=1800;radius+=40)for(int a=0;a<48;a++)
        {
            Vector3 forest=origin+Quaternion.Euler(0,a*7.5f,0)*Vector3.forward*radius;
            if(!EntireBiome(forest,Heightmap.Biome.BlackForest))continue;
            foreach(Vector3 d in new[]{Vector3.left,Vector3.right,Vector3.forward,Vector3.back})
            {
                Vector3 meadow=forest+d*36;
                if(EntireBiome(meadow,Heightmap.Biome.Meadows)&&skip--<=0){safe=meadow;danger=forest;return true;}
            }
        }
        safe=danger=default;return false;
    }

    internal static IEnumerator Run()
    {
        // Outside the isolated test mode the coroutine ends at once and nothing else in this class
        // runs.
        if(!RemovedContentMigration.IsolatedTest)yield break;
        bool restart=Environment.GetCommandLineArgs().Contains("-dynasties-expedition-acceptance-restart");
        // The header records which phase produced the report.
        File.WriteAllText(Report,"Combined expedition acceptance; finite supplied stock, native biome/AI/inventory flows; construction and endurance at 1x. Phase="+(restart?"restart":"native")+"\n");
        // God and ghost mode keep the player out of combat. An auto-pickup range of zero leaves
        // marked drops in the world, where CombatAndLoss counts them after the death.
        Time.timeScale=1;Player.SetGodMode(true);Player.SetGhostMode(true);Player.m_autoPickupRange=0;
        settlementOrigin=Plugin.Home;
        // Freezes every actor that already exists, so only the fixtures spawned here move during
        // the checks.
        foreach(FamilyActor frozen in Plugin.Actors.Values){frozen.enabled=false;frozen.Brain.enabled=false;}
        // Both recoveries must succeed; the && skips the wage recovery when the board recovery
        // fails, and Check then throws.
        Check(BoardTransferRecovery.Recover()&&WageRecovery.Recover(),"Existing copied-save journals recover before acceptance");
        // The restart phase only runs the checks against the saved state and then returns.
        if(restart){yield return Restart();yield break;}

        Vector3 safe=default,danger=default;
        bool connected=false;
        Vector3 origin=Player.transform.position;
        // Tries up to 32 boundary candidates, passing the loop index as skip so each try gets the
        // next match from Boundary. The 20-second wait after moving the player lets the area load
        // before ground and heightmap queries. The loop stops when Boundary has no more matches.
        for(int candidate=0;candidate<32 && !connected;candidate++)
        {
            if(!Boundary(origin,out safe,out danger,candidate))break;
            Place(Player,(safe+danger)*.5f);yield return new WaitForSeconds(20);
            // Both points are re-grounded after loading, because Boundary only checked biomes and
            // not heights.
            SceneIndex.Clear();safe=AutonomousHousing.Ground(safe);danger=AutonomousHousing.Ground(danger);
            if(Heightmap.FindHeightmap(safe)&&Heightmap.FindHeightmap(danger)&&safe.y>ZoneSystem.instance.m_waterLevel+1&&danger.y>ZoneSystem.instance.m_waterLevel+1&&
                ClearWalkingCorridor(safe,danger))
            {
                // The native route query gets up to 12 tries one second apart; the loop only runs
                // when the corridor is dry, level enough and unobstructed.
                for(int retry=0;retry<12 && !connected;retry++)
                {
                    connected=Cottage.WalkRoute(safe,danger);
                    if(!connected)yield return new WaitForSeconds(1);
                }
            }
        }
        Check(connected,"A real dry Meadows/Black Forest boundary has a connected native walking route");

        Place(Player,safe);
        // Six hex characters of a new GUID keep the fixture name unique across runs.
        FamilyActor actor=Spawn("Expedition acceptance "+Guid.NewGuid().ToString("N")[..6],safe,true);Person p=actor.Person;
        Give(actor.PersonalInventory,"Raspberry",20,p.Id);actor.SavePersonal();
        // The agreement object is kept, and the following checks read its State and Returning
        // status directly.
        p.Order="Follow";ExpeditionRuntime.BeginDirect(p,"Meadows");ExpeditionAgreement agreement=p.Expedition;
        ExpeditionRuntime.Tick(1);
        Check(agreement.State=="Travelling","Safe native biomes start travelling without a warning");
        // Only the player moves to danger here; the companion's body stays at the safe point, so
        // the warning comes from the leader's biome.
        Place(Player,danger);yield return new WaitForSeconds(2);
        Check(agreement.State=="Warned"&&!agreement.BreachRecorded,"Real leader biome creates one harmless warning");
        ExpeditionRuntime.Respond(p,"TurnBack");Place(Player,safe);yield return new WaitForSeconds(10);
        Check(agreement.State=="Travelling"&&p.BrokenExpeditionPromises==0,"Turning back through native biomes clears the warning without penalty");
        // Both bodies go into danger this time, opening a second boundary episode on the same
        // agreement.
        Place(Player,danger);Place(actor.Body,danger);yield return new WaitForSeconds(2);
        Check(agreement.State=="Warned","A new real boundary episode warns again");
        ExpeditionRuntime.Respond(p,"Insist");
        Check(p.BrokenExpeditionPromises==1&&p.Order=="Home"&&ExpeditionRules.Returning(agreement),"Explicit insistence records one breach and starts a real return");
        // The companion's behaviour and brain are switched on so it walks back by itself.
        actor.enabled=true;actor.Brain.enabled=true;Place(Player,(safe+danger)*.5f);
        // The return gets 120 seconds of real time. Each one-second sample that moves more than 15
        // m counts as a jump.
        Vector3 returnStart=actor.transform.position;float until=Time.realtimeSinceStartup+120;
        bool returnJumped=false;
        Vector3 previousReturn=returnStart;
        while(ExpeditionRules.Returning(agreement)&&Time.realtimeSinceStartup<until)
        {
                yield return new WaitForSeconds(1);
            returnJumped|=Vector3.Distance(previousReturn,actor.transform.position)>15f;
            previousReturn=actor.transform.position;
            Note("RETURN state="+agreement.State+" pos="+actor.transform.position+" home="+Settlement.HomeFor(p)+" activity="+actor.Activity+" hop="+actor.Brain.HopIssue+" move="+actor.Body.GetMoveDir());
        }
        // The return must end within 4 m of the safe point (the companion's home origin), start
        // more than 15 m away, show no jump, and leave the breach count at one.
        Check(agreement.State=="Ended"&&Vector3.Distance(actor.transform.position,safe)<4&&Vector3.Distance(actor.transform.position,returnStart)>15f&&!returnJumped&&p.BrokenExpeditionPromises==1,"Refusal returns by native walking and never repeats the breach");
        actor.enabled=false;actor.Brain.enabled=false;

        // Move the home origin out of reach so the return has no safe route.
        p.HomeOriginX=safe.x+10000;Place(Player,safe);p.Order="Follow";
        // Beginning again replaces p.Expedition, so the checks that follow read p.Expedition
        // instead of the earlier agreement variable.
        ExpeditionRuntime.BeginDirect(p,"Meadows");ExpeditionRuntime.Tick(1);
        Place(actor.Body,danger);Place(Player,danger);yield return new WaitForSeconds(2);
        // This time the response is Respect, and the breach count must stay at one.
        ExpeditionRuntime.Respond(p,"Respect");actor.enabled=true;actor.Brain.enabled=true;
        Vector3 blocked=actor.transform.position;bool jumped=false;
        // Thirty one-second samples use the same 15 m jump rule while the home is out of reach.
        for(int i=0;i<30;i++)
        {
            yield return new WaitForSeconds(1);jumped|=Vector3.Distance(blocked,actor.transform.position)>15f;blocked=actor.transform.position;
        }
        Check(ExpeditionRules.Returning(p.Expedition)&&actor.Activity.Contains("Waiting for a safe route")&&!jumped&&p.BrokenExpeditionPromises==1,
            "An unreachable unloaded home waits or walks to its safe point without teleporting or adding a breach");
        // Restoring the x coordinate makes the home reachable again; the wait is followed by up to
        // 120 s for the return to end.
        p.HomeOriginX=safe.x;yield return new WaitForSeconds(4);
        until=Time.realtimeSinceStartup+120;while(ExpeditionRules.Returning(p.Expedition)&&Time.realtimeSinceStartup<until)yield return new WaitForSeconds(1);
        Check(p.Expedition.State=="Ended","Restoring a real route lets the refused companion finish returning");
        actor.enabled=false;actor.Brain.enabled=false;Place(Player,safe);Place(actor.Body,safe);

        yield return NoticeLifecycle(actor,safe);
        yield return CombatAndLoss(actor,safe);
        // The companion is looked up again by id after its death and resurrection, instead of
        // reusing the old actor reference.
        actor=NativeFixture.Require(Plugin.Actors[p.Id],"resurrected original companion before independent construction");
        yield return FreshVillage(actor,safe);
    }

    /// <summary>
    /// Tests escort requests on a real notice board: a request that completes with full pay, and a
    /// second one cancelled early that splits into earned pay and a refund. Repeated collection or
    /// cancellation must not pay again.
    /// </summary>
    private static IEnumerator NoticeLifecycle(FamilyActor actor,Vector3 safe)
    {
        // One board object supplies both the SettlementBoard and the Container that Post receives.
        GameObject board=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_NoticeBoard"),AutonomousHousing.Ground(safe+Vector3.right*2),Quaternion.identity);
        board.GetComponent<Piece>().SetCreator(Player.GetPlayerID(),default);yield return new WaitForSeconds(1);SceneIndex.Clear();
        SettlementBoard completedBoard=board.GetComponent<SettlementBoard>();
        Container completedChest=board.GetComponent<Container>();
        Check(NoticeStorage.Ensure(completedBoard)!=null,"A real notice board and durable board identity are available");
        // The 48 coins carry the companion's id as their mark; after the reward moves them,
        // CombatAndLoss counts them among the companion's marked coins.
        Give(Player.GetInventory(),"Coins",48,actor.Person.Id);
        int playerBefore=VillageRequestRuntime.Count(Player.GetInventory(),"Coins"),wallet=actor.PersonalCoins;
        actor.Person.Order="Home";actor.Person.Works=true;
        VillageRequest completed=VillageRequestRuntime.Post(completedBoard,completedChest,"Protection",60,"Coins",12,"Escort",null,0,false,1,"Meadows");
        // A snapshot of the escrowed items, taken before payout, used to prove that the paid coins
        // keep their exact metadata.
        ItemDrop.ItemData[] metadata=completed.Escrow.Select(FamilyGear.Build).ToArray();
        Check(VillageRequestRuntime.Count(Player.GetInventory(),"Coins")==playerBefore-12&&completed.Escrow.Sum(i=>i.Stack)==12,"Posting reserves exactly one real reward balance");
        Check(RequestEmployment.Accept(actor,completed,out string reason),"NPC accepts real funded escort: "+reason);
        // Waits up to 85 seconds of real time while the request stays Accepted.
        float until=Time.realtimeSinceStartup+85;
        while(completed.State=="Accepted" && Time.realtimeSinceStartup<until)yield return new WaitForSeconds(1);
        Check(completed.State=="Completed"&&completed.Paid==12&&completed.Escrow.Count==0&&actor.PersonalCoins==wallet+12,
            "Normal-speed escort service completes and pays exactly once");
        // Every coin stack in the companion's personal inventory must match an escrow snapshot.
        // This holds because the companion had no coins before this request.
        Check(actor.PersonalInventory.GetAllItems().Where(i=>FamilyGear.PrefabName(i)=="Coins").All(i=>Array.Exists(metadata,m=>m!=null&&NativePropertyTransfer.Same(i,m))),
            "Notice reward keeps exact native metadata");
        // An extra work tick after completion must not change the wallet.
        NoticeWork.Tick();
        Check(actor.PersonalCoins==wallet+12,"Repeated service collection cannot duplicate the completed reward");

        playerBefore=VillageRequestRuntime.Count(Player.GetInventory(),"Coins");wallet=actor.PersonalCoins;
        VillageRequest cancelled=VillageRequestRuntime.Post(completedBoard,completedChest,"Protection",60,"Coins",12,"Escort",null,0,false,1,"Meadows");
        Check(RequestEmployment.Accept(actor,cancelled,out reason),"A second real escort can be accepted: "+reason);
        // Waits up to 30 seconds until at least 10 units are delivered, so the cancellation falls
        // partway through.
        until=Time.realtimeSinceStartup+30;while(cancelled.Delivered<10 && Time.realtimeSinceStartup<until)yield return new WaitForSeconds(1);
        actor.Person.Works=false;VillageRequestRuntime.Cancel(cancelled);
        // Delivered must lie at or above 10 and below the 60 passed to Post. The wallet must rise
        // by exactly Earned, and the player's coins must equal the post-time deduction of 12 plus
        // Refund.
        Check(cancelled.Delivered>=10 && cancelled.Delivered<60 && cancelled.Settled && actor.PersonalCoins==wallet+cancelled.Earned &&
            VillageRequestRuntime.Count(Player.GetInventory(),"Coins")==playerBefore-12+cancelled.Refund,
            "Early termination conserves earned pay and the exact unused refund");
        int beforeRepeat=actor.PersonalCoins;
        // A second cancellation must leave the wallet and the empty escrow unchanged.
        VillageRequestRuntime.Cancel(cancelled);
        Check(actor.PersonalCoins==beforeRepeat&&cancelled.Escrow.Count==0,"Repeated cancellation never pays twice");
        actor.Person.Works=false;ExpeditionRuntime.Tick(1);
    }

    /// <summary>
    /// Drives real combat, death, funeral and resurrection of the companion. A witness stands 4 m
    /// away and a relative 100 m away, so memories and news can be checked by distance. The step
    /// ends by marrying the resurrected companion to the witness, which FreshVillage depends on.
    /// </summary>
    private static IEnumerator CombatAndLoss(FamilyActor actor,Vector3 safe)
    {
        Person p=actor.Person;
        FamilyActor witness=Spawn("Expedition witness",safe+Vector3.right*4),distant=Spawn("Distant relative",safe+Vector3.right*100,true);
        Place(Player,safe+Vector3.back*4);Place(actor.Body,safe);p.RecoverySeconds=0;actor.Body.SetHealth(actor.Body.GetMaxHealth());
        // A troll 4 m in front is the live threat; the companion faces it and the witness faces
        // the companion.
        GameObject trollGo=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"),AutonomousHousing.Ground(safe+Vector3.forward*4),Quaternion.identity);
        Character troll=trollGo.GetComponent<Character>();
        Vector3 facing=troll.transform.position-actor.transform.position;
        actor.transform.rotation=Quaternion.LookRotation(facing);actor.Body.SetLookDir(facing);
        witness.transform.rotation=Quaternion.LookRotation(actor.transform.position-witness.transform.position);
        // Polls every 0.1 s until health falls below 20%, the companion dies, the actor is
        // destroyed, or 90 seconds pass.
        float until=Time.realtimeSinceStartup+90;
        while(actor && p.Alive && actor.Body.GetHealthPercentage()>=.2f && Time.realtimeSinceStartup<until)yield return new WaitForSeconds(.1f);

        Check(p.Alive&&actor.Body.GetHealthPercentage()<.2f&&p.ExpeditionMemories.Count("NearDeath")>0,
            "Actual hostile combat creates an attributable near-death memory");
        Check(troll.GetBaseAI().GetTargetCreature()==actor.Body,"The rescue threat is actually targeting the wounded companion");
        // Damage of ten times the troll's max health, attributed to the player, removes the threat
        // as a rescue by the player.
        HitData troyKill=new HitData();troyKill.m_damage.m_damage=troll.GetMaxHealth()*10;troyKill.SetAttacker(Player);troll.Damage(troyKill);
        yield return new WaitForSeconds(.2f);
        Check(p.ExpeditionMemories.Count("Battle")>0&&p.ExpeditionMemories.Count("Rescue")>0&&distant.Person.ExpeditionMemories.Count("Battle")==0,
            "Real threat removal creates battle/rescue memories only for involved witnesses");

        // The second troll has its AI disabled; it only serves as the attacker recorded on the
        // fatal hit.
        GameObject killerGo=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"),AutonomousHousing.Ground(safe+Vector3.forward*12),Quaternion.identity);
        Character killer=killerGo.GetComponent<Character>();killer.GetBaseAI().enabled=false;
        Give(actor.PersonalInventory,"Coins",7,p.Id);Give(actor.Pack.GetInventory(),"Stone",4,p.Id);
        actor.SavePersonal();actor.SavePack();
        // souls is the number of people with this id, compared again after resurrection to show
        // that no duplicate person was created.
        int souls=Family.People.Count(x=>x.Id==p.Id),oldDeaths=p.DeathCount;
        // Counts coins marked with the companion's id. These include the 7 just given and the
        // notice-board reward coins, which kept the mark from the player's marked stack.
        int markedCoins=actor.PersonalInventory.GetAllItems().Where(i=>FamilyGear.PrefabName(i)=="Coins"&&
            i.m_customData.TryGetValue("expedition.acceptance",out string mark)&&mark==p.Id).Sum(i=>i.m_stack);
        // One hit of a hundred times max health makes the death immediate instead of a second
        // near-death.
        HitData kill=new HitData();kill.m_damage.m_damage=actor.Body.GetMaxHealth()*100;kill.SetAttacker(killer);
        actor.Body.Damage(kill);yield return new WaitForSeconds(2);
        Check(!p.Alive&&p.DeathCount==oldDeaths+1&&witness.Person.ExpeditionMemories.Count("WitnessedLoss")==1&&
            distant.Person.ExpeditionMemories.Count("HeardLoss")==1&&distant.Person.ExpeditionMemories.Count("WitnessedLoss")==0,
            "Native death distinguishes a witness from a distant relative hearing the news");
        SceneIndex.Clear();
        // The scene index is rebuilt first, so the search covers the drops created by the death;
        // only drops carrying the companion's mark are counted.
        ItemDrop[] drops=SceneIndex.Get<ItemDrop>().Where(drop=>drop&&drop.m_itemData.m_customData.TryGetValue("expedition.acceptance",out var mark)&&mark==p.Id).ToArray();
        Check(drops.Where(drop=>FamilyGear.PrefabName(drop.m_itemData)=="Coins").Sum(drop=>drop.m_itemData.m_stack)==markedCoins &&
            drops.Where(drop=>FamilyGear.PrefabName(drop.m_itemData)=="Stone").Sum(drop=>drop.m_itemData.m_stack)==4,
            "Death leaves the exact marked private Coins and protected Stone in the real world");
        // The player stands at the companion's stored position to pick up the remains, then places
        // them.
        Place(Player,new Vector3(p.X,p.Y,p.Z));FamilyRemains.PickUp(p);
        Check(p.Remains=="Carried","Native remains can be recovered");FamilyRemains.Place();
        // The wood, resin and eyes give the funeral and later the altar real materials; the
        // funeral then gets up to 50 seconds to reach Ashes.
        Give(Player.GetInventory(),"Wood",10,p.Id);Give(Player.GetInventory(),"Resin",15,p.Id);Give(Player.GetInventory(),"GreydwarfEye",5,p.Id);
        FamilyRemains.Prepare(p);FamilyRemains.Light(p);
        until=Time.realtimeSinceStartup+50;while(p.Remains!="Ashes"&&Time.realtimeSinceStartup<until)yield return new WaitForSeconds(1);
        Check(p.Remains=="Ashes"&&witness.Person.ExpeditionMemories.Count("Funeral")==1,
            "A real funeral reaches ashes and records attendance separately");

        GameObject altarGo=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_SummonAltar"),AutonomousHousing.Ground(safe+Vector3.back*4),Quaternion.identity);
        altarGo.GetComponent<Piece>().SetCreator(Player.GetPlayerID(),default);yield return new WaitForSeconds(1);
        ItemDrop.ItemData idol=FamilyGear.Build(new PackItem{Prefab="Dynasties_SoulIdol"});
        Check(Player.GetInventory().AddItem(idol),"A native soul idol fits the player's inventory");
        // Binding and releasing are each called twice on purpose; the checks require a single soul
        // return and an unchanged Courage value.
        int courage=p.Courage;Place(Player,new Vector3(p.X,p.Y,p.Z));SoulIdol.Bind(idol,p);SoulIdol.Bind(idol,p);
        SummonAltar altar=altarGo.GetComponent<SummonAltar>();Place(Player,altar.transform.position+Vector3.back*2);
        // Resin and eye counts are read just before release, so the check measures only what the
        // resurrection consumed: 10 resin and 5 eyes.
        int resin=VillageRequestRuntime.Count(Player.GetInventory(),"Resin"),eyes=VillageRequestRuntime.Count(Player.GetInventory(),"GreydwarfEye");
        SoulIdol.Release(idol,altar);SoulIdol.Release(idol,altar);yield return new WaitForSeconds(2);
        Check(p.Alive&&Family.People.Count(x=>x.Id==p.Id)==souls&&p.Courage==courage&&p.ExpeditionMemories.Count("NearDeath")>0&&
            p.ExpeditionMemories.Count("SoulReturn")==1,"Native soul return restores the same identity, traits and memories exactly once");
        // Personal must be empty after return, because the belongings stayed in the world as
        // drops.
        Check(VillageRequestRuntime.Count(Player.GetInventory(),"Resin")==resin-10&&VillageRequestRuntime.Count(Player.GetInventory(),"GreydwarfEye")==eyes-5&&p.Personal.Count==0,
            "Resurrection consumes the real offering and duplicates no belongings");
        FamilyCorpse.DestroyNetworked(killerGo);
        FamilyActor dead=Plugin.Actors[p.Id];dead.enabled=false;dead.Brain.enabled=false;
        // Clearing grief and linking the spouses on both sides lets FreshVillage find the spouse
        // through p.Spouse.
        p.Spouse=witness.Person.Id;witness.Person.Spouse=p.Id;p.GriefUntil=0;witness.Person.GriefUntil=0;
    }

    /// <summary>
    /// Has the resurrected companion, its spouse and a new child found and build an independent
    /// home from finite supplies at normal speed. The household must then live through a full world
    /// day and survive a succession before the state is saved for restart.
    /// </summary>
    private static IEnumerator FreshVillage(FamilyActor actor,Vector3 safe)
    {
        Person p=actor.Person;FamilyActor spouse=Plugin.Actors[p.Spouse];
        Person child=Spawn("Expedition child",safe+Vector3.back*2).Person;child.Age=8;child.ParentA=p.Id;child.ParentB=spouse.Person.Id;

        AutonomousHomeSite? site=null;string issue="No candidate surveyed";
        for(int region=0;region<12 && site==null;region++)
        {
            // Spreads up to 12 survey hubs around the origin at 137.5-degree steps and growing
            // distances. Region 0 is 96 m straight ahead, and region 1 is 108 m away at 137.5
            // degrees.
            Vector3 hub=settlementOrigin+Quaternion.Euler(0,region*137.5f,0)*Vector3.forward*(96+region*12);
            Place(Player,hub);yield return new WaitForSeconds(12);SceneIndex.Clear();
            // Each hub tries a 7 by 7 grid at 8 m spacing with four yaws, 196 surveys, and stops
            // at the first that passes. issue keeps the last failure reason for the check message.
            for(int x=-24;x<=24 && site==null;x+=8)for(int z=-24;z<=24 && site==null;z+=8)for(int yaw=0;yaw<360 && site==null;yaw+=90)
            {
                Vector3 pivot=AutonomousHousing.Ground(hub+new Vector3(x,0,z));
                if(ResidentDepartures.TrySurveySite(actor,pivot,yaw,safe,out AutonomousHomeSite candidate,out issue))site=candidate;
            }
        }
        Check(site!=null,"A fresh family footprint passes native terrain, storage, workshop and access survey: "+issue);
        AutonomousHomeSite fresh=site!;
        Check(AutonomousHousing.SeedPieces(fresh).Length==0&&!SceneIndex.Get<CottagePlot>().Any(plot=>plot&&plot.Id==fresh.Id),
            "Independent construction starts with zero pieces and no supplied plot");
        // Backdates the independence notice by 1800 played seconds, clamped at zero, before asking
        // the intent check to approve departure.
        p.Ambition="Independence";p.IndependenceNoticeAt=Math.Max(0,Family.PlayedSeconds-1800);
        Check(IndependenceIntent.Consider(Family,p)&&p.IndependenceReady,"A matured independent ambition honours all settled expedition obligations");
        Vector3 center=AutonomousHousing.Center(fresh);
        IndependentVillage village=DepartureRules.Depart(Family,p,center.x,center.y,center.z);p.HomeSite=fresh;

        // The two 100-coin grants form the private capital of 200 recorded in the
        // FINITE_START_STOCK note.
        Give(actor.PersonalInventory,"Coins",100,p.Id);Give(spouse.PersonalInventory,"Coins",100,p.Id);Give(actor.Pack.GetInventory(),"Stone",4,p.Id);
        foreach(FamilyActor member in new[]{actor,spouse,Plugin.Actors[child.Id]})
        {
            Give(member.PersonalInventory,"Raspberry",20,p.Id);member.SavePersonal();
            // Only members aged 18 or over are set to work, so the 8-year-old child is not.
            member.Person.LastMealDay=Plugin.WorldDays;member.Person.Works=member.Person.Age>=18;
            member.enabled=true;member.Brain.enabled=true;member.Body.enabled=true;member.GetComponent<Rigidbody>().isKinematic=false;
        }
        EnvMan.instance.m_debugTimeOfDay=false;Time.timeScale=1;
        Place(Player,center+Vector3.back*15);yield return new WaitForSeconds(30);
        // After 30 seconds with no materials, the household must still be waiting for a home and
        // must not already own one.
        Check(Family.HomeOf(p)==null&&(p.HomeSite!=null||p.BuildingHome),"An unfunded zero-piece household remains pending instead of receiving a free house");

        // Now perform a normal-speed build with finite stock at Valheim's ordinary
        // 1x clock.  Supplied materials are accounted by their exact native world object.
        List<string> supplied=new();int n=0;
        foreach((string prefab,int qty) in new[]{("Wood",800),("Stone",200),("Flint",20),("Resin",20),("LeatherScraps",20)})
        {
            int remaining=qty;
            while(remaining>0)
            {
                ItemDrop.ItemData supplyData=FamilyGear.Build(new PackItem{Prefab=prefab,Stack=1});
                supplyData.m_stack=Math.Min(remaining,supplyData.m_shared.m_maxStackSize);
                supplyData.m_customData["expedition.acceptance"]=p.Id;

                // Space deliveries a quarter metre apart beside the new home.
                Vector3 dropAt=AutonomousHousing.Ground(center+AutonomousHousing.Rotation(fresh)*new Vector3(-14-n*.25f,0,-10))+Vector3.up*.4f;
                ItemDrop supply=ItemDrop.DropItem(supplyData,supplyData.m_stack,dropAt,Quaternion.identity);
                // Each supply is recorded by its world object identity, so the materials left over
                // can be counted after construction.
                supplied.Add(BackgroundTimber.Identify(supply.GetComponent<ZNetView>().GetZDO()));
                remaining-=supplyData.m_stack;n++;
            }
        }
        Note("FINITE_START_STOCK Wood=800 Stone=200 Flint=20 Resin=20 LeatherScraps=20; food=60 Raspberries; private capital=200 Coins; no recurring grants; construction/endurance clock=1x");
        // Construction gets up to 2700 seconds of real time. Every 10 seconds the loop requires
        // all three to be alive, pulls the player to 12 m behind the companion when more than 50 m
        // apart, and logs plot progress.
        float deadline=Time.realtimeSinceStartup+2700;
        Vector3 start=actor.transform.position;
        while(Family.HomeOf(p)==null && Time.realtimeSinceStartup<deadline)
        {
            yield return new WaitForSeconds(10);
            Check(p.Alive&&spouse.Person.Alive&&child.Alive,"Fresh-building household remains alive");
            if(Vector3.Distance(Player.transform.position,actor.transform.position)>50)
                Place(Player,actor.transform.position+Vector3.back*12);
            CottagePlot plot=CottageProcurement.For(actor);
            Note("BUILD parts="+(plot?plot.Built().Length+"/"+plot.Parts.Length:"0")+" activity="+actor.Activity+" issue="+(plot?plot.Problem:actor.WorkStatus));
        }
        HouseholdSite home=Family.HomeOf(p);Check(home!=null,"The zero-piece household finishes its own native family home at normal speed");
        Check(home!.IndependentVillage==village.Id&&home.Beds.Count>=3 &&
            new[]{p,spouse.Person,child}.All(person=>Family.HomeOf(person)?.Id==home.Id),
            "Spouse and child move into the new independently owned home together");
        Check(home.Beds.All(b=>Settlement.ResolveBed(b) is {} bed && FamilyHome.CanSleep(bed)) && Settlement.Status(home)=="",
            "New beds have actual shelter/warmth and native storage is usable");
        Check(Vector3.Distance(start,actor.transform.position)>15&&VillageRequestRuntime.Count(actor.Pack.GetInventory(),"Stone")==4,
            "Fresh construction walks and preserves protected pre-existing cargo");
        int supplyWood=0,supplyStone=0;
        foreach(string owner in supplied)
        {
            // Supplies that no longer resolve, or whose prefab is missing, add nothing; only Wood
            // and Stone stacks are summed.
            ZDO obj=BackgroundTimber.Resolve(owner);if(obj==null)continue;
            var prefab=ZNetScene.instance.GetPrefab(obj.GetPrefab());if(!prefab)continue;
            ItemDrop.ItemData data=prefab.GetComponent<ItemDrop>().m_itemData.Clone();ItemDrop.LoadFromZDO(data,obj,-1);
            if(prefab.name=="Wood")supplyWood+=data.m_stack;if(prefab.name=="Stone")supplyStone+=data.m_stack;
        }
        // Both totals must be strictly below what was supplied, proving that construction took
        // from these drops.
        Check(supplyWood<800&&supplyStone<200,"Native construction consumed finite real material sources");

        Person[] members={p,spouse.Person,child};
        double[] meals=members.Select(m=>m.LastMealDay).ToArray();
        // The household then lives on its finite food and new beds through a full
        // normal-clock day.
        double day=Plugin.WorldDays;float observe=Time.realtimeSinceStartup;
        // Runs until at least 1800 real seconds and one world day have both passed, throwing if
        // 2400 seconds pass first. Each 30-second sample requires a time scale of 1, debug time of
        // day off, and every member present.
        while(Time.realtimeSinceStartup-observe<1800 || Plugin.WorldDays-day<1)
        {
            if(Time.realtimeSinceStartup-observe>2400)throw new InvalidOperationException("Normal-speed endurance failed to advance one native day");
            yield return new WaitForSeconds(30);
            Check(Math.Abs(Time.timeScale-1)<0.001&&!EnvMan.instance.m_debugTimeOfDay&&members.All(m=>m.Present),
                "Unassisted normal-speed household remains alive");
            Note("ENDURANCE seconds="+(Time.realtimeSinceStartup-observe)+" nativeDays="+(Plugin.WorldDays-day)+" meals="+string.Join(",",members.Select(m=>m.LastMealDay))+" capital="+(actor.PersonalCoins+spouse.PersonalCoins));
        }
        // Each member's LastMealDay must be strictly later than the value recorded before the day
        // began.
        Check(members.Select((m,i)=>m.LastMealDay>meals[i]).All(ate=>ate),"Both adults and the child actually feed themselves across a full native day");
        Check(members.All(m=>Family.HomeOf(m)?.Id==home.Id)&&home.Beds.All(b=>Settlement.ResolveBed(b) is {} bed && FamilyHome.CanSleep(bed)),
            "A full normal-speed day retains ownership, shelter and usable beds without manual replenishment");
        yield return Succession();

        Place(Player,center+Vector3.back*12);yield return new WaitForSeconds(15);
        // After the succession and the move back, actors are refreshed, and the people, actors and
        // home are looked up again by id instead of reusing the earlier references.
        Plugin.RefreshActors();
        p=Family.People.Single(person=>person.Id==p.Id);actor=Plugin.Actors[p.Id];spouse=Plugin.Actors[p.Spouse];
        child=Family.People.Single(person=>person.Id==child.Id);home=Family.HomeOf(p)!;
        foreach(FamilyActor member in new[]{actor,spouse,Plugin.Actors[child.Id]}){member.Person.Works=false;member.enabled=false;member.Brain.enabled=false;}
        // Captures the values the restart compares against: identities, home centre, coins,
        // protected stone, serialized memories, the honoured total, and the active member and
        // generation after succession.
        ExpeditionAcceptanceValidation.State state=new()
        {
            Worker=p.Id,Spouse=spouse.Person.Id,Child=child.Id,Village=village.Id,Home=home.Id,
            HomeX=center.x,HomeY=center.y,HomeZ=center.z,Coins=actor.PersonalCoins,Stone=VillageRequestRuntime.Count(actor.Pack.GetInventory(),"Stone"),
            Memory=JsonConvert.SerializeObject(p.ExpeditionMemories),Honoured=p.ExpeditionRelationships.Sum(r=>r.Honoured),Active=Family.ActiveId,Generation=Family.Generation
        };
        // Saves actors and plugin data and sets the transaction baseline before the split-save
        // step writes the world.
        actor.SavePack();actor.SavePersonal();spouse.SavePersonal();Plugin.Persist();NativeTransactionAcknowledgements.SaveBaseline();
        yield return PrepareSplitSave(state);
    }

    /// <summary>
    /// Uses the existing heir or creates one by spawning an 18-year-old relative and letting them
    /// come of age. It then kills the player for real and waits up to 100 seconds until the player
    /// is back, alive, out of the intro, and controlling the heir.
    /// </summary>
    private static IEnumerator Succession()
    {
        Person heir=Family.Heir!;
        if(heir==null)
        {
            FamilyActor successor=Spawn("Expedition successor",Player.transform.position+Vector3.right*3,true);
            successor.Person.Age=18;Family.ComeOfAge(successor.Person);heir=Family.Heir!;
        }
        Check(heir!=null,"A living adult heir is available for the native succession flow");
        string original=Family.ActiveId,next=heir!.Id;int generation=Family.Generation;
        // Each person's relationship history is serialized by id before the death, and every entry
        // must be identical afterwards.
        var histories=Family.People.ToDictionary(person=>person.Id,person=>JsonConvert.SerializeObject(person.ExpeditionRelationships));
        Player.SetGodMode(false);Player.SetGhostMode(false);
        // Turning off god and ghost mode first lets a hit of a hundred times max health actually
        // kill the player.
        HitData killer=new HitData();killer.m_damage.m_damage=Player.GetMaxHealth()*100;Player.Damage(killer);
        float until=Time.realtimeSinceStartup+100;
        while((!Player || Player.IsDead() || Player.InIntro() || Family.ActiveId!=next)&&Time.realtimeSinceStartup<until)yield return new WaitForSeconds(1);
        // Succession must advance the generation by exactly one, leave no pending heir, and mark
        // the previous active member dead.
        Check(Player && !Player.IsDead() && Family.ActiveId==next && Family.Generation==generation+1 && Family.PendingHeir=="" &&
            !Family.People.Single(p=>p.Id==original).Alive,"Native player death and respawn complete one durable succession to the actual heir");
        // Reassert the isolated inspection state after the respawn.
        Player.SetGodMode(true);Player.SetGhostMode(true);Player.m_autoPickupRange=0;
        Check(Family.People.All(person=>histories[person.Id]==JsonConvert.SerializeObject(person.ExpeditionRelationships)),
            "Succession preserves personal trust histories instead of copying the predecessor's grudges to the heir");
    }

    /// <summary>
    /// Sets up a hired worker paid from a designated chest treasury, renegotiates its expedition
    /// danger to Swamp, records the balances and identities in the state file, and saves the world.
    /// It then waits forever, so the restart must be a new process launched with the restart
    /// argument.
    /// </summary>
    private static IEnumerator PrepareSplitSave(State state)
    {
        Place(Player,settlementOrigin);yield return new WaitForSeconds(15);SceneIndex.Clear();
        FamilyActor travelling=Spawn("Split-save expedition worker",AutonomousHousing.Ground(settlementOrigin+Vector3.right*3));
        GameObject chestGo=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),AutonomousHousing.Ground(settlementOrigin+new Vector3(5,0,-8)),Quaternion.identity);
        Container treasury=chestGo.GetComponent<Container>();
        chestGo.GetComponent<Piece>().SetCreator(Player.GetPlayerID(),default);
        Place(Player,treasury.transform.position+Vector3.back);
        // The treasury gets 100 marked coins before hiring, so the premium can be taken from it.
        WageTreasury.Designate(treasury);Give(treasury.GetInventory(),"Coins",100,travelling.Person.Id);
        WageTreasury.EnsureHire(travelling.Person,"Meadows");ExpeditionRuntime.BeginDirect(travelling.Person,"Meadows");
        // The expedition is forced into Warned with 20 seconds of exposure before renegotiation.
        travelling.Person.Order="Follow";travelling.Person.Expedition!.State="Warned";travelling.Person.Expedition.ExposureSeconds=20;
        state.PaymentWorker=travelling.Person.Id;state.Treasury=Settlement.Key(treasury);state.WalletBefore=travelling.PersonalCoins;
        // The wallet, paid-until time and Swamp premium quote are recorded before renegotiation;
        // Restart expects the wallet to equal WalletBefore plus Premium.
        state.PaidUntil=travelling.Person.HireUntil;state.Premium=ExpeditionRuntime.QuoteUpgrade(travelling.Person,"Swamp");
        state.Agreement=travelling.Person.Expedition.Id;
        ExpeditionRuntime.Renegotiate(travelling.Person,"Swamp",state.Premium);
        // The treasury balance is read after the renegotiation debit, so Restart can confirm the
        // debit was not repeated.
        state.SourceAfter=VillageRequestRuntime.Count(treasury.GetInventory(),"Coins");
        // The state file is written before the world save is requested, and the 12-second wait
        // follows before the ready marker is logged.
        File.WriteAllText(StatePath,JsonConvert.SerializeObject(state));ZNet.instance.Save(true,false,false);
        yield return new WaitForSeconds(12);
        Note("EXPEDITION_ACCEPTANCE_READY_FOR_RESTART");
        while(true)yield return new WaitForSeconds(1);
    }

    /// <summary>
    /// Runs in a new process. It loads the saved state, runs wage recovery twice, and checks that
    /// the treasury, wallet, agreement terms and paid duration match the record. It then checks
    /// that the succession, home ownership, beds, private goods, memories and trust counts all came
    /// through the reload, and quits.
    /// </summary>
    private static IEnumerator Restart()
    {
        Check(File.Exists(StatePath),"The first acceptance phase left its exact durable identity and balance record");
        State state=JsonConvert.DeserializeObject<State>(File.ReadAllText(StatePath))!;
        // The wait lets the settlement load, then actors and the scene index are rebuilt before
        // anything is looked up.
        Place(Player,settlementOrigin);yield return new WaitForSeconds(15);Plugin.RefreshActors();SceneIndex.Clear();
        Check(WageRecovery.Recover(),"A fresh process reconciles the world-only payment snapshot");
        FamilyActor reloaded=Plugin.Actors[state.PaymentWorker];
        // The treasury is found by its settlement key; if none matches, the Unity null test at the
        // start of the next check fails it.
        Container treasury=SceneIndex.Get<Container>().FirstOrDefault(c=>c&&Settlement.Key(c)==state.Treasury)!;
        Check(treasury && reloaded.PersonalCoins==state.WalletBefore+state.Premium &&
            VillageRequestRuntime.Count(treasury.GetInventory(),"Coins")==state.SourceAfter &&
            reloaded.Person.Expedition?.Id==state.Agreement && reloaded.Person.Expedition.Danger=="Swamp" &&
            reloaded.Person.HireUntil==state.PaidUntil,
            "Split-save restart recovers the exact credit, danger terms, identity and paid duration without repeating the debit");
        // A second recovery must succeed and leave the wallet unchanged.
        Check(WageRecovery.Recover() && reloaded.PersonalCoins==state.WalletBefore+state.Premium,"Repeated fresh-process payment recovery is idempotent");
        Place(Player,new Vector3(state.HomeX,state.HomeY,state.HomeZ)+Vector3.back*12);
        // Moving the player near the saved home centre and waiting lets the home and its household
        // load before they are looked up.
        yield return new WaitForSeconds(20);Plugin.RefreshActors();SceneIndex.Clear();
        Person p=Family.People.Single(person=>person.Id==state.Worker);HouseholdSite? home=Family.HomeOf(p);
        FamilyActor actor=Plugin.Actors[p.Id];
        Check(Family.ActiveId==state.Active && Family.Generation==state.Generation && Family.PendingHeir=="",
            "Fresh-process restart preserves the completed succession without repeating it");
        Check(home!=null && home.Id==state.Home && home.IndependentVillage==state.Village &&
            new[]{state.Worker,state.Spouse,state.Child}.All(id=>Family.HomeOf(Family.People.Single(person=>person.Id==id))?.Id==home.Id),
            "Fresh-process restart preserves the newly built independent family's exact membership and home ownership");
        Check(home.Beds.All(b=>Settlement.ResolveBed(b) is {} bed && FamilyHome.CanSleep(bed)) && Settlement.Status(home)=="",
            "The fresh native home reloads with physical shelter, warm beds and usable storage");
        Check(actor.PersonalCoins==state.Coins && VillageRequestRuntime.Count(actor.Pack.GetInventory(),"Stone")==state.Stone &&
            JsonConvert.SerializeObject(p.ExpeditionMemories)==state.Memory &&
            p.ExpeditionRelationships.Sum(r=>r.Honoured)==state.Honoured,
            "Restart preserves exact private goods, memories and trust counts without replay");
        // Validates the reloaded family and saves again before the pass marker is logged and the
        // application quits.
        Family.Validate();
        Plugin.Persist();NativeTransactionAcknowledgements.SaveBaseline();
        Note("EXPEDITION_ACCEPTANCE_RESTART_PASSED");
        Application.Quit();
    }

    /// <summary>
    /// Snapshot serialized with Newtonsoft through its public fields; the string fields start
    /// empty, so a key missing from the JSON leaves "".
    /// </summary>
    private sealed class State
    {
        public string Worker="",Spouse="",Child="",Village="",Home="",Agreement="",Memory="",Active="",PaymentWorker="",Treasury="";
        public int Coins,Stone,Honoured,Generation,WalletBefore,SourceAfter,Premium;
        public double PaidUntil;
        public float HomeX,HomeY,HomeZ;
    }
}
