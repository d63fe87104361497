/*
 * Keeps a per-world list of villages with their player members, permission flags, dynasty and
 * which member each following villager obeys. Each membership, follower and work command that
 * takes a revision validates the caller, checks chieftain status or a permission bit, compares the
 * expected revision with the village's own, and only then mutates and increments Revision, so a
 * stale caller is refused with a refresh message. Failed checks surface as
 * InvalidOperationException through Require. Validate re-checks a loaded registry for
 * cross-village uniqueness and consistent follower assignments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace ZalvaTor
{
    /// <summary>
    /// Identifies a player by account plus character id; refusing ':' in Account keeps the joined
    /// Key unambiguous.
    /// </summary>
    [Serializable] public sealed class VillagePlayer
    {
        public string Account = "";
        /// <summary>
        /// Derived rather than stored, so JSON skips it; e.g. account "a" with character 42 gives
        /// "a:42", and every membership, chieftain and follower comparison here uses this string.
        /// </summary>
        [JsonIgnore] public string Key => Account + ":" + Character.ToString(CultureInfo.InvariantCulture);
        public long Character;
        public void Validate()
        {
            // Account must be non-blank, at most 160 characters, and free of control characters
            // and ':'; Character zero means the identity is not ready and is refused.
            VillageRegistry.Require(!string.IsNullOrWhiteSpace(Account) && Account.Length <= 160 && !Account.Any(char.IsControl) && !Account.Contains(":"), "Invalid authenticated account.");
            VillageRegistry.Require(Character != 0, "Character identity is not ready.");
        }
    }
    [Serializable] public sealed class VillageMember { public VillagePlayer Player = new VillagePlayer(); public VillagePermission Permissions; }
    /// <summary>
    /// Links a resident's Person id to the Key of the member controlling it; Validate allows at
    /// most one assignment per person.
    /// </summary>
    [Serializable] public sealed class VillageFollower { public string Person = ""; public string Controller = ""; }
    [Serializable] public sealed class VillageRecord
    {
        public string Id = "", Name = "";
        /// <summary>
        /// Concurrency counter that starts at 1 in Found; each accepted change increments it, and
        /// commands carrying an expected revision are refused when it differs.
        /// </summary>
        public long Revision;
        public VillagePlayer Chieftain = new VillagePlayer();
        public List<VillageMember> Members = new List<VillageMember>();
        public List<VillageFollower> Followers = new List<VillageFollower>();
        public FamilyState Family = new FamilyState();
    }

    [Serializable] public sealed class VillageRegistry
    {
        public int Version = 1; public long World; public List<VillageRecord> Villages = new List<VillageRecord>();
        /// <summary>
        /// MaxMembers (64) also bounds the trimmed village name length in Found and Validate.
        /// </summary>
        public const int MaxVillages = 128, MaxMembers = 64;
        public static VillageRegistry Create(long world) => new VillageRegistry { World = world };
        /// <summary>
        /// Shared guard: a false condition becomes InvalidOperationException carrying the
        /// user-facing message.
        /// </summary>
        internal static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
        /// <summary>
        /// Throws rather than returning null, so callers never handle a missing village.
        /// </summary>
        public VillageRecord Get(string id) => Villages.FirstOrDefault(v => v.Id == id) ?? throw new InvalidOperationException("Village not found in this world.");
        /// <summary>
        /// Returns null when the player is in no village; matching is by Key, so the same character
        /// under another account does not match.
        /// </summary>
        public VillageRecord VillageOf(VillagePlayer player) { player.Validate(); return Villages.FirstOrDefault(v => v.Members.Any(m => m.Player.Key == player.Key)); }

        /// <summary>
        /// Creates a village with the caller as chieftain and sole member holding All permissions;
        /// it takes no expected revision and starts Revision at 1.
        /// </summary>
        public VillageRecord Found(VillagePlayer caller, string name, FamilyState family)
        {
            caller.Validate();
            Require(Villages.Count < MaxVillages, "This server has reached its village limit.");
            // Refuses a character id already held by a member under a different account.
            Require(!Villages.SelectMany(v => v.Members).Any(m => m.Player.Character == caller.Character && m.Player.Account != caller.Account), "This character ID belongs to another account. Use a separate character.");
            Require(VillageOf(caller) == null, "Leave your existing village before founding another.");
            // Length is checked after trimming, so 1 to 64 non-blank characters pass; e.g. "  Ash
            // " is stored as "Ash".
            Require(!string.IsNullOrWhiteSpace(name) && name.Trim().Length <= MaxMembers && !name.Any(char.IsControl), "Choose a village name of 1 to 64 characters.");
            family.Validate(); Require(family.World == World, "That dynasty belongs to another world.");
            // No person in the new dynasty may already appear, by Id, in any existing village's
            // family.
            Require(!family.People.Any(p => Villages.Any(v => v.Family.People.Any(other => other.Id == p.Id))), "These residents already belong to another village.");
            // Stores the family as written and re-read through FamilyJson, not the passed object;
            // Id uses the 32-digit GUID form that Validate requires.
            var village = new VillageRecord { Id = Guid.NewGuid().ToString("N"), Name = name.Trim(), Revision = 1, Chieftain = Copy(caller), Family = FamilyJson.Read(FamilyJson.Write(family, false)) };
            village.Members.Add(new VillageMember { Player = Copy(caller), Permissions = VillagePermission.All });
            Villages.Add(village); return village;
        }

        /// <summary>
        /// Permissions are flags and the member must hold every requested bit; e.g. asking for
        /// CommandFollowers|AssignWork fails for a member with only CommandFollowers. Non-members
        /// get false.
        /// </summary>
        public bool Allows(string villageId, VillagePlayer caller, VillagePermission permission) { caller.Validate(); var m = Get(villageId).Members.FirstOrDefault(m => m.Player.Key == caller.Key); return m != null && (m.Permissions & permission) == permission; }
        /// <summary>
        /// Guard for membership commands: only the chieftain passes, and only when the given
        /// revision matches.
        /// </summary>
        private VillageRecord Chief(string villageId, VillagePlayer caller, long revision)
        { caller.Validate(); var v = Get(villageId); Require(v.Chieftain.Key == caller.Key, "Only this village's chieftain can change membership."); Expect(v, revision); return v; }
        private static void Expect(VillageRecord village, long revision) => Require(village.Revision == revision, "Village changed; refresh before giving this command.");
        /// <summary>
        /// Guard for villager commands: the permission is checked before the revision, so a caller
        /// without the role gets the role message even when stale.
        /// </summary>
        private VillageRecord Access(string id, VillagePlayer caller, VillagePermission permission, long revision)
        { Require(Allows(id, caller, permission), "Your village role does not permit that action."); var v = Get(id); Expect(v, revision); return v; }

        /// <summary>
        /// All checks run before the single Add, so a refused invite changes nothing; the invitee
        /// must be in no village and the permission must lie within All.
        /// </summary>
        public void AddMember(string id, VillagePlayer caller, VillagePlayer invited, VillagePermission permission, long revision)
        { var v = Chief(id, caller, revision); invited.Validate(); CheckPermission(permission); Require(v.Members.Count < MaxMembers, "This village has reached its member limit."); Require(!Villages.SelectMany(x => x.Members).Any(m => m.Player.Character == invited.Character && m.Player.Account != invited.Account), "This character ID belongs to another account."); Require(VillageOf(invited) == null, "That player already belongs to a village."); v.Members.Add(new VillageMember { Player = Copy(invited), Permissions = permission }); v.Revision++; }
        /// <summary>
        /// Dropping CommandFollowers also releases every follower this member controlled, keeping
        /// Validate's rule that controllers hold that bit. The chieftain's own entry cannot be
        /// changed here, which preserves the chieftain's All permissions.
        /// </summary>
        public void SetPermissions(string id, VillagePlayer caller, VillagePlayer target, VillagePermission permission, long revision)
        { var v = Chief(id, caller, revision); target.Validate(); CheckPermission(permission); Require(target.Key != v.Chieftain.Key, "Transfer the chieftain role before changing your own permissions."); var m = v.Members.FirstOrDefault(m => m.Player.Key == target.Key) ?? throw new InvalidOperationException("That player is not a village member."); m.Permissions = permission; if ((permission & VillagePermission.CommandFollowers) == 0) ReleaseAll(v, target.Key); v.Revision++; }
        /// <summary>
        /// RemoveAll must remove exactly one entry; the removed member's followers are then
        /// released home.
        /// </summary>
        public void RemoveMember(string id, VillagePlayer caller, VillagePlayer target, long revision)
        { var v = Chief(id, caller, revision); target.Validate(); Require(target.Key != v.Chieftain.Key, "Transfer the chieftain role before leaving."); Require(v.Members.RemoveAll(m => m.Player.Key == target.Key) == 1, "That player is not a village member."); ReleaseAll(v, target.Key); v.Revision++; }
        /// <summary>
        /// The successor receives All so the new chieftain meets Validate's full-permission rule;
        /// the former chieftain stays a member with unchanged permissions.
        /// </summary>
        public void TransferChieftain(string id, VillagePlayer caller, VillagePlayer successor, long revision)
        { var v = Chief(id, caller, revision); successor.Validate(); Require(successor.Key != caller.Key, "That player is already chieftain."); var m = v.Members.FirstOrDefault(m => m.Player.Key == successor.Key); Require(m != null, "The new chieftain must already be a village member."); v.Chieftain = Copy(successor); m.Permissions = VillagePermission.All; v.Revision++; }

        /// <summary>
        /// The resident must be at least 3, arrived and fully recovered. Claiming one's own
        /// follower again adds no second assignment but still resets order, combat mode and
        /// expedition and increments Revision.
        /// </summary>
        public void ClaimFollower(string id, VillagePlayer caller, string personId, long revision)
        { var v = Access(id, caller, VillagePermission.CommandFollowers, revision); var p = Resident(v, personId); Require(p.Age >= 3 && !p.ArrivalPending && p.RecoverySeconds <= 0, "That villager cannot follow right now."); var existing = v.Followers.FirstOrDefault(f => f.Person == personId); Require(existing == null || existing.Controller == caller.Key, "That villager is already following another player."); if (existing == null) v.Followers.Add(new VillageFollower { Person = personId, Controller = caller.Key }); p.ExpeditionOre = ""; p.Order = "Follow"; p.CombatMode = "Defend"; v.Revision++; }
        /// <summary>
        /// The controller or the chieftain may release; the new order must be Home or Stay, and
        /// combat mode returns to Defend.
        /// </summary>
        public void ReleaseFollower(string id, VillagePlayer caller, string personId, string order, long revision)
        { var v = Access(id, caller, VillagePermission.CommandFollowers, revision); Require(order == "Home" || order == "Stay", "Choose Go home or Wait."); var p = Resident(v, personId); var assignment = v.Followers.FirstOrDefault(f => f.Person == personId); Require(assignment != null && (assignment.Controller == caller.Key || v.Chieftain.Key == caller.Key), "That villager is not your follower."); v.Followers.Remove(assignment); p.ExpeditionOre = ""; p.Order = order; p.CombatMode = "Defend"; v.Revision++; }
        /// <summary>
        /// Acts only on the caller's own assignments whose resident still follows, has arrived and
        /// has recovered; Attack also needs age 13 or more. Returns the selected ids and increments
        /// Revision even when none are selected.
        /// </summary>
        public string[] BroadcastFollowers(string id, VillagePlayer caller, string command, long revision)
        { var v = Access(id, caller, VillagePermission.CommandFollowers, revision); Require(command == "Defend" || command == "Attack" || command == "Follow", "Unknown follower command."); var ids = v.Followers.Where(f => f.Controller == caller.Key).Select(f => f.Person).ToHashSet(); var selected = v.Family.Residents.Where(p => ids.Contains(p.Id) && p.Order == "Follow" && !p.ArrivalPending && p.RecoverySeconds <= 0 && (command != "Attack" || p.Age >= 13)).ToArray(); foreach (var p in selected) { p.CombatMode = "Defend"; if (command == "Follow") p.ExpeditionOre = ""; } v.Revision++; return selected.Select(p => p.Id).ToArray(); }
        /// <summary>
        /// Ages 13 and up may take any listed occupation, 8 to 12 only General or Forage, under 8
        /// none; e.g. age 10 with Farmer is refused. Assigning work ends any follow assignment and
        /// sends the resident home.
        /// </summary>
        public void AssignWork(string id, VillagePlayer caller, string personId, string occupation, long revision)
        { var v = Access(id, caller, VillagePermission.AssignWork, revision); var p = Resident(v, personId); Require(new[] { "General", "Farmer", "Woodcutter", "Stonecutter", "Hunt", "Forage" }.Contains(occupation), "Unknown occupation."); Require(p.Age >= 13 || (p.Age >= 8 && (occupation == "General" || occupation == "Forage")), "That occupation is not suitable for this child's age."); var active = v.Followers.FirstOrDefault(f => f.Person == personId); Require(active == null || active.Controller == caller.Key || v.Chieftain.Key == caller.Key, "Release the other player's follower before changing their occupation."); v.Followers.RemoveAll(f => f.Person == personId); p.ExpeditionOre = ""; p.WorkPriority = occupation; p.Works = true; p.Order = "Home"; v.Revision++; }

        /// <summary>
        /// Drops assignments whose resident no longer follows or is pending arrival, or whose
        /// controller lost membership or CommandFollowers; Revision changes only when something was
        /// removed, so a call with nothing to drop leaves callers' revisions valid.
        /// </summary>
        public void ReconcileFollowers(string id) { var village = Get(id); var originalFollowers = village.Followers.Count; village.Followers.RemoveAll(f => !village.Family.Residents.Any(p => p.Id == f.Person && p.Order == "Follow" && !p.ArrivalPending) || !village.Members.Any(m => m.Player.Key == f.Controller && (m.Permissions & VillagePermission.CommandFollowers) != 0)); if (village.Followers.Count != originalFollowers) village.Revision++; }
        /// <summary>
        /// Releases the player's followers in every village, bumping Revision only where something
        /// was released; no revision is checked.
        /// </summary>
        public void PlayerDisconnected(VillagePlayer caller) { caller.Validate(); foreach (var v in Villages) if (v.Followers.Any(f => f.Controller == caller.Key)) { ReleaseAll(v, caller.Key); v.Revision++; } }
        /// <summary>
        /// Looks each person up in People and resets only living ones; assignments are removed
        /// after the loop so the Where enumeration is not modified while it runs.
        /// </summary>
        private static void ReleaseAll(VillageRecord village, string controller) { foreach (var assignment in village.Followers.Where(f => f.Controller == controller)) { var p = village.Family.People.FirstOrDefault(p => p.Id == assignment.Person); if (p != null && p.Alive) { p.ExpeditionOre = ""; p.Order = "Home"; p.CombatMode = "Defend"; } } village.Followers.RemoveAll(f => f.Controller == controller); }
        /// <summary>
        /// Searches only the family's Residents, throwing when the id is not among them.
        /// </summary>
        private static Person Resident(VillageRecord village, string id) => village.Family.Residents.FirstOrDefault(p => p.Id == id) ?? throw new InvalidOperationException("That NPC is not a living resident of this village.");
        private static VillagePlayer Copy(VillagePlayer player) => new VillagePlayer { Account = player.Account, Character = player.Character };
        /// <summary>
        /// Any bit outside VillagePermission.All is refused; e.g. All plus one undefined bit fails.
        /// </summary>
        private static void CheckPermission(VillagePermission permission) => Require((permission & ~VillagePermission.All) == 0, "Unknown village permission.");
        /// <summary>
        /// Checks a loaded registry before use; the id, character, player-key and resident sets
        /// span all villages, so a duplicate anywhere fails.
        /// </summary>
        public void Validate(long expectedWorld)
        {
            Require(Version == 1 && World == expectedWorld, "Unsupported registry or wrong world. Original village data has been preserved.");
            Require(Villages != null && Villages.Count <= MaxVillages && Villages.All(v => v != null), "Invalid village list.");
            var accounts = new HashSet<string>(); var characters = new HashSet<long>(); var residents = new HashSet<string>(); var idSet = new HashSet<string>();
            // Revision must lie between 1 and long.MaxValue - 1, leaving room for one more
            // increment. Each character id and player Key may appear once across all villages; the
            // chieftain must be a member with exactly All; resident ids are unique across
            // villages; each follower must be unique, an eligible following resident, and
            // controlled by a member holding CommandFollowers, the same conditions
            // ReconcileFollowers enforces.
            foreach (var village in Villages) { Require(Guid.TryParseExact(village.Id, "N", out _) && idSet.Add(village.Id), "Invalid or duplicate village identity."); Require(village.Revision > 0 && village.Revision < long.MaxValue, "Invalid village revision."); Require(!string.IsNullOrWhiteSpace(village.Name) && village.Name.Length <= MaxMembers && !village.Name.Any(char.IsControl), "Invalid village name."); Require(village.Chieftain != null, "Village chieftain is missing."); village.Chieftain.Validate(); Require(village.Members != null && village.Members.Count > 0 && village.Members.Count <= MaxMembers, "Invalid village members."); foreach (var member in village.Members) { Require(member != null && member.Player != null, "Missing village player identity."); member.Player.Validate(); CheckPermission(member.Permissions); Require(characters.Add(member.Player.Character), "A character identity belongs to more than one account."); Require(accounts.Add(member.Player.Key), "A player belongs to more than one village."); } Require(village.Members.Any(m => m.Player.Key == village.Chieftain.Key && m.Permissions == VillagePermission.All), "Village chieftain is missing full permissions."); Require(village.Family != null && village.Family.World == World, "Village dynasty belongs to another world."); village.Family.Validate(); foreach (var p in village.Family.People) Require(!string.IsNullOrWhiteSpace(p.Id) && residents.Add(p.Id), "A resident belongs to more than one village."); Require(village.Followers != null && village.Followers.Count <= village.Family.People.Count, "Invalid follower assignments."); var followed = new HashSet<string>(); foreach (var follower in village.Followers) { Require(follower != null && followed.Add(follower.Person), "Duplicate follower assignment."); Require(village.Family.Residents.Any(p => p.Id == follower.Person && p.Order == "Follow" && !p.ArrivalPending), "Follower is not an eligible resident."); Require(village.Members.Any(m => m.Player.Key == follower.Controller && (m.Permissions & VillagePermission.CommandFollowers) != 0), "Follower controller lacks village permission."); } }
        }
    }
}
