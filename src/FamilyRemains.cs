/*
 * Shows the remains of dead family members in the world and moves them through the states stored
 * in each person's Remains string. Each frame, Update builds a scene object for every dead person
 * whose Remains is not empty and who is carried or within 90 units of the local player. It
 * rebuilds that object when the stored state changes and removes it when the person no longer
 * qualifies. The static methods PickUp, Place, Prepare and Light change the state through the
 * family, then call Persist and SaveBackup; the next Update picks up the new state. While a body
 * is carried, LateUpdate and a camera pre-render hook bend the player's arms and pin the body
 * between the hands. RemainsInteraction sits on each view and sends hover, interact and item use
 * back to these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor;

/// <summary>
/// The high execution order runs this component's Update and LateUpdate after scripts with a lower
/// order, so its transform writes come later in the frame.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class FamilyRemains : MonoBehaviour
{
    /// <summary>
    /// Scene root for each person id; together with _states it decides when a view must be rebuilt.
    /// </summary>
    private readonly Dictionary<string, GameObject> _views = new();
    /// <summary>
    /// Remains value each view was built from; a mismatch with the person's current Remains makes
    /// Update rebuild the view.
    /// </summary>
    private readonly Dictionary<string, string> _states = new();
    /// <summary>
    /// Corpse object for each id, created by FamilyCorpse.Create and kept separately so it can be
    /// frozen, moved while carried and destroyed through FamilyCorpse.
    /// </summary>
    private readonly Dictionary<string, GameObject> _bodies = new();
    /// <summary>
    /// Time.time after which a freshly built Ground body is frozen; Build sets it 4 seconds ahead.
    /// </summary>
    private readonly Dictionary<string, float> _settle = new();
    /// <summary>
    /// Local point on a carried body that ApplyCarryPose moves onto the carry point; an id without
    /// an entry falls back to Vector3.up.
    /// </summary>
    private readonly Dictionary<string, Vector3> _carryAnchors = new();
    /// <summary>
    /// Family instance the current views belong to; when the plugin holds a different instance, all
    /// views are cleared.
    /// </summary>
    private FamilyState _family;
    private Material _wood;
    private Material _ash;
    private Material _flame;
    /// <summary>
    /// Carry pose blend weight from 0 to 1, eased at 5 per second, so the pose is fully on or off
    /// after 0.2 seconds.
    /// </summary>
    private float _pose;
    private DynastyPlugin Plugin => DynastyPlugin.Instance;

    internal static Person Carried
    {
        get
        {
            var family = DynastyPlugin.Instance.Family;
            // The first dead person whose Remains is "Carried", or null when there is no family.
            return family?.People.FirstOrDefault(p => !p.Alive && p.Remains == "Carried");
        }
    }

    internal static bool IsCarrying => Carried != null;

    internal static void CaptureCarried(FamilyState family, Player player)
    {
        // Matches on Remains alone, so every person marked as carried gets the player's current
        // position.
        foreach (var p in family.People.Where(p => p.Remains == "Carried"))
        {
            p.X = player.transform.position.x;
            p.Y = player.transform.position.y;
            p.Z = player.transform.position.z;
        }
    }

    /// <summary>
    /// False when there is no local player; otherwise the remains must be less than 4 units away.
    /// </summary>
    internal static bool Near(Person p) => Player.m_localPlayer && Vector3.Distance(Player.m_localPlayer.transform.position, new(p.X, p.Y, p.Z)) < 4f;

    internal static void PickUp(Person p)
    {
        var plugin = DynastyPlugin.Instance;
        // Throws instead of returning, so callers must expect an InvalidOperationException
        // carrying a message for the player.
        if (!plugin.CanPlay || !Near(p)) throw new InvalidOperationException("Come within four metres of the remains.");
        plugin.Family.CarryRemains(p);
        // Hands are emptied while carrying; Place shows them again.
        Player.m_localPlayer.HideHandItems(false, true);
        FamilyAudio.Pickup(Player.m_localPlayer.transform.position);
        plugin.Persist();
        plugin.SaveBackup();
        plugin.Say("Carrying " + p.Name + ". Use the altar to place carried remains.");
    }

    internal static void Place()
    {
        var plugin = DynastyPlugin.Instance;
        var p = Carried;
        // Having nothing to carry is not an error, so this returns quietly; finding no ground does
        // throw.
        if (p == null || !plugin.CanPlay) return;
        var player = Player.m_localPlayer;
        RaycastHit? hit = null;
        // Tries three points 1.5, 0.75 and 0 units in front of the player. At each point a ray is
        // cast downward 6 units from 1.5 units up, and hits are checked nearest first.
        foreach (var y in new[] { 1.5f, .75f, 0f })
        {
            foreach (var candidate in Physics.RaycastAll(player.transform.position + player.transform.forward * y + Vector3.up * 1.5f, Vector3.down, 6f, LayerMask.GetMask("terrain", "piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                // Hits on characters, on other remains and on any spawned corpse are skipped, so
                // the ray passes through them to the ground below.
                if (candidate.collider.GetComponentInParent<Character>() || candidate.collider.GetComponentInParent<RemainsInteraction>() || plugin.GetComponent<FamilyRemains>()._bodies.Values.Any(b => b && candidate.collider.transform.IsChildOf(b.transform))) continue;
                // A surface steeper than about 53 degrees (normal.y below 0.6) ends this probe
                // without a result, and the next, nearer point is tried.
                if (candidate.normal.y < .6f) break;
                hit = candidate;
                break;
            }
            if (hit.HasValue) break;
        }
        if (!hit.HasValue) throw new InvalidOperationException("Stand near flat solid ground before placing the remains.");
        var h = hit.Value;
        plugin.Family.PlaceRemains(p, h.point.x, h.point.y, h.point.z);
        FamilyAudio.Drop(h.point);
        // Hand items are shown again through reflection, undoing the HideHandItems call made in
        // PickUp.
        AccessTools.Method(typeof(Humanoid), "ShowHandItems").Invoke(player, new object[] { false, false });
        plugin.Persist();
        plugin.SaveBackup();
        plugin.Say(p.Name + " has been placed down.");
    }

    internal static void Prepare(Person p)
    {
        var plugin = DynastyPlugin.Instance;
        if (!plugin.CanPlay || !Near(p)) throw new InvalidOperationException("Stand beside the remains to prepare their pyre.");
        // Both amounts are checked before the state changes or anything is spent.
        if (!plugin.Has("Wood", 10) || !plugin.Has("Resin", 5)) throw new InvalidOperationException("A funeral pyre needs 10 wood and 5 resin.");
        plugin.Family.PreparePyre(p);
        plugin.Spend("Wood", 10);
        plugin.Spend("Resin", 5);
        FamilyAudio.Build(new Vector3(p.X, p.Y, p.Z));
        plugin.Persist();
        plugin.SaveBackup();
        plugin.Say("The pyre is ready. Light it when you are ready to say farewell.");
    }

    internal static void Light(Person p)
    {
        var plugin = DynastyPlugin.Instance;
        if (!plugin.CanPlay || !Near(p)) throw new InvalidOperationException("Stand beside the pyre to light it.");
        plugin.Family.LightPyre(p);
        ExpeditionMemoryRuntime.Funeral(p);
        var point = new Vector3(p.X, p.Y, p.Z);
        FamilyAudio.Ignite(point);
        // The farewell speaker is the nearest living actor aged 3 or more, and speaks only from
        // within 20 units of the pyre.
        var speaker = plugin.Actors.Values.Where(a => a && a.Person != null && a.Person.Alive && a.Person.Age >= 3f).OrderBy(a => Vector3.Distance(a.transform.position, point)).FirstOrDefault();
        if (speaker && Vector3.Distance(speaker.transform.position, point) < 20f)
        {
            var line = FamilyVoice.Line(speaker.Person, FamilyVoice.Moment.Farewell, plugin.ElderAge.Value, p.Name);
            // An empty voice line is skipped, but the general farewell below is always said.
            if (!string.IsNullOrEmpty(line)) plugin.Say(speaker.Person.Name + ": " + line);
        }
        plugin.Persist();
        plugin.SaveBackup();
        plugin.Say("Farewell, " + p.Name + ".");
    }

    private void Update()
    {
        // A new family instance drops every view built for the old one.
        if (!ReferenceEquals(_family, Plugin.Family)) { Clear(); _family = Plugin.Family; }
        if (_family == null || !Player.m_localPlayer || !Plugin.IsSupported) { Clear(); return; }

        foreach (var p in _family.People.Where(p => !p.Alive && p.Remains != ""))
        {
            // Remains not being carried that are 90 or more units away lose their view. Carried
            // remains are never culled here.
            if (p.Remains != "Carried" && Vector3.Distance(Player.m_localPlayer.transform.position, new(p.X, p.Y, p.Z)) >= 90f) { Remove(p.Id); continue; }
            FamilyGear.DropCargo(p);
            // A rebuild happens when there is no view, when the view was destroyed elsewhere, or
            // when the stored state differs from the current one.
            if (!_views.TryGetValue(p.Id, out var view) || !view || _states[p.Id] != p.Remains)
            {
                // The old state is read before Remove erases it, so a Burning to Ashes change can
                // still play the collapse sound.
                var old = _states.TryGetValue(p.Id, out var state) ? state : "";
                Remove(p.Id);
                view = Build(p);
                _views[p.Id] = view;
                _states[p.Id] = p.Remains;
                if (old == "Burning" && p.Remains == "Ashes") FamilyAudio.Collapse(new Vector3(p.X, p.Y, p.Z));
            }
            // Ash views follow the stored position every frame.
            if (p.Remains == "Ashes") view.transform.position = new Vector3(p.X, p.Y, p.Z);
            // When a Ground body's settle time passes, it is frozen once and the timer is dropped.
            if (_settle.TryGetValue(p.Id, out var settle) && Time.time >= settle)
            {
                _settle.Remove(p.Id);
                if (_bodies.TryGetValue(p.Id, out var body) && body) FamilyCorpse.Freeze(body, true);
            }
        }
        // Views whose person is gone, alive, or has an empty Remains are removed. ToArray takes a
        // copy first because Remove changes the dictionary.
        foreach (var id in _views.Keys.Where(id => !_family.People.Any(p => p.Id == id && !p.Alive && p.Remains != "")).ToArray()) Remove(id);
    }

    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        var carried = Carried;
        // Eases toward 1 while carrying and alive, and toward 0 otherwise, so the arms relax
        // gradually after placing or dying.
        _pose = Mathf.MoveTowards(_pose, carried != null && !player.IsDead() ? 1f : 0f, Time.deltaTime * 5f);
        if (carried != null && _views.TryGetValue(carried.Id, out var view) && view)
        {
            // The view root rides 1.05 units up and 0.48 units ahead in player space, turned with
            // the player.
            view.transform.position = player.transform.TransformPoint(new(0f, 1.05f, .48f));
            view.transform.rotation = player.transform.rotation;
            player.HideHandItems(false, true);
        }
        // Runs even with nothing carried, so the arms keep blending out while _pose is above zero.
        ApplyCarryPose(player, carried);
    }

    /// <summary>
    /// Each camera's pre-render reapplies the pose, so the pose is in place when that camera draws.
    /// </summary>
    private void OnEnable() => Camera.onPreRender += BeforeRender;

    private void OnDisable() => Camera.onPreRender -= BeforeRender;

    private void BeforeRender(Camera camera)
    {
        var player = Player.m_localPlayer;
        var carried = Carried;
        // Only poses while something is carried; the blend-out after placing is driven by
        // LateUpdate alone.
        if (player && carried != null) ApplyCarryPose(player, carried);
    }

    private void ApplyCarryPose(Player player, Person carried)
    {
        if (_pose <= 0f) return;
        var animator = player.GetComponentInChildren<Animator>();
        if (!animator || !animator.isHuman) return;
        PoseArm(animator, player.transform, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, -1f);
        PoseArm(animator, player.transform, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, 1f);
        if (carried != null && _bodies.TryGetValue(carried.Id, out var body) && body)
        {
            // The body is laid with its forward axis pointing up and its up axis along the
            // player's left.
            body.transform.rotation = Quaternion.LookRotation(Vector3.up, -player.transform.right);
            var anchor = _carryAnchors.TryGetValue(carried.Id, out var fromRig) ? fromRig : Vector3.up;
            // Moves the body so that its anchor point lands exactly on the carry point.
            body.transform.position += CarryPoint(player) - body.transform.TransformPoint(anchor);
        }
    }

    internal static Vector3 CarryPoint(Player player)
    {
        var animator = player.GetComponentInChildren<Animator>();
        var leftHand = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.LeftHand) : null;
        var rightHand = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
        if (!leftHand || !rightHand) return player.transform.TransformPoint(new(0f, 1.3f, .45f));
        // With both hand bones found, the carry point is their midpoint raised 0.1 and pushed 0.1
        // forward. Without a humanoid rig, it is a fixed point 1.3 up and 0.45 ahead.
        return (leftHand.position + rightHand.position) * .5f + Vector3.up * .1f + player.transform.forward * .1f;
    }

    private void PoseArm(Animator animator, Transform player, HumanBodyBones upperBone, HumanBodyBones lowerBone, HumanBodyBones handBone, float side)
    {
        var upper = animator.GetBoneTransform(upperBone);
        var lower = animator.GetBoneTransform(lowerBone);
        var hand = animator.GetBoneTransform(handBone);
        if (!upper || !lower || !hand) return;
        // Each hand aims at a point 0.30 units to its side, 1.2 up and 0.35 ahead of the player;
        // side is -1 for the left arm and 1 for the right.
        var target = player.TransformPoint(new(side * .30f, 1.2f, .35f));
        var upperLength = Vector3.Distance(upper.position, lower.position);
        var lowerLength = Vector3.Distance(lower.position, hand.position);
        // Skips rigs whose bones sit on top of one another, which would divide by zero below.
        if (upperLength < .001f || lowerLength < .001f) return;
        var toTarget = target - upper.position;
        // Keeps the reach within the range the two bones can span, so the triangle below always
        // exists.
        var distance = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upperLength - lowerLength) + .001f, upperLength + lowerLength - .001f);
        var axis = toTarget.normalized;
        // The elbow is pushed mostly downward and slightly outward, kept square to the
        // shoulder-to-target line.
        var bend = Vector3.ProjectOnPlane(Vector3.down + player.right * side * .2f, axis).normalized;
        // Finds how far along the reach line the elbow sits, from the lengths of the three sides.
        // For example, bones of 0.3 and 0.3 with a reach of 0.5 give along 0.25 and an elbow
        // offset of sqrt(0.09 - 0.0625), about 0.166.
        var along = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
        var elbow = upper.position + axis * along + bend * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
        // The upper arm is turned toward the elbow, blended by _pose; this moves the lower bones
        // with it.
        upper.rotation = Quaternion.Slerp(upper.rotation, Quaternion.FromToRotation(lower.position - upper.position, elbow - upper.position) * upper.rotation, _pose);
        // Uses the lower arm and hand positions after the upper arm has turned, and aims the
        // forearm at the clamped target.
        lower.rotation = Quaternion.Slerp(lower.rotation, Quaternion.FromToRotation(hand.position - lower.position, upper.position + axis * distance - lower.position) * lower.rotation, _pose);
    }

    private Material Mat(ref Material material, Color color)
    {
        if (!material)
        {
            // On the first call, the material is copied from a wood_beam prefab material whose
            // shader name has no "snow" in it, preferring one with a tint property. Later calls
            // return the cached copy and ignore color.
            var source = ZNetScene.instance.GetPrefab("wood_beam").GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m && !m.shader.name.ToLowerInvariant().Contains("snow")).ToArray();
            var original = source.FirstOrDefault(m => m.HasProperty("_Color") || m.HasProperty("_BaseColor")) ?? source.First();
            material = new Material(original);
            if (Plugin.Smoke) Debug.Log("DYNASTIES_MATERIAL: " + original.name + " / " + original.shader.name + " tint=" + material.HasProperty("_Color"));
            // The texture is cleared so the flat tint alone sets the look.
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", null);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .05f);
        }
        return material;
    }

    private GameObject Build(Person p)
    {
        var root = new GameObject("Remains of " + p.Name);
        root.layer = LayerMask.NameToLayer("piece");
        root.transform.position = new(p.X, p.Y, p.Z);
        root.AddComponent<RemainsInteraction>().Person = p;
        var collider = root.AddComponent<BoxCollider>();
        collider.center = new(0, .3f, 0);
        collider.size = new(1.9f, .6f, .65f);
        // While carried, the view has no collision.
        collider.enabled = p.Remains != "Carried";
        FamilyCorpse.Scale(p);
        if (p.Remains == "Ashes")
        {
            Primitive(root, PrimitiveType.Sphere, new(0, .06f, 0), new(1.5f, .12f, .7f), Quaternion.identity, Mat(ref _ash, new(.15f, .14f, .13f)));
            // Uses _ash directly because the Mat call on the line above has just filled it.
            Primitive(root, PrimitiveType.Cube, new(0, .22f, .35f), new(.28f, .44f, .16f), Quaternion.Euler(0, 0, 5), _ash);
            return root;
        }
        // A body on a pyre is raised 0.62 to rest on the logs, plus the shared 0.35 lift.
        var bodyY = p.Remains == "Pyre" || p.Remains == "Burning" ? .62f : 0f;
        var body = FamilyCorpse.Create(p, root.transform.position + Vector3.up * (bodyY + .35f), Quaternion.Euler(0, UnityEngine.Random.value * 360f, 0));
        if (body)
        {
            _bodies[p.Id] = body;
            FamilyCorpse.Freeze(body, p.Remains == "Carried");
            if (p.Remains == "Carried")
            {
                FamilyCorpse.PrepareCarry(body);
                _carryAnchors[p.Id] = FamilyCorpse.CarryAnchor(body);
            }
            // Ground bodies get 4 seconds before Update freezes them. For any other state a
            // leftover timer is cleared.
            if (p.Remains == "Ground") _settle[p.Id] = Time.time + 4f; else _settle.Remove(p.Id);
        }
        if (p.Remains == "Pyre" || p.Remains == "Burning")
        {
            var material = Mat(ref _wood, new(.23f, .12f, .055f));
            // Three crosswise logs and two end posts make up the pyre.
            foreach (var x in new[] { -.30f, 0, .30f }) Primitive(root, PrimitiveType.Cylinder, new(0, .13f, x), new(.21f, 1, .21f), Quaternion.Euler(0, 0, 90), material);
            foreach (var z in new[] { -.65f, .65f }) Primitive(root, PrimitiveType.Cylinder, new(z, .30f, 0), new(.19f, .48f, .19f), Quaternion.Euler(90, 0, 0), material);
        }
        if (p.Remains == "Burning")
        {
            var visual = new GameObject("Funeral flame");
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = new(0, .5f, 0);
            var particles = visual.AddComponent<ParticleSystem>();
            var main = particles.main;
            // The system is stopped and cleared while it is being configured, then started with
            // Play at the end.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            main.startLifetime = 1.2f;
            main.startSpeed = .65f;
            main.startSize = .3f;
            main.startColor = new Color(1f, .36f, .04f, .85f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var e = particles.emission;
            e.rateOverTime = 35f;
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new(1.5f, .08f, .5f);
            var velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.y = 1f;
            var color = particles.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(new(1f, .7f, .1f), 0), new GradientColorKey(new(.35f, .1f, .02f), 1) },
                new[] { new GradientAlphaKey(.8f, 0), new GradientAlphaKey(0, 1) }
            );
            color.color = gradient;
            if (!_flame)
            {
                // The flame material is copied once from the first fire_pit particle renderer that
                // has a material, and shared by every pyre flame.
                var original = ZNetScene.instance.GetPrefab("fire_pit").GetComponentsInChildren<ParticleSystemRenderer>(true).First(r => r.sharedMaterial);
                _flame = new Material(original.sharedMaterial);
            }
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = _flame;
            FamilyAudio.AttachFireLoop(visual);
            var light = visual.AddComponent<Light>();
            light.color = new(1f, .4f, .08f);
            light.range = 7f;
            light.intensity = 2f;
            particles.Play();
        }
        return root;
    }

    private static void Primitive(GameObject root, PrimitiveType type, Vector3 position, Vector3 scale, Quaternion rotation, Material material)
    {
        var o = GameObject.CreatePrimitive(type);
        // The primitive's collider is removed, so only the root BoxCollider is hit by rays and
        // interaction.
        UnityEngine.Object.Destroy(o.GetComponent<Collider>());
        o.transform.SetParent(root.transform, false);
        o.transform.localPosition = position;
        o.transform.localScale = scale;
        o.transform.localRotation = rotation;
        o.GetComponent<Renderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Works for unknown ids too; every per-id table is cleared even if the objects are already
    /// gone.
    /// </summary>
    private void Remove(string id)
    {
        if (_views.TryGetValue(id, out var view) && view) Destroy(view);
        if (_bodies.TryGetValue(id, out var body) && body) FamilyCorpse.Destroy(body);
        _views.Remove(id);
        _states.Remove(id);
        _bodies.Remove(id);
        _settle.Remove(id);
        _carryAnchors.Remove(id);
    }

    private void Clear()
    {
        foreach (var id in _views.Keys.ToArray()) Remove(id);
        _pose = 0f;
    }

    private void OnDestroy()
    {
        Clear();
        // Destroys the three material copies that Mat and Build made.
        foreach (var m in new[] { _wood, _ash, _flame }) if (m) Destroy(m);
    }
}

/// <summary>
/// Sits on each remains root and hands player input to the FamilyRemains methods.
/// </summary>
public sealed class RemainsInteraction : MonoBehaviour, Hoverable, Interactable
{
    internal Person Person;

    public float GetHoverOffset() => 0;

    public string GetHoverName() => Person.Name;

    /// <summary>
    /// Ground remains show a carry prompt; the other texts depend on the state and on
    /// SoulCollected.
    /// </summary>
    public string GetHoverText() => Localization.instance.Localize(Person.Remains == "Ground" ? Person.Name + "\n[<color=yellow><b>$KEY_Use</b></color>] Carry body" : Person.Name + (Person.Remains == "Ashes" ? Person.SoulCollected ? "\nMemorial ? soul collected" : "\nRest in peace ? use an empty Soul Idol to collect their soul" : Person.Remains == "Burning" ? "\nA final farewell" : "\nFuneral pyre - interact to light"));

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Ignores holds, other users, blocked input and users more than 5 units from the root.
        if (hold || user != Player.m_localPlayer || DynastyPlugin.Instance.InputBlocked || Vector3.Distance(user.transform.position, transform.position) > 5f) return false;
        if (Person.Remains == "Pyre") { DynastyPlugin.Instance.Act(() => FamilyRemains.Light(Person)); return true; }
        // With alt, Ground remains get a pyre; otherwise they are picked up. This branch reports
        // false even after acting.
        if (Person.Remains == "Ground") DynastyPlugin.Instance.Act(() => { if (alt) FamilyRemains.Prepare(Person); else FamilyRemains.PickUp(Person); });
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Only soul idols used by the local player are handled; other items go back to the caller.
        if (user != Player.m_localPlayer || !SoulIdol.IsIdol(item)) return false;
        DynastyPlugin.Instance.Act(() => SoulIdol.Bind(item, Person));
        return true;
    }
}
