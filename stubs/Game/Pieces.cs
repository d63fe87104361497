// Stand-in for the game's buildings (Piece, PieceTable, WearNTear, CraftingStation) and the interfaces of
// world objects (Hoverable, Interactable, IDestructible): pieces keep their creator and health in their ZDO.
// Structural support is not simulated: every piece counts as supported.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { }
public interface Interactable { }
public interface IDestructible
{
    void Damage(HitData hit);
}
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public string m_dlc = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundOnly;
    public bool m_noInWater;
    public int m_comfort;
    public EffectList m_placeEffect = new EffectList();
    private ZNetView m_nview;
    private long m_creator;
    private Splatform.PlatformUserID m_creatorPlatformUser;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong("creator", 0L);
    }

    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID = default)
    {
        m_creator = uid;
        m_creatorPlatformUser = platformUserID;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", m_creator) : m_creator;
    public bool IsPlacedByPlayer() => GetCreator() != 0;
    public int GetComfort() => m_comfort;

    // Gives back the recoverable build costs where the piece stood.
    internal void DropResources()
    {
        foreach (Requirement requirement in m_resources)
            if (requirement.m_recover && requirement.m_resItem && requirement.m_amount > 0)
            {
                ItemDrop.ItemData item = requirement.m_resItem.m_itemData.Clone();
                item.m_dropPrefab = requirement.m_resItem.gameObject;
                ItemDrop.DropItem(item, requirement.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
    }
}

public class PieceTable : MonoBehaviour
{
    // Pieces of a category sit in rows of this many slots.
    private const int GridWidth = 10;

    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public Vector2Int[] m_selectedPiece = new Vector2Int[0];
    public Vector2Int[] m_lastSelectedPiece = new Vector2Int[0];
    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    private Piece.PieceCategory m_selectedCategory;

    // Lists the enabled pieces, all of them and per category value; a piece of category All is
    // listed under every category of m_categories.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable()
    {
        m_availablePieces.Clear();
        foreach (List<Piece> list in m_availablePiecesByCategory) list.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            m_availablePieces.Add(piece);
            IEnumerable<Piece.PieceCategory> categories = piece.m_category == Piece.PieceCategory.All
                ? m_categories.Where(c => c != Piece.PieceCategory.All) : new[] { piece.m_category };
            foreach (Piece.PieceCategory category in categories) List(category).Add(piece);
        }
        int count = m_availablePiecesByCategory.Count;
        if (m_selectedPiece.Length < count) Array.Resize(ref m_selectedPiece, count);
        if (m_lastSelectedPiece.Length < count) Array.Resize(ref m_lastSelectedPiece, count);
    }

    private List<Piece> List(Piece.PieceCategory category)
    {
        while (m_availablePiecesByCategory.Count <= (int)category) m_availablePiecesByCategory.Add(new List<Piece>());
        return m_availablePiecesByCategory[(int)category];
    }

    public Piece.PieceCategory GetSelectedCategory() => m_selectedCategory;
    public void SetCategory(Piece.PieceCategory category) => m_selectedCategory = category;

    public void NextCategory() => StepCategory(1);
    public void PrevCategory() => StepCategory(-1);

    private void StepCategory(int step)
    {
        if (m_categories.Count == 0) return;
        int index = Mathf.Max(0, m_categories.IndexOf(m_selectedCategory));
        m_selectedCategory = m_categories[(index + step + m_categories.Count) % m_categories.Count];
    }

    public List<Piece> GetPiecesInSelectedCategory() => List(m_selectedCategory);

    public void SetSelected(Vector2Int slot)
    {
        int category = (int)m_selectedCategory;
        if (m_selectedPiece.Length <= category) Array.Resize(ref m_selectedPiece, category + 1);
        m_selectedPiece[category] = slot;
    }

    public GameObject GetSelectedPrefab()
    {
        int category = (int)m_selectedCategory;
        if (category >= m_selectedPiece.Length) return null;
        List<Piece> pieces = List(m_selectedCategory);
        int index = m_selectedPiece[category].y * GridWidth + m_selectedPiece[category].x;
        return index >= 0 && index < pieces.Count && pieces[index] ? pieces[index].gameObject : null;
    }

    // The slot and category a piece is listed under, the selected category first.
    public bool GetPieceIndex(Piece piece, out Vector2Int slot, out Piece.PieceCategory category)
    {
        foreach (Piece.PieceCategory candidate in new[] { m_selectedCategory }.Concat(m_categories))
        {
            int index = List(candidate).IndexOf(piece);
            if (index < 0) continue;
            slot = new Vector2Int(index % GridWidth, index / GridWidth);
            category = candidate;
            return true;
        }
        slot = Vector2Int.zero;
        category = m_selectedCategory;
        return false;
    }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public Action m_onDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    private ZNetView m_nview;
    private Piece m_piece;
    private float m_nextWear;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        SetupColliders();
    }

    private void Update()
    {
        if (Time.time < m_nextWear) return;
        m_nextWear = Time.time + 1f;
        UpdateWear(Time.time);
    }

    private float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => m_health <= 0f ? 0f : Mathf.Clamp01(GetHealth() / m_health);

    // Shows the model that matches the health left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float percentage = GetHealthPercentage();
        GameObject shown = percentage > 0.75f || !m_worn ? m_new : percentage > 0.25f || !m_broken ? m_worn : m_broken;
        foreach (GameObject model in new[] { m_new, m_worn, m_broken })
            if (model && model != shown) model.SetActive(false);
        if (shown) shown.SetActive(true);
    }

    private void SetupColliders() { }
    private void ClearCachedSupport() { }
    private bool HaveSupport() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => true;

    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        UpdateWear(Time.time);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float health = GetHealth();
        if (health <= 0f) return;
        health -= hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit, false);
        else UpdateWear(Time.time);
    }

    public bool Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid() || !CanBeRemoved()) return false;
        Destroy(null, blockDrop);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData, bool blockDrop)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_onDestroyed?.Invoke();
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        if (!blockDrop && m_piece) m_piece.DropResources();
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_useDistance = 2f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public bool m_canRepair = true;
    public Transform m_roofCheckPoint;
    public EffectList m_repairItemDoneEffects = new EffectList();
    private bool m_haveFire;

    private void Update() => m_haveFire = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, 0.25f) != null;

    /// <summary>
    /// In this stub the level is always 1 and checkExtensions is ignored. In the game, each
    /// extension connected to the station raises its level.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => 1;

    /// <summary>
    /// This stub never uses player or showMessage and only returns the result. In the game, when
    /// showMessage is set, the player is told why the station cannot be used.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage = true)
    {
        if (m_craftRequireRoof)
        {
            Cover.GetCoverForPoint(m_roofCheckPoint ? m_roofCheckPoint.position : transform.position, out float cover, out bool underRoof);
            if (!underRoof || cover < 0.7f) return false;
        }
        return !m_craftRequireFire || m_haveFire;
    }


}
