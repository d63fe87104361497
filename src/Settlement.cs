/*
 * Tracks which beds and chests in the loaded scene belong to each household site, and uses them to
 * check, designate and furnish family homes. A throttled Scan refreshes cached bed and chest
 * arrays from SceneIndex. Fixtures are matched to sites by a GUID string stored on each piece's
 * ZDO, which Fixture creates the first time a piece is selected. Status and FixtureIssue report
 * the first blocking problem for a site; designation, child planning, vacant-home claims and
 * spouse moves all stop unless Status returns an empty string. Tick runs births on every call,
 * then every five seconds runs household growth, marriage housing, bed assignment and socialising.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

internal static class Settlement {
    /// <summary>
    /// Distance in metres from a site's marker within which its beds and chests must stand;
    /// FixtureIssue's "12 metre" message matches this value.
    /// </summary>
    internal const float FixtureRadius = 12f;
    /// <summary>
    /// ZDO string key under which each bed or chest stores its fixture GUID, so the link survives
    /// reloads and is seen by every client.
    /// </summary>
    private const string FixtureTag = "dimensional.valheim.dynasties.home-fixture";
    private static DynastyPlugin Plugin => DynastyPlugin.Instance;
    /// <summary>
    /// Cached results of the last Scan; entries can be destroyed objects, so every consumer tests
    /// them with Unity's bool conversion before use.
    /// </summary>
    private static Bed[] _beds = Array.Empty<Bed>();
    private static Container[] _chests = Array.Empty<Container>();
    /// <summary>
    /// Game-time thresholds: _nextScan throttles Scan and _nextLife throttles the slower half of
    /// Tick, both to five-second intervals.
    /// </summary>
    private static float _nextScan, _nextLife;

    /// <summary>
    /// Drops the cached scene index entries and zeroes both timers, so the next Scan and the next
    /// Tick do their full work at once.
    /// </summary>
    internal static void Forget() { SceneIndex.Forget<Bed>(); SceneIndex.Forget<Container>(); _nextScan = _nextLife = 0f; _beds = Array.Empty<Bed>(); _chests = Array.Empty<Container>(); }

    /// <summary>
    /// Refreshes the caches at most every five seconds unless forced. It then upgrades fixtures
    /// whose key contains ":" by finding a piece within 0.1 m of the recorded position and
    /// replacing the key with that piece's GUID. The upgrade happens only on the client that owns
    /// the piece's ZNetView, because only the owner may write a new key to the ZDO.
    /// </summary>
    private static void Scan(bool force = false) {
        if (!force && Time.time < _nextScan) return;
        _nextScan = Time.time + 5f;
        _beds = SceneIndex.Get<Bed>();
        _chests = SceneIndex.Get<Container>();
        if (Plugin.Family == null) return;
        foreach (var h in Plugin.Family.Homes) {
            foreach (var f in h.Beds.Where(f => f.Key.Contains(":"))) {
                var b = _beds.FirstOrDefault(b => b && Vector3.Distance(b.transform.position, new Vector3(f.X, f.Y, f.Z)) < 0.1f);
                var z = b?.GetComponent<ZNetView>(); if (b && z != null && z.IsValid() && z.IsOwner()) f.Key = Fixture(b).Key;
            }
            foreach (var f in h.Storage.Where(f => f.Key.Contains(":"))) {
                var c = _chests.FirstOrDefault(c => c && Vector3.Distance(c.transform.position, new Vector3(f.X, f.Y, f.Z)) < 0.1f);
                var z = c?.GetComponent<ZNetView>(); if (c && z != null && z.IsValid() && z.IsOwner()) f.Key = Fixture(c).Key;
            }
        }
    }
    /// <summary>
    /// Returns the stored fixture GUID, or "" when the component is gone, has no network view, or
    /// its view is not valid.
    /// </summary>
    internal static string Key(Component component) {
        var z = component ? component.GetComponent<ZNetView>() : null;
        if (z == null || !z.IsValid()) return "";
        return z.GetZDO().GetString(FixtureTag, "");
    }
    internal static Vector3 Position(HouseholdSite site) => new(site.X, site.Y, site.Z);
    /// <summary>
    /// Turns a selected bed or chest into a HomeFixture. An existing key is reused. Otherwise a
    /// 32-character hex GUID ("N" format) is written to the ZDO, which only the owner may do, so
    /// non-owners get an exception instead. The recorded position is where the piece stands now.
    /// </summary>
    internal static HomeFixture Fixture(Component component) {
        if (!VillagePieceAccess.Allows(component))
            throw new InvalidOperationException("That fixture belongs to another player's village.");
        var z = component.GetComponent<ZNetView>();
        if (z == null || !z.IsValid()) throw new InvalidOperationException("The selected fixture is unavailable.");
        var key = Key(component);
        if (key == "") {
            if (!z.IsOwner()) throw new InvalidOperationException("The selected fixture is not available for assignment yet.");
            key = Guid.NewGuid().ToString("N"); z.GetZDO().Set(FixtureTag, key);
        }
        return new HomeFixture { Key = key, X = component.transform.position.x, Y = component.transform.position.y, Z = component.transform.position.z };
    }

    /// <summary>
    /// Resolves where a person belongs, in priority order: the stored origin point if they have no
    /// household home and no island; then their island settlement's centre; then their household's
    /// marker; finally Plugin.Home.
    /// </summary>
    internal static Vector3 HomeFor(Person person) {
        var host = DynastyPlugin.Instance;
        if (host.Family?.HomeOf(person) == null && person.HasHomeOrigin && person.IslandId == "")
            return new Vector3(person.HomeOriginX, person.HomeOriginY, person.HomeOriginZ);
        var island = IslandSettlements.For(person);
        if (island != null) return IslandSettlements.Center(island);
        var home = Plugin.Family?.HomeOf(person);
        return home == null ? Plugin.Home : Position(home);
    }

    /// <summary>
    /// Samples cover half a metre above the point so a marker lying on the floor is still tested
    /// inside the room; only the "inside a room" result is used.
    /// </summary>
    private static bool Roof(Vector3 point) {
        Cover.GetCoverForPoint(point + Vector3.up * .5f, out _, out var room); return room;
    }
    /// <summary>
    /// A bed qualifies only when it is a player-placed piece that village access allows, its view
    /// is valid, it stands under a roof and private-area access passes. It must also be unclaimed,
    /// or claimed by the local player when allowPlayer is true.
    /// </summary>
    private static bool AvailableBed(Bed bed, bool allowPlayer = false) {
        var piece = bed ? bed.GetComponent<Piece>() : null;
        var z = bed ? bed.GetComponent<ZNetView>() : null;
        return piece && VillagePieceAccess.Allows(piece) && piece.IsPlacedByPlayer() && z != null && z.IsValid() &&
            (z.GetZDO().GetLong(ZDOVars.s_owner) == 0 || allowPlayer && Player.m_localPlayer != null && z.GetZDO().GetLong(ZDOVars.s_owner) == Player.m_localPlayer.GetPlayerID()) &&
            FamilyHome.UnderRoof(bed) && PrivateArea.CheckAccess(bed.transform.position, 0, false, false);
    }
    /// <summary>
    /// Forces a rescan so freshly built beds appear at once, and lets the local player's own bed
    /// through; results come nearest first.
    /// </summary>
    internal static Bed[] NearbyBeds(Vector3 at) { Scan(true); return _beds.Where(b => b && Vector3.Distance(b.transform.position, at) <= FixtureRadius && AvailableBed(b, true)).OrderBy(b => Vector3.Distance(b.transform.position, at)).ToArray(); }
    /// <summary>
    /// Chests are listed from the throttled cache, so a chest built in the last five seconds may
    /// not yet appear.
    /// </summary>
    internal static Container[] NearbyChests(Vector3 at) { Scan(); return _chests.Where(c => c && Vector3.Distance(c.transform.position, at) <= FixtureRadius && FamilyHome.IsHouseholdChest(c) && FamilyHome.UnderRoof(c)).OrderBy(c => Vector3.Distance(c.transform.position, at)).ToArray(); }
    internal static Bed ResolveBed(HomeFixture fixture) {
        Scan();
        // An empty key means no bed was chosen, so no lookup is attempted.
        return fixture.Key == "" ? null : _beds.FirstOrDefault(b => b && Key(b) == fixture.Key);
    }
    internal static Container Chest(HouseholdSite site) => Chests(site).FirstOrDefault();
    /// <summary>
    /// Collects the site's storage keys into a set and returns every loaded chest whose ZDO key is
    /// in it, in cache order; Chest above takes the first.
    /// </summary>
    internal static Container[] Chests(HouseholdSite site) { Scan(); var keys = new HashSet<string>(site.Storage.Select(f => f.Key)); return _chests.Where(c => c && keys.Contains(Key(c))).ToArray(); }
    /// <summary>
    /// Checks run in a fixed order and the first failure is returned as a short phrase; "" means
    /// the fixture is usable. For chests, only chests already registered to this site are
    /// considered.
    /// </summary>
    internal static string FixtureIssue(HouseholdSite site, HomeFixture fixture, bool isBed) {
        var piece = isBed ? (Component)ResolveBed(fixture) : Chests(site).FirstOrDefault(c => Key(c) == fixture.Key);
        if (fixture.Key == "") return "not selected";
        if (!piece) return "missing or not loaded";
        if (Vector3.Distance(piece.transform.position, Position(site)) > FixtureRadius) return "outside the 12 metre home boundary";
        if (!FamilyHome.UnderRoof(piece)) return "needs a roof";
        if (isBed) {
            var owner = piece.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner);
            // A claimed bed counts as a player's claim unless all of these hold: the site is not
            // the longhouse, the claim is the local player's, and the site either has no occupants
            // or is the active person's own home.
            if (owner != 0 && (site.Longhouse || owner != Player.m_localPlayer.GetPlayerID() ||
                (Plugin.Family.Occupants(site).Any() && Plugin.Family.HomeOf(Plugin.Family.Active)?.Id != site.Id))) return "claimed by a player";
            if (!AvailableBed((Bed)piece, !site.Longhouse)) return "not accessible or not player-built";
        } else {
            if (((Container)piece).IsInUse()) return "currently open; close it to allow household use";
            if (!FamilyHome.IsHouseholdChest((Container)piece)) return "not accessible household storage";
        }
        return "";
    }
    /// <summary>
    /// Returns the first blocking problem for a site, or "". Example: a family home with one bed
    /// fails the two-bed minimum, while the longhouse or a starter home needs only one. A second
    /// player-claimed bed in a family home also fails. Bed problems are numbered from 1 in the
    /// message.
    /// </summary>
    internal static string Status(HouseholdSite site) {
        Scan(); if (!Roof(Position(site))) return "Home marker: needs a roof, or this area is not loaded.";
        if (site.Beds.Count < (site.Longhouse || site.Starter ? 1 : 2)) return site.Longhouse ? "Needs a companion bed." : "Needs at least two beds.";
        if (!site.Longhouse && site.Beds.Count(f => ResolveBed(f) is { } b && b && b.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner) != 0) > 1)
            return "Reserve only one player-claimed bed; the other beds must be available for companions and children.";
        for (var i = 0; i < site.Beds.Count; i++) { var problem = FixtureIssue(site, site.Beds[i], true); if (problem != "") return $"Bed {i + 1}: {problem}."; }
        if (!site.Storage.Any()) return "Choose at least one chest.";
        foreach (var fixture in site.Storage) { var problem = FixtureIssue(site, fixture, false); if (problem != "") return $"Chest: {problem}."; }
        return "";
    }
    /// <summary>
    /// Checks run before any change: a settlement exists, the longhouse is designated before other
    /// homes, the player stands within 5 m of the marker, and distances of 60 m or less are kept
    /// between the longhouse and the other homes. A forced scan then gives Status fresh pieces.
    /// </summary>
    internal static void Designate(HouseholdSite site) {
        if (!Plugin.CanPlay || Plugin.Family == null) throw new InvalidOperationException("Enter your settlement first.");
        if (site.Longhouse) { } else if (Plugin.Family.Longhouse == null) throw new InvalidOperationException("Designate the longhouse first.");
        if (Vector3.Distance(Player.m_localPlayer.transform.position, Position(site)) > 5f) throw new InvalidOperationException("Stand inside the home you are designating.");
        if (!site.Longhouse && Vector3.Distance(Position(site), Plugin.Home) > 60f) throw new InvalidOperationException("Build family homes within 60 metres of the longhouse.");
        if (site.Longhouse && Plugin.Family.Homes.Any(h => !h.Longhouse && Vector3.Distance(Position(h), Position(site)) > 60f)) throw new InvalidOperationException("Keep the longhouse within 60 metres of every family home.");
        Scan(true);
        var problem = Status(site); if (problem != "") throw new InvalidOperationException(problem);
        // The FamilyHome cache is cleared and _nextLife zeroed so the new home is picked up by the
        // next Tick without waiting.
        Plugin.Family.Designate(site); FamilyHome.Forget();
        Plugin.Say($"{site.Name} designated. {(site.Longhouse ? "Companions gather and live here." : "A married couple can claim it automatically.")}");
        _nextLife = 0;
    }
    /// <summary>
    /// Decides whether a chest may serve the household whose marker is at the given position. With
    /// no registered homes, every chest is allowed.
    /// </summary>
    internal static bool ChestAllowed(Container chest, Vector3 home) {
        var f = Plugin.Family;
        // Compatibility: legacy worlds have no registry; only enforce household separation once
        // designation begins creating registrations.
        if (f == null || f.Homes.Count == 0) return true;
        // home2 is the site that lists this chest's key. assigned is the site whose marker lies
        // within 0.2 m of the given position.
        var home2 = f.Homes.FirstOrDefault(h => h.Storage.Any(c => c.Key == Key(chest)));
        var assigned = f.Homes.FirstOrDefault(h => Vector3.Distance(Position(h), home) < .2f);
        // With no matching site, only unregistered chests qualify; otherwise the chest must be
        // registered to that same site.
        return assigned == null ? home2 == null : ReferenceEquals(home2, assigned);
    }
    /// <summary>
    /// Key of the first bed in a family home claimed by the local player, or "" for the longhouse
    /// or when no such bed is found; callers treat a non-empty result as a reserved player bed.
    /// </summary>
    internal static string PlayerBedKey(HouseholdSite site) => site.Longhouse ? "" : site.Beds.FirstOrDefault(f => ResolveBed(f) is { } b && b && b.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner) == Player.m_localPlayer.GetPlayerID())?.Key ?? "";
    /// <summary>
    /// Finds a person's reserved bed in their household, or in the longhouse if they have no
    /// independent village, and mirrors it onto the person. A bed that no longer passes
    /// AvailableBed (it is now claimed, roofless or inaccessible) is dropped. HasBed is cleared in
    /// that case, but BedKey and the stored coordinates keep their old values.
    /// </summary>
    internal static Bed BedFor(Person person) {
        var f = Plugin.Family;
        var home = f.HomeOf(person) ?? (person.IndependentVillage == "" ? f.Longhouse : null);
        if (home == null) return null;
        Scan();
        var bed = f.BedReservations(home, PlayerBedKey(home)).TryGetValue(person.Id, out var fixture) ? ResolveBed(fixture) : null;
        if (bed && !AvailableBed(bed)) bed = null;
        if (bed) person.BedKey = fixture.Key;
        person.HasBed = bed;
        if (bed) { var p = bed.transform.position; person.BedX = p.x; person.BedY = p.y; person.BedZ = p.z; }
        return bed;
    }

    /// <summary>
    /// Checks the family's own rules first, then the site's Status, then food. Example: two
    /// occupants need a combined food stack of at least three in the household chests.
    /// </summary>
    internal static string ChildReadiness(HouseholdSite home) {
        var reason = Plugin.Family.ChildReadiness(home);
        if (reason != "") return reason;
        reason = Status(home);
        if (reason != "") return reason;
        if (Chests(home).Where(c => FamilyHome.IsHouseholdChest(c)).SelectMany(c => c.GetInventory().GetAllItems())
            .Where(i => i.m_shared.m_food > 0).Sum(i => i.m_stack) < Plugin.Family.Occupants(home).Count() + 1)
            return "Stock at least one edible food per resident and expected child in this home's chest.";
        return "";
    }
    internal static void PlanChild(HouseholdSite home) {
        var reason = ChildReadiness(home); if (reason != "") throw new InvalidOperationException(reason);
        var family = Plugin.Family;
        family.ChildRecoveryDays = Plugin.ChildRecoveryDays.Value;
        // When the active player lives in this home, the player path is used instead, with its
        // partner and distance checks.
        if (family.Occupants(home).Any(p => p.Id == family.ActiveId)) { PlanPlayerChild(); return; }
        family.PlanHouseholdChild(home, Plugin.PregnancyDays.Value); Plugin.Say(family.History.Last());
    }
    internal static void Welcome(int model = 0) { Plugin.Offer(model, false); }
    internal static string ArrivalHousingIssue(Person person) => "";

    internal static string PlayerChildReadiness() {
        var family = Plugin.Family;
        return family.PlayerChildReadiness() is var blocker && blocker != "" ? blocker
            : ChildReadiness(family.HomeOf(family.Active));
    }
    /// <summary>
    /// The spouse must be near and the player within 15 m of their home's marker; the recovery
    /// setting is copied onto the family before the child is planned.
    /// </summary>
    internal static void PlanPlayerChild() {
        var family = Plugin.Family;
        var blocker = PlayerChildReadiness(); if (blocker != "") throw new InvalidOperationException(blocker);
        if (!Plugin.Near(family.Partner) || Vector3.Distance(Player.m_localPlayer.transform.position, Position(family.HomeOf(family.Active))) > 15f)
            throw new InvalidOperationException("Spend time with your spouse in your family home first.");
        family.ChildRecoveryDays = Plugin.ChildRecoveryDays.Value;
        family.PlanChild(Plugin.PregnancyDays.Value);
        Plugin.Say("Your family is expecting a child. A bed is reserved in your home.");
    }
    /// <summary>
    /// Lists homes the actor may claim, nearest first. A home is excluded when an approved cottage
    /// plot with the same Id is still unfinished, when it fails Status, when it has a
    /// player-claimed bed, or when any bed is missing or unfit to sleep in. A walking route from
    /// the actor must also exist.
    /// </summary>
    internal static IEnumerable<HouseholdSite> VacantHomes(FamilyActor actor) {
        var family = Plugin.Family;
        return family.Homes.Where(h => family.CanClaimVacantHome(h, actor.Person) &&
            !SceneIndex.Get<CottagePlot>().Any(p => p && p.Id == h.Id && p.Approved && !p.Completed) && Status(h) == "" && PlayerBedKey(h) == "" &&
            h.Beds.All(f => ResolveBed(f) is { } b && FamilyHome.CanSleep(b)) && Cottage.WalkRoute(actor.transform.position, Position(h))).OrderBy(h => Vector3.Distance(actor.transform.position, Position(h)));
    }
    /// <summary>
    /// The home is rechecked against the current list before it is claimed, so a home that changed
    /// since it was offered is refused. Each occupant is then ordered home and any expedition is
    /// cancelled.
    /// </summary>
    internal static void AcceptVacantHome(FamilyActor actor, HouseholdSite home) {
        var family = Plugin.Family;
        if (!VacantHomes(actor).Contains(home) || !family.ClaimVacantHome(home, actor.Person))
            throw new InvalidOperationException("That home is no longer vacant, warm, accessible or large enough for your household.");
        CompanionWishes.Postpone(family, actor.Person);
        foreach (var person in family.Occupants(home)) {
            person.Order = "Home"; person.Intention = $"Settling into {home.Name}";
            if (Plugin.Actors.TryGetValue(person.Id, out var occupant) && occupant) occupant.CancelExpedition();
        }
        FamilyHome.Forget(); Plugin.Persist(null); Plugin.Say(family.History.Last());
    }

    /// <summary>
    /// Births are processed on every call; everything after the timer check runs at most every five
    /// seconds.
    /// </summary>
    internal static void Tick() {
        var family = Plugin.Family;
        foreach (var child in family.TickHouseholds()) { FamilyAudio.Ceremony(); Plugin.Say($"{child.Name} was born! {family.HomeOf(child)?.Name ?? "The longhouse"} has a new family member."); }
        if (Time.time < _nextLife) return;
        _nextLife = Time.time + 5f;
        HouseholdGrowth.Tick();
        // Married residents without a home are handled in order of marriage day, then Id, so
        // earlier couples get first pick of free homes.
        foreach (var person in family.Residents.Where(p => family.Married(p) && family.HomeOf(p) == null)
                                               .OrderBy(p => p.MarriedDay).ThenBy(p => p.Id).ToArray()) {
            // A partner who is still building an approved cottage plot is left alone until the
            // plot is completed.
            if (SceneIndex.Get<CottagePlot>().Any(plot => plot && plot.Approved && !plot.Completed &&
                (plot.PartnerA == person.Id || plot.PartnerB == person.Id))) continue;
            var spouse = family.People.FirstOrDefault(p => p.Alive && p.Id == person.Spouse);
            if (spouse == null) continue;
            var home = family.HomeOf(spouse);
            if (home != null) {
                // Joining the spouse's home needs that home to pass Status, and its player-claimed
                // bed is only acceptable when one of the couple is the active player.
                if (Status(home) == "" && (PlayerBedKey(home) == "" || person.Id == family.ActiveId || spouse.Id == family.ActiveId) &&
                    family.JoinSpouseHome(person, spouse)) Plugin.Say(family.History.Last());
                continue;
            }
            // Choose a vacant home they can both occupy.
            foreach (var candidate in family.Homes.Where(h => !h.Longhouse && !family.Occupants(h).Any())) {
                if (Status(candidate) != "" || (PlayerBedKey(candidate) != "" && person.Id != family.ActiveId && spouse.Id != family.ActiveId)) continue;
                if (!family.ClaimHome(candidate, person, spouse)) continue;
                Plugin.Say(family.History.Last());
                break;
            }
        }
        // Beds are reassigned every cycle, after any home changes made above.
        foreach (var person in family.Residents) BedFor(person);
        SocializeResidents();
    }
    /// <summary>
    /// Pairs at most one couple per call, and does nothing at night. Candidates are Home-ordered,
    /// awake residents aged three or more with no chore, no pending meal and no live pairing with
    /// someone else. Each actor tries courtship-eligible partners first, then higher affection.
    /// </summary>
    internal static void SocializeResidents() {
        var family = Plugin.Family; if (EnvMan.IsNight()) return;
        var awake = Plugin.Actors.Values.Where(a => a && a.Person.Age >= 3 && !a.Person.BuildingHome && !a.Person.ArrivalPending &&
            a.Person.Order == "Home" && !a.Recovering && !a.IsGathering && a.Brain.CanSocialize &&
            !FamilyState.WantsAMeal(a.Person, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value) && a.Chore == "" && (Time.time >= a.SocialUntil || a.SocialPartner)).ToArray();
        foreach (var actor in awake) {
            foreach (var other in awake.Where(b => b != actor).OrderByDescending(b => family.CanCourt(actor.Person, b.Person)).ThenByDescending(b => family.Bond(actor.Person, b.Person)?.Affection ?? 0)) {
                if (actor.SocialPartner && Time.time < actor.SocialUntil && actor.SocialPartner != other) continue;
                if (other.SocialPartner && Time.time < other.SocialUntil && other.SocialPartner != actor) continue;
                var distance = Vector3.Distance(actor.transform.position, other.transform.position);
                // Courtship needs a distance between 4 and 30 m, happiness of at least 60 on both
                // sides, a due meeting and a humanoid path; success pairs both actors for 30
                // seconds so they walk together.
                if (distance > 4f && distance < 30f && family.CanCourt(actor.Person, other.Person) && actor.Person.Happiness >= 60 && other.Person.Happiness >= 60 &&
                    (family.Bond(actor.Person, other.Person)?.NextMeeting ?? 0) <= family.PlayedSeconds && !EnvMan.IsNight() &&
                    new List<Vector3>() is var route && Pathfinding.instance.GetPath(actor.transform.position, other.transform.position, route, Pathfinding.AgentType.Humanoid, true)) {
                    actor.SocialPartner = other; other.SocialPartner = actor;
                    actor.SocialUntil = other.SocialUntil = Time.time + 30f;
                    return;
                }
                // Casual talk needs the pair within 4 m, the actor within the home radius and a
                // clear line at head height through world, static and building layers.
                if (distance > 4f || Vector3.Distance(actor.transform.position, HomeFor(actor.Person)) > Plugin.HomeRadius.Value) continue;
                if ((family.Bond(actor.Person, other.Person)?.NextMeeting ?? 0) > family.PlayedSeconds || Physics.Linecast(
                    actor.transform.position + Vector3.up, other.transform.position + Vector3.up,
                    LayerMask.GetMask("Default", "static_solid", "piece"))) continue;
                var proposed = family.Bond(actor.Person, other.Person)?.Proposed ?? false;
                // An empty note means no interaction took place. Otherwise both actors are held
                // for six seconds, their lines are spoken three seconds apart, and a proposal that
                // just happened is announced.
                var note = family.Socialize(actor.Person, other.Person);
                if (note == "") continue;
                actor.SocialPartner = other; other.SocialPartner = actor; actor.SocialUntil = other.SocialUntil = Time.time + 6f;
                var bond = family.Bond(actor.Person, other.Person);
                var exchange = CompanionDialogue.Exchange(family, actor.Person, other.Person, bond.Meetings);
                actor.SocialLine = exchange[0]; other.SocialLine = exchange[1];
                actor.SocialLineAt = Time.time; other.SocialLineAt = Time.time + 3f;
                if (!proposed && bond.Proposed) Plugin.Say(note);
                return;
            }
        }
    }
}
