using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

// Sound for the ceremonies the family otherwise performs silently, and for its
// one recurring continuous sound (the pyre).
//
// EffectList is plain data exposed by Piece, WearNTear, Fireplace, Player and
// Humanoid alike, so every sound is copied from an existing object instead of
// being named directly.
static class FamilyAudio
{
    static EffectList _pickup, _drop, _build, _ignite, _ceremony, _collapse;
    static GameObject _fireLoop;

    // Resolved once, from prefabs that exist by the time a world is joined.
    static bool _warned;

    internal static void Reset()
    {
        // Cleared so the next world resolves effects again from its own prefabs rather than
        // keeping references to destroyed ones.
        _collapse = _ceremony = _ignite = _build = _drop = _pickup = null;
        _fireLoop = null;
        _warned = false;
    }

    // First usable answer wins, in the order the sources are given.
    static EffectList Resolve(params Func<EffectList>[] sources)
    {
        foreach (var source in sources)
        {
            EffectList list = null;
            // A source that throws counts as unavailable and the next source is tried.
            try { list = source(); } catch { /* this prefab is not loaded yet */ }
            // Empty effect lists are skipped like null ones, since they would play nothing.
            if (list != null && list.m_effectPrefabs.Length > 0) return list;
        }
        return null;
    }

    static void Play(ref EffectList cached, Func<EffectList> resolve, Vector3 at)
    {
        try
        {
            // A failed resolve is not cached, so it is retried on every play until a source
            // becomes available.
            cached ??= resolve();
            if (cached == null || cached.m_effectPrefabs.Length == 0) return;

            // No parent: the sound stays where it was played.
            cached.Create(at, Quaternion.identity, null);
        }
        catch (Exception e)
        {
            // Only the first failure is logged until Reset clears the flag.
            if (_warned) return;
            _warned = true;                                   // avoid log floods
            Debug.LogWarning($"ZalvaTor could not play a family sound: {e.Message}");
        }
    }

    // The same effects the player's own pickups, drops and building use,
    // played at the resident.
    static EffectList PickupEffect() => Resolve(() => ((Humanoid)Player.m_localPlayer)?.m_pickupEffects);
    static EffectList DropEffect()   => Resolve(() => ((Humanoid)Player.m_localPlayer)?.m_dropEffects);
    static EffectList BuildEffect()  => Resolve(
        () => Prefab("wood_beam")?.GetComponent<Piece>()?.m_placeEffect,
        () => Prefab("wood_wall")?.GetComponent<Piece>()?.m_placeEffect);
    static EffectList IgniteEffect() => Resolve(
        () => Prefab("fire_pit")?.GetComponent<Fireplace>()?.m_toggleOnEffects,
        () => Prefab("fire_pit")?.GetComponent<Fireplace>()?.m_fuelAddedEffects,
        () => Prefab("bonfire")?.GetComponent<Fireplace>()?.m_toggleOnEffects,
        () => Prefab("bonfire")?.GetComponent<Fireplace>()?.m_fuelAddedEffects,
        () => Prefab("piece_brazier")?.GetComponent<Fireplace>()?.m_toggleOnEffects,
        () => Prefab("piece_groundtorch_wood")?.GetComponent<Fireplace>()?.m_toggleOnEffects);
    static EffectList CollapseEffect() => Resolve(
        () => Prefab("wood_beam")?.GetComponent<WearNTear>()?.m_destroyedEffect,
        () => Prefab("wood_wall")?.GetComponent<WearNTear>()?.m_destroyedEffect);

    // The level-up sound when there is one; otherwise the adrenaline pop.
    static EffectList CeremonyEffect() => Resolve(
        () => Player.m_localPlayer?.m_skillLevelupEffects,
        () => Player.m_localPlayer?.m_adrenalinePopEffects);

    static GameObject Prefab(string name) => ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;

    internal static void Pickup(Vector3 at) => Play(ref _pickup, PickupEffect, at);
    internal static void Drop(Vector3 at) => Play(ref _drop, DropEffect, at);
    internal static void Build(Vector3 at) => Play(ref _build, BuildEffect, at);
    internal static void Ignite(Vector3 at) => Play(ref _ignite, IgniteEffect, at);
    internal static void Collapse(Vector3 at) => Play(ref _collapse, CollapseEffect, at);
    internal static void Ceremony(Vector3 at) => Play(ref _ceremony, CeremonyEffect, at);
    internal static void Ceremony()
    {
        // Without a local player there is no position to play at, so nothing is played.
        if (Player.m_localPlayer)
            Ceremony(Player.m_localPlayer.transform.position);
    }

    // Plays the body's own death effects; any ragdoll they spawn is removed
    // again, so only the sound and visuals remain.
    internal static void Death(Character body)
    {
        try
        {
            // Create may return null for a body with no death effects; the empty array keeps the
            // loop safe.
            foreach (var effect in body.m_deathEffects?.Create(
                         body.transform.position, body.transform.rotation) ?? Array.Empty<GameObject>())
                if (effect && effect.GetComponent<Ragdoll>()) FamilyCorpse.DestroyNetworked(effect);
        }
        catch (Exception e) { Debug.LogWarning($"ZalvaTor could not play a death sound: {e.Message}"); }
    }

    // Copies the looping fire sound of one of the game's own fires onto the
    // pyre's flame.
    internal static void AttachFireLoop(GameObject flame)
    {
        try
        {
            if (!FireLoopSource()) return;
            // Parented to the flame so the loop follows it and is destroyed along with it.
            var audio = UnityEngine.Object.Instantiate(_fireLoop, flame.transform);
            audio.transform.localPosition = Vector3.zero;
            // The prefab child may be stored inactive, so the copy is switched on explicitly.
            audio.SetActive(true);
        }
        catch (Exception e) { Debug.LogWarning($"ZalvaTor could not start the pyre fire loop: {e.Message}"); }
    }
    // The first play-on-awake ZSFX child with clips and a looping AudioSource
    // on one of the game's fire prefabs.
    static GameObject FireLoopSource()
    {
        // Cached after the first find; a failed search is not cached and runs again on the next
        // call.
        if (_fireLoop) return _fireLoop;
        foreach (var name in new[] { "fire_pit", "bonfire", "piece_brazier" })
        {
            var prefab = Prefab(name);
            if (!prefab) continue;
            _fireLoop = prefab.GetComponentsInChildren<ZSFX>(true)
                .Where(z => z && z.m_playOnAwake && z.m_audioClips.Length > 0)
                .Select(z => z.gameObject)
                .FirstOrDefault(o => o.GetComponent<AudioSource>() && o.GetComponent<AudioSource>().loop);
            if (_fireLoop) return _fireLoop;
        }
        return null;
    }

    // --- audit ---

    internal static string Audit()
    {
        var missing = new List<string>();
        void Check(string label, Func<EffectList> resolve)
        {
            var list = resolve();
            if (list == null) { missing.Add(label); return; }
            // Logs only the first prefab of each list; Resolve already guarantees the list is not
            // empty.
            Debug.Log($"DYNASTIES_AUDIO: {label} -> {list.m_effectPrefabs[0].m_prefab.name}");
        }
        Check("pickup", PickupEffect);   Check("drop", DropEffect);
        Check("build", BuildEffect);     Check("ignite", IgniteEffect);
        Check("collapse", CollapseEffect); Check("ceremony", CeremonyEffect);
        if (!FireLoopSource()) missing.Add("fire loop");
        // An empty string means every sound was found; otherwise it lists the missing labels
        // separated by commas.
        return missing.Count == 0 ? "" : string.Join(", ", missing);
    }
}
