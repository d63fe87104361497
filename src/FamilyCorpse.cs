using System;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

/*
 * The remains of a family member: a copy of the ragdoll the game kills a player into,
 * with its ragdoll and drop behaviour stripped, named after the person, scaled to
 * their age and dressed in their looks.
 */
internal static class FamilyCorpse
{
	private static GameObject _template;
	private static GameObject _holder;
	private static ZNetScene _scene;

	internal static void Reset()
	{
		if ((bool)_holder)
		{
			UnityEngine.Object.Destroy(_holder);
		}
		_holder = null;
		_template = null;
		_scene = null;
	}

	/// <summary>
	/// Age bands: under 3 gives 0.4, under 13 gives 0.65, under 18 gives 0.9, older gives full
	/// size.
	/// </summary>
	internal static float Scale(Person p) => p.Age < 3f ? 0.4f : (p.Age < 13f ? 0.65f : (p.Age < 18f ? 0.9f : 1f));

	/*
	 * The ragdoll the game kills a player into, if we can find it.
	 *
	 * Found by what it has in it, not by its name: the first of the player's death
	 * effects that carries a Ragdoll. Only if there is none is it looked up by name.
	 */
	private static GameObject RagdollPrefab()
	{
		var player = Game.instance ? (Character)Game.instance.m_playerPrefab.GetComponent<Player>() : null;
		return player?.m_deathEffects.m_effectPrefabs.Select(e => e.m_prefab).FirstOrDefault(prefab => prefab && prefab.GetComponent<Ragdoll>()) ??
		       (ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player_ragdoll") : null);
	}

	private static bool EnsureTemplate()
	{
		// A template from an earlier ZNetScene is dropped and rebuilt; the scene it was made under
		// is kept to tell.
		if (_template && _scene == ZNetScene.instance)
		{
			return true;
		}
		if ((bool)_holder)
		{
			UnityEngine.Object.Destroy(_holder);
		}
		_holder = null;
		_template = null;

		var ragdollPrefab = RagdollPrefab();
		// With no prefab or no scene nothing is built; _scene stays null so the next call tries
		// again.
		if (!ragdollPrefab || !ZNetScene.instance)
		{
			return false;
		}
		_scene = ZNetScene.instance;

		_holder = new GameObject("DynastiesCorpseTemplate");
		// The holder is inactive so the copied ragdoll's Awake and its ragdoll behaviour never run
		// on the template.
		_holder.SetActive(false);
		// Ghost init keeps the copy from registering a networked object; it must be ended in
		// finally or every later ZNetView would stay a ghost.
		ZNetView.StartGhostInit();
		try
		{
			_template = UnityEngine.Object.Instantiate(ragdollPrefab, _holder.transform, false);
		}
		finally
		{
			ZNetView.FinishGhostInit();
		}

		_template.name = "DynastiesRemains";
		// DestroyImmediate, not Destroy, so Ragdoll and CharacterDrop are gone before the template
		// is activated and before any copy of it is made.
		foreach (var ragdoll in _template.GetComponents<Ragdoll>())
		{
			UnityEngine.Object.DestroyImmediate(ragdoll);
		}
		foreach (var drop in _template.GetComponentsInChildren<CharacterDrop>(true))
		{
			UnityEngine.Object.DestroyImmediate(drop);
		}
		var zview = _template.GetComponent<ZNetView>();
		if ((bool)zview)
		{
			// Not persistent, so a body is never saved with the world.
			zview.m_persistent = false;
			zview.m_distant = false;
		}

		// Active only inside the inactive holder, so copies made from it come out active.
		_template.SetActive(true);
		return true;
	}

	internal static GameObject Create(Person person, Vector3 at, Quaternion rotation)
	{
		try
		{
			if (!EnsureTemplate())
			{
				return null;
			}

			// Each body is a ghost too, so it exists on this client alone.
			ZNetView.StartGhostInit();
			GameObject body;
			try
			{
				body = UnityEngine.Object.Instantiate(_template, at, rotation);
			}
			finally
			{
				ZNetView.FinishGhostInit();
			}

			body.name = "Remains of " + person.Name;
			body.transform.localScale = Vector3.one * Scale(person);
			Dress(body, person);
			return body;
		}
		catch (Exception ex)
		{
			Debug.LogWarning("ZalvaTor could not build a body for " + person.Name + ": " + ex.Message);
			return null;
		}
	}

	/*
	 * Dresses the body as the person through its VisEquipment: model, skin and hair
	 * colour, hair and beard, and rags for chest and legs.
	 */
	private static void Dress(GameObject body, Person person)
	{
		var vis = body.GetComponent<VisEquipment>();
		if (!vis)
		{
			return;
		}
		vis.SetModel(person.Model);
		vis.SetSkinColor(FamilyAppearance.SkinColor(person));
		vis.SetHairColor(FamilyAppearance.HairColor(person));
		vis.SetHairItem(person.HairStyle.GetStableHashCode());
		vis.SetBeardItem(person.BeardStyle.GetStableHashCode());
		vis.SetChestItem("ArmorRagsChest".GetStableHashCode());
		vis.SetLegItem("ArmorRagsLegs".GetStableHashCode());
	}

	/*
	 * Frozen, every rigidbody of the body is kinematic and at rest.
	 * Not frozen, they are physical again.
	 */
	internal static void Freeze(GameObject body, bool frozen)
	{
		foreach (var rigidbody in body.GetComponentsInChildren<Rigidbody>(true))
		{
			if (!frozen && rigidbody.isKinematic)
			{
				rigidbody.isKinematic = false;
			}
			else if (frozen && !rigidbody.isKinematic)
			{
				// Velocities are cleared before going kinematic, so the body is at rest when it is
				// thawed.
				rigidbody.linearVelocity = Vector3.zero;
				rigidbody.angularVelocity = Vector3.zero;
				rigidbody.isKinematic = true;
			}
		}
	}

	/*
	 * Where a carried body is held, in its own model space: midway between the hips and
	 * the chest, else at the hips, else at the centre of its mesh, else one unit up.
	 */
	internal static Vector3 CarryAnchor(GameObject body)
	{
		var bones = body.GetComponentsInChildren<Transform>(true);
		// Bones are matched by part of their name, first match wins.
		var hips = bones.FirstOrDefault(t => t.name.IndexOf("hips", StringComparison.OrdinalIgnoreCase) >= 0 ||
		                                     t.name.IndexOf("pelvis", StringComparison.OrdinalIgnoreCase) >= 0);
		var chest = bones.FirstOrDefault(t => t.name.IndexOf("spine2", StringComparison.OrdinalIgnoreCase) >= 0 ||
		                                      t.name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) >= 0);
		if (hips)
		{
			// Hips at y 1.0 and chest at y 1.4 give a held point at y 1.2.
			var heldPoint = chest ? (hips.position + chest.position) * 0.5f : hips.position;
			return body.transform.InverseTransformPoint(heldPoint);
		}
		var skinned = body.GetComponentInChildren<SkinnedMeshRenderer>();
		return !skinned ? Vector3.up : body.transform.InverseTransformPoint(skinned.bounds.center);
	}

	/*
	 * A carried body is frozen and all its colliders are switched off.
	 */
	internal static void PrepareCarry(GameObject body)
	{
		Freeze(body, true);
		foreach (var collider in body.GetComponentsInChildren<Collider>(true))
		{
			collider.enabled = false;
		}
	}

	/*
	 * Where the body's lowest rigidbody sits, relative to its root.
	 *
	 * 0 when the body has no rigidbodies at all.
	 */
	internal static float GroundOffset(GameObject body)
	{
		var rigidbodies = body.GetComponentsInChildren<Rigidbody>(true);
		// Rigidbody positions are in world space, so a lowest bone at y 10.2 under a root at y
		// 10.5 gives -0.3.
		return rigidbodies.Length == 0 ? 0f : rigidbodies.Min(b => b.position.y) - body.transform.position.y;
	}

	/*
	 * Bodies are built with ZNetView.StartGhostInit, so a plain Destroy is enough.
	 */
	internal static void Destroy(GameObject body) => UnityEngine.Object.Destroy(body);

	/*
	 * For a networked object: ZNetScene.Destroy removes it for every peer, where a plain
	 * UnityEngine.Object.Destroy would remove it on this client alone.
	 */
	internal static void DestroyNetworked(GameObject obj)
	{
		var znv = obj.GetComponent<ZNetView>();
		// A view that is missing or no longer valid cannot go through ZNetScene, so it is removed
		// locally.
		if ((bool)ZNetScene.instance && (bool)znv && znv.IsValid())
		{
			ZNetScene.instance.Destroy(obj);
		}
		else
		{
			UnityEngine.Object.Destroy(obj);
		}
	}
}
