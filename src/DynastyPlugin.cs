/*
 * Hosts the mod as a BepInEx plugin. It binds the configuration, applies the Harmony patches in
 * the assembly, adds the companion components and holds the family state for the local player.
 * When a new local player appears, Attach clears cached state and loads that player's family for
 * the current world, or hands off to the network component. Update then runs a once-per-second
 * tick that ages residents, spawns or despawns actors by distance and drives the settlement
 * subsystems. Persist writes the family into the player's custom data and queues it for the
 * network, with a background file backup every 30 seconds. The nested patches block player input
 * while panels are open, save with the player and start succession on death.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalvaTor
{
    /// <summary>
    /// Instance is set in Awake and read by the static patch classes below, so those patches rely
    /// on the plugin having woken first.
    /// </summary>
    [BepInPlugin(Id, "ZalvaTor", "0.2.5.1")]
    public sealed class DynastyPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// SaveKey is the custom-data key for the current family JSON. Solo play also keeps a
        /// per-world copy under SoloWorldFamilies.Key(SaveKey, world).
        /// </summary>
        public const string Id = "dimensional.valheim.dynasties", SaveKey = Id + ".family.v1";
        public static DynastyPlugin Instance;
        public FamilyState Family;
        /// <summary>
        /// Maps a person Id to their spawned actor. Entries can hold destroyed Unity objects, so
        /// callers test the actor itself as well as the lookup.
        /// </summary>
        internal readonly Dictionary<string, FamilyActor> Actors = new Dictionary<string, FamilyActor>();
        private string _selected = "", _notice = "", _loadError = "";
        /// <summary>
        /// Changing the value opens a 0.2-second unscaled window and sets the mouse-release flag,
        /// so the click that closed a panel is not passed to the game. Setting the same value does
        /// nothing.
        /// </summary>
        public bool Panel
        {
            get { return _panel; }
            set
            {
                if (_panel == value) return;
                _panel = value;
                _releaseMouse = true;
                _inputReleaseAt = Time.unscaledTime + 0.2f;
            }
        }
        private bool _panel;
        /// <summary>
        /// Closing the panel at unscaled time 10 keeps input blocked until 10.2, and longer if a
        /// mouse button is still held, because Update clears _releaseMouse only once all three
        /// buttons are up.
        /// </summary>
        internal bool InputBlocked
        {
            get { return Panel || ConversationOpen || _releaseMouse || Time.unscaledTime < _inputReleaseAt; }
        }
        private float _inputReleaseAt;
        private bool _releaseMouse;
        internal bool ConversationOpen;
        internal void EndConversation()
        {
            ConversationOpen = false;
            _releaseMouse = true;
            _inputReleaseAt = Time.unscaledTime + 0.2f;
        }
        internal string Notice { get { return _notice; } }
        internal string LoadError { get { return _loadError; } }
        internal ConfigEntry<float> ResidentHealth, ResidentDamage, ResidentDamageDealt, CarryCapacity,
            HomeRadius, DaysBetweenMeals, WorkRadius, DaysPerYear, PregnancyDays, ChildRecoveryDays, ElderAge, MaxAge;
        internal ConfigEntry<bool> UnlimitedWorkRange;
        internal ConfigEntry<int> PopulationLimit, IndependentVillageLimit;
        internal ConfigEntry<bool> MenuBranding, LogPerformance;
        private ConfigEntry<bool> _testTools;
        /// <summary>
        /// Running with the smoke command-line flag also enables the test tools.
        /// </summary>
        internal bool TestTools { get { return _testTools.Value || Smoke; } }
        internal HostedVillageNetwork Network { get { return GetComponent<HostedVillageNetwork>(); } }
        private Harmony _harmony; private Player _attached; private float _tick, _saveTick, _handOverAt;
        private bool _routinePersist;
        internal const float RoutinePersistSeconds = 5f;
        private float _nextRoutinePersist;
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true on a host that is not an open
        /// server, or on a client whose network component is enabled while a local player exists.
        /// </summary>
        public bool IsSupported
        {
            get { return ZNet.instance && (ZNet.instance.IsServer() && !ZNet.IsOpenServer() ||
                Network && Network.Enabled && Player.m_localPlayer); }
        }
        /// <summary>
        /// In networked play the network must also be ready and not in the middle of attaching.
        /// </summary>
        public bool CanPlay
        {
            get { return Player.m_localPlayer && !Player.m_localPlayer.IsDead() &&
                    !Player.m_localPlayer.InIntro() && IsSupported && (!Network.Networked || Network.Ready && !Network.Attaching); }
        }
        /// <summary>
        /// With the unlimited flag on, or a radius of 0 or less, the range is float.MaxValue. With
        /// the flag off and a radius of 40, it is 40.
        /// </summary>
        internal float WorkRange { get { return UnlimitedWorkRange.Value || WorkRadius.Value <= 0f ? float.MaxValue : WorkRadius.Value; } }
        /// <summary>
        /// Scans the command-line arguments on every read.
        /// </summary>
        internal bool Smoke
        { get { return System.Array.Exists(System.Environment.GetCommandLineArgs(), a => a == "-dynasties-smoke"); } }

        private void Awake()
        {
            // Every entry is bound before the patches and components. The acceptable ranges clamp
            // out-of-range config values, for example PopulationLimit to at least 2.
            IndependentVillageLimit = Config.Bind("Settlement", "IndependentVillageLimit", 3,
                new ConfigDescription("Maximum independent villages. Existing villages and their property remain when this is reduced.",
                    new AcceptableValueRange<int>(1, 20)));
            var startup = Stopwatch.StartNew();
            Instance = this;
            PopulationLimit = Config.Bind("Settlement", "PopulationLimit", 20,
                new ConfigDescription("Maximum living companions, including reserved places for expected children.",
                    new AcceptableValueRange<int>(2, int.MaxValue)));
            DaysPerYear = Config.Bind("Progression", "DaysPerYear", 1f,
                new ConfigDescription("Valheim days per year of family life. At 1, a newborn reaches 13 after 13 in-game days.",
                    new AcceptableValueRange<float>(0.05f, 50f)));
            PregnancyDays = Config.Bind("Progression", "PregnancyDays", 1f,
                new ConfigDescription("Valheim days before birth. At the default, carrying a child costs a full day, the same as a year of life.",
                    new AcceptableValueRange<float>(0.05f, 50f)));
            ChildRecoveryDays = Config.Bind("Progression", "ChildRecoveryDays", 2f,
                new ConfigDescription("In-game days after a birth before either parent can approve another pregnancy.",
                    new AcceptableValueRange<float>(0f, 50f)));
            ElderAge = Config.Bind("Progression", "ElderAge", 60f,
                new ConfigDescription("Age at which a family member becomes an elder: they grow frail and stop fighting.",
                    new AcceptableValueRange<float>(20f, 400f)));
            MaxAge = Config.Bind("Progression", "MaxAge", 80f,
                new ConfigDescription("Age at which a long life ends. Your own character is only taken by age once an eligible heir exists.",
                    new AcceptableValueRange<float>(25f, 500f)));
            _testTools = Config.Bind("Testing", "EnableTestTools", false, "Show advance-time tools. Use in a disposable test world.");
            ResidentHealth = Config.Bind("Family", "BaseHealth", 240f,
                new ConfigDescription("Base health for family residents, before armour. High on purpose: they cannot dodge.", new AcceptableValueRange<float>(25f, 2000f)));
            ResidentDamage = Config.Bind("Family", "DamageTakenMultiplier", 0.5f,
                new ConfigDescription("Incoming damage multiplier, applied before their armour reduces it further. Death is permanent.", new AcceptableValueRange<float>(0.05f, 1f)));
            ResidentDamageDealt = Config.Bind("Family", "DamageDealtMultiplier", 1f,
                new ConfigDescription("How hard family members hit, on top of their weapon. 1 means the weapon's full damage.", new AcceptableValueRange<float>(0.1f, 2f)));
            HomeRadius = Config.Bind("Family", "HomeRadius", 30f,
                new ConfigDescription("How far from the gathering place family members look for beds, chests and fires.", new AcceptableValueRange<float>(5f, 150f)));
            UnlimitedWorkRange = Config.Bind("Family", "UnlimitedWorkRange", true,
                "No fixed work-distance limit. Optional local range presets apply only when this is disabled.");
            WorkRadius = Config.Bind("Family", "WorkRadius", 0f,
                new ConfigDescription("Optional local work range in metres; 0 means no fixed distance limit. Distant simulation uses saved sites and bounded updates without increasing drawing distance.",
                    new AcceptableValueRange<float>(0f, float.MaxValue)));
            DaysBetweenMeals = Config.Bind("Family", "DaysBetweenMeals", 1f,
                new ConfigDescription("Valheim days between meals. They eat from any household chest holding food.", new AcceptableValueRange<float>(0.1f, 20f)));
            CarryCapacity = Config.Bind("Family", "CarryCapacity", 150f,
                new ConfigDescription("Weight a grown family member carries before being slowed. Scaled down for the young and the old.", new AcceptableValueRange<float>(20f, 1000f)));
            MenuBranding = Config.Bind("Interface", "ShowMenuBranding", true, "Show the Dynasties subtitle and mod version on the main menu.");
            LogPerformance = Config.Bind("Diagnostics", "LogPerformance", false,
                "Log [Perf] lines for slow mod steps and frame spikes. Turn on when reporting lag.");
            // PatchAll applies every HarmonyPatch-attributed class in this assembly, including the
            // nested patches below. OnDestroy removes them by the same Id.
            _harmony = new Harmony(Id); _harmony.PatchAll(typeof(DynastyPlugin).Assembly);
            Logger.LogInfo("Dynasties configuration and Harmony patches: " + startup.ElapsedMilliseconds + " ms.");
            gameObject.AddComponent<HostedVillageNetwork>();
            gameObject.AddComponent<DynastiesMenu>();
            gameObject.AddComponent<SummonArrival>();
            gameObject.AddComponent<FamilyPanel>();
            gameObject.AddComponent<SettlementOverlay>();
            gameObject.AddComponent<FamilyRemains>();
            gameObject.AddComponent<CompanionInventoryPanel>();
            gameObject.AddComponent<CompanionConversation>();
            // Measurement, smoke, cleanup and wood-route components are added only under their
            // switches or command-line flags.
            if (RuntimeMeasurements.Enabled) gameObject.AddComponent<RuntimeMeasurements>();
            gameObject.AddComponent<WageTreasury>();
            gameObject.AddComponent<PlayerHomeStorage>();
            gameObject.AddComponent<IslandSimulation>();
            if (Smoke) gameObject.AddComponent<SmokeRunner>();
            if (RemovedContentMigration.IsolatedTest) gameObject.AddComponent<CleanupValidation>();
            if (System.Array.Exists(System.Environment.GetCommandLineArgs(), a => a == "-dynasties-wood-route"))
                gameObject.AddComponent<WoodRouteSmoke>();
            Logger.LogInfo("Dynasties plugin initialization total: " + startup.ElapsedMilliseconds + " ms.");
            Logger.LogInfo("ZalvaTor 0.2.5-alpha.1 loaded. Use NPCs, the assignment board or the Dynasty Altar nearby. Economic recovery requires solo local saves; host transactions remain disabled.");
        }
        /// <summary>
        /// Persists before the island flush and before the actors are cleared, while actor state
        /// can still be captured.
        /// </summary>
        private void OnDestroy() { Persist(); IslandSettlements.Flush(); if (Network != null) Network.Flush(); ClearActors(); _harmony?.UnpatchAll(Id); }
        /// <summary>
        /// Ignores players other than the local one. It drops every spawned actor and static cache
        /// before loading, so nothing from the previous character survives. A still-loaded family
        /// of the same world is queued to the network before Family is cleared.
        /// </summary>
        internal void Attach(Player p)
        {
            if (p != Player.m_localPlayer) return; ClearActors(); FamilyAudio.Reset();
            FamilyCorpse.Reset();
            FamilyVoice.Forget();
            SceneIndex.Clear();
            BackgroundTimber.Reset();
            IslandSettlements.Reset();
            FamilyHome.Forget(); FamilyWork.Forget(); FamilyStockpile.Forget(); Settlement.Forget();
            SettlementOverlay.Clear();
            if (Family != null && Network.Networked && Network.Ready && Family.World == ZNet.instance.GetWorldUID())
                Network.QueueSave(Family);
            // Family and the load error are cleared before the support check. An unsupported
            // session therefore runs without a family.
            _attached = p; Family = null; _loadError = ""; if (!IsSupported) return;
            if (Network.Networked) { Network.Attach(p); return; }
            // Solo path: repairs earlier test fixtures in the custom data, then selects the family
            // saved for this world UID. A failure is kept in _loadError, and StartFamily refuses
            // to create a new family while it is set.
            try
            {
                BoardServicesValidation.RepairPriorFixtures(p);
                EconomyValidation.RepairPriorFixtures(p);
                AutonomousHousingValidation.RepairDraftFixture(p.m_customData, SaveKey);
                var data = SoloWorldFamilies.Select(p.m_customData, SaveKey, ZNet.instance.GetWorldUID());
                if (data != null) LoadFamily(p, data);
            }
            catch (System.Exception e) { _loadError = e.Message; Logger.LogError("World dynasty loading stopped; original data preserved: " + e); }
        }
        internal void LoggerForIslands(string message)
        { Logger.LogWarning("Island settlement paused: " + message); }
        internal void NetworkError(string error) { _loadError = error; Say(error); }
        /// <summary>
        /// Reads and validates the JSON and rejects a family from another world. It then applies
        /// migrations and, if a succession completes, quarters every skill (level 40 becomes 10)
        /// and clears the accumulators. Any exception leaves Family null and records the message.
        /// </summary>
        internal void LoadFamily(Player p, string data)
        {
            try
            {
                var state = FamilyJson.Read(data); state.Validate();
                if (state.World != ZNet.instance.GetWorldUID())
                    throw new System.InvalidOperationException("This character's dynasty belongs to another world. Return to that world to continue it.");
                Family = state; Family.EnsurePersonDefaults();
                if (RemovedContentMigration.IsolatedTest)
                {
                    File.WriteAllText(Path.Combine(BepInEx.Paths.GameRootPath,
                        "cleanup-family-before.json"), FamilyJson.Write(Family, false));
                    RemovedContentRules.Migrate(Family);
                }
                Family.MigratePregnancy();
                if (Family.FinishSuccession())
                {
                    foreach (var skill in p.GetSkills().GetSkillList()) { skill.m_level = skill.m_level * 0.25f; skill.m_accumulator = 0f; }
                    Say("You are now " + Family.Active.Name + ". Generation " + Family.Generation + " begins.");
                }
                Family.ResumeBelongings();
                // Belongings are handed over no sooner than 2 unscaled seconds after loading.
                // Update checks _handOverAt.
                _handOverAt = Time.unscaledTime + 2f;
                ApplyIdentity(p); Persist(p);
            }
            catch (System.Exception e) { Family = null; _loadError = e.Message; Logger.LogError("Family loading stopped; original custom data preserved: " + e); }
        }
        /// <summary>
        /// Moves the active person's worn gear, pack and personal items into the player's
        /// inventory, equipping the worn gear. An item that does not fit is dropped on the ground
        /// instead. A record is removed only when its item was added or dropped. The result is true
        /// when some item did neither, and that record stays in place.
        /// </summary>
        private bool InheritBelongings(Player p)
        {
            if (Family == null) return false;
            var g = Family.Active; var inv = p.GetInventory(); int moved = 0;
            bool blocked = false;
            foreach (var slot in FamilyState.GearSlots)
            {
                var record = g.Worn(slot); if (record == null) continue;
                var item = FamilyGear.Build(record); if (item == null) continue;
                if (inv.CanAddItem(item) && inv.AddItem(item)) { g.TakeOff(slot); p.EquipItem(item, false); moved++; }
                else if (Spill(item, p.transform.position)) g.TakeOff(slot); else blocked = true;
            }
            if (g.Pack == null) g.Pack = new List<PackItem>();
            foreach (var record in g.Pack.Where(r => r.Prefab != "").ToArray())
            {
                var item = FamilyGear.Build(record); if (item == null) continue;
                // Pack records are restored with a stack of at least 1, so a saved stack of 0
                // still yields one item.
                item.m_stack = System.Math.Max(1, record.Stack);
                if (inv.CanAddItem(item) && inv.AddItem(item)) { g.Pack.Remove(record); moved++; }
                else if (Spill(item, p.transform.position)) g.Pack.Remove(record); else blocked = true;
            }
            if (g.Personal == null) g.Personal = new List<PackItem>();
            foreach (var record in g.Personal.ToArray())
            {
                var item = FamilyGear.Build(record); if (item == null) continue;
                if (inv.CanAddItem(item) && inv.AddItem(item)) { g.Personal.Remove(record); moved++; }
                else if (Spill(item, p.transform.position)) g.Personal.Remove(record); else blocked = true;
            }
            if (moved > 0) Say(g.Name + " carries their own belongings into this life.");
            return blocked;
        }
        /// <summary>
        /// Drops the whole stack 0.4 units above the position, offset randomly within a 0.5-unit
        /// sphere.
        /// </summary>
        private static bool Spill(ItemDrop.ItemData item, Vector3 at)
        {
            return ItemDrop.DropItem(item, item.m_stack, at + Vector3.up * 0.4f +
                UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
        }
        /// <summary>
        /// The model is always applied. Hair and beard are applied only from the second generation,
        /// colours only when appearance data exists, and the name goes both to the player's ZDO and
        /// to the profile.
        /// </summary>
        internal void ApplyIdentity(Player p)
        {
            if (Family == null) return; var g = Family.Active; p.SetPlayerModel(g.Model);
            if (Family.Generation > 1) { p.SetBeard(g.BeardStyle); p.SetHair(g.HairStyle);
                if (g.Appearance != null) { p.SetHairColor(FamilyAppearance.HairColor(g)); p.SetSkinColor(FamilyAppearance.SkinColor(g)); } }
            p.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerName, g.Name); Game.instance.GetPlayerProfile().SetName(g.Name);
        }
        /// <summary>
        /// RequestPersist only sets a flag. LateUpdate acts on it at most once per
        /// RoutinePersistSeconds, because every Persist pushes _nextRoutinePersist forward: a save
        /// at 12 s defers the next routine save to 17 s.
        /// </summary>
        internal bool RoutinePersistPending { get { return _routinePersist; } }
        internal void RequestPersist() { _routinePersist = true; }
        private void LateUpdate()
        {
            if (!_routinePersist) return;
            if (Family == null) { _routinePersist = false; return; }
            if (Time.unscaledTime < _nextRoutinePersist) return;
            FrameProbe.Time("Persist", () => Persist());
        }
        /// <summary>
        /// Does nothing without a family, a local player or a supported session. Actor state,
        /// stored notices and carried remains are captured before the JSON is written. Solo play
        /// copies the JSON to the per-world key that Attach later selects, and both modes queue it
        /// for the network.
        /// </summary>
        internal void Persist(Player p = null)
        {
            if (p == null) p = Player.m_localPlayer; if (Family == null || !p || !IsSupported) return;
            foreach (var actor in Actors.Values) if (actor) actor.CaptureState();
            NoticeStorage.Capture();
            FamilyRemains.CaptureCarried(Family, p);
            p.m_customData[SaveKey] = FamilyJson.Write(Family, false);
            _routinePersist = false;
            _nextRoutinePersist = Time.unscaledTime + RoutinePersistSeconds;
            if (!Network.Networked) p.m_customData[SoloWorldFamilies.Key(SaveKey, Family.World)] = p.m_customData[SaveKey];
            Network.QueueSave(p.m_customData[SaveKey]);
        }
        // Fresh backup in the config folder, written off the main thread.
        internal void SaveBackup()
        {
            if (Family == null || !Player.m_localPlayer || !IsSupported) return;
            Persist();
            string data;
            if (!Player.m_localPlayer.m_customData.TryGetValue(SaveKey, out data)) return;
            var dir = Path.Combine(Paths.ConfigPath, "ZalvaTor", "backups");
            var file = Path.Combine(dir, Player.m_localPlayer.GetPlayerID() + "-" + Family.World + ".json");
            // Only the newest snapshot is kept. If a worker is already running, it picks this one
            // up on its next loop, so rapid calls overwrite one pending write instead of starting
            // more threads.
            lock (_backupLock) { _pendingBackup = new System.ValueTuple<string, string>(file, data); if (_backupWriting) return; _backupWriting = true; }
            System.Threading.ThreadPool.QueueUserWorkItem(_ => WriteBackups(dir));
        }
        /// <summary>
        /// Drains pending snapshots until none remain, then clears _backupWriting under the same
        /// lock, so a later SaveBackup starts a new worker. Each write goes to a .tmp file first.
        /// An existing backup is then replaced and kept as .previous, and a first backup is moved
        /// into place. Failures are logged and the loop continues.
        /// </summary>
        private void WriteBackups(string dir)
        {
            while (true)
            {
                System.ValueTuple<string, string> job;
                lock (_backupLock)
                {
                    if (!_pendingBackup.HasValue) { _backupWriting = false; break; }
                    job = _pendingBackup.Value; _pendingBackup = null;
                }
                try { Directory.CreateDirectory(dir); var tmp = job.Item1 + ".tmp"; File.WriteAllText(tmp, job.Item2);
                    if (File.Exists(job.Item1)) File.Replace(tmp, job.Item1, job.Item1 + ".previous"); else File.Move(tmp, job.Item1); }
                catch (System.Exception e) { Logger.LogWarning("Family backup failed: " + e.Message); }
            }
        }
        private readonly object _backupLock = new object();
        private bool _backupWriting;
        private System.ValueTuple<string, string>? _pendingBackup;
        internal BepInEx.Logging.ManualLogSource Log { get { return Logger; } }
        /// <summary>
        /// Runs every frame. It tracks mouse release, drops all state when there is no local
        /// player, and re-attaches when the player object changes. Escape closes the panel only
        /// when FamilyPanel.Back has no earlier screen to return to.
        /// </summary>
        private void Update()
        {
            FrameProbe.Frame();
            if (!Input.GetMouseButton(0) && !Input.GetMouseButton(1) && !Input.GetMouseButton(2)) _releaseMouse = false;
            Player p = Player.m_localPlayer;
            if (!p) { if (_attached) ClearActors(); _attached = null; Family = null; Panel = false; return; }
            if (p != _attached) Attach(p);
            if (Panel && (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")))
                if (!GetComponent<FamilyPanel>().Back()) Panel = false;
            if (!CanPlay) return;
            if (Family == null || Game.IsPaused()) return;
            if (!Network.Networked)
            {
                // Solo only: while BoardTransferRecovery.Recover returns false, the rest of the
                // update is skipped and actors are refreshed at most once per second. Recovery
                // errors are logged at most every 30 seconds.
                try { if (!BoardTransferRecovery.Recover()) { if (Time.time >= _nextRecoveryRefresh) { _nextRecoveryRefresh = Time.time + 1f; RefreshActors(); } return; } }
                catch (System.Exception e)
                { if (Time.time >= _nextRecoveryNotice) { _nextRecoveryNotice = Time.time + 30f; Logger.LogWarning(e.Message); } return; }
            }
            FrameProbe.Time("Cottage.ReconcileProjects", () => Cottage.ReconcileProjects(Family));
            // Hands belongings to the newly active person, retrying the timer every 5 unscaled
            // seconds. It reports whether everything moved and saves plus backs up afterwards.
            if (Family.PendingBelongings == Family.ActiveId && Time.unscaledTime >= _handOverAt)
            { _handOverAt = Time.unscaledTime + 5f; bool blocked = InheritBelongings(p);
                Family.CompleteBelongings(!blocked); Persist(p); SaveBackup(); }
            // _tick accumulates scaled frame time. The family tick receives the real elapsed
            // amount, such as 1.02, rather than exactly 1.
            _tick += Time.deltaTime; _saveTick += Time.deltaTime;
            if (_tick >= 1f)
            {
                Person born = null; float elapsed = _tick;
                FrameProbe.Time("Family.Tick", () => born = Family.Tick(elapsed, WorldDays, DaysPerYear.Value));
                _tick = 0f;
                if (born != null) { FamilyAudio.Ceremony(); Say(born.Name + " was born! Your family has grown."); }
                // The population and recovery config values are copied into the family after its
                // tick, so a changed setting takes effect from the next tick.
                Family.PopulationLimit = PopulationLimit.Value; Family.ChildRecoveryDays = ChildRecoveryDays.Value;
                FrameProbe.Time("AgeTheFamily", AgeTheFamily);
                FrameProbe.Time("ResidentDepartures", ResidentDepartures.Tick);
                FrameProbe.Time("Settlement", Settlement.Tick);
                FrameProbe.Time("RefreshActors", RefreshActors);
                FrameProbe.Time("BackgroundTimber", () => BackgroundTimber.Tick(this, 1f));
                FrameProbe.Time("RemoteCottages", RemoteCottages.Tick);
                FrameProbe.Time("RemoteJobs", RemoteJobs.Tick);
                FrameProbe.Time("ExpeditionRuntime", () => ExpeditionRuntime.Tick(1d));
                FrameProbe.Time("NoticeWork", NoticeWork.Tick);
                RequestPersist();
            }
            // Writes a file backup every 30 seconds of scaled frame time.
            if (_saveTick >= 30f) { _saveTick = 0f; SaveBackup(); }
        }
        private float _nextRecoveryRefresh, _nextRecoveryNotice;
        /// <summary>
        /// Residents at or past MaxAge die through their actor when one is spawned, otherwise
        /// directly in the record. Age warnings are then announced for the living. When EndOfLife
        /// holds, the local player is killed with 1e10 self damage. _endOfLife tells the death
        /// patch the death came from age, and it is reset if the player survived the hit.
        /// </summary>
        internal void AgeTheFamily()
        {
            if (Family == null) return;
            foreach (var p in Family.Residents.Where(p => p.Age >= MaxAge.Value).ToArray())
            {
                FamilyActor a; if (Actors.TryGetValue(p.Id, out a) && a) a.Die(true);
                else Family.RecordDeath(p, true, true);
                Actors.Remove(p.Id); Say(p.Name + " died peacefully of old age, aged " + (int)p.Age + ".");
            }
            foreach (var p in Family.People.Where(p => p.Alive).ToArray()) { var warning = Family.AgeWarningFor(p, MaxAge.Value); if (warning != null) Say(warning); }
            if (!Family.EndOfLife(MaxAge.Value)) return;
            var me = Player.m_localPlayer;
            if (!me || me.IsDead()) return;
            Say(Family.Active.Name + " has come to the end of a long life.");
            var hit = new HitData { m_hitType = HitData.HitType.Self }; hit.m_damage.m_damage = 1e10f;
            _endOfLife = true; me.Damage(hit);
            if (!me.IsDead()) _endOfLife = false;
        }
        private bool _endOfLife;
        /// <summary>
        /// Refused while a load error exists, so a family that failed to load is not overwritten.
        /// In networked play the new family, homed at the player's position, is passed to the
        /// network and Family stays null here.
        /// </summary>
        internal void StartFamily()
        {
            if (!CanPlay || Family != null || _loadError != "") return; var me = Player.m_localPlayer;
            if (Network.Networked)
            {
                var created = FamilyState.Create(ZNet.instance.GetWorldUID(), me.GetPlayerName(), me.GetPlayerModel());
                var at = me.transform.position; created.HasHome = true; created.HomeX = at.x; created.HomeY = at.y; created.HomeZ = at.z;
                Network.Found(created);
                return;
            }
            Family = FamilyState.Create(ZNet.instance.GetWorldUID(), me.GetPlayerName(), me.GetPlayerModel());
            SetHome(); Persist(); Say("Your dynasty begins. Designate a longhouse with a spare bed, then offer hospitality at your altar.");
        }
        /// <summary>
        /// Throws while a longhouse is designated, because the gathering place then moves with the
        /// longhouse.
        /// </summary>
        internal void SetHome()
        {
            if (Family == null) return;
            if (Family.Longhouse != null) throw new System.InvalidOperationException("Edit the longhouse in Homes & relationships to move the gathering place.");
            var at = Player.m_localPlayer.transform.position; Family.HasHome = true;
            Family.HomeX = at.x; Family.HomeY = at.y; Family.HomeZ = at.z; Persist(); Say("Family gathering place set here. Choose a clear, sheltered ground-floor space.");
        }
        /// <summary>
        /// World seconds divided by day length. At 5400 seconds with an 1800-second day, this gives
        /// 3.0. It is 0 when the game objects are missing or the day length is not positive.
        /// </summary>
        internal double WorldDays
        { get { return !ZNet.instance || !EnvMan.instance || EnvMan.instance.m_dayLengthSec <= 0 ? 0 :
                ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec; } }
        internal Vector3 Home { get { return Family != null ? new Vector3(Family.HomeX, Family.HomeY, Family.HomeZ) : Vector3.zero; } }
        internal bool NearHome { get { return Family != null && Vector3.Distance(Player.m_localPlayer.transform.position, Home) < 15f; } }
        /// <summary>
        /// True only for a person who has arrived and whose spawned actor is within 5 units of the
        /// player.
        /// </summary>
        internal bool Near(Person p) { FamilyActor a; return !p.ArrivalPending && Actors.TryGetValue(p.Id, out a) && Vector3.Distance(a.transform.position,
            Player.m_localPlayer.transform.position) < 5f; }
        /// <summary>
        /// Resolves the stored Id on each read, returning null once that person is no longer a
        /// resident.
        /// </summary>
        internal Person Selected { get { var f = Family; return f == null ? null :
                f.Residents.FirstOrDefault(p => p.Id == _selected); } }
        /// <summary>
        /// Despawns the actors of people who are no longer residents. For each arrived resident, it
        /// measures the distance from the spawned actor, or from the saved position. Beyond 90
        /// units, anyone not following is captured and despawned. Within range, or when following,
        /// a missing actor is spawned. An unspawned follower who passes CatchUp is first placed at
        /// an arrival point near the player, or skipped with the reason saved as the intention.
        /// </summary>
        internal void RefreshActors()
        {
            if (Family == null) return; var ids = new HashSet<string>(Family.Residents.Select(p => p.Id));
            foreach (var id in Actors.Keys.Where(k => !ids.Contains(k)).ToArray()) { if (Actors[id]) Actors[id].Despawn(); Actors.Remove(id); }
            foreach (var p in Family.Residents)
            {
                if (p.ArrivalPending) continue;
                FamilyActor a; Actors.TryGetValue(p.Id, out a);
                if (!a && Network.Networked) a = FamilyReplica.FindLocal(p.Id);
                float dist = Vector3.Distance(new Vector3(p.X, p.Y, p.Z), Player.m_localPlayer.transform.position);
                if (a) dist = Vector3.Distance(a.transform.position, Player.m_localPlayer.transform.position);
                if (dist > 90 && p.Order != "Follow") { if (a) { RemoteCottages.BeforeUnload(a); a.CaptureState(); a.Despawn(); } Actors.Remove(p.Id); }
                else
                {
                    if (!a && FollowerTravel.CatchUp(p, dist, 70d))
                    {
                        Vector3 at; string reason;
                        if (!FollowerArrival.TryFind(Player.m_localPlayer, out at, out reason)) { p.Intention = reason; continue; }
                        p.X = at.x; p.Y = at.y; p.Z = at.z;
                    }
                    if (!a) { a = FamilyActor.Create(p, this); Actors[p.Id] = a; }
                }
            }
            // Selects the first resident, or nothing, when the selection no longer resolves.
            if (Selected == null) _selected = Family.Residents.FirstOrDefault()?.Id ?? "";
        }
        /// <summary>
        /// Resets any summon flight, then captures and despawns every live actor before emptying
        /// the map.
        /// </summary>
        private void ClearActors() { var flight = GetComponent<SummonArrival>(); if (flight) flight.ResetFlight();
            foreach (var a in Actors.Values) if (a) { a.CaptureState(); a.Despawn(); } Actors.Clear(); }

        /// <summary>
        /// Returns the first refusal reason, or an empty string when the person will follow. The
        /// affection minimum is read from config on each call and clamped to 0–100, so 150 acts as
        /// 100. Non-family members who are not already paid need a treasury that is a household
        /// chest holding at least one day's wage in Coins. Paid following is refused in
        /// multiplayer.
        /// </summary>
        internal string FollowerRefusal(Person person)
        {
            int minimum = Config.Bind("Economy", "MinimumFollowerAffection", 20,
                "Affection needed before an NPC considers following. Family also chooses freely.").Value;
            string refusal = FollowerConsent.Refusal(Family, person, System.Math.Max(0, System.Math.Min(100, minimum)));
            if (refusal != "") return refusal;
            if (person.Age < 3f) return "Babies stay at home.";
            FamilyActor actor;
            if (!Actors.TryGetValue(person.Id, out actor) || !actor || !actor.LocalAuthority)
                return "Speak with me in person first.";
            if (actor.Recovering) return "I am recovering from an injury. Let me recover before travelling.";
            if (!actor.Brain.CanSocialize) return "I need to get out of danger or finish hunting first.";
            if (FamilyState.WantsAMeal(person, WorldDays, DaysBetweenMeals.Value))
                return "I am hungry. I need an allowed meal in my pack or household pantry before travelling.";
            if (!HireRules.FamilyMember(Family, person) && !HireRules.Paid(Family, person, WorldDays))
            {
                if (Network.Networked) return "Paid following is not supported in multiplayer yet.";
                var treasury = WageTreasury.Chest;
                if (!treasury || !FamilyHome.IsHouseholdChest(treasury, true)) return "I need " + WageTreasury.Daily + " Coins per day. Designate an accessible treasury at the altar first.";
                int available = VillageRequestRuntime.Count(treasury.GetInventory(), "Coins");
                if (available < WageTreasury.Daily) return "I need " + WageTreasury.Daily + " Coins per day; the treasury has "
                    + available + ". Add Coins before asking me to follow.";
            }
            return "";
        }
        /// <summary>
        /// Turns a refusal into an InvalidOperationException, which Act reports to the player as a
        /// message.
        /// </summary>
        internal void RequireFollowerConsent(Person person)
        {
            string refusal = FollowerRefusal(person);
            if (refusal != "") throw new System.InvalidOperationException(person.Name + ": " + refusal);
        }
        /// <summary>
        /// Soft refusals return false with a message, and hard ones throw for Act to report. A
        /// Follow order first runs the expedition start checks, consent and hiring. Every
        /// successful order cancels the actor's running expedition, clears the expedition ore and
        /// saves.
        /// </summary>
        internal bool SetOrder(string order, string danger = null)
        {
            var p = Selected; if (p == null) { Say("Speak with a nearby NPC first."); return false; }
            if (!Near(p)) throw new System.InvalidOperationException("Speak with " + p.Name + " in person first.");
            if (p.IndependentVillage != "" || DepartureRules.Leaving(p))
                throw new System.InvalidOperationException(p.Name + ": " + DepartureRules.Warning(p));
            if (p.BuildingHome) { Say(p.Name + " is building an approved home; commands resume when it is finished."); return false; }
            if (p.ArrivalPending) { Say("Wait for their arrival before giving orders."); return false; }
            if (p.Age < 3f) { Say("Babies stay at home."); return false; }
            if (ExpeditionRules.Returning(p.Expedition) && order != "Home")
                throw new System.InvalidOperationException(p.Name + " refused the expedition and is returning home.");
            if (order == "Follow") { ExpeditionRuntime.RequireStart(p, danger); RequireFollowerConsent(p);
                WageTreasury.EnsureHire(p, danger); ExpeditionRuntime.BeginDirect(p, danger); }
            FamilyActor a; if (Actors.TryGetValue(p.Id, out a) && a) a.CancelExpedition();
            p.ExpeditionOre = "";
            p.Order = order; Persist(); Say(p.Name + ": " + order + "."); return true;
        }
        /// <summary>
        /// Applies the command to followers with a live, uninjured actor and returns how many
        /// accepted it. Attack skips those who cannot fight and counts a missing target separately.
        /// Defend and Follow set Defend mode, clear the target and stop movement. The message
        /// reports the count, no target, or no available followers.
        /// </summary>
        internal int CommandFollowers(string command)
        {
            if (command != "Defend" && command != "Attack" && command != "Follow")
                throw new System.InvalidOperationException("Unknown follower command.");
            var residents = Family?.Residents.Where(p => p.Order == "Follow" && !p.BuildingHome && !p.ArrivalPending).ToArray() ?? System.Array.Empty<Person>();
            int count = 0, blockedByTarget = 0;
            foreach (var person in residents)
            {
                FamilyActor actor;
                if (!Actors.TryGetValue(person.Id, out actor) || !actor || actor.Body.IsDead() || actor.Recovering) continue;
                if (command == "Follow") actor.CancelExpedition();
                if (command == "Attack")
                {
                    if (!actor.CanFight) continue;
                    try { actor.Brain.AttackNearest(); } catch (System.InvalidOperationException) { blockedByTarget++; continue; }
                }
                else { person.CombatMode = "Defend"; actor.Brain.ClearTarget(); actor.ResetTravel();
                    actor.Body.SetMoveDir(Vector3.zero);
                    actor.Activity = command == "Defend" ? "Protecting you" : "Regrouping with you"; }
                count++;
            }
            Persist(); Say(count > 0 ? "Followers: " + command + " (" + count + ")."
                : blockedByTarget > 0 ? "Followers: no hostile enemy close enough to attack."
                : "No available followers for this command."); return count;
        }
        /// <summary>
        /// Needs a selected person aged 13 or over, standing nearby, with a spawned actor. A
        /// retreating companion given any command other than Passive is re-checked, re-hired and
        /// switched back to Follow.
        /// </summary>
        internal void CommandCombat(string command)
        {
            var p = Selected;
            if (p == null || p.ArrivalPending || p.Age < 13f) throw new System.InvalidOperationException("Select a grown companion first.");
            if (!Near(p)) throw new System.InvalidOperationException("Speak with the NPC in person first.");
            Family.RequireCanCommand(p);
            FamilyActor a; if (!Actors.TryGetValue(p.Id, out a) || !a) throw new System.InvalidOperationException("Your companion is not nearby.");
            if (ExpeditionRules.Returning(p.Expedition) && command != "Passive")
                throw new System.InvalidOperationException("They refused this expedition and are returning home.");
            if (p.Order == "Retreat" && command != "Passive") { ExpeditionRuntime.RequireStart(p, null);
                RequireFollowerConsent(p); WageTreasury.EnsureHire(p, null);
                ExpeditionRuntime.BeginDirect(p, null); p.Order = "Follow"; }
            if (command == "Attack") a.Brain.AttackNearest(); else { p.CombatMode = command; a.Brain.ClearTarget(); }
            Persist(); Say(p.Name + ": " + command + ".");
        }
        /// <summary>
        /// Always stores the notice and logs it. The on-screen message is shown only while the
        /// panel is closed.
        /// </summary>
        internal void Say(string text)
        {
            _notice = text;
            if (Player.m_localPlayer && !_panel) ((Character)Player.m_localPlayer).Message(MessageHud.MessageType.TopLeft, text);
            Logger.LogInfo(text);
        }
        /// <summary>
        /// On success, saves and refreshes actors. A thrown InvalidOperationException becomes the
        /// player message and skips the save. Any other exception is logged with a generic message.
        /// </summary>
        internal void Act(System.Action action)
        {
            try { action(); Persist(); RefreshActors(); } catch (System.InvalidOperationException e) { Say(e.Message); }
            catch (System.Exception e) { Logger.LogError(e); Say("That action could not complete. See the mod log."); }
        }
        /// <summary>
        /// Inventory counts and removals go by the item's shared display name, looked up from its
        /// prefab.
        /// </summary>
        private string ItemName(string prefab) { return ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name; }
        internal bool Has(string prefab, int count) { return Player.m_localPlayer.GetInventory().CountItems(ItemName(prefab)) >= count; }
        internal void Spend(string prefab, int count) { Player.m_localPlayer.GetInventory().RemoveItem(ItemName(prefab), count); }
        /// <summary>
        /// Model -1 picks 0 or 1 at random. The seed mixes the family size and real time: 5 people
        /// at 10 seconds gives 5*17 + 130 = 215. A guest gets a generated name, otherwise a settler
        /// is welcomed. The recipe items are spent only after the arrival has been queued.
        /// </summary>
        internal void Offer(int model = -1, bool guest = true)
        {
            if (Family != null) Family.PopulationLimit = PopulationLimit.Value;
            string readiness = Offering.Readiness(guest); if (readiness != "") throw new System.InvalidOperationException(readiness);
            if (model < -1 || model > 1) throw new System.InvalidOperationException("Choose Man, Woman or Random.");
            var spot = SummonAltar.RequireArrivalPoint();
            if (model == -1) model = UnityEngine.Random.Range(0, 2);
            int seed = Family.People.Count * 17 + (int)(Time.realtimeSinceStartup * 13f);
            var callable = guest
                ? Family.Invite(FamilyNames.Name(model, Family.People.Select(p => p.Name), seed), seed, model, WorldDays)
                : Family.WelcomeSettler(model, WorldDays);
            SummonArrival.Queue(callable, spot);
            foreach (var item in Offering.Recipe) Spend(item.Item1, item.Item2);
            _selected = callable.Id; Say(callable.Name + " has answered your offering. Watch for the Valkyrie.");
        }
        /// <summary>
        /// Only current residents can be selected.
        /// </summary>
        internal void Select(Person person) { if (Family == null || !Family.Residents.Contains(person))
            throw new System.InvalidOperationException("That villager belongs to another player's village."); _selected = person.Id; }
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class SpawnPatch { private static void Postfix(Player __instance) { Instance.Attach(__instance); } }
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class DeathPatch { private static void Postfix(Player __instance) {
            if (__instance != Player.m_localPlayer || !__instance.IsDead() || !Instance.IsSupported || Instance.Family == null) return;
            var family = Instance.Family;
            foreach (var carried in family.People.Where(p => p.Remains == "Carried").ToArray())
                family.PlaceRemains(carried, __instance.transform.position.x,
                    __instance.transform.position.y, __instance.transform.position.z);
            var pos = __instance.transform.position; family.Active.X = pos.x; family.Active.Y = pos.y; family.Active.Z = pos.z;
            bool old = Instance._endOfLife; Instance._endOfLife = false;
            if (family.BeginSuccession(old, false)) {
                ExpeditionMemoryRuntime.WitnessDeath(family.Active, __instance);
                var ragdoll = __instance.GetRagdoll(); if (ragdoll) FamilyCorpse.DestroyNetworked(ragdoll.gameObject);
                FamilyActor heir;
                if (Instance.Actors.TryGetValue(family.PendingHeir, out heir)) { if (heir) { heir.CaptureState(); heir.Despawn(); } Instance.Actors.Remove(family.PendingHeir); }
                Instance.Persist(__instance); Instance.SaveBackup();
            }
            Instance.Persist(__instance);
        } }
        [HarmonyPatch(typeof(Player), "Save")]
        private static class SavePatch { private static void Prefix(Player __instance) { if (__instance == Player.m_localPlayer) { Instance.Persist(__instance); IslandSettlements.Flush(); Instance.Network.Flush(); } } }
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class InputPatch { private static bool Prefix(ref bool __result) { if (!Instance.InputBlocked) return true; __result = false; return false; } }
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class CameraWheelPatch
        {
            private static float ReadWheel()
            { return Instance.InputBlocked ? 0f : ZInput.GetMouseScrollWheel(); }
            /// <summary>
            /// Rewrites every GetMouseScrollWheel call in UpdateCamera to ReadWheel, which returns
            /// 0 while input is blocked.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
                System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
            {
                var original = HarmonyLib.AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel");
                var modded = HarmonyLib.AccessTools.Method(typeof(CameraWheelPatch), "ReadWheel");
                foreach (var instruction in instructions)
                {
                    if (instruction.Calls(original)) instruction.operand = modded;
                    yield return instruction;
                }
            }
        }
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class CursorPatch { private static bool Prefix()
        { if (!Instance.InputBlocked) return true;
            ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); return false; } }
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class ControllerInputPatch { private static bool Prefix(ref bool __result) { if (!Instance.InputBlocked) return true; __result = false; return false; } }
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class CarryEquipPatch
        {
            /// <summary>
            /// Equipping while carrying remains first tries to place them through Act. If they are
            /// still carried afterwards, the equip is cancelled and reports false.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (__instance != Player.m_localPlayer || item == null || !FamilyRemains.IsCarrying) return true;
                Instance.Act(FamilyRemains.Place);
                if (!FamilyRemains.IsCarrying) return true;
                __result = false; return false;
            }
        }
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class AttackInputPatch
        {
            /// <summary>
            /// Cancels the local player's attacks while input is blocked or while remains are being
            /// carried.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                if (__instance != Player.m_localPlayer || (!Instance.InputBlocked && !FamilyRemains.IsCarrying))
                    return true;
                __result = false; return false;
            }
        }
    }
}
