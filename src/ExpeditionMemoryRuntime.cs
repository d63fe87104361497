/*
 * Turns in-game events into expedition memories for family members simulated on this machine. A
 * Harmony patch on Character.ApplyDamage takes a snapshot before the damage of health, the
 * victim's AI target and hostility. Observe then uses that snapshot to record near-death, battle
 * and rescue memories, while WitnessDeath and Funeral record losses for nearby actors. Each entry
 * point catches exceptions and logs a warning so a failed memory write does not break the game
 * call; damage warnings are limited to one per 30 seconds.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalvaTor
{
    static class ExpeditionMemoryRuntime
    {
        static DynastyPlugin Plugin => DynastyPlugin.Instance;
        static float nextWarning;

        /// <summary>
        /// Uses "Meadows" when no world generator exists.
        /// </summary>
        static string Biome(Vector3 at) => WorldGenerator.instance == null ? "Meadows" : WorldGenerator.instance.GetBiome(at).ToString();
        /// <summary>
        /// Family actors are known by their person id and other characters by their network object
        /// id. An empty string means there is no stable identity, and Observe then records no
        /// battle or rescue memories.
        /// </summary>
        static string Identity(Character c)
        {
            FamilyActor actor = c.GetComponent<FamilyActor>();
            if (actor) return actor.Person.Id;
            ZNetView view = c.GetComponent<ZNetView>(); return view && view.IsValid() ? view.GetZDO().m_uid.ToString() : "";
        }

        internal static void WitnessDeath(FamilyActor deceased) => WitnessDeath(deceased.Person, deceased.Body);
        internal static void WitnessDeath(Person deceased, Character body)
        {
            try
            {
            FamilyState f = Plugin.Family;
            foreach (FamilyActor actor in Plugin.Actors.Values)
                if (actor && actor.Body != body && actor.Person.Present && actor.LocalAuthority && Vector3.Distance(actor.transform.position, body.transform.position) <= 30 && actor.Brain.Witnesses(body)) ExpeditionLegacy.Loss(f, actor.Person, deceased, true);
            ExpeditionLegacy.NotifyRelatives(f, deceased);
            }
            catch (Exception ex) { Debug.LogWarning("Expedition loss memory could not be recorded: " + ex.Message); }
        }
        internal static void Funeral(Person deceased)
        {
            try
            {
            FamilyState f = Plugin.Family; Vector3 at = new Vector3(deceased.X, deceased.Y, deceased.Z);
            // An actor attends only if it is present, local and within 20 units of the stored
            // death position, with no terrain or solid geometry between its eyes and a point one
            // unit above that spot. Record drops duplicates, so one death gives each actor at most
            // one funeral memory.
            foreach (FamilyActor actor in Plugin.Actors.Values)
                if (actor && actor.Person.Present && actor.LocalAuthority && Vector3.Distance(actor.transform.position, at) <= 20 && !Physics.Linecast(actor.Body.GetEyePoint(), at + Vector3.up, LayerMask.GetMask("terrain", "static_solid", "Default"))) actor.Person.ExpeditionMemories.Record(ExpeditionLegacy.DeathId(deceased), "Funeral", deceased.Id, Biome(at), "", f.PlayedSeconds);
            }
            catch (Exception ex) { Debug.LogWarning("Expedition funeral memory could not be recorded: " + ex.Message); }
        }

        struct BeforeDamage { internal float Health, Fraction; internal Character Threatened; internal bool Hostile; }

        [HarmonyPatch(typeof(Character), "ApplyDamage")] static class DamageMemoryPatch
        {
            static void Prefix(Character __instance, HitData hit, out BeforeDamage __state)
            {
                __state = default;
                // In networked sessions __state stays default with Health 0, so Postfix returns at
                // once.
                if (!Plugin.CanPlay || Plugin.Network.Networked || Plugin.Family == null) return;
                Character attacker = hit?.GetAttacker();
                __state = new BeforeDamage { Health = __instance.GetHealth(), Fraction = __instance.GetHealthPercentage(), Threatened = __instance.GetBaseAI() ? __instance.GetBaseAI().GetTargetCreature() : null, Hostile = attacker && BaseAI.IsEnemy(__instance, attacker) };
            }
            static void Postfix(Character __instance, HitData hit, BeforeDamage __state)
            {
                // Health of zero before the hit means the character was already dead.
                if (__state.Health <= 0 || !Plugin.CanPlay || Plugin.Family == null || Plugin.Network.Networked) return;
                try { Observe(__instance, hit?.GetAttacker(), __state); }
                catch (Exception ex) { if (Time.unscaledTime >= nextWarning) { nextWarning = Time.unscaledTime + 30; Debug.LogWarning("Expedition memory observation paused: " + ex.Message); } }
            }
        }

        static void Observe(Character victim, Character attacker, BeforeDamage before)
        {
            FamilyState f = Plugin.Family;
            FamilyActor owned = victim.GetComponent<FamilyActor>();
            // Fires only when a hit takes the actor from at least 20% to below 20% while it stays
            // alive, e.g. 25% to 15% but not 15% to 10%. A fresh id means every such crossing
            // counts.
            if (owned && owned.LocalAuthority && before.Fraction >= .2f && victim.GetHealth() > 0 && victim.GetHealthPercentage() < .2f)
            {
                owned.Person.ExpeditionMemories.Record(Guid.NewGuid().ToString("N"), "NearDeath", attacker ? Identity(attacker) : "", Biome(victim.transform.position), attacker ? Utils.GetPrefabName(attacker.gameObject) : "", f.PlayedSeconds);
                Plugin.RequestPersist();
            }
            // Battle and rescue memories need a hostile, non-player, non-family victim with
            // monster AI that this hit killed, by the local player or a companion.
            if (victim.GetHealth() > 0 || victim.IsPlayer() || owned || !attacker || !before.Hostile || !(victim.GetBaseAI() is MonsterAI)) return;
            FamilyActor companion = attacker.GetComponent<FamilyActor>();
            bool playerAttack = attacker == Player.m_localPlayer;
            if (!playerAttack && !companion) return;
            string enemyId = Identity(victim); if (enemyId == "") return;
            // A kill counts as major for a boss, a prefab starting with "Troll", or max health of
            // at least 300.
            bool major = victim.IsBoss() || (Utils.GetPrefabName(victim.gameObject)).StartsWith("Troll", StringComparison.OrdinalIgnoreCase) || victim.GetMaxHealth() >= 300;
            foreach (FamilyActor actor in Plugin.Actors.Values)
            {
                if (!actor || !actor.LocalAuthority || !actor.Person.Present || actor.Body.IsDead() || Vector3.Distance(actor.transform.position, victim.transform.position) > 30 || !actor.Brain.Witnesses(victim)) continue;
                Person p = actor.Person; ExpeditionAgreement ag = p.Expedition;
                // A witness counts if it made the kill, was the victim's target, or is travelling
                // on an agreement whose leader is the attacker (the player worker id for the local
                // player).
                if (actor != companion && before.Threatened != actor.Body && !(ag is { State: "Travelling" } && (playerAttack ? ag.Leader == NoticeWork.PlayerWorker : ag.Leader == companion.Person.Id))) continue;
                string by = playerAttack ? f.ActiveId : companion.Person.Id;
                if (major) p.ExpeditionMemories.Record(enemyId, "Battle", by, Biome(victim.transform.position), Utils.GetPrefabName(victim.gameObject), f.PlayedSeconds);
                // Rescue needs the witness to be the victim's target, at 25% health or less, and
                // not the one who made the kill.
                if (before.Threatened == actor.Body && actor.Body.GetHealthPercentage() <= .25f && actor != companion) p.ExpeditionMemories.Record(enemyId, "Rescue", by, Biome(victim.transform.position), Utils.GetPrefabName(victim.gameObject), f.PlayedSeconds);
            }
            Plugin.RequestPersist();
        }
    }
}
