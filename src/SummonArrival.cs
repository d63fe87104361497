using System;
using System.Collections.Generic;
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;

namespace ZalvaTor;

// Brings a summoned resident to the Dynasty Altar as an AI-only family actor,
// carried by a local-only Valkyrie visual. Once released, the body is lowered
// to the landing point and the arrival is completed.
public sealed class SummonArrival : MonoBehaviour
{
   /// <summary>
   /// Fields hold the state of at most one arrival at a time; ResetFlight clears them so the next
   /// pending resident can begin.
   /// </summary>
   FamilyActor _actor;
   GameObject _bird, _holder;
   Transform _attach;
   Vector3 _offset, _ground, _start, _end, _direction, _releaseStart;
   Quaternion _rotation;
   SoftReference<GameObject> _asset;
   bool _loaded, _landed, _released;
   float _elapsed, _nextAttempt;
   DynastyPlugin Plugin => DynastyPlugin.Instance;
   internal bool Flying => _bird;
   internal FamilyActor Passenger => _actor;
   internal GameObject Bird => _bird;

   /// <summary>
   /// Stores the landing point as both the current position and the home origin and marks the
   /// arrival pending; Update picks it up later when the player is near.
   /// </summary>
   internal static void Queue(Person person, Vector3 point)
   {
      person.X = point.x;
      person.Y = point.y;
      person.Z = point.z;
      person.HasHomeOrigin = true;
      person.HomeOriginX = point.x;
      person.HomeOriginY = point.y;
      person.HomeOriginZ = point.z;
      person.Order = "Home";
      person.ArrivalPending = true;
      person.ArrivalStarted = false;
   }

   void Update()
   {
      // Nothing advances while paused or without a family, so the carry and release timers stall
      // rather than skip ahead.
      if (!Plugin.CanPlay || Plugin.Family == null || Game.IsPaused())
         return;
      if (_bird)
      {
         // If the passenger died or vanished before landing, cancel rather
         // than following a corpse.
         if (!_landed && (!_actor || !_actor.Person.Alive))
         {
            ResetFlight();
            return;
         }
         _elapsed += Time.deltaTime;
         if (!_released)
         {
            // If the player leaves the landing area before release, land the
            // resident at once and drop the visual.
            if (Vector3.Distance(Player.m_localPlayer.transform.position, _ground) > 75f)
            {
               Land();
               ResetFlight();
               return;
            }
            // The carry lasts 12 seconds; t runs 0 to 1 over that span.
            float t = Mathf.Clamp01(_elapsed / 12f);
            // Smooth the carry path; the release flight below takes over when
            // it ends.
            float u = t * t * (3f - 2f * t);
            // The arc adds up to 5 units of height at mid-flight, since sin(0.5 * PI) is 1 and the
            // ends are 0.
            _bird.transform.SetPositionAndRotation(Vector3.Lerp(_start, _end, u) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 5f), _rotation);
            Carry();
            if (t >= 1f)
            {
               _released = true;
               // The drop starts from wherever Carry last placed the body, so the descent has no
               // jump.
               _releaseStart = _actor.transform.position;
               _bird.GetComponentInChildren<Animator>()?.SetBool("dropped", true);
            }
         }
         else
         {
            if (!_landed && _actor)
            {
               // Lower the released body to the landing point; the valkyrie
               // visual has its colliders disabled and simply continues away.
               float f = Mathf.Clamp01((_elapsed - 12f) / 1.2f);
               _actor.transform.position = Vector3.Lerp(_releaseStart, _ground, f * f);
               // The Rigidbody position is set too, so physics does not pull the body back to its
               // old position next step.
               _actor.GetComponent<Rigidbody>().position = _actor.transform.position;
               // Land as soon as the body reaches the landing point, without
               // waiting for the bird's exit.
               if (f >= 1f)
                  Land();
            }
            // The departure lasts 7 seconds from release, moving 55 units outward and climbing 40
            // units, steeper toward the end.
            float flight = Mathf.Clamp01((_elapsed - 12f) / 7f);
            _bird.transform.position = _end + _direction * (flight * 55f) + Vector3.up * (flight * flight * 40f);
            if (flight >= 1f)
               ResetFlight();
         }
         return;
      }
      if (Time.time < _nextAttempt)
         return;
      // Pending residents are searched at most once a second; a failed approach plan pushes this
      // to 5 seconds.
      _nextAttempt = Time.time + 1f;
      // Only the first pending resident within 65 units of the player is tried; others wait for
      // later passes.
      Person person = Plugin.Family.Residents.FirstOrDefault(p => p.ArrivalPending && Vector3.Distance(new(p.X, p.Y, p.Z), Player.m_localPlayer.transform.position) < 65f);
      if (person != null)
         Begin(person);
   }

   void Begin(Person person)
   {
      // Confirm housing before starting the arrival.
      if (Settlement.ArrivalHousingIssue(person) != "") return;
      _ground = new(person.X, person.Y, person.Z);
      // Resolve a clear landing spot beside the altar before using it.
      if (!SummonAltar.ClearLanding(_ground) && !SummonAltar.TryLanding(_ground, out _ground))
         return;
      person.X = _ground.x;
      person.Y = _ground.y;
      person.Z = _ground.z;
      // ArrivalStarted was persisted, so it survives a reload of a flight that was cut off.
      bool replay = person.ArrivalStarted;
      try
      {
         _actor = FamilyActor.Create(person, Plugin);
         // Registered before the visual is built, so a failed plan or exception must remove it
         // again.
         Plugin.Actors[person.Id] = _actor;
         _actor.Body.HideHandItems(false, true);
         _actor.SetArrivalSuspended(true);
         _actor.Activity = "Arriving with the Valkyrie";
         if (replay)
         {
            // A flight that already started is not flown again; land the body
            // directly at its landing point.
            _rotation = Quaternion.identity;
            _landed = false;
            Land();
            ResetFlight();
            return;
         }
         _asset = Player.m_localPlayer.m_valkyrie;
         _asset.Load();
         _loaded = true;
         _holder = new("DynastiesArrivalVisual");
         _holder.SetActive(false);
         // Instantiated under an inactive holder so the copy stays hidden while its network and
         // collider components are stripped.
         _bird = UnityEngine.Object.Instantiate(_asset.Asset, _holder.transform, false);
         _bird.name = "Dynasties Arrival Valkyrie";
         var v = _bird.GetComponent<Valkyrie>();
         _attach = v.m_attachPoint;
         _offset = v.m_attachOffset;
         // The attach point and offset are read before the Valkyrie component is removed, so its
         // own behaviour cannot move the copy.
         UnityEngine.Object.DestroyImmediate(v);
         // Keep the visual local: remove network sync components and disable
         // every collider before it is shown.
         foreach (var sync in _bird.GetComponentsInChildren<ZSyncTransform>(true))
            UnityEngine.Object.DestroyImmediate(sync);
         foreach (var sync in _bird.GetComponentsInChildren<ZSyncAnimation>(true))
            UnityEngine.Object.DestroyImmediate(sync);
         foreach (var view in _bird.GetComponentsInChildren<ZNetView>(true))
            UnityEngine.Object.DestroyImmediate(view);
         foreach (var col in _bird.GetComponentsInChildren<Collider>(true))
            col.enabled = false;
         // The flight faces from the landing point toward home; a home straight above or at the
         // landing point falls back to world forward.
         _direction = Vector3.ProjectOnPlane(Plugin.Home - _ground, Vector3.up).normalized;
         if (_direction.sqrMagnitude < .1f)
            _direction = Vector3.forward;
         if (!PlanApproach())
         {
            _actor.Despawn();
            Plugin.Actors.Remove(person.Id);
            ResetFlight();
            // A blocked approach retries no sooner than 5 seconds later and leaves the resident
            // pending.
            _nextAttempt = Time.time + 5f;
            Plugin.Persist();
            return;
         }
         _bird.transform.position = _start;
         _elapsed = 0f;
         _landed = false;
         _released = false;
         // Marked started and saved before the visual shows, so a reload mid-flight lands the
         // resident directly.
         person.ArrivalStarted = true;
         Plugin.Persist();
         _bird.SetActive(true);
         _holder.SetActive(true);
         Carry();
         Plugin.Say($"{person.Name} is arriving at the Dynasty Altar.");
      }
      catch (Exception exception)
      {
         Debug.LogWarning("Dynasties arrival visual unavailable: " + exception.Message);
         // An actor already exists, so the resident is landed in place instead of losing the
         // arrival.
         if (_actor)
            Land();
         else
         {
            // Without an actor the arrival stays pending for a later attempt.
            person.ArrivalStarted = false;
            Plugin.Persist();
         }
         ResetFlight();
      }
   }

   bool PlanApproach()
   {
      // Tries eight headings 45 degrees apart, starting from the home direction, and keeps the
      // first whose path is clear.
      Vector3 adjacent = _direction;
      int mask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid");
      for (int turn = 0; turn < 8; turn++)
      {
         _direction = Quaternion.Euler(0f, turn * 45f, 0f) * adjacent;
         _rotation = Quaternion.LookRotation(_direction);
         // The bird is posed at the origin with the candidate rotation so the attach point gives
         // the body offset for that heading.
         _bird.transform.SetPositionAndRotation(Vector3.zero, _rotation);
         // The end is set so the carried body hangs 4 units above the landing point.
         _end = _ground + Vector3.up * 4f - (_attach.position - _attach.rotation * _offset);
         _start = _end - _direction * 55f + Vector3.up * 55f;
         Vector3 from = _start;
         bool clear = true;
         // Sweeps a 1.2-radius sphere along the same 12 samples of the eased arc that Update
         // flies.
         for (int step = 1; step <= 12; step++)
         {
            float alpha = step / 12f;
            float smooth = alpha * alpha * (3f - 2f * alpha);
            Vector3 to = Vector3.Lerp(_start, _end, smooth) + Vector3.up * (Mathf.Sin(alpha * Mathf.PI) * 5f);
            Vector3 delta = to - from;
            if (Physics.SphereCast(from, 1.2f, delta.normalized, out _, delta.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
               clear = false;
               break;
            }
            from = to;
         }
         if (clear)
            return true;
      }
      return false;
   }

   void LateUpdate()
   {
      // Runs after animation so the body follows the attach point as animated this frame.
      if (_bird && !_released && !_landed)
         Carry();
   }

   void Carry()
   {
      if (!_actor || !_attach)
         return;
      _actor.transform.SetPositionAndRotation(_attach.position - _attach.rotation * _offset, _attach.rotation);
      _actor.GetComponent<Rigidbody>().position = _actor.transform.position;
   }

   // Idempotent: a call after landing does nothing.
   void Land()
   {
      if (_landed)
         return;
      if (_actor)
      {
         // Re-check housing and the landing spot; if either fails, the
         // resident returns to a pending arrival.
         string blocker = Settlement.ArrivalHousingIssue(_actor.Person);
         if (blocker != "" || (!SummonAltar.ClearLanding(_ground) && !SummonAltar.TryLanding(_ground, out _ground)))
         {
            Person awaiting = _actor.Person;
            awaiting.ArrivalStarted = false;
            _actor.Despawn();
            Plugin.Actors.Remove(awaiting.Id);
            _actor = null;
            _landed = true;
            _released = true;
            // Jumping the clock to at least 12 makes Update play the departure from its start.
            _elapsed = Mathf.Max(12f, _elapsed);
            Plugin.Persist();
            Plugin.Say(awaiting.Name + (blocker != "" ? " is awaiting suitable housing. " + blocker : " is waiting for a clear landing space beside the altar."));
            return;
         }
         Person person = _actor.Person;
         person.X = _ground.x;
         person.Y = _ground.y;
         person.Z = _ground.z;
         _actor.transform.SetPositionAndRotation(_ground, _rotation);
         _actor.GetComponent<Rigidbody>().position = _ground;
         // Position is written to the person before completing the arrival so the saved record
         // holds the landing point.
         Plugin.Family.CompleteArrival(person);
         _actor.SetArrivalSuspended(false);
         _actor.Activity = "Arrived at the Dynasty Altar";
         Plugin.Family.Remember(person.Name + " arrived at the Dynasty Altar.");
         Plugin.Say(person.Name + " has arrived. Welcome them home.");
      }
      if (_bird)
         _bird.GetComponentInChildren<Animator>()?.SetBool("dropped", true);
      _landed = true;
      _released = true;
      // Skip ahead to the bird's departure flight.
      _elapsed = Mathf.Max(12f, _elapsed);
      Plugin.Persist();
   }

   internal void ResetFlight()
   {
      if (_holder)
         Destroy(_holder);
      _holder = null;
      _bird = null;
      _attach = null;
      _actor = null;
      _landed = false;
      _released = false;
      _elapsed = 0f;
      if (_loaded)
      {
         // Releases only what this instance loaded, so repeated resets do not release the shared
         // asset twice.
         _asset.Release();
         _loaded = false;
      }
   }

   void OnDestroy()
   {
      // Release the visual and the loaded asset when this host is destroyed.
      ResetFlight();
   }
}
