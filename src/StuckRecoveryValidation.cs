using System.Collections;
using BepInEx;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalvaTor
{
    /// <summary>
    /// Isolated-test check of stuck recovery: a follower blocked by collidable
    /// geometry must be moved a short distance onto a point with an onward path,
    /// must not be moved again while the recovery cools down, and no recovery
    /// point may be chosen when the landing is fully surrounded.
    /// </summary>
    internal static class StuckRecoveryValidation
    {
        internal static IEnumerator Run()
        {
            if(!RemovedContentMigration.IsolatedTest) yield break;
            string report=Path.Combine(Paths.GameRootPath,"stuck-recovery-validation.txt");
            // Overwrites any earlier report so results from a previous run cannot be mixed in.
            File.WriteAllText(report,"Controlled copied-base stuck recovery fixture.\n");
            var plugin=DynastyPlugin.Instance;var player=Player.m_localPlayer;
            var origin=new Vector3(-457.83f,31.12f,-87.40f);var goal=new Vector3(-457.41f,31.13f,-88.08f);
            player.transform.position=origin+Vector3.back*5f;
            player.GetComponent<Rigidbody>().position=player.transform.position;
            plugin.RefreshActors();yield return new WaitForSeconds(12f);
            // All followers are disabled so no brain moves the subject apart from the recovery
            // calls below.
            foreach(var actor in plugin.Actors.Values.Where(a=>a))
            {
                actor.enabled=false;actor.Brain.enabled=false;
            }
            var subject=plugin.Actors.Values.First(a=>a&&a.Person.Age>=18f);
            var body=subject.GetComponent<Rigidbody>();
            subject.Person.Order="Home";subject.Brain.ClearTarget();subject.Brain.Prey=null;
            subject.transform.position=origin;body.position=origin;body.isKinematic=true;
            // Transforms are synced so physics queries see the moved body and the new blocker
            // straight away.
            Physics.SyncTransforms();
            var blocker=new GameObject("Temporary stuck recovery fixture");
            blocker.layer=LayerMask.NameToLayer("piece");
            blocker.transform.position=origin+Vector3.up*0.8f;
            blocker.AddComponent<BoxCollider>().size=new Vector3(1.2f,1.6f,1.2f);
            Physics.SyncTransforms();
            bool recovered=false;
            // Recovery is tried over 24 steps with forward movement pushing into the blocker; one
            // success is enough.
            for(int step=0;step<24;step++)
            {
                subject.Body.SetMoveDir(Vector3.forward);
                recovered|=subject.TryRecoverStuck(goal,0.1f,0.5f);
            }
            var finalPosition=subject.transform.position;
            float moved=Vector3.Distance(origin,finalPosition);
            bool onward=Pathfinding.instance.HavePath(finalPosition,goal,Pathfinding.AgentType.Humanoid);
            File.AppendAllText(report,"recovered="+recovered+" moved="+moved+" from="+origin+" to="+finalPosition+" onwardPath="+onward+"\n");
            // The same recovery must not repeatedly move them while it is cooling down.
            bool cooldownObserved=true;
            // Thirty more tries must all return false while the recovery cools down.
            for(int step=0;step<30;step++) cooldownObserved&=!subject.TryRecoverStuck(goal,0.1f,0.5f);
            // Surround the fresh landing and require that no recovery point is found.
            blocker.transform.position=finalPosition+Vector3.up;
            // A 12-unit box around the landing leaves no free point nearby, so FindRecoveryPoint
            // must fail.
            blocker.GetComponent<BoxCollider>().size=Vector3.one*12f;
            Physics.SyncTransforms();
            bool noLanding=!subject.FindRecoveryPoint(goal,out _);
            Object.Destroy(blocker);
            // A pass needs a move between 0.5 and 4 units, a path onward to the goal, the cooldown
            // held and no landing found when enclosed.
            bool pass=recovered&&moved>0.5f&&moved<=4f&&onward&&cooldownObserved&&noLanding;
            File.AppendAllText(report,"cooldown="+cooldownObserved+" noLandingRejected="+noLanding+
                "\n"+(pass?"STUCK_RECOVERY_NATIVE_PASSED":"STUCK_RECOVERY_NATIVE_FAILED")+"\n");
            // Restore ordinary movement before quitting.
            body.isKinematic=false;Application.Quit();
        }
    }
}
