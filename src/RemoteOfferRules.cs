/*
 * Remembers remote board offers for one person and turns them into accepted jobs. Capture surveys
 * open requests board by board, nearest first, storing ready plans in Jobs and a reset copy of
 * each in Known under its exact offer identity. Discover later walks open requests with a rotating
 * cursor and rebuilds a plan for any request that matches a Known entry. Tick picks the nearest
 * ready job, waits out an arrival time, then accepts the request and writes the plan to
 * RemoteJobState. All of this lives as JSON in Person.RemoteOffersState, read through Parse and
 * written through Save.
 */
using System.Linq;

namespace ZalvaTor;

// Bounded discovery arithmetic shared by the runtime path. Exact offer identity keeps
// one family board from validating any other offer with the same task, item and board.
internal static class RemoteOfferRules
{
    /// <summary>
    /// Returns at most budget indices starting at cursor and wrapping modulo count. For example,
    /// count 5, cursor 3 and budget 8 give 3,4,0,1,2, and count 3 with cursor 7 gives 1,2,0. A
    /// count of 0 gives an empty array, so the modulo never runs.
    /// </summary>
    internal static int[] Scan(int count, int cursor, int budget)
    {
        if (count < 0 || count > 256 || cursor < 0 || cursor > 256 || budget < 0 || budget > 8)
            throw new System.InvalidOperationException("Invalid remote discovery budget");
        var result = new int[System.Math.Min(count, budget)];
        for (var i = 0; i < result.Length; i++) result[i] = (cursor + i) % count;
        return result;
    }

    internal static bool Matches(VillageRequest q, string board, string chest, string target,
        string task, string item, string employer, string project, string purpose)
    {
        // Every identity field must match exactly, and the request must be open. An empty board or
        // chest key never matches, and only the three remote task kinds are accepted.
        if (q == null || q.State != "Open" || q.Task != task || q.Item != item ||
            q.Board?.Key != board || q.Chest?.Key != chest || q.Target?.Key != target ||
            q.Employer != employer || q.Project != project || q.Purpose != purpose ||
            board == "" || chest == "" ||
            task != "Delivery" && task != "Repair" && task != "Refuel") return false;
        // Only InvalidOperationException from Validate becomes a mismatch; other exception types
        // still propagate to the caller.
        try { q.Validate(); return true; }
        catch (System.InvalidOperationException) { return false; }
    }
}

internal sealed class KnownRemoteOffer
{
    /// <summary>
    /// Empty defaults keep the fields non-null; Parse rejects nulls and enforces the length limits
    /// on stored entries.
    /// </summary>
    public string Board = "", Chest = "", Target = "", Task = "", Item = "", Employer = "",
        Project = "", Purpose = "";
    /// <summary>
    /// Holds a JSON copy of a surveyed plan with protected items, labor, tick and status reset;
    /// Discover clones it again for each match.
    /// </summary>
    public RemoteJob Plan = new RemoteJob();
    internal bool Matches(VillageRequest q) => RemoteOfferRules.Matches(q, Board, Chest, Target, Task,
        Item, Employer, Project, Purpose);
}

// Version 1 memory of remembered board offers, surveyed jobs and the person's care plan.
// Memory with another version or worker is rejected before any of it is used.
internal sealed class RememberedOffers
{
    /// <summary>
    /// DiscoveryCursor is the next index into Discover's open-request array, and Parse keeps it
    /// between 0 and 256.
    /// </summary>
    public int Version = 1, DiscoveryCursor;
    /// <summary>
    /// Chosen is empty or the 32-hex-digit request id the person is walking toward.
    /// </summary>
    public string Worker = "", Chosen = "", CareTask = "";
    /// <summary>
    /// Times are in Family.PlayedSeconds; Arrive is when the walk to Chosen's board ends, and
    /// NextTry is the retry time after an empty pass.
    /// </summary>
    public double LastSurvey, NextTry, Arrive, CareClock, CareLabor;
    public System.Collections.Generic.List<RemoteJob> Jobs = new();
    public System.Collections.Generic.List<KnownRemoteOffer> Known = new();
    public RemoteCarePlan Care;
}

// Remembered offers are ignored while a person is following. Matching pack items are
// recorded as protected when a remembered job is accepted.
internal static class RemoteOffers
{
    private static DynastyPlugin Plugin => DynastyPlugin.Instance;

    /// <summary>
    /// Throws InvalidOperationException when stored memory fails any check in Parse.
    /// </summary>
    internal static RememberedOffers Read(Person p) => Parse(p.RemoteOffersState, p.Id);

    internal static RememberedOffers Parse(string json, string person)
    {
        // An empty string yields fresh memory owned by this person. TypeNameHandling.None keeps
        // the JSON from choosing the types it creates, and MaxDepth bounds nesting.
        var f = json == "" ? new RememberedOffers { Worker = person } :
            Newtonsoft.Json.JsonConvert.DeserializeObject<RememberedOffers>(json, new Newtonsoft.Json.JsonSerializerSettings { MaxDepth = 16, TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None });
        if (f == null || f.Version != 1 || f.Worker != person ||
            f.Chosen == null || (f.Chosen != "" && (f.Chosen.Length != 32 || !f.Chosen.All(System.Uri.IsHexDigit))) ||
            f.CareTask == null || f.CareTask.Length > 128 || !Clock(f.CareClock) || !Clock(f.CareLabor) ||
            !Clock(f.LastSurvey) || !Clock(f.NextTry) || !Clock(f.Arrive) ||
            f.DiscoveryCursor < 0 || f.DiscoveryCursor > 256 || f.Known == null ||
            f.Known.Count > 8 ||
            f.Known.Any(k => k == null || k.Plan == null || k.Board == null || k.Chest == null ||
                k.Target == null || k.Task == null || k.Item == null || k.Employer == null ||
                k.Project == null || k.Purpose == null || k.Board.Length > 128 || k.Chest.Length > 128 ||
                k.Target.Length > 128 || k.Task.Length > 32 || k.Item.Length > 128 ||
                k.Employer.Length > 128 || k.Project.Length > 128 || k.Purpose.Length > 32) ||
            f.Jobs == null || f.Jobs.Count > 8 ||
            f.Jobs.Any(j => j == null) ||
            f.Jobs.Select(j => j.Request).Distinct().Count() != f.Jobs.Count)
            throw new System.InvalidOperationException("Invalid remembered board work; property preserved");
        // Nested plans and the care plan are checked against the same person before the memory is
        // returned.
        foreach (var k in f.Known) RemoteJobs.Validate(k.Plan, person);
        foreach (var o in f.Jobs) RemoteJobs.Validate(o, person);
        if (f.Care != null) RemoteCare.Validate(f.Care, person);
        return f;
    }
    private static bool Clock(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;

    internal static void Save(Person p, RememberedOffers memory)
    {
        var json = RemoteTransactions.Json(memory);
        // The check runs before assignment, so an oversized save leaves the stored state
        // unchanged.
        if (json.Length > 1048576)
            throw new System.InvalidOperationException("Remembered board work exceeds its storage limit");
        p.RemoteOffersState = json;
        Plugin.RequestPersist();
    }

    // Ordinary load path clears only remembered offer state. Accepted work, protected
    // items, evidence, liability, status and lifecycle fields are deliberately untouched.
    internal static void OnLoaded(Person p)
    {
        if (p.RemoteOffersState == "") return;
        // Following discards all remembered state, Jobs and Known included.
        if (p.Order == "Follow") { p.RemoteOffersState = ""; Plugin.Persist(); return; }
        var memory = Read(p);
        // Nothing to reset, so the load avoids a needless save.
        if (memory.Chosen == "" && memory.CareTask == "") return;
        // This clears only the walk and the care progress; surveyed Jobs and Known offers survive
        // the load.
        memory.Chosen = ""; memory.Arrive = 0;
        memory.CareTask = ""; memory.CareClock = memory.CareLabor = 0;
        Save(p, memory);
    }

    // Capture once per minute from an already local authoritative AI. Boards are
    // surveyed nearest first and the survey stops at the first board that yields work.
    internal static bool Capture(FamilyActor actor, bool refresh = false)
    {
        var p = actor.Person;
        if (!actor.LocalAuthority || p.Order != "Home" || p.Age < 3f ||
            p.Candidate || p.ArrivalPending || p.BuildingHome || p.HomeSite != null ||
            actor.Recovering || !actor.Brain.CanSocialize) return false;
        var memory = Read(p);
        // At most one survey every 60 played seconds unless refresh is set.
        if (!refresh && Plugin.Family.PlayedSeconds - memory.LastSurvey < 60) return false;
        memory.LastSurvey = Plugin.Family.PlayedSeconds;
        memory.Care = RemoteCare.Capture(actor);
        memory.Chosen = ""; memory.Arrive = 0;
        // A person who cannot take paid work saves only the care plan and cleared choice; the
        // early return skips Jobs.Clear, so earlier Jobs are kept.
        if (!p.Works || p.Age < 18f || actor.IsElder ||
            FamilyState.WantsAMeal(p, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value)) { Save(p, memory); return true; }
        memory.Jobs.Clear();
        // Requests are grouped by board key and ordered by the distance from the actor to that
        // board's stored coordinates, taken from the group's first request.
        foreach (var group in Plugin.Family.Requests.Where(q =>
                !q.NoticeContract && DepartureRules.CanWorkFor(Plugin.Family, p, q) && q.State == "Open" &&
                (q.Task == "Delivery" || q.Task == "Repair" || q.Task == "Refuel") && q.Employer != p.Id)
                .GroupBy(q => q.Board.Key)
                .OrderBy(g => UnityEngine.Vector3.Distance(actor.transform.position, new UnityEngine.Vector3(g.First().Board.X, g.First().Board.Y, g.First().Board.Z))))
        {
            foreach (var q in group)
            {
                var service = BoardJobRules.Service(q);
                // Service requests use board readiness; other requests use acceptance readiness
                // with the role derived from the item.
                if (!(service ? BoardJobs.Ready(actor, q, out _) : RequestReadiness.CanAccept(actor, q, out _, RequestEmployment.Role(q.Item))))
                    continue;
                var plan = RemoteJobs.Survey(actor, q, false);
                // A paid delivery is only worth remembering if the family owns a matching item.
                if (plan != null && (q.Task != "Delivery" || plan.Sources.Count > 0))
                {
                    memory.Jobs.Add(plan);
                    Remember(memory, q, plan);
                    // The check follows Remember, so an oversized memory drops only the new job
                    // while its Known entry stays. This break leaves only the inner loop.
                    if (RemoteTransactions.Json(memory).Length > 1048576)
                    {
                        memory.Jobs.RemoveAt(memory.Jobs.Count - 1);
                        break;
                    }
                    if (memory.Jobs.Count == 8) break;
                }
            }
            // Any job found on this board ends the survey, so farther boards are not planned.
            if (memory.Jobs.Count > 0) break;
        }
        Save(p, memory);
        return true;
    }

    // Identity, task, board, chest, target, employer, project and purpose keep the
    // remembered work unambiguous.
    internal static void Remember(RememberedOffers memory, VillageRequest q, RemoteJob plan)
    {
        // An older entry with the same identity is replaced, and the new one goes to the front, so
        // eviction from the tail drops the oldest.
        memory.Known.RemoveAll(k => k.Matches(q));
        // The JSON round-trip makes a separate copy, so resetting it leaves the plan stored in
        // Jobs untouched.
        var copy = Newtonsoft.Json.JsonConvert.DeserializeObject<RemoteJob>(RemoteTransactions.Json(plan));
        copy.Protected.Clear(); copy.Labor = 0; copy.LastTick = 0; copy.Status = "";
        memory.Known.Insert(0, new KnownRemoteOffer {
            Board = q.Board.Key, Chest = q.Chest.Key, Target = q.Target.Key, Task = q.Task,
            Item = q.Item, Employer = q.Employer, Project = q.Project, Purpose = q.Purpose,
            Plan = copy });
        while (memory.Known.Count > 8) memory.Known.RemoveAt(memory.Known.Count - 1);
        // Entries are trimmed until the memory fits; Known may end up empty.
        while (memory.Known.Count > 0 && RemoteTransactions.Json(memory).Length > 1048576)
            memory.Known.RemoveAt(memory.Known.Count - 1);
    }

    // Revalidates up to eight open requests from a bounded cursor against remembered offers.
    // Exact task and destination identity is required.
    internal static bool Discover(Person p, RememberedOffers memory)
    {
        var f = Plugin.Family;
        var added = false;
        if (memory.Known.Count == 0 || memory.Jobs.Count >= 8) return false;
        // The array is rebuilt each call, so a stored cursor may point at a different request once
        // the open list changes; Scan's modulo keeps it in range.
        var open = f.Requests.Where(q => q.State == "Open" && q.Employer != p.Id && DepartureRules.CanWorkFor(f, p, q)).ToArray();
        foreach (var i in RemoteOfferRules.Scan(open.Length, memory.DiscoveryCursor, 8))
        {
            // The cursor moves before any skip, so rejected requests still advance it. With 12
            // open requests and cursor 10, indices 10,11,0 through 5 are scanned and the cursor
            // ends at 6.
            memory.DiscoveryCursor = (i + 1) % open.Length;
            var q = open[i];
            if (memory.Jobs.Count >= 8) break;
            if (memory.Jobs.Any(j => j.Request == q.Id)) continue;
            var known = memory.Known.FirstOrDefault(k => k.Matches(q));
            if (known == null) continue;
            // A fresh clone is rebound to this request id, and LastTick starts now.
            var plan = Newtonsoft.Json.JsonConvert.DeserializeObject<RemoteJob>(RemoteTransactions.Json(known.Plan));
            plan.Request = q.Id; plan.Protected.Clear(); plan.Labor = 0; plan.LastTick = f.PlayedSeconds;
            if (!RemoteJobs.OfferReady(p, plan, q, memory.Care)) continue;
            memory.Jobs.Add(plan);
            // When the new job pushes the memory over the size limit, it is removed and the scan
            // stops.
            if (RemoteTransactions.Json(memory).Length > 1048576) { memory.Jobs.Remove(plan); break; }
            added = true;
        }
        return added;
    }

    // The normal automatic eligibility tick becomes a no-op during a remembered
    // destination day, while recovery, illness, night, home/food needs, accepted
    // paid work, following, home extension and family reassignment stop it at once.
    internal static void Tick(Person p)
    {
        var memory = Read(p);
        // A running care step takes priority over the offer tick.
        if (RemoteCare.Tick(p, memory)) return;
        if (memory.Jobs.Count == 0 && memory.Known.Count == 0) return;
        var f = Plugin.Family;
        var now = f.PlayedSeconds;
        // Any accepted request or unpaid earnings for this person blocks new remote work.
        if (!p.Works || p.Order != "Home" || p.Age < 18f || p.Age >= Plugin.ElderAge.Value ||
            p.Candidate || p.ArrivalPending || p.BuildingHome || p.HomeSite != null || p.RecoverySeconds > 0 ||
            p.HealthFraction < 0.5f || EnvMan.IsNight() ||
            f.NeedsAutonomousHome(p) ||
            FamilyState.WantsAMeal(p, Plugin.WorldDays, Plugin.DaysBetweenMeals.Value) ||
            f.Requests.Any(q => q.Worker == p.Id && (q.State == "Accepted" || q.Earned > q.Paid)))
        {
            // Only the walk is cancelled; remembered Jobs and Known stay for later.
            if (memory.Chosen != "") { memory.Chosen = ""; memory.Arrive = 0; Save(p, memory); }
            return;
        }
        if (now < memory.NextTry) return;
        // Jobs whose requests have closed or disappeared are dropped before discovery refills the
        // list.
        memory.Jobs.RemoveAll(j => !f.Requests.Any(q => q.Id == j.Request && q.State == "Open"));
        Discover(p, memory);
        var sorted = memory.Jobs.Select(j => (Job: j, Req: f.Requests.FirstOrDefault(q => q.Id == j.Request && q.State == "Open")))
            .Where(o => o.Req != null && DepartureRules.CanWorkFor(f, p, o.Req) && o.Req.Employer != p.Id && RemoteJobs.OfferReady(p, o.Job, o.Req, memory.Care))
            .OrderBy(o => UnityEngine.Vector3.Distance(new UnityEngine.Vector3(p.X, p.Y, p.Z), o.Job.BoardPoint))
            .ToArray();
        // An earlier choice is kept while it stays ready; otherwise the default tuple has a null
        // Job and the nearest offer is chosen.
        var chosen = sorted.FirstOrDefault(o => o.Job.Request == memory.Chosen);
        if (chosen.Job == null)
        {
            // With no ready offer, the next pass waits 30 played seconds.
            if (sorted.Length == 0) { memory.Chosen = ""; memory.Arrive = 0; memory.NextTry = now + 30; Save(p, memory); return; }
            chosen = sorted[0]; memory.Chosen = chosen.Job.Request;
            // The walk takes one played second per distance unit, with a minimum of 2. A board 50
            // units away at now 1000 gives Arrive 1050.
            memory.Arrive = now + System.Math.Max(2f, UnityEngine.Vector3.Distance(new UnityEngine.Vector3(p.X, p.Y, p.Z), chosen.Job.BoardPoint));
            Save(p, memory);
            return;
        }
        if (now < memory.Arrive) return;
        var qjob = chosen.Req;
        // Validate may throw here, before any request or person state is changed.
        qjob.Validate();
        var job = chosen.Job;
        // The accepted amount is the total stack of matching pack items; stacks of 20 and 5 give
        // 25.
        qjob.Accept(p.Id, p.Pack.Where(i => i.Prefab == qjob.Item).Sum(i => i.Stack));
        qjob.ProtectedItems = p.Pack.Where(i => i.Prefab == qjob.Item)
            .Select(i => new PackItem { Prefab = i.Prefab, Quality = i.Quality, Stack = i.Stack, Data = i.Data }).ToList();
        qjob.ProtectionRecorded = true;
        // The job and the request share one list object for the protected items.
        job.Protected = qjob.ProtectedItems;
        if (memory.Care != null) { job.Pantries = memory.Care.Pantries; job.Workshops = memory.Care.Workshops; }
        job.LastTick = now; job.Labor = 0;
        job.Capacity = FamilyState.Capacity(p, Plugin.CarryCapacity.Value, Plugin.ElderAge.Value, Plugin.MaxAge.Value);
        job.Status = "I chose another funded assignment at my remembered board";
        p.WorkPriority = BoardJobRules.Service(qjob) ? "General" : RequestEmployment.Role(qjob.Item);
        p.IndependentWork = true; p.WorkChoiceSet = true;
        // The person is placed at the board point before the job state is written.
        p.X = job.BoardPoint.x; p.Y = job.BoardPoint.y; p.Z = job.BoardPoint.z;
        p.RemoteJobState = RemoteTransactions.Json(job);
        // Removing the job from memory and resetting NextTry lets the next offer start without a
        // delay.
        memory.Jobs.Remove(job); memory.Chosen = ""; memory.Arrive = 0; memory.NextTry = 0;
        Save(p, memory);
    }
}
