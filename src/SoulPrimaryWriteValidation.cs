/*
 * Runs an isolated-test scenario in which a frozen fixture follower carrying 3 Coins and 4 Wood is
 * bound into a soul idol and then released at a newly placed summon altar. It first shows that a
 * bind attempted while the native save system is flagged as loading the local player is rejected
 * and rolled back. It then binds twice and releases twice, and each time requires the
 * character-save stamp to advance. At the end exactly one person must return with both stacks
 * intact. Every step goes through Check, so the first failure ends the coroutine, and the closing
 * marker line is written only when all steps pass.
 */
using System.Collections;
using BepInEx;
using HarmonyLib;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor
{
    /// <summary>
    /// Isolated-test validation of binding a follower into a soul idol and releasing
    /// it at a summon altar around confirmed native character saves.
    /// </summary>
    internal static class SoulPrimaryWriteValidation
    {
        /// <summary>
        /// The report sits in the game root, and nothing here truncates it, so lines from earlier
        /// runs stay in it.
        /// </summary>
        private static string Report => Path.Combine(Paths.GameRootPath, "soul-primary-write-validation.txt");
        /// <summary>
        /// Writes PASS or FAIL before throwing, so a failing step is recorded even though the
        /// exception stops the coroutine there.
        /// </summary>
        private static void Check(bool ok, string message)
        {
            File.AppendAllText(Report, (ok?"PASS ":"FAIL ")+message+"\n");
            if(!ok) throw new System.InvalidOperationException(message);
        }

        internal static IEnumerator Run()
        {
            // Outside the isolated test the coroutine ends at once, without touching the world or
            // the report.
            if(!RemovedContentMigration.IsolatedTest) yield break;
            var plugin=DynastyPlugin.Instance;var f=plugin.Family;var player=Player.m_localPlayer;
            // Centres the scene on the home of the one person whose Id matches the player's
            // board.services.worker entry; Single throws if there is none or more than one.
            Vector3 center=Settlement.Position(f.HomeOf(f.People.Single(p=>p.Id==player.m_customData["board.services.worker"])));
            // God mode, ghost mode and a zero auto-pickup range keep the player out of the test;
            // the zero range also stops the player collecting items spawned nearby.
            player.SetGodMode(true);player.SetGhostMode(true);player.m_autoPickupRange=0;
            player.transform.position=center+Vector3.back*6;player.GetComponent<Rigidbody>().position=player.transform.position;
            plugin.RefreshActors();yield return new WaitForSeconds(3f);SceneIndex.Clear();

            // Freezes every existing resident at home, with scripts disabled and bodies kinematic,
            // so no one moves or acts during the bind and release.
            foreach(var resident in plugin.Actors.Values){resident.Person.Order="Home";resident.enabled=false;resident.Brain.enabled=false;resident.Body.enabled=false;resident.GetComponent<Rigidbody>().isKinematic=true;}
            var fixture=new Person{Name="Soul confirmed-write fixture",Age=28f,Affection=75,Works=false,Order="Home",
                X=player.transform.position.x+2f,Y=player.transform.position.y,Z=player.transform.position.z};
            // RefreshActors spawns an actor for the new person, which is then frozen in the same
            // way.
            f.People.Add(fixture);plugin.RefreshActors();var actor=plugin.Actors[fixture.Id];
            actor.enabled=false;actor.Brain.enabled=false;actor.Body.enabled=false;actor.GetComponent<Rigidbody>().isKinematic=true;
            yield return new WaitForSeconds(3f);
            var pack=actor.PersonalInventory;
            // Insert must report the full amount: 3 Coins into the private inventory and 4 Wood
            // into the cargo pack. These are the counts checked again after release.
            Check(NativePropertyTransfer.Insert(pack,FamilyGear.Build(new PackItem{Prefab="Coins",Stack=3}))==3 &&
                NativePropertyTransfer.Insert(actor.Pack.GetInventory(),FamilyGear.Build(new PackItem{Prefab="Wood",Stack=4}))==4,
                "Living follower carries actual native private Coins and cargo");
            actor.SavePack();
            var idol=FamilyGear.Build(new PackItem{Prefab="Dynasties_SoulIdol"});
            Check(player.GetInventory().AddItem(idol),"Native empty idol fixture fits player inventory");

            // Reads the private static session flags by reflection so the finally block can put
            // the real value back, whatever Bind does.
            var session=AccessTools.Field(typeof(SaveSystem),"s_sessionFlags");var before=session.GetValue(null);bool rejected=false;
            // With the loading-local-player flag set, Bind is expected to throw
            // InvalidOperationException; any other exception type is not caught and ends the run.
            try{SaveSystem.SetSessionFlags(SaveSystemSessionFlags.IsLoadingLocalplayer);SoulIdol.Bind(idol,fixture);}
            catch(System.InvalidOperationException){rejected=true;}finally{session.SetValue(null,before);}
            // A rollback here means no token on the person, the person still present, and an idol
            // without the dynasties.soul.v1 payload still in the player's inventory.
            Check(rejected && fixture.SoulToken=="" && fixture.Present &&
                player.GetInventory().GetAllItems().Any(i=>SoulIdol.IsIdol(i)&&!i.m_customData.ContainsKey("dynasties.soul.v1")),
                "Disabled native character writer rolls back binding and keeps its source person");

            // Takes the unbound idol from the inventory again instead of reusing the earlier
            // reference.
            idol=player.GetInventory().GetAllItems().First(i=>SoulIdol.IsIdol(i)&&!i.m_customData.ContainsKey("dynasties.soul.v1"));
            long characterStamp=NativeTransactionAcknowledgements.CharacterStamp();
            // Binding twice means the repeated call must leave one valid binding. The check then
            // needs a newer character stamp, the payload on the idol, a token on the person and
            // the live actor removed.
            SoulIdol.Bind(idol,fixture);SoulIdol.Bind(idol,fixture);
            bool accepted=NativeTransactionAcknowledgements.CharacterStamp()>characterStamp &&
                idol.m_customData.ContainsKey("dynasties.soul.v1") && fixture.SoulToken!="" && !plugin.Actors.ContainsKey(fixture.Id);
            Check(accepted,"Confirmed primary local save publishes occupied idol before retiring its live source instance");

            // Looks for a landing offset by (-18, 0, -7) from the centre; the test stops if none
            // exists.
            Check(SummonAltar.TryLanding(center+new Vector3(-18f,0f,-7f),out var landing),"Safe native altar landing exists");
            var altarObject=Object.Instantiate(ZNetScene.instance.GetPrefab("Dynasties_SummonAltar"),landing,Quaternion.identity);
            altarObject.GetComponent<Piece>().SetCreator(player.GetPlayerID(),default);
            var altar=altarObject.GetComponent<SummonAltar>();
            player.transform.position=landing+Vector3.back;player.GetComponent<Rigidbody>().position=player.transform.position;
            // Raises the population limit to current residents plus 4 so the release is not
            // refused for lack of room; the finally block restores the old limit even if Release
            // throws.
            int limit=f.PopulationLimit;f.PopulationLimit=f.Residents.Count()+4;
            characterStamp=NativeTransactionAcknowledgements.CharacterStamp();
            try{SoulIdol.Release(idol,altar);SoulIdol.Release(idol,altar);}finally{f.PopulationLimit=limit;}
            // Two releases must leave exactly one present person with the fixture's Id, so the
            // second call must not create a duplicate.
            Check(NativeTransactionAcknowledgements.CharacterStamp()>characterStamp &&
                !idol.m_customData.ContainsKey("dynasties.soul.v1") && f.People.Count(p=>p.Id==fixture.Id&&p.Present)==1,
                "Confirmed primary release clears the payload and restores one stable person identity");

            // RefreshActors creates a new actor for the returned person, whose coins and cargo
            // must match the 3 and 4 inserted before binding.
            var returned=f.People.Single(p=>p.Id==fixture.Id);plugin.RefreshActors();var reborn=plugin.Actors[returned.Id];
            Check(reborn.PersonalCoins==3 && VillageRequestRuntime.Count(reborn.Pack.GetInventory(),"Wood")==4,
                "Primary write boundary preserves living follower possessions through capture and release");
            // Clears Works, then saves plugin state, the player profile and the world, and waits
            // 10 seconds before writing the pass marker.
            returned.Works=false;plugin.Persist();Game.instance.SavePlayerProfile(true,false);ZNet.instance.Save(true,false,false);
            yield return new WaitForSeconds(10f);File.AppendAllText(Report,"SOUL_PRIMARY_WRITE_NATIVE_PASSED\n");
        }
    }
}
