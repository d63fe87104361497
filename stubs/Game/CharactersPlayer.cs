// Stand-in for the game's player (Player, Skills, PlayerController, Valkyrie) and what a player meets
// (StatusEffect, SE_Rested, Ship, Vagon): the player keeps its identity, custom data, skills, known
// pieces and inventory, and writes them to and reads them from a ZPackage.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Player adds itself to a static list in Awake and removes itself in OnDestroy, and OnSpawned
/// makes it the local player. Only the local player takes input, picks up nearby ItemDrops and
/// learns their material names. Known recipes are derived from those materials, and whenever
/// SetupEquipment sees the right-hand build table change, that table's pieces are filtered down to
/// the known recipes. Save and Load must write and read the same sequence: version, model, hair,
/// beard, two colours, custom data, the two name sets, Skills and inventory. Load then re-equips
/// every item flagged as equipped. A skill gains a level once its accumulator reaches one plus that
/// level.
/// </summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_autoPickupRange = 2f;
    public float m_maxCarryWeight = 300f;
    public SoftReferenceableAssets.SoftReference<GameObject> m_valkyrie;
    public GameObject m_tombstone;
    public EffectList m_skillLevelupEffects;
    public EffectList m_adrenalinePopEffects;

    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private PieceTable m_buildPieces;
    private Skills m_skills;
    private Ragdoll m_ragdoll;
    private GameObject m_hovering;
    private long m_playerID;
    private string m_playerName = "";
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_intro;
    private bool m_teleporting;
    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        m_customData = new Dictionary<string, string>();
        m_knownRecipes = new HashSet<string>();
        m_knownMaterial = new HashSet<string>();
        m_skills = GetComponent<Skills>();
        m_buildPieces = null;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;

    public string GetPlayerName()
    {
        if (m_nview && m_nview.IsValid()) return m_nview.GetZDO().GetString(ZDOVars.s_playerName, m_playerName);
        return m_playerName;
    }

    // The game gives the spawned player its profile's id and name.
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
    }

    // Called by the game once the player it spawned is in the world: it becomes the local player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_localPlayer = this;
        if (spawnValkyrie)
        {
            m_valkyrie.Load();
            if (m_valkyrie.Asset)
            {
                m_intro = true;
                Instantiate(m_valkyrie.Asset, transform.position, Quaternion.identity);
            }
        }
        UpdateKnownRecipesList();
        UpdateAvailablePiecesList();
    }

    protected virtual void Update()
    {
        m_teleporting = false;
        if (ReferenceEquals(m_localPlayer, this) && !IsDead())
        {
            if (TakeInput()) UpdateHover();
            AutoPickup();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !m_intro && !IsDead() && !InventoryGui.IsVisible();

    // What the player looks at: the first collider straight ahead within reach.
    private void UpdateHover()
    {
        m_hovering = Physics.Raycast(GetEyePoint(), transform.forward, out RaycastHit hit, 5f) && hit.collider
            ? hit.collider.gameObject : null;
    }

    public GameObject GetHoverObject() => m_hovering;

    private void AutoPickup()
    {
        if (m_autoPickupRange <= 0f) return;
        foreach (var drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (!drop || !drop.m_autoPickup || !drop.CanPickup(true)) continue;
            if (Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange) continue;
            if (!m_inventory.CanAddItem(drop.m_itemData) || !m_inventory.AddItem(drop.m_itemData)) continue;
            LearnMaterial(drop.m_itemData);
            if (m_pickupEffects != null) m_pickupEffects.Create(drop.transform.position, Quaternion.identity);
            if (drop.GetComponent<ZNetView>() && ZNetScene.instance) ZNetScene.instance.Destroy(drop.gameObject);
            else Destroy(drop.gameObject);
        }
    }

    private void LearnMaterial(ItemDrop.ItemData item)
    {
        if (item != null) m_knownMaterial.Add(item.m_shared.m_name);
    }

    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool InGodMode() => m_godMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public bool InGhostMode() => m_ghostMode;
    public override bool InIntro() => m_intro;
    internal void SetIntro(bool intro) => m_intro = intro;
    public bool InInterior() => false;
    public bool IsTeleporting() => m_teleporting;
    protected override bool CanBeDamaged() => !m_godMode && !m_intro;

    // The move is done at once; the player counts as teleporting until its next frame.
    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || !base.TeleportTo(pos, rot, distantTeleport)) return false;
        m_teleporting = true;
        return true;
    }

    protected override bool IsOverweight() => m_inventory.GetTotalWeight() > m_maxCarryWeight;

    public Skills GetSkills() => m_skills;

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills && m_skills.RaiseSkill(skill, value) && m_skillLevelupEffects != null)
            m_skillLevelupEffects.Create(transform.position, transform.rotation);
    }

    public Ragdoll GetRagdoll() => m_ragdoll;

    // The dead player leaves a tombstone holding the inventory and a ragdoll, and the game is asked to spawn
    // the next player; the body stays until then (Game saves its state into the profile and removes it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        MarkDead();
        SetMoveDir(Vector3.zero);
        if (m_tombstone)
        {
            var stone = Instantiate(m_tombstone, transform.position, transform.rotation);
            var container = stone.GetComponent<Container>();
            if (container)
            {
                UnequipAllItems();
                foreach (var item in m_inventory.GetAllItems().ToArray())
                    if (container.GetInventory().AddItem(item)) m_inventory.RemoveItem(item);
            }
            var tomb = stone.GetComponent<TombStone>();
            if (tomb) tomb.Setup(GetPlayerName());
        }
        if (m_deathEffects != null)
            foreach (var effect in m_deathEffects.Create(transform.position, transform.rotation))
                if (effect && effect.GetComponent<Ragdoll>()) m_ragdoll = effect.GetComponent<Ragdoll>();
        if (Game.instance) Game.instance.RequestRespawn(10f, true);
        else Remove();
    }

    protected override void SetupEquipment()
    {
        base.SetupEquipment();
        var table = m_rightItem?.m_shared.m_buildPieces;
        if (table == m_buildPieces) return;
        m_buildPieces = table;
        UpdateAvailablePiecesList();
    }

    public bool InPlaceMode() => m_buildPieces;
    public PieceTable GetBuildTool() => m_buildPieces;
    public void SetBuildCategory(int index)
    {
        if (m_buildPieces && index >= 0 && index < m_buildPieces.m_categories.Count) m_buildPieces.SetCategory(m_buildPieces.m_categories[index]);
    }

    // A piece becomes known once every material it costs has been held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateKnownRecipesList()
    {
        foreach (var item in m_inventory.GetAllItems()) LearnMaterial(item);
        foreach (var item in m_inventory.GetAllItems().Where(i => i.m_shared.m_buildPieces))
            foreach (var prefab in item.m_shared.m_buildPieces.m_pieces)
            {
                var piece = prefab ? prefab.GetComponent<Piece>() : null;
                if (piece && piece.m_resources.All(r => r.m_resItem && m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name)))
                    m_knownRecipes.Add(piece.m_name);
            }
    }

    // The equipped build table offers the pieces the player knows (all of them in god mode).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAvailablePiecesList()
    {
        if (!m_buildPieces) return;
        m_buildPieces.UpdateAvailable();
        if (!m_godMode) m_buildPieces.m_availablePieces.RemoveAll(piece => !m_knownRecipes.Contains(piece.m_name));
    }

    public int GetPlayerModel() => m_modelIndex;

    public void SetPlayerModel(int index)
    {
        m_modelIndex = index;
        if (m_visEquipment) m_visEquipment.SetModel(index);
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
        if (m_visEquipment) m_visEquipment.SetSkinColor(color);
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
        if (m_visEquipment) m_visEquipment.SetHairColor(color);
    }

    private const int SaveVersion = 1;

    // The player's own data: looks, custom data, known pieces and materials, skills and inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_modelIndex);
        pkg.Write(GetHair());
        pkg.Write(GetBeard());
        WriteVector(pkg, m_skinColor);
        WriteVector(pkg, m_hairColor);
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        WriteSet(pkg, m_knownRecipes);
        WriteSet(pkg, m_knownMaterial);
        if (m_skills) m_skills.Save(pkg);
        else pkg.Write(0);
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        SetPlayerModel(pkg.ReadInt());
        SetHair(pkg.ReadString());
        SetBeard(pkg.ReadString());
        SetSkinColor(ReadVector(pkg));
        SetHairColor(ReadVector(pkg));
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) { string key = pkg.ReadString(); m_customData[key] = pkg.ReadString(); }
        ReadSet(pkg, m_knownRecipes);
        ReadSet(pkg, m_knownMaterial);
        if (!m_skills) m_skills = gameObject.AddComponent<Skills>();
        m_skills.Load(pkg);
        UnequipAllItems();
        m_inventory.Load(pkg);
        foreach (var item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToArray())
        {
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }

    private static void WriteVector(ZPackage pkg, Vector3 v) { pkg.Write(v.x); pkg.Write(v.y); pkg.Write(v.z); }
    private static Vector3 ReadVector(ZPackage pkg) => new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());

    private static void WriteSet(ZPackage pkg, HashSet<string> set)
    {
        pkg.Write(set.Count);
        foreach (var name in set) pkg.Write(name);
    }

    private static void ReadSet(ZPackage pkg, HashSet<string> set)
    {
        set.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) set.Add(pkg.ReadString());
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed = 11, Pickaxes = 12, WoodCutting = 13 }

    public class Skill
    {
        public readonly SkillType m_skill;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillType skill) => m_skill = skill;

        // Use fills the accumulator; a full one raises the level by one (up to 100).
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += factor;
            float needed = 1f + m_level;
            if (m_accumulator < needed) return false;
            m_level = Mathf.Min(100f, Mathf.FloorToInt(m_level) + 1f);
            m_accumulator = 0f;
            return true;
        }
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();

    // True when the use raised the level.
    public bool RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return false;
        if (!m_skillData.TryGetValue(skillType, out var skill)) m_skillData[skillType] = skill = new Skill(skillType);
        if (!skill.Raise(factor)) return false;
        System.Console.WriteLine("Skill " + skillType + " raised to " + (int)skill.m_level);
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (var skill in m_skillData.Values)
        {
            pkg.Write((int)skill.m_skill);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var skill = new Skill((SkillType)pkg.ReadInt()) { m_level = pkg.ReadSingle(), m_accumulator = pkg.ReadSingle() };
            m_skillData[skill.m_skill] = skill;
        }
    }
}

public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    // Without input the local player's controls are released.
    private void FixedUpdate()
    {
        if (!m_character) m_character = GetComponent<Player>();
        if (!m_character || !ReferenceEquals(Player.m_localPlayer, m_character)) return;
        if (!TakeInput(false)) { m_character.SetMoveDir(Vector3.zero); m_character.SetRun(false); }
    }

    // Asked for movement or (look) for the camera; either stops while the inventory shows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput(bool look) => !InventoryGui.IsVisible();
}

public class Valkyrie : MonoBehaviour
{
    public static Valkyrie m_instance;

    public Transform m_attachPoint;
    public Vector3 m_attachOffset;
    public float m_flightTime = 5f;

    private float m_timer;

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (ReferenceEquals(m_instance, this)) m_instance = null;
    }

    // Carries the local player through the intro and sets them down when the flight is over.
    private void Update()
    {
        var player = Player.m_localPlayer;
        m_timer += Time.deltaTime;
        if (player && m_timer < m_flightTime)
        {
            if (m_attachPoint) player.transform.position = m_attachPoint.position + m_attachOffset;
            return;
        }
        if (player) player.SetIntro(false);
        Destroy(gameObject);
    }
}

public class StatusEffect : ScriptableObject { }

public class SE_Rested : StatusEffect
{
    // One for being rested, one more under a roof, and the comfort of each kind of piece nearby.
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1 + (inShelter ? 1 : 0);
        var best = new Dictionary<string, int>();
        foreach (var piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
        {
            if (!piece || Vector3.Distance(piece.transform.position, position) > 10f || piece.GetComfort() <= 0) continue;
            best[piece.m_name] = Mathf.Max(piece.GetComfort(), best.TryGetValue(piece.m_name, out int c) ? c : 0);
        }
        return comfort + best.Values.Sum();
    }
}

public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
