/*
 * Turns a placed piece into a resource stockpile that the local player can designate, withdraw
 * from and deposit into, through FamilyStockpile. Update polls the stored count every quarter
 * second and shows one child of Cargo for each started 125 items. The hover text shows the count
 * out of 1000. Interactions run through the plugin's Act only while play is allowed and input is
 * not blocked.
 */
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

public sealed class EmptyStockpile : MonoBehaviour, Hoverable, Interactable
{
    public string ResourceId = "Wood";
    public Transform Cargo;
    /// <summary>
    /// _shown starts at -1, so the first poll with a non-negative count refreshes the visuals.
    /// </summary>
    private int _shown = -1; private float _nextRefresh;
    private Piece Piece { get { return GetComponent<Piece>(); } }
    internal int VisiblePortions { get { return Cargo ? Cargo.Cast<Transform>().Count(t => t.gameObject.activeSelf) : 0; } }

    private void Update()
    {
        if (Time.time < _nextRefresh) return; _nextRefresh = Time.time + 0.25f;
        int count = FamilyStockpile.Count(Piece); if (_shown == count || !Cargo) return; _shown = count;
        // Example: 126 items gives CeilToInt(1.008) = 2 visible portions, and 0 gives none.
        int portions = count == 0 ? 0 : Mathf.CeilToInt(count / 125f);
        for (int i = 0; i < Cargo.childCount; i++) Cargo.GetChild(i).gameObject.SetActive(i < portions);
    }
    public float GetHoverOffset() { return 0.5f; }
    public string GetHoverName() { return MeadowsPieces.Label(ResourceId) + " stockpile"; }
    public string GetHoverText() { return Localization.instance.Localize(GetHoverName() + " " + FamilyStockpile.Count(Piece) + "/" + 1000 + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (FamilyStockpile.Designated(Piece) ? "Take one stack\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Deposit matching resources" : "Designate storage")); }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        // Held presses and humanoids other than the local player are refused with false.
        if (hold || user != Player.m_localPlayer || !plugin.CanPlay || plugin.InputBlocked) return false;
        plugin.Act(() =>
        {
            if (FamilyStockpile.Designated(Piece))
            {
                // Alt-use passes no item, whereas UseItem passes the item being used.
                if (alt) FamilyStockpile.DepositPlayer(Piece, null);
                else FamilyStockpile.Withdraw(Piece);
            }
            else
            {
                FamilyStockpile.Designate(Piece);
                plugin.Say("Empty " + MeadowsPieces.Label(ResourceId) + " stockpile designated.");
            }
        });
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        DynastyPlugin plugin = DynastyPlugin.Instance;
        if (user != Player.m_localPlayer || !plugin.CanPlay || plugin.InputBlocked) return false;
        plugin.Act(() => FamilyStockpile.DepositPlayer(Piece, item));
        return true;
    }
}
