/*
 * Runs the local, non-networked lifecycle of residents who leave to found independent villages.
 * Hurt records harm from the local player's attacks and interrupts the harmed resident. Tick runs
 * intent and trust updates on every call. At most every two real seconds it also picks one adult
 * leaver, settles their commitments, surveys up to two nearby sites and performs the departure.
 * TrySurveySite is the shared test for a buildable Meadows home site, also used by SafeSite and by
 * ReserveUnbuiltSite, which moves an unbuilt independent village. The static next and cursor
 * fields carry the throttle time and the search rotation between calls.
 */
using System.Linq;
using UnityEngine;

namespace ZalvaTor;

/// Applies delayed, recoverable independence for a resident whose rights are repeatedly harmed.
internal static class ResidentDepartures
{
    /// <summary>
    /// Earliest Time.realtimeSinceStartup at which a departure attempt may run; each attempt pushes
    /// it two seconds ahead.
    /// </summary>
    private static float next;
    /// <summary>
    /// Search rotation counter: cursor / 384 picks which leaving resident is tried, and cursor
    /// modulo 1536 picks the survey ring, bearing and yaw. Each scan adds 1, and a blocked or
    /// unavailable resident adds 384.
    /// </summary>
    private static int cursor;

    /// <summary>
    /// Only counts positive damage dealt by the local player to an actor this client controls, in a
    /// non-networked game. Resident tasks are dropped, any open conversation with them is closed,
    /// the warning is spoken and the family is saved only when DepartureRules.Harm returns true.
    /// </summary>
    internal static void Hurt(FamilyActor actor, float damage, Character attacker)
    {
        var plugin = DynastyPlugin.Instance;
        if (actor == null || !actor.LocalAuthority || plugin.Network.Networked || damage <= 0 ||
            attacker == null || attacker != Player.m_localPlayer || plugin.Family is not { } family)
            return;
        if (!DepartureRules.Harm(family, actor.Person, family.PlayedSeconds)) return;
        actor.CancelExpedition();
        actor.EndGathering();
        actor.Brain.ClearTarget();
        actor.Brain.ReleaseInteractionHold();
        actor.ResetTravel();
        if (CompanionConversation.SpeakingTo == actor)
            plugin.GetComponent<CompanionConversation>().Close();
        plugin.Say($"{actor.Person.Name}: {DepartureRules.Warning(actor.Person)}");
        plugin.Persist();
    }

    /// <summary>
    /// Village rules, the configured village limit, new notices and trust recovery are updated on
    /// every call; only the departure attempt further down is throttled.
    /// </summary>
    internal static void Tick()
    {
        var plugin = DynastyPlugin.Instance;
        if (plugin.Network.Networked || plugin.Family is not { } family) return;
        IndependentVillageRules.Refresh(family);
        family.IndependentVillageLimit = plugin.IndependentVillageLimit.Value;

        foreach (var person in family.Residents)
            if (IndependenceIntent.Consider(family, person))
            {
                plugin.Say($"{person.Name}: {DepartureRules.Warning(person)}");
                // Requests a save here, unlike the immediate Persist calls in Hurt and after a
                // departure.
                plugin.RequestPersist();
            }
        foreach (var person in family.Residents) DepartureRules.RecoverTrust(family, person);

        // Throttle: from here on, code runs at most once per two seconds of real time.
        if (Time.realtimeSinceStartup < next) return;
        next = Time.realtimeSinceStartup + 2f;
        // Only adults marked as leaving are candidates; minors can still move as part of the
        // chosen adult's household.
        var candidates = family.Residents.Where(p => DepartureRules.Leaving(p) && p.Age >= 18).ToArray();
        if (candidates.Length == 0) return;
        // With 3 candidates, cursor 0–383 picks index 0, 384–767 index 1, 768–1151 index 2, and
        // 1152 wraps back to index 0. The array is rebuilt on each call, so indexes shift if
        // someone stops leaving.
        var p = candidates[cursor / 384 % candidates.Length]; // rotate long, staggered household retries

        // At the village limit the cursor is not advanced, so the same resident is retried on the
        // next attempt.
        if (family.IndependentVillages.Count >= family.IndependentVillageLimit)
        {
            p.DepartureStatus = "Waiting for an independent-village slot; existing property and commitments are retained.";
            return;
        }
        // Commitments are settled before any survey. Household members without a HomeProject lose
        // their planned site and remote-work state. Open or accepted requests naming a moving
        // member as worker or employer are ended. Any exception stops the attempt and becomes the
        // resident's status.
        try
        {
            BoardTransferRecovery.RequireReady();
            if (!WageRecovery.Recover()) return;
            var moving = DepartureRules.Household(family, p);
            foreach (var person in moving.Where(p => p.HomeProject == ""))
                if (person.HomeSite != null) { person.HomeSite = null; person.RemoteWorkState = ""; person.NextHomeSurvey = 0; }
            // ToArray takes a snapshot of the matching requests before EndForDeparture runs on
            // each one.
            foreach (var request in family.Requests.Where(q => (q.State == "Open" || q.State == "Accepted") &&
                         moving.Any(p => p.Id == q.Worker || p.Id == q.Employer)).ToArray())
                VillageRequestRuntime.EndForDeparture(request, p);
        }
        catch (System.Exception ex) { p.DepartureStatus = "Settling commitments: " + ex.Message; return; }
        var blocked = DepartureRules.Blocker(family, p);
        // Adding 384 moves the next attempt to the next candidate. Within the 1536-step scan
        // pattern it keeps the same bearing and yaw but moves three distance bands (72 m) farther
        // out.
        if (blocked != "") { p.DepartureStatus = blocked; cursor += 384; return; }
        // A missing, recovering or unsociable actor is skipped the same way as a blocked resident.
        if (!plugin.Actors.TryGetValue(p.Id, out var actor) || actor == null || actor.Recovering ||
            !actor.Brain.CanSocialize) { cursor += 384; return; }
        // Uses the resident's current home, then their stored home origin, then the actor's
        // position. This origin anchors both the search rings and the supplies reachability check.
        var origin = family.HomeOf(p) is { } old ? Settlement.Position(old) :
            p.HasHomeOrigin ? new Vector3(p.HomeOriginX, p.HomeOriginY, p.HomeOriginZ) : actor.transform.position;
        // Gives 1536 positions. Each ring index covers four yaws (0, 90, 180, 270 degrees), 32
        // bearings 11.25 degrees apart form one band, and 12 bands run from 80 m to 344 m in 24 m
        // steps. Example: cursor 133 gives ring 33, bearing 11.25, distance 104 m, yaw 90.
        const int perRing = 32, perBand = 4, rings = 12;
        // At most two positions are surveyed per attempt; a failed one records its issue and the
        // next ordinal is tried.
        for (int scans = 0; scans < 2; scans++)
        {
            var ordinal = cursor++ % (perRing * perBand * rings);
            var ring = ordinal / perBand;
            var bearing = ring % perRing * (360f / perRing);
            var candidate = origin + Quaternion.Euler(0, bearing, 0) * Vector3.forward * (80 + ring / perRing * 24);
            if (!TrySurveySite(actor, candidate, ordinal % perBand * 90, origin, out var site, out var issue))
            {
                p.DepartureStatus = issue;
                continue;
            }
            var at = AutonomousHousing.Center(site);
            try
            {
                // Readiness and wage recovery are checked again right before the departure is
                // committed. The packs, personal items and gear of each loaded moving actor are
                // saved before Depart changes the family records.
                BoardTransferRecovery.RequireReady();
                if (!WageRecovery.Recover()) return;
                var moving = DepartureRules.Household(family, p);
                foreach (var resident in moving)
                    if (plugin.Actors.TryGetValue(resident.Id, out var last) && last != null)
                    {
                        last.SavePack();
                        last.SavePersonal();
                        FamilyGear.Capture(last);
                    }
                var village = DepartureRules.Depart(family, p, at.x, at.y, at.z);
                // The builder is the household adult with the ordinal-smallest Id, so the choice
                // does not depend on list order. Their spouse becomes the site partner only if the
                // spouse is moving too.
                var builder = moving.Where(x => x.Age >= 18).OrderBy(x => x.Id, System.StringComparer.Ordinal).First();
                site.Partner = moving.Any(x => x.Id == builder.Spouse) ? builder.Spouse : "";
                builder.HomeSite = site;
                // Each loaded moving actor drops expeditions, supply runs, farming, gathering,
                // sleep, chores, targets and travel before being labelled as leaving.
                foreach (var resident in moving)
                    if (plugin.Actors.TryGetValue(resident.Id, out var leaving) && leaving != null)
                    {
                        leaving.CancelExpedition();
                        leaving.CancelSupply();
                        leaving.ClearFarmIntent();
                        leaving.EndGathering();
                        leaving.WakeFromBed();
                        leaving.Chore = "";
                        leaving.ChorePoint = null;
                        leaving.Brain.ClearTarget();
                        leaving.Brain.ReleaseInteractionHold();
                        leaving.ResetTravel();
                        leaving.Activity = "Leaving to establish " + village.Name;
                    }
                FamilyHome.Forget();
                plugin.Persist();
                plugin.Say($"{p.Name} has left and founded {village.Name}. They will build with their own supplies.");
            }
            catch (System.Exception ex) { p.DepartureStatus = "Departure paused: " + ex.Message; }
            // Reached once any site passes the survey, whether or not the departure succeeded, so
            // one attempt makes at most one departure.
            return;
        }
        // Both scans failed: this prefix is put in front of the last survey issue.
        p.DepartureStatus = "Looking for a fully buildable independent home. " + p.DepartureStatus;
    }

    /// <summary>
    /// Overload that discards whether the detailed housing survey was reached.
    /// </summary>
    internal static bool TrySurveySite(FamilyActor actor, Vector3 candidate, int yaw,
        Vector3 suppliesOrigin, out AutonomousHomeSite site, out string issue)
    {
        return TrySurveySite(actor, candidate, yaw, suppliesOrigin, out site, out issue, out _);
    }

    /// <summary>
    /// Checks run in stages, and issue is reassigned before each stage, so on false it names the
    /// stage that failed. detailedSurvey becomes true only after the terrain, separation and
    /// obstruction checks pass.
    /// </summary>
    internal static bool TrySurveySite(FamilyActor actor, Vector3 candidate, int yaw,
        Vector3 suppliesOrigin, out AutonomousHomeSite site, out string issue, out bool detailedSurvey)
    {
        detailedSurvey = false;
        site = null;
        issue = "Looking for loaded reachable dry Meadows ground.";
        var position = candidate;
        var family = actor.Plugin.Family;
        var resident = actor.Person;
        // Requires a loaded heightmap, the Meadows biome and ground found by CottagePlot. The
        // point is then lifted 0.1 above that ground and must be at least 1 above water level and
        // pass the private-area access check.
        if (!Heightmap.FindHeightmap(position) ||
            WorldGenerator.instance.GetBiome(position.x, position.z, 0.02f, false) != Heightmap.Biome.Meadows ||
            !CottagePlot.Ground(position, out float height)) return false;
        position.y = height + 0.1f;
        var point = position;
        if (position.y < ZoneSystem.instance.m_waterLevel + 1f || !PrivateArea.CheckAccess(position, 0f, false, false)) return false;
        issue = "Keeping my new village separate from existing homes and villages.";
        // Fails within 64 m of any home or of another independent village; the resident's own
        // village is excluded from this test.
        if (family.Homes.Any(h => Vector3.Distance(Settlement.Position(h), point) < 64f) ||
            family.IndependentVillages.Any(v => v.Id != resident.IndependentVillage &&
                Vector3.Distance(new Vector3(v.X, v.Y, v.Z), point) < 64f)) return false;

        // Any built piece within 20 m rejects the spot.
        var obstructions = Physics.OverlapSphere(position, 20f,
            LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore);
        if (obstructions.Any(c => c.GetComponentInParent<Piece>() != null)) return false;

        // Before leaving, the group is the household that would move; after leaving, it is
        // everyone already in the resident's village.
        var others = resident.IndependentVillage == "" ? DepartureRules.Household(family, resident) :
            family.Residents.Where(other => other.IndependentVillage == resident.IndependentVillage).ToArray();
        var partner = others.FirstOrDefault(other => other.Id == resident.Spouse);
        // A family home is planned when the resident's spouse is in the group or any member is
        // under 18.
        var planned = new AutonomousHomeSite
        {
            X = position.x,
            Y = position.y,
            Z = position.z,
            Yaw = yaw,
            FamilyHome = partner != null || others.Any(other => other.Age < 18),
            Partner = partner?.Id ?? "",
            OriginX = position.x,
            OriginY = position.y,
            OriginZ = position.z
        };
        // The building origin is the surveyed point offset by a rotated (-2, 0, -13) for a family
        // home or (-1, 0, -12) otherwise, then placed on the ground; it replaces the provisional
        // origin.
        var footprint = AutonomousHousing.Ground(position + AutonomousHousing.Rotation(planned) *
            new Vector3(planned.FamilyHome ? -2 : -1, 0, (planned.FamilyHome ? -3 : -2) - 10));
        planned.OriginX = footprint.x;
        planned.OriginY = footprint.y;
        planned.OriginZ = footprint.z;
        detailedSurvey = true;
        issue = AutonomousHousing.Survey(planned, out var preparation);
        if (issue != "") return false;
        var anchor = AutonomousHousing.AnchorPoint(planned);
        issue = "Looking for a home entrance reachable from me and my existing supplies.";
        // The home anchor must be walkable both from the actor and from the supplies origin.
        if (!Cottage.WalkRoute(actor.transform.position, anchor) || !Cottage.WalkRoute(suppliesOrigin, anchor)) return false;
        issue = VillageAccess.Survey(planned, actor.transform.position, out var access);
        if (issue != "") return false;
        // The access plan is stored only after the access survey reports no issue.
        planned.Access = access;
        site = planned;
        return true;
    }

    /// <summary>
    /// Surveys with yaw 0 and the actor's own position as the supplies origin; on failure, at is
    /// the unchanged candidate.
    /// </summary>
    internal static bool SafeSite(FamilyActor actor, Vector3 candidate, out Vector3 at)
    {
        bool ok = TrySurveySite(actor, candidate, 0, actor.transform.position, out var site, out _);
        at = ok ? AutonomousHousing.Center(site) : candidate;
        return ok;
    }

    /// <summary>
    /// Relocation is allowed only when the planning rules permit it, the old origin's heightmap is
    /// loaded, no cottage plot names a village member as partner, and no valid networked piece
    /// within 48 m of the origin has a housing seed.
    /// </summary>
    internal static bool CanRelocateUnbuilt(FamilyActor actor)
    {
        var family = actor.Plugin.Family;
        var resident = actor.Person;
        if (!IndependentVillagePlanningRules.MayReplanUnbuilt(family, resident) ||
            !Heightmap.FindHeightmap(new Vector3(resident.HomeOriginX, resident.HomeOriginY, resident.HomeOriginZ))) return false;
        var members = family.People.Where(other => other.IndependentVillage == resident.IndependentVillage).ToArray();
        if (SceneIndex.Get<CottagePlot>().Any(plot => plot != null &&
            members.Any(other => plot.PartnerA == other.Id || plot.PartnerB == other.Id))) return false;
        var origin = new Vector3(resident.HomeOriginX, resident.HomeOriginY, resident.HomeOriginZ);
        bool finished = SceneIndex.Get<Piece>().Any(piece => piece != null &&
            Vector3.Distance(piece.transform.position, origin) < 48f &&
            piece.GetComponent<ZNetView>() is { } view && view.IsValid() &&
            view.GetZDO().GetString("dynasties.housing.seed", "") != "");
        return !finished;
    }

    internal static void ReserveUnbuiltSite(FamilyActor actor, AutonomousHomeSite site)
    {
        // Throws when relocation is not allowed; Single also throws unless exactly one village
        // matches the resident's IndependentVillage.
        if (!CanRelocateUnbuilt(actor)) throw new System.InvalidOperationException("Existing independent property prevents moving the village origin.");
        var family = actor.Plugin.Family;
        var resident = actor.Person;
        var village = family.IndependentVillages.Single(v => v.Id == resident.IndependentVillage);
        var center = AutonomousHousing.Center(site);
        var oldCenter = new Vector3(village.X, village.Y, village.Z);
        village.X = center.x;
        village.Y = center.y;
        village.Z = center.z;
        // Every member's home origin moves to the new center, and their survey cursor and
        // next-survey time reset so home surveys start from there.
        foreach (var member in family.People.Where(other => other.IndependentVillage == village.Id))
        {
            member.HasHomeOrigin = true;
            member.HomeOriginX = center.x;
            member.HomeOriginY = center.y;
            member.HomeOriginZ = center.z;
            member.HomeSurveyCursor = 0;
            member.NextHomeSurvey = 0;
        }
        resident.HomeSite = site;
        resident.Intention = "Gathering real supplies for my surveyed independent home";
        // The memory is added only when the center moved more than 0.1 m.
        if (Vector3.Distance(oldCenter, center) > 0.1f)
            family.Remember($"{village.Name} chose nearby buildable ground before any home was reserved or built. Its residents and supplies remain where they were.");
        actor.ResetTravel();
        actor.Plugin.Persist();
    }

    /// <summary>
    /// Non-independent residents may use any container. Otherwise a chest in a home's storage
    /// belongs to that home's village, and any other chest counts only if it has a CottagePlot
    /// naming this resident as a partner.
    /// </summary>
    internal static bool OwnContainer(FamilyActor actor, Container chest)
    {
        if (actor.Person.IndependentVillage == "") return true;
        var home = actor.Plugin.Family.Homes.FirstOrDefault(h => h.Storage.Any(s => s.Key == Settlement.Key(chest)));
        if (home != null) return home.IndependentVillage == actor.Person.IndependentVillage;
        var plot = chest.GetComponent<CottagePlot>();
        return plot != null && (plot.PartnerA == actor.Person.Id || plot.PartnerB == actor.Person.Id);
    }
}
