/*
 * Holds the saved state of a family settlement (people, homes, pregnancies, companion bonds,
 * village requests, islands and independent villages) and applies the rules that change it. Player
 * actions such as Invite, Marry, PlanChild, ClaimHome or JoinPlayerHousehold first check their
 * preconditions through Require. Require throws InvalidOperationException carrying a player-facing
 * message; otherwise the action edits the shared lists and records a line with Remember. Tick and
 * TickHouseholds advance time, ages, funerals, births and proposals. Validate checks loaded lists
 * and values and throws on the first problem it finds. Most rules share a few derived views:
 * Residents, Occupants, HomeOf, Married, ExpectedChildren and PlayerHouseholdMember.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvaTor
{
    /// <summary>
    /// All state lives in public fields and lists so it can be serialized. The methods below keep
    /// the cross-references between those lists consistent: ids in People, HouseholdId against
    /// Homes, and pregnancy parents and homes.
    /// </summary>
    [Serializable]
    public sealed class FamilyState
    {
        /// <summary>
        /// Returns p's own HomeSite when set. Otherwise it returns the spouse's reservation, but
        /// only when the two name each other as spouses and share the same non-empty HomeProject.
        /// The spouse's site must also carry that project as its Id and name p as its Partner.
        /// Returns null when nothing matches.
        /// </summary>
        internal AutonomousHomeSite HomeReservation(Person p)
        {
            AutonomousHomeSite exact = p.HomeSite;
            if (exact != null)
            {
                return exact;
            }

            // Every condition must hold, so a one-sided or stale reservation is never shared. An
            // empty HomeProject never matches because of the first test.
            Person spouse = People.FirstOrDefault(owner => p.HomeProject != "" && owner.HomeProject == p.HomeProject &&
                owner.HomeSite != null && owner.HomeSite.Id == p.HomeProject && owner.HomeSite.Partner == p.Id &&
                owner.Id == p.Spouse && owner.Spouse == p.Id);
            return spouse?.HomeSite;
        }

        /// <summary>
        /// Decides whether a resident adult should look for a home of their own. It excludes
        /// non-residents (the active player and absent people), minors, pending arrivals, people
        /// away on an island, people already building, and members of the player's household.
        /// </summary>
        internal bool NeedsAutonomousHome(Person p)
        {
            if (!Residents.Contains(p) || p.Age < 18f || p.ArrivalPending || p.IslandId != "" || p.BuildingHome ||
                PlayerHouseholdMember(p))
            {
                return false;
            }
            HouseholdSite own = HomeOf(p);
            // A single adult needs a home only while they have no private home.
            if (!Married(p))
            {
                return own == null;
            }
            // The spouse must be a resident and not arriving, building, on an island or in the
            // player's household; otherwise the couple is left alone.
            Person partner = Residents.FirstOrDefault(s => s.Id == p.Spouse);
            if (partner == null || partner.ArrivalPending || partner.BuildingHome || partner.IslandId != "" ||
                PlayerHouseholdMember(partner))
            {
                return false;
            }
            // Counts minors in p's independent village who are children of either partner.
            int dependents = Residents.Count(c => c.IndependentVillage == p.IndependentVillage && c.Age < 18f &&
                (c.ParentA == p.Id || c.ParentB == p.Id || c.ParentA == partner.Id || c.ParentB == partner.Id));
            // A couple needs a home when p has none, the partners live in different homes, or the
            // shared home is too small. The shared home needs at least max(3, 2 + dependents +
            // expected births) beds. Example: one dependent and one expected child need 4 beds,
            // and a childless couple still needs 3.
            return own == null ||
                HomeOf(partner)?.Id != own.Id ||
                own.Beds.Count < Math.Max(3, 2 + dependents + ExpectedChildren(own));
        }

        /// <summary>
        /// Tests whether p, their spouse and their minor children could all move into target.
        /// Target must be a registered private home in p's village. Every mover must be a present
        /// adult or minor resident, and neither spouse may be arriving, on an island or in the
        /// player's household.
        /// </summary>
        internal bool CanMoveAutonomousHousehold(HouseholdSite target, Person p)
        {
            if (target.IndependentVillage != p.IndependentVillage || !Homes.Contains(target) || target.Longhouse ||
                !Residents.Contains(p) || p.Age < 18f || p.ArrivalPending || p.IslandId != "" || PlayerHouseholdMember(p))
            {
                return false;
            }
            // Married only counts a spouse who is present and points back. The resident lookup can
            // still fail if that spouse is the active player, and that case is rejected below.
            Person partner = Married(p) ? Residents.FirstOrDefault(s => s.Id == p.Spouse) : null;
            if (Married(p) && (partner == null || partner.ArrivalPending || partner.IslandId != "" || PlayerHouseholdMember(partner)))
            {
                return false;
            }
            // The moving group is p, the spouse if any, and every minor of p's village whose
            // parent is either of them. Distinct removes a child counted twice.
            Person[] moving = new[] { p, partner }.Where(s => s != null).Cast<Person>()
                .Concat(Residents.Where(c => c.IndependentVillage == p.IndependentVillage && c.Age < 18f &&
                    (c.ParentA == p.Id || c.ParentB == p.Id || partner != null && (c.ParentA == partner.Id || c.ParentB == partner.Id))))
                .Distinct().ToArray();
            // Target must be empty or occupied only by members of the moving group.
            if (Occupants(target).Any(s => !moving.Contains(s)))
            {
                return false;
            }
            // Each household pregnancy with a moving parent will need a bed after the birth.
            // Example: a couple, two children and one pregnancy need 5 beds.
            int pending = HouseholdPregnancies.Count(g => moving.Any(s => s.Id == g.Mother || s.Id == g.Father));
            // Also refuses while any mover is a parent of the player's own pregnancy. That
            // pregnancy is tracked in PregnancyMother and PregnancyFather, not in
            // HouseholdPregnancies.
            return target.Beds.Count >= moving.Length + pending && !moving.Any(s => s.Id == PregnancyMother || s.Id == PregnancyFather);
        }

        /// <summary>
        /// Carries out the move only after CanMoveAutonomousHousehold passes, and returns false
        /// with nothing changed otherwise.
        /// </summary>
        internal bool MoveAutonomousHousehold(HouseholdSite target, Person p)
        {
            if (!CanMoveAutonomousHousehold(target, p))
            {
                return false;
            }
            // First cannot fail here because the check has already found the spouse among
            // Residents.
            Person partner = Married(p) ? Residents.First(s => s.Id == p.Spouse) : null;
            // Built with the same rule as in CanMoveAutonomousHousehold, so the group that was
            // checked is the group that moves.
            Person[] moving = new[] { p, partner }.Where(s => s != null).Cast<Person>()
                .Concat(Residents.Where(c => c.IndependentVillage == p.IndependentVillage && c.Age < 18f &&
                    (c.ParentA == p.Id || c.ParentB == p.Id || partner != null && (c.ParentA == partner.Id || c.ParentB == partner.Id))))
                .Distinct().ToArray();
            // Each mover gets the new HouseholdId and loses their bed, home reservation and remote
            // work state. HouseholdByChoice is set so TickHouseholds will not send them back to
            // the longhouse.
            foreach (Person someone in moving)
            {
                someone.HouseholdId = target.Id;
                someone.HasBed = false;
                someone.BedKey = "";
                someone.HouseholdByChoice = true;
                someone.HomeProject = "";
                someone.HomeSite = null;
                someone.RemoteWorkState = "";
                someone.Intention = "Settled into " + target.Name;
            }
            // Household pregnancies follow either parent, so the birth happens in the new home.
            foreach (HouseholdPregnancy g in HouseholdPregnancies.Where(g => moving.Any(s => s.Id == g.Mother || s.Id == g.Father)))
            {
                g.Home = target.Id;
            }
            // Independent villagers have the home renamed after their village. The name is cut to
            // 32 characters, the limit Designate enforces for home names.
            if (p.IndependentVillage != "")
            {
                IndependentVillage village = IndependentVillages.First(v => v.Id == p.IndependentVillage);
                target.Name = village.Name + " home";
                if (target.Name.Length > 32)
                {
                    target.Name = target.Name.Substring(0, 32);
                }
                foreach (Person someone in moving)
                {
                    someone.Intention = "Living independently in " + IndependentVillages.First(v => v.Id == p.IndependentVillage).Name;
                }
            }
            // The former HouseholdSite records stay in Homes; only the people move.
            Remember(p.Name + (partner == null ? "" : " and " + partner.Name) + " moved into " + target.Name + ". Their previous homes remain available.");
            return true;
        }

        /// <summary>
        /// Checks independent-village and departure data and throws InvalidOperationException at
        /// the first failure.
        /// </summary>
        internal void ValidateDepartures()
        {
            // The limit must lie between 1 and 20 inclusive.
            if (IndependentVillageLimit < 1 || IndependentVillageLimit > 20)
            {
                throw new InvalidOperationException("Invalid independent village limit");
            }
            // Each village needs an Id in GUID "N" form (32 hex digits), a non-blank name of at
            // most 256 characters, and a founder who still belongs to it. It also needs a finite,
            // non-negative founding day and finite coordinates. There may be at most 1000
            // villages, and Ids must be unique.
            if (IndependentVillages == null || IndependentVillages.Count > 1000 ||
                IndependentVillages.Any(v =>
                    v == null || !System.Guid.TryParseExact(v.Id, "N", out _) || string.IsNullOrWhiteSpace(v.Name) ||
                    v.Name.Length > 256 || !People.Any(p => p.Id == v.Founder && p.IndependentVillage == v.Id) ||
                    double.IsNaN(v.FoundedDay) || double.IsInfinity(v.FoundedDay) || v.FoundedDay < 0 ||
                    float.IsNaN(v.X) || float.IsInfinity(v.X) || float.IsNaN(v.Y) || float.IsInfinity(v.Y) ||
                    float.IsNaN(v.Z) || float.IsInfinity(v.Z)) ||
                IndependentVillages.Select(v => v.Id).Distinct().Count() != IndependentVillages.Count)
            {
                throw new InvalidOperationException("Invalid independent village data; original save preserved.");
            }
            foreach (IndependentVillage village in IndependentVillages)
            {
                // Steward must not be null. An empty steward is allowed; otherwise it must name a
                // person who belongs to that village.
                if (village.Steward == null || village.Steward != "" &&
                    !People.Any(p => p.Id == village.Steward && p.IndependentVillage == village.Id))
                {
                    throw new InvalidOperationException("Invalid independent village stewardship.");
                }
            }
            foreach (Person p in People)
            {
                // IndependentVillage must not be null. When set, the village must exist, and the
                // person may be neither the active player nor a follower. Mistreatment must lie in
                // 0..3, LastMistreatment must be finite and at least -1, and DepartureStatus must
                // be non-null and at most 512 characters.
                if (p.IndependentVillage == null || p.IndependentVillage != "" &&
                    (!IndependentVillages.Any(v => v.Id == p.IndependentVillage) || p.Id == ActiveId || p.Order == "Follow") ||
                    p.Mistreatment < 0 || p.Mistreatment > 3 ||
                    double.IsNaN(p.LastMistreatment) || double.IsInfinity(p.LastMistreatment) || p.LastMistreatment < -1 ||
                    p.DepartureStatus == null || p.DepartureStatus.Length > 512)
                {
                    throw new InvalidOperationException("Invalid resident departure data; original save preserved.");
                }
            }
            // A home's village must be non-null, and either empty or an existing village.
            if (Homes.Any(h => h.IndependentVillage == null || h.IndependentVillage != "" && !IndependentVillages.Any(v => v.Id == h.IndependentVillage)))
            {
                throw new InvalidOperationException("Invalid independent home ownership.");
            }
        }
        /// <summary>
        /// Remember keeps only this many of the newest History entries.
        /// </summary>
        public const int HistoryKept = 200;
        public int IndependentVillageLimit = 3;
        public List<IndependentVillage> IndependentVillages = new List<IndependentVillage>();
        /// <summary>
        /// AdvanceDays counts at most this many days per call, so a long gap between ticks ages
        /// people by at most one day's worth.
        /// </summary>
        public const double MaxDayStep = 1;
        /// <summary>
        /// The lowest value Frailty returns, reached at maxAge.
        /// </summary>
        public const float FinalStrength = 0.4f;
        public const string BackpackPrefab = "Dynasties_Backpack";
        public static readonly string[] GearSlots = { "Weapon", "Tool", "Shield", "Helmet", "Chest", "Legs", "Cape", "Backpack" };
        /// <summary>
        /// ReliefUrgency reports desperation once the elapsed time reaches this multiple of the
        /// relief interval.
        /// </summary>
        public const double DesperateAfter = 1.5;
        public const int MessesKept = 30;
        /// <summary>
        /// Admit sets this to one day after the admission day; OfferingRemaining measures the wait
        /// until it.
        /// </summary>
        public double NextOfferingDay;
        public long World;
        public double PlayedSeconds;
        public int ExpeditionReputation;
        public float SummonAltarX;
        public float SummonAltarY;
        public float SummonAltarZ;
        public bool HasHome;
        public float HomeX;
        public float HomeY;
        public float HomeZ;
        public bool HasPrivy;
        public float PrivyX;
        public float PrivyY;
        public float PrivyZ;
        public double BirthAt;
        /// <summary>
        /// Validate accepts 1, 2 or 3, and ValidateRequests requires 3 before board service jobs
        /// may be stored.
        /// </summary>
        public int Version = 1;
        /// <summary>
        /// Id of the person the player controls. Active, Residents and most checks depend on it
        /// naming an existing person.
        /// </summary>
        public string ActiveId = "";
        /// <summary>
        /// Set by BeginSuccession and consumed by FinishSuccession; empty means no succession is in
        /// progress.
        /// </summary>
        public string PendingHeir = "";
        /// <summary>
        /// Holds the Id of an heir whose inherited belongings are still to be handled;
        /// CompleteBelongings clears it.
        /// </summary>
        public string PendingBelongings = "";
        public int Generation = 1;
        public List<string> ExpeditionStories = new List<string>();
        /// <summary>
        /// -1 means no world day has been seen yet. The first AdvanceDays call only records the
        /// day.
        /// </summary>
        public double LastDay = -1;
        public string SummonAltarKey = "";
        public List<Mess> Messes = new List<Mess>();
        public double LastStinkDay = -1;
        /// <summary>
        /// The player couple's single pregnancy: an empty PregnancyMother means none, and a
        /// BirthDay of -1 means no due day. Other couples' pregnancies live in
        /// HouseholdPregnancies.
        /// </summary>
        public string PregnancyMother = "";
        public string PregnancyFather = "";
        public double BirthDay = -1;
        public List<RememberedTimber> BackgroundTimber = new List<RememberedTimber>();
        public List<RememberedStore> BackgroundStores = new List<RememberedStore>();
        public List<Person> People = new List<Person>();
        public List<string> History = new List<string>();
        public HomeFixture Treasury = new HomeFixture();
        public List<IslandLink> Islands = new List<IslandLink>();
        public List<NoticeBoardRecord> NoticeBoards = new List<NoticeBoardRecord>();
        public List<ServiceOffer> ServiceOffers = new List<ServiceOffer>();
        public List<HouseholdSite> Homes = new List<HouseholdSite>();
        public List<CompanionBond> Bonds = new List<CompanionBond>();
        public List<HouseholdPregnancy> HouseholdPregnancies = new List<HouseholdPregnancy>();
        /// <summary>
        /// HasPopulationRoom weighs residents plus expected births against this value.
        /// </summary>
        public int PopulationLimit = 20;
        public List<string> ConsumedSouls = new List<string>();
        public List<VillageRequest> Requests = new List<VillageRequest>();
        /// <summary>
        /// Days left until NextOfferingDay, measured from today or else LastDay, with negatives
        /// clamped to 0. Example: NextOfferingDay 5 and today 4.25 give 0.75.
        /// </summary>
        public double OfferingRemaining(double? today = null) =>
            Math.Max(0, NextOfferingDay - Math.Max(0, today ?? LastDay));
        /// <summary>
        /// Copied into each new pregnancy as the parents' recovery period after the birth.
        /// </summary>
        public double ChildRecoveryDays = 2;
        /// <summary>
        /// Home the player's pregnancy is tied to. When empty, ExpectedChildren resolves it through
        /// the mother's private home, or else the longhouse.
        /// </summary>
        public string PregnancyHome = "";
        public double PregnancyRecoveryDays = 2;

        /// <summary>
        /// Counts each household pregnancy tied to the home. It adds one more when the player's
        /// pregnancy belongs here, either through PregnancyHome or, when that is empty, through the
        /// mother's current home. People.First expects PregnancyMother to name an existing person.
        /// </summary>
        public int ExpectedChildren(HouseholdSite home) =>
            HouseholdPregnancies.Count(p => p.Home == home.Id) +
            (PregnancyMother != "" && (PregnancyHome == home.Id ||
                (PregnancyHome == "" && (HomeOf(People.First(p => p.Id == PregnancyMother)) ?? Longhouse)?.Id == home.Id)) ? 1 : 0);

        /// <summary>
        /// Assigns occupants to beds in three passes. First the active player gets playerBedKey if
        /// that bed is here and they live here. Next each occupant keeps a remembered BedKey that
        /// is still free. Finally the rest take leftover beds in list order until beds run out.
        /// Example: beds [a, b] with occupants X (BedKey b), Y and Z give X→b, Y→a, and no entry
        /// for Z.
        /// </summary>
        public Dictionary<string, HomeFixture> BedReservations(HouseholdSite home, string playerBedKey = "")
        {
            Dictionary<string, HomeFixture> result = new Dictionary<string, HomeFixture>();
            // A copy, so taken beds can be removed without altering home.Beds.
            List<HomeFixture> unused = home.Beds.ToList();
            Person[] occupants = Occupants(home).ToArray();
            HomeFixture chosen = unused.FirstOrDefault(b => b.Key == playerBedKey);
            if (chosen != null && occupants.Any(p => p.Id == ActiveId))
            {
                result[ActiveId] = chosen;
                unused.Remove(chosen);
            }
            foreach (Person p in occupants.Where(p => p.BedKey != "" && !result.ContainsKey(p.Id)))
            {
                HomeFixture b = unused.FirstOrDefault(x => x.Key == p.BedKey);
                if (b != null)
                {
                    result[p.Id] = b;
                    unused.Remove(b);
                }
            }
            foreach (Person p in occupants.Where(p => !result.ContainsKey(p.Id)))
            {
                if (unused.Count == 0)
                {
                    break;
                }
                result[p.Id] = unused[0];
                unused.RemoveAt(0);
            }
            return result;
        }
        /// <summary>
        /// Returns "" when a newcomer can be admitted, otherwise the first blocking reason. Guests
        /// (courtship) need an adult, unmarried active player; population room and the offering
        /// wait apply to everyone. Example: NextOfferingDay 3 and today 2.5 give "Next offering in
        /// 0.50 in-game days."
        /// </summary>
        public string RecruitmentReadiness(bool guest, double? today = null)
        {
            if (guest && Active.Age < 18f) return "Courtship becomes available in adulthood.";
            if (guest && Partner != null) return "You already have a spouse. You can still welcome settlers.";
            if (!HasPopulationRoom) return "The settlement population limit has been reached.";
            double wait = OfferingRemaining(today);
            return wait > 0 ? "Next offering in " + wait.ToString("0.00") + " in-game days." : "";
        }

        /// <summary>
        /// The shared tail of Invite and WelcomeSettler. It rechecks readiness, requires a male or
        /// female model, pre-reserves a free longhouse bed, adds the person and pushes the next
        /// offering one day past today.
        /// </summary>
        private void Admit(Person person, bool guest, double? today)
        {
            string reason = RecruitmentReadiness(guest, today);
            Require(reason == "", reason);
            Require(person.Model == FamilyNames.Male || person.Model == FamilyNames.Female, "Choose a man or woman.");
            if (Longhouse != null)
            {
                // Keys already held by current longhouse occupants. The newcomer is not yet in
                // People, so they take no part in this reservation.
                string[] used = BedReservations(Longhouse).Values.Select(b => b.Key).ToArray();
                // Takes the first bed not in use, or "" when the longhouse is full.
                // BedReservations' last pass can still hand the newcomer a leftover bed later.
                person.BedKey = Longhouse.Beds.FirstOrDefault(b => !used.Contains(b.Key))?.Key ?? "";
            }
            People.Add(person);
            NextOfferingDay = Math.Max(0, today ?? LastDay) + 1;
        }
        /// <summary>
        /// The player couple must be married and live in the same private home; the home-level
        /// checks of ChildReadiness then apply.
        /// </summary>
        public string PlayerChildReadiness()
        {
            Person partner = Partner;
            if (partner == null || !Married(Active)) return "Both parents must be married adults.";
            HouseholdSite home = HomeOf(Active);
            if (home == null || HomeOf(partner) != home) return "Move your married household into a designated family home first.";
            return ChildReadiness(home);
        }

        /// <summary>
        /// Moves each parent's NextChildDay to at least LastDay plus days and never earlier;
        /// negative days count as 0. Example: LastDay 10, days 2 and NextChildDay 11 give 12.
        /// </summary>
        private void CompleteChildRecovery(string mother, string father, double days)
        {
            foreach (Person p in People.Where(p => p.Id == mother || p.Id == father))
            {
                p.NextChildDay = Math.Max(p.NextChildDay, Math.Max(0, LastDay) + Math.Max(0, days));
            }
        }

        /// <summary>
        /// Ends a pending arrival and sends the companion to the Home order.
        /// </summary>
        public void CompleteArrival(Person person)
        {
            Require(People.Contains(person) && person.Alive && person.ArrivalPending, "No pending arrival for this companion.");
            person.ArrivalPending = person.ArrivalStarted = false;
            person.Order = "Home";
        }
        /// <summary>
        /// Appends the entry and drops the oldest beyond HistoryKept; for example, at 201 entries
        /// the first one is removed.
        /// </summary>
        public void Remember(string entry)
        {
            History.Add(entry);
            if (History.Count > HistoryKept) History.RemoveRange(0, History.Count - HistoryKept);
        }
        /// <summary>
        /// Throws when ActiveId names nobody; Validate requires that it does.
        /// </summary>
        public Person Active => People.First(p => p.Id == ActiveId);
        /// <summary>
        /// Present people other than the active player; most resident-facing actions require
        /// membership here.
        /// </summary>
        public IEnumerable<Person> Residents => People.Where(p => p.Present && p.Id != ActiveId);
        /// <summary>
        /// The present person whose Id is the active player's Spouse, without checking that the
        /// spouse points back.
        /// </summary>
        public Person Partner => People.FirstOrDefault(p => p.Present && p.Id == Active.Spouse);
        /// <summary>
        /// Picks the eldest present child of the active player who has come of age, is at least 13
        /// and belongs to no independent village; null when there is none.
        /// </summary>
        public Person Heir => People.Where(p => p.Present && p.Id != ActiveId && p.CameOfAge && p.Age >= 13f &&
            p.IndependentVillage == "" && (p.ParentA == ActiveId || p.ParentB == ActiveId)).OrderByDescending(p => p.Age).FirstOrDefault();
        /// <summary>
        /// Starts a save with a single founder, who becomes the active player.
        /// </summary>
        public static FamilyState Create(long world, string name, int model)
        {
            Person founder = new Person { Name = name, Model = model };
            return new FamilyState { World = world, ActiveId = founder.Id, People = new List<Person> { founder } };
        }
        /// <summary>
        /// Checked in order, so a spouse who is also a relative is reported as Spouse. A sibling
        /// shares at least one non-empty parent id with the active player, in either parent slot.
        /// </summary>
        public string Relationship(Person p)
        {
            if (p.Id == Active.Spouse) return "Spouse";
            if (p.Id == Active.ParentA || p.Id == Active.ParentB) return "Parent";
            if (p.ParentA == ActiveId || p.ParentB == ActiveId) return "Child";
            if ((p.ParentA != "" && (p.ParentA == Active.ParentA || p.ParentA == Active.ParentB)) ||
                (p.ParentB != "" && (p.ParentB == Active.ParentA || p.ParentB == Active.ParentB))) return "Sibling";
            return p.Candidate ? "Guest" : "Family";
        }
        /// <summary>
        /// Readiness is checked here before the guest is built, and again inside Admit. The model
        /// defaults to the sex opposite the active player's, and the guest appears 2 units from
        /// home along X.
        /// </summary>
        public Person Invite(string name, int seed = 0, int model = -1, double? today = null)
        {
            string reason = RecruitmentReadiness(true, today);
            Require(reason == "", reason);
            Person newcomer = new Person
            {
                Name = name, Model = model < 0 ? (Active.Model == FamilyNames.Male ? FamilyNames.Female : FamilyNames.Male) : model, Candidate = true,
                Temperament = FamilyNames.Temperament(seed + name.Length), X = HomeX + 2, Y = HomeY, Z = HomeZ
            };
            Admit(newcomer, true, today);
            Remember(name + " answered the offering.");
            return newcomer;
        }
        public string NextGuestName(int seed) => FamilyNames.Name(Active.Model == FamilyNames.Male ? FamilyNames.Female : FamilyNames.Male,
            People.Select(p => p.Name), seed);
        /// <summary>
        /// Keeps only letters, digits, spaces, hyphens and apostrophes, then trims. Null counts as
        /// empty. The result must be 1 to 24 characters; for example, "  Bo!! " becomes "Bo".
        /// </summary>
        public void Rename(Person person, string requested)
        {
            Require(Residents.Contains(person), "Choose a living companion to rename.");
            string name = new string((requested ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '\'').ToArray()).Trim();
            Require(name.Length > 0, "Enter a name first.");
            Require(name.Length <= 24, "Names can contain at most 24 characters.");
            person.Name = name;
        }
        /// <summary>
        /// Raises affection by 15, capped at 100, with a 20-second cooldown measured in
        /// PlayedSeconds.
        /// </summary>
        public void Talk(Person p)
        {
            Require(p.Present && p.Id != ActiveId, "Choose a living family member.");
            Require(PlayedSeconds >= p.NextTalk, "Give them a little time before another conversation.");
            p.Affection = Math.Min(100, p.Affection + 15);
            p.NextTalk = PlayedSeconds + 20;
        }
        /// <summary>
        /// Raises affection by 20, capped at 100, with a 30-second cooldown.
        /// </summary>
        public void Gift(Person p)
        {
            Require(p.Present && p.Id != ActiveId, "Choose a living family member.");
            Require(PlayedSeconds >= p.NextGift, "They are still enjoying your last gift.");
            p.Affection = Math.Min(100, p.Affection + 20);
            p.NextGift = PlayedSeconds + 30;
        }
        /// <summary>
        /// The player marries p directly. p must accept commands, form a valid courtship pair with
        /// the player and have affection of at least 60.
        /// </summary>
        public void Marry(Person p)
        {
            RequireCanCommand(p);
            Require(CanCourt(Active, p), "Choose an unrelated, unmarried adult who has arrived.");
            Require(p.Affection >= 60, "Build affection to 60 first.");
            p.Candidate = false; p.Spouse = ActiveId; Active.Spouse = p.Id;
            Active.MarriedDay = p.MarriedDay = Math.Max(0, LastDay);
            // Clears proposals that involve either partner, so ApproveMarriage cannot marry one of
            // them to someone else.
            foreach (CompanionBond b in Bonds.Where(b => b.A == ActiveId || b.B == ActiveId || b.A == p.Id || b.B == p.Id)) b.Proposed = false;
            Remember(Active.Name + " and " + p.Name + " married.");
        }
        /// <summary>
        /// Ties the pregnancy to the current home and copies the recovery days at planning time.
        /// </summary>
        public void PlanChild(double pregnancyDays)
        {
            Person partner = Partner;
            string reason = PlayerChildReadiness();
            Require(reason == "", reason);
            PregnancyHome = HomeOf(Active).Id;
            PregnancyRecoveryDays = ChildRecoveryDays;
            // The female partner becomes the mother. ChildReadiness has already required the two
            // models to differ.
            PregnancyMother = Active.Model == FamilyNames.Female ? ActiveId : partner.Id;
            PregnancyFather = Active.Model == FamilyNames.Female ? partner.Id : ActiveId;
            // The birth falls at least 0.05 days ahead; for example, LastDay 7 and pregnancyDays 3
            // give BirthDay 10.
            BirthDay = Math.Max(0, LastDay) + Math.Max(.05, pregnancyDays); BirthAt = 0;
            Remember("A new child is expected.");
        }
        /// <summary>
        /// Turns elapsed world days into years of age. On the first call, or when time runs
        /// backwards, it only resyncs LastDay and returns 0. Otherwise elapsed days are capped at
        /// MaxDayStep and divided by daysPerYear (at least 0.01). Example: LastDay 4, totalDays 4.5
        /// and daysPerYear 10 give 0.05 years.
        /// </summary>
        public double AdvanceDays(double totalDays, double daysPerYear)
        {
            if (LastDay < 0 || totalDays < LastDay) { LastDay = totalDays; return 0; }
            double days = Math.Min(totalDays - LastDay, MaxDayStep);
            LastDay = totalDays;
            return days / Math.Max(.01, daysPerYear);
        }
        /// <summary>
        /// Frame update. It adds played seconds, ages present people, burns pyres down, and
        /// delivers the player's pregnancy once due. It returns the newborn, or null.
        /// </summary>
        public Person Tick(double seconds, double totalDays, double daysPerYear)
        {
            PlayedSeconds += seconds;
            double days = AdvanceDays(totalDays, daysPerYear);
            // Burning remains count down BurnSeconds and turn to Ashes when it reaches 0.
            foreach (Person remains in People.Where(p => !p.Alive && p.Remains == "Burning"))
            {
                remains.BurnSeconds = Math.Max(0, remains.BurnSeconds - (float)seconds);
                if (remains.BurnSeconds == 0)
                {
                    remains.Remains = "Ashes";
                    Remember(remains.Name + " was laid to rest.");
                }
            }
            foreach (Person p in People.Where(p => p.Present))
            {
                p.Age += (float)days;
            }
            // No birth while no pregnancy or due day exists, or before the due day.
            if (PregnancyMother == "" || BirthDay < 0 || Math.Max(0, LastDay) < BirthDay) return null;
            // Counts people with a ParentA, plus one; the parity of this index picks the child's
            // model below.
            int index = People.Count(p => p.ParentA != "") + 1;
            int model = index % 2 == 0 ? FamilyNames.Female : FamilyNames.Male;
            int seed = People.Count * 31 + index * 7 + (int)Math.Abs(World % 997);
            Person father = People.FirstOrDefault(p => p.Id == PregnancyFather);
            // If the birth home is gone, the child gets no household and is placed at the
            // settlement home coordinates.
            HouseholdSite birthHome = Homes.FirstOrDefault(h => h.Id == PregnancyHome);
            Person child = new Person
            {
                Name = FamilyNames.Name(model, People.Select(p => p.Name), seed),
                Patronymic = FamilyNames.Patronymic(father?.Name ?? "", model),
                Temperament = FamilyNames.Temperament(seed + 3), Model = model, Age = 0,
                ParentA = PregnancyMother, ParentB = PregnancyFather, HouseholdId = birthHome?.Id ?? "",
                X = birthHome?.X ?? HomeX, Y = birthHome?.Y ?? HomeY, Z = birthHome?.Z ?? HomeZ
            };
            People.Add(child); Remember(child.Name + " was born.");
            // Recovery is applied before the pregnancy fields are cleared, because it reads them.
            CompleteChildRecovery(PregnancyMother, PregnancyFather, PregnancyRecoveryDays);
            PregnancyMother = PregnancyFather = PregnancyHome = ""; BirthDay = -1; BirthAt = 0;
            return child;
        }
        /// <summary>
        /// Marks a child of the active player who is 13 or older as eligible for Heir; it can
        /// happen only once.
        /// </summary>
        public void ComeOfAge(Person p)
        {
            Require(p.Alive && p.Age >= 13f && (p.ParentA == ActiveId || p.ParentB == ActiveId), "Only your children aged 13 or older can become heirs.");
            Require(!p.CameOfAge, "Their coming-of-age ceremony has already taken place.");
            p.CameOfAge = true;
            Remember(p.Name + " came of age. Succession is now possible.");
        }
        /// <summary>
        /// Returns false if p is already dead. It clears the home project and soul data and leaves
        /// the remains on the ground. Expedition and request estates are settled next, and the
        /// player pregnancy is cancelled if its mother died.
        /// </summary>
        public bool RecordDeath(Person p, bool ofAge = false, bool notifyRelatives = true)
        {
            Require(People.Contains(p), "Family member is missing.");
            if (!p.Alive) return false;
            p.HomeProject = "";
            p.Alive = false; p.HealthFraction = 0; p.RecoverySeconds = 0; p.Remains = "Ground"; p.DiedOfAge = ofAge;
            p.SoulCollected = false;
            p.SoulToken = "";
            ExpeditionLegacy.Death(this, p, notifyRelatives);
            SettleRequestEstate(p);
            if (PregnancyMother == p.Id) { PregnancyMother = PregnancyFather = PregnancyHome = ""; BirthDay = -1; BirthAt = 0; }
            Remember(ofAge ? p.Name + " died peacefully of old age, aged " + ((int)p.Age) + "." : p.Name + " died. Their remains await a farewell.");
            return true;
        }
        /// <summary>
        /// Remains go through Ground, Carried, Ground, Pyre, Burning and Ashes, and only one body
        /// may be carried at a time.
        /// </summary>
        public void CarryRemains(Person p)
        {
            Require(!p.Alive && p.Remains == "Ground", "These remains cannot be picked up.");
            Require(!People.Any(x => x.Remains == "Carried"), "You are already carrying someone.");
            p.Remains = "Carried";
        }
        public void PlaceRemains(Person p, float x, float y, float z)
        {
            Require(!p.Alive && p.Remains == "Carried", "You are not carrying these remains.");
            p.X = x; p.Y = y; p.Z = z; p.Remains = "Ground";
        }
        public void PreparePyre(Person p)
        {
            Require(!p.Alive && p.Remains == "Ground", "Place the remains down first.");
            p.Remains = "Pyre";
        }
        public void LightPyre(Person p)
        {
            Require(!p.Alive && p.Remains == "Pyre", "Prepare a funeral pyre first.");
            // Tick counts these 30 seconds down before the remains become Ashes.
            p.Remains = "Burning"; p.BurnSeconds = 30; Remember("The funeral pyre was lit for " + p.Name + ".");
        }
        /// <summary>
        /// Returns 1 below elderAge, then falls linearly to FinalStrength at maxAge and stays
        /// there. Example: elderAge 60, maxAge 80 and age 70 give t = 0.5 and 1 - 0.6 × 0.5 = 0.7.
        /// </summary>
        public static float Frailty(float age, float elderAge, float maxAge)
        {
            if (age < elderAge) return 1;
            if (maxAge <= elderAge) return FinalStrength;
            float t = Math.Min(1, (age - elderAge) / (maxAge - elderAge));
            return Math.Max(FinalStrength, 1 - (1 - FinalStrength) * t);
        }
        public static bool HasBackpack(Person p) => p.Worn("Backpack")?.Prefab == BackpackPrefab;
        public static int PackSlots(Person p) => HasBackpack(p) ? 24 : 12;
        /// <summary>
        /// Scales the base capacity by 0.7 for minors and by Frailty, floors the result at 10, then
        /// doubles it with a backpack. Example: base 300 at age 70 with the Frailty above gives
        /// 210, or 420 with a backpack.
        /// </summary>
        public static float Capacity(Person p, float baseCapacity, float elderAge, float maxAge)
        {
            float youth = p.Age < 18f ? .7f : 1;
            return Math.Max(10, baseCapacity * youth * Frailty(p.Age, elderAge, maxAge)) * (HasBackpack(p) ? 2 : 1);
        }
        /// <summary>
        /// Children under 3 and absent people never ask. A negative LastMealDay means they have
        /// never eaten. The interval is at least 0.05 days.
        /// </summary>
        public static bool WantsAMeal(Person p, double today, double daysBetweenMeals)
        {
            if (!p.Present || p.Age < 3) return false;
            return p.LastMealDay < 0 || today - p.LastMealDay >= Math.Max(.05, daysBetweenMeals);
        }
        public static bool CanWork(Person p) => p.Present && !p.ArrivalPending && p.Works && p.Age >= 8f;
        public static bool CanHunt(Person p, float elderAge) => CanWork(p) && p.Age >= 18f && p.Age < elderAge;
        public static bool CanBeEquipped(Person p) => p.Present && p.Age >= 13f;
        /// <summary>
        /// The active player is excluded; their end goes through EndOfLife and succession instead.
        /// </summary>
        public List<Person> TakeAgeDeaths(float maxAge)
        {
            List<Person> dead = People.Where(p => p.Present && p.Id != ActiveId && p.Age >= maxAge).ToList();
            foreach (Person p in dead) RecordDeath(p, true);
            return dead;
        }
        public bool EndOfLife(float maxAge) => Active.Alive && Active.Age >= maxAge && Heir != null;
        /// <summary>
        /// Stages 1, 2 and 3 begin at 8, 3 and 1 years remaining. A message is returned only when
        /// the stage rises above the stored AgeWarning, so each stage warns once. Example: maxAge
        /// 80 and age 77.5 leave 2.5 years, which is stage 2.
        /// </summary>
        public string AgeWarningFor(Person p, float maxAge)
        {
            if (!p.Alive || p.Age < 18f) return null;
            float remaining = maxAge - p.Age;
            int stage = remaining <= 1 ? 3 : remaining <= 3 ? 2 : remaining <= 8 ? 1 : 0;
            if (stage <= p.AgeWarning) return null;
            p.AgeWarning = stage;
            bool player = p.Id == ActiveId;
            return stage == 3
                ? (player ? "Your hands are not what they were. Set your house in order." : p.Name + " has little time left. Sit with them while you can.")
                : stage == 2
                    ? (player ? "You are growing very old." : p.Name + " is growing very frail.")
                    : (player ? "Your years are catching up with you." : p.Name + " is growing old.");
        }
        /// <summary>
        /// Kills the active player and stores the heir in PendingHeir. ActiveId only changes in
        /// FinishSuccession, so in between Active still refers to the dead chieftain.
        /// </summary>
        public bool BeginSuccession(bool ofAge = false, bool notifyRelatives = true)
        {
            if (PendingHeir != "" || !Active.Alive) return false;
            Person heir = Heir;
            if (heir == null) return false;
            RecordDeath(Active, ofAge, notifyRelatives); PendingHeir = heir.Id;
            Remember(Active.Name + " died. " + heir.Name + " inherits the family legacy.");
            return true;
        }
        /// <summary>
        /// Makes the heir active, increments Generation and marks the heir's belongings as pending.
        /// </summary>
        public bool FinishSuccession()
        {
            if (PendingHeir == "") return false;
            Require(People.Any(p => p.Id == PendingHeir && p.Alive), "The pending heir is missing.");
            ActiveId = PendingHeir; PendingHeir = ""; Active.Order = "Home"; Generation++; PendingBelongings = ActiveId;
            return true;
        }
        /// <summary>
        /// In later generations, reopens pending belongings when the active player still carries
        /// gear or items.
        /// </summary>
        public void ResumeBelongings()
        {
            if (Generation > 1 && PendingBelongings == "" && (Active.HasGear || Active.Pack?.Count > 0 || Active.Personal?.Count > 0))
                PendingBelongings = ActiveId;
        }
        /// <summary>
        /// Clears the pending flag once the player holds no gear, pack or personal items, or when
        /// the caller says only unavailable items remain.
        /// </summary>
        public void CompleteBelongings(bool onlyUnavailableLeft = false)
        {
            if (PendingBelongings != ActiveId) return;
            if (onlyUnavailableLeft || (!Active.HasGear && !(Active.Pack?.Count > 0) && !(Active.Personal?.Count > 0)))
                PendingBelongings = "";
        }
        /// <summary>
        /// Returns 0, 1 (due) or 2 (desperate). A missing LastReliefDay, or time running backwards,
        /// resets the clock and returns 0. Example: an interval of 1 gives 1 at 1.2 days elapsed
        /// and 2 at 1.5.
        /// </summary>
        public static int ReliefUrgency(Person p, double today, double daysBetween)
        {
            if (!p.Present || p.Age < 3f) return 0;
            if (p.LastReliefDay < 0 || today < p.LastReliefDay) { p.LastReliefDay = today; return 0; }
            double interval = Math.Max(.05, daysBetween);
            double elapsed = today - p.LastReliefDay;
            if (elapsed >= interval * DesperateAfter) return 2;
            return elapsed >= interval ? 1 : 0;
        }
        public void Relieve(Person p, double today) { p.LastReliefDay = today; }
        /// <summary>
        /// Resets the relief clock, costs 5 affection (not below 0) and records a Mess. Only the
        /// newest MessesKept messes are kept.
        /// </summary>
        public Mess Accident(Person p, double today, float x, float y, float z)
        {
            if (Messes == null) Messes = new List<Mess>();
            p.LastReliefDay = today; p.Affection = Math.Max(0, p.Affection - 5);
            Mess m = new Mess { X = x, Y = y, Z = z, Day = today };
            Messes.Add(m);
            if (Messes.Count > MessesKept) Messes.RemoveRange(0, Messes.Count - MessesKept);
            return m;
        }
        public bool CleanUp(string id) => Messes != null && Messes.RemoveAll(m => m.Id == id) > 0;
        /// <summary>
        /// Straight-line distance from the home point; it is always false while no home has been
        /// designated.
        /// </summary>
        public bool NearHome(Mess m, float radius) => HasHome && Math.Sqrt(Sq(m.X - HomeX) + Sq(m.Y - HomeY) + Sq(m.Z - HomeZ)) <= radius;
        static double Sq(double v) { return v * v; }
        /// <summary>
        /// Runs at most once per in-game day; the first call or a backward jump only records the
        /// day. Each resident loses 2 affection per mess near home, up to 10. Example: 3 messes
        /// cost 6 and 7 messes cost 10.
        /// </summary>
        public int Stink(double today, float radius)
        {
            if (Messes == null) Messes = new List<Mess>();
            if (LastStinkDay < 0 || today < LastStinkDay) { LastStinkDay = today; return 0; }
            if (today - LastStinkDay < 1) return 0;
            LastStinkDay = today;
            int count = Messes.Count(m => NearHome(m, radius));
            if (count == 0) return 0;
            foreach (Person p in Residents) p.Affection = Math.Max(0, p.Affection - Math.Min(10, 2 * count));
            return count;
        }
        /// <summary>
        /// Restores an empty Messes list and gives any person without a temperament one derived
        /// from the hash of their Id.
        /// </summary>
        public void EnsurePersonDefaults()
        {
            if (Messes == null) Messes = new List<Mess>();
            foreach (Person p in People.Where(p => string.IsNullOrEmpty(p.Temperament))) p.Temperament = FamilyNames.Temperament(p.Id.GetHashCode());
        }
        /// <summary>
        /// Gives a player pregnancy that has no due day a birth one day after LastDay.
        /// </summary>
        public void MigratePregnancy()
        {
            if (PregnancyMother == "" || BirthDay >= 0) return;
            BirthDay = Math.Max(0, LastDay) + 1; BirthAt = 0;
            Remember("The expected child is now due within a day.");
        }
        /// <summary>
        /// Checks the version, unique person ids, per-person expedition data, remains, text limits,
        /// home origins, the carried-body count, the active player, the pending heir and soul
        /// records. It then runs the other Validate methods and throws at the first failure.
        /// </summary>
        public void Validate()
        {
            Require(Version == 1 || Version == 2 || Version == 3, "Unsupported family save version. Your original data has been preserved.");
            Require(People != null && People.Count > 0 && People.Select(p => p.Id).Distinct().Count() == People.Count, "Invalid family members. Your original data has been preserved.");
            foreach (Person p in People)
            {
                p.Expedition?.Validate();
                ExpeditionTrust.Validate(p);
                ExpeditionPersonality.Ensure(p);
                if (p.ExpeditionMemories == null)
                {
                    throw new InvalidOperationException("Missing expedition memories");
                }
                p.ExpeditionMemories.Validate();
                IndependenceIntent.Validate(p);
                ExpeditionLegacy.Validate(this, p);
                Require(ExpeditionRules.Biomes.Contains(p.HireDanger), "Invalid paid expedition danger");
                Require(p.BrokenExpeditionPromises >= 0 && p.BrokenExpeditionPromises <= 1000000 &&
                    (p.Expedition == null || p.Expedition.Worker == p.Id), "Invalid expedition participant or breach history");
            }
            // Remains must be a known state, and a living person's Remains must be empty.
            Require(People.All(p => new[] { "", "Ground", "Carried", "Pyre", "Burning", "Ashes" }.Contains(p.Remains) && (!p.Alive || p.Remains == "")), "Invalid family remains. Your original data has been preserved.");
            // Each saved remote-work string must be non-null and at most 1048576 characters.
            Require(People.All(p =>
                p.RemoteWorkState != null && p.RemoteWorkState.Length <= 1048576 &&
                p.RemoteJobState != null && p.RemoteJobState.Length <= 1048576 &&
                p.RemoteOffersState != null && p.RemoteOffersState.Length <= 1048576), "Invalid saved remote work state.");
            Require(People.All(p => !p.HasHomeOrigin || (!float.IsNaN(p.HomeOriginX) && !float.IsNaN(p.HomeOriginY) && !float.IsNaN(p.HomeOriginZ) &&
                !float.IsInfinity(p.HomeOriginX) && !float.IsInfinity(p.HomeOriginY) && !float.IsInfinity(p.HomeOriginZ))), "Invalid arrival home origin.");
            Require(People.All(p => p.HomeProject != null && p.HomeProject.Length <= 128), "Invalid saved home construction reservation.");
            // Only one body can be carried at a time, matching CarryRemains.
            Require(People.Count(p => p.Remains == "Carried") <= 1, "More than one carried body was found. Your original data has been preserved.");
            Require(People.Any(p => p.Id == ActiveId), "Active family member is missing.");
            Require(PendingHeir == "" || People.Any(p => p.Id == PendingHeir && p.Alive), "Pending heir is missing.");
            // Consumed soul tokens must be unique GUIDs in "N" form, at most 10000 of them.
            Require(ConsumedSouls != null && ConsumedSouls.Count <= 10000 && ConsumedSouls.Distinct().Count() == ConsumedSouls.Count && ConsumedSouls.All(t => Guid.TryParseExact(t, "N", out _)), "Invalid Soul Idol consumption records.");
            // A SoulToken is empty or a GUID in "N" form, and the active player must have none.
            Require(People.All(p => p.SoulToken != null && (p.SoulToken == "" || Guid.TryParseExact(p.SoulToken, "N", out _)) && (p.Id != ActiveId || p.SoulToken == "")), "Invalid stored soul identity.");
            ValidateDepartures();
            ValidateSettlement();
            ValidateRequests();
            ValidateProperty();
            ValidateIslands();
        }
        static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
        /// <summary>
        /// At most 16 islands, each with a non-blank, unique Key and finite coordinates.
        /// </summary>
        internal void ValidateIslands()
        {
            if (Islands == null || Islands.Count > 16 ||
                Islands.Any(l => l == null || string.IsNullOrWhiteSpace(l.Key) || float.IsNaN(l.X) || float.IsInfinity(l.X) ||
                    float.IsNaN(l.Y) || float.IsInfinity(l.Y) || float.IsNaN(l.Z) || float.IsInfinity(l.Z)) ||
                Islands.Select(l => l.Key).Distinct().Count() != Islands.Count)
                throw new InvalidOperationException("Invalid independent settlement records; original family data preserved.");
        }
        /// <summary>
        /// When someone dies, their employer refunds are settled first. Then each request they
        /// worked is cancelled if it was accepted, and the unpaid wage (Earned minus Paid) moves
        /// from escrow into their Personal items, stack by stack. Example: 30 owed with escrow
        /// stacks of 20 and 25 takes 20 and then 10, leaving a stack of 15.
        /// </summary>
        internal void SettleRequestEstate(Person person)
        {
            RefundEmployerEstate(person);
            foreach (VillageRequest request in Requests.Where(q => q.Worker == person.Id))
            {
                if (request.State == VillageRequest.ACCEPTED)
                    request.Cancel();
                int owed = request.Earned - request.Paid;
                // Loops over a copy because emptied stacks are removed from Escrow inside the
                // loop.
                foreach (PackItem item in request.Escrow.ToArray())
                {
                    if (owed <= 0) break;
                    int amount = Math.Min(item.Stack, owed);
                    person.Personal.Add(new PackItem { Prefab = item.Prefab, Quality = item.Quality, Stack = amount, Data = item.Data });
                    item.Stack -= amount; request.Paid += amount; owed -= amount;
                    if (item.Stack == 0) request.Escrow.Remove(item);
                }
            }
        }
        /// <summary>
        /// For requests p posted, open or accepted ones are cancelled and the outstanding refund
        /// (Refund minus Refunded) is moved from escrow into p's Personal items in the same
        /// stack-by-stack way.
        /// </summary>
        internal void RefundEmployerEstate(Person person)
        {
            foreach (VillageRequest request in Requests.Where(q => q.Employer == person.Id))
            {
                if (request.State == VillageRequest.OPEN || request.State == VillageRequest.ACCEPTED)
                    request.Cancel();
                int owed = request.Refund - request.Refunded;
                foreach (PackItem item in request.Escrow.ToArray())
                {
                    if (owed <= 0) break;
                    int amount = Math.Min(item.Stack, owed);
                    person.Personal.Add(new PackItem { Prefab = item.Prefab, Quality = item.Quality, Stack = amount, Data = item.Data });
                    item.Stack -= amount; request.Refunded += amount; owed -= amount;
                    if (item.Stack == 0) request.Escrow.Remove(item);
                }
            }
        }
        /// <summary>
        /// Every scheduling day must be finite and non-negative. Personal must hold at most 128
        /// items, each with a prefab, a stack of 1 to 100000 and a quality of at least 1.
        /// </summary>
        internal void ValidateProperty()
        {
            foreach (Person p in People)
            {
                if (double.IsNaN(p.NextHouseholdRequest) || double.IsInfinity(p.NextHouseholdRequest) ||
                    p.NextHouseholdRequest < 0 || p.Personal == null || p.Personal.Count > 128 ||
                    p.TradeRevision < 0 || double.IsNaN(p.NextSocialBreak) || double.IsInfinity(p.NextSocialBreak) || p.NextSocialBreak < 0 ||
                    double.IsNaN(p.SocialBreakUntil) || double.IsInfinity(p.SocialBreakUntil) || p.SocialBreakUntil < 0 ||
                    double.IsNaN(p.NextWorkDecision) || double.IsInfinity(p.NextWorkDecision) || p.NextWorkDecision < 0 ||
                    double.IsNaN(p.NextFoodPurchase) || double.IsInfinity(p.NextFoodPurchase) || p.NextFoodPurchase < 0 ||
                    double.IsNaN(p.NextToolPurchase) || double.IsInfinity(p.NextToolPurchase) || p.NextToolPurchase < 0 ||
                    double.IsNaN(p.NextConstructionPurchase) || double.IsInfinity(p.NextConstructionPurchase) || p.NextConstructionPurchase < 0 ||
                    p.Personal.Any(i => i == null || string.IsNullOrWhiteSpace(i.Prefab) || i.Stack < 1
                        || i.Stack > 100000 || i.Quality < 1))
                    throw new InvalidOperationException("Invalid personal property; original family data has been preserved.");
            }
        }
        public HouseholdSite Longhouse => Homes.FirstOrDefault(h => h.Longhouse);
        /// <summary>
        /// Counts residents plus expected births against the limit. Example: limit 20 with 18
        /// residents, one household pregnancy and a player pregnancy makes 20, so there is no room.
        /// </summary>
        public bool HasPopulationRoom => Residents.Count() + HouseholdPregnancies.Count + (PregnancyMother == "" ? 0 : 1) < PopulationLimit;
        /// <summary>
        /// Returns private homes only; people in the longhouse, or whose household is gone, get
        /// null.
        /// </summary>
        public HouseholdSite HomeOf(Person person) =>
            Homes.FirstOrDefault(h => h.Id == person.HouseholdId && !h.Longhouse);
        /// <summary>
        /// The longhouse holds present non-player people who have no private home, are not on an
        /// island and belong to no independent village. A private home holds the present people
        /// whose HouseholdId matches.
        /// </summary>
        public IEnumerable<Person> Occupants(HouseholdSite home) => People.Where(p => p.Present && (home.Longhouse ?
            p.Id != ActiveId && p.IslandId == "" && p.IndependentVillage == "" && HomeOf(p) == null : p.HouseholdId == home.Id));
        /// <summary>
        /// Both partners must be present and name each other, so a dead or absent spouse ends the
        /// marriage for every check here.
        /// </summary>
        public bool Married(Person person) => person.Present && People.Any(p => p.Present && p.Id == person.Spouse && p.Spouse == person.Id);
        public CompanionBond Bond(Person a, Person b) => Bonds.FirstOrDefault(x => (x.A == a.Id && x.B == b.Id) || (x.A == b.Id && x.B == a.Id));
        /// <summary>
        /// Collects each person's id plus every known ancestor and reports a relation when the two
        /// sets share any id. This covers the person themself, parents, siblings and cousins.
        /// </summary>
        public bool Related(Person a, Person b)
        {
            HashSet<string> Ancestors(Person person)
            {
                HashSet<string> found = new HashSet<string>();
                Stack<string> visit = new Stack<string>();
                visit.Push(person.Id);
                while (visit.Count > 0)
                {
                    string id = visit.Pop();
                    // Empty parent ids are skipped, and ids already found are not revisited, which
                    // also stops any loop in the parent links.
                    if (id == "" || !found.Add(id)) continue;
                    Person record = People.FirstOrDefault(x => x.Id == id);
                    if (record != null) { visit.Push(record.ParentA); visit.Push(record.ParentB); }
                }
                return found;
            }
            return Ancestors(a).Overlaps(Ancestors(b));
        }
        /// <summary>
        /// Courtship needs two different present adults of the same village who are settled,
        /// unreserved, unmarried and unrelated.
        /// </summary>
        public bool CanCourt(Person a, Person b) => a != b && People.Contains(a) && People.Contains(b) &&
            a.Present && b.Present && !a.ArrivalPending && !b.ArrivalPending && !a.BuildingHome && !b.BuildingHome &&
            a.HomeSite == null && b.HomeSite == null &&
            a.IndependentVillage == b.IndependentVillage &&
            a.Age >= 18f && b.Age >= 18f && !Married(a) && !Married(b) && !Related(a, b);
        /// <summary>
        /// Each pair meets at most once per 60 seconds. Equal temperaments gain 7 affection and
        /// different ones gain 5, except that every 7th meeting of a mismatched pair is a
        /// disagreement costing 2. Affection stays within 0..100.
        /// </summary>
        public string Socialize(Person a, Person b)
        {
            Require(a != b && Residents.Contains(a) && Residents.Contains(b) && a.Age >= 3f && b.Age >= 3f, "Choose two living companions.");
            CompanionBond bond = Bond(a, b);
            if (bond == null) { bond = new CompanionBond { A = a.Id, B = b.Id }; Bonds.Add(bond); }
            if (PlayedSeconds < bond.NextMeeting) return "";
            bond.NextMeeting = PlayedSeconds + 60; bond.Meetings++;
            bool disagreement = a.Temperament != b.Temperament && bond.Meetings % 7 == 0;
            bond.Affection = Math.Max(0, Math.Min(100, bond.Affection + (disagreement ? -2 : a.Temperament == b.Temperament ? 7 : 5)));
            // A proposal is raised once, at affection 70, and not before the delay set by
            // DeferMarriage has passed.
            if (CanCourt(a, b) && bond.Affection >= 70 && !bond.Proposed && LastDay >= bond.ProposalAfter)
            {
                bond.Proposed = true;
                string entry = a.Name + " and " + b.Name + " are making plans for a household together.";
                Remember(entry);
                return entry;
            }
            return a.Name + " and " + b.Name + (disagreement ? " have a small disagreement." : " spend time together.");
        }
        /// <summary>
        /// Rechecks the pair, since they may have married or changed state since the proposal.
        /// </summary>
        public void ApproveMarriage(CompanionBond bond)
        {
            Require(Bonds.Contains(bond) && bond.Proposed, "This proposal is no longer available.");
            Person a = People.FirstOrDefault(p => p.Id == bond.A), b = People.FirstOrDefault(p => p.Id == bond.B);
            Require(a != null && b != null && CanCourt(a, b), "Both companions must be unrelated, unmarried adults.");
            a.Candidate = b.Candidate = false; a.Spouse = b.Id; b.Spouse = a.Id;
            a.MarriedDay = b.MarriedDay = Math.Max(0, LastDay);
            // Clears every other proposal that involves either new spouse.
            foreach (CompanionBond x in Bonds.Where(x => x.A == a.Id || x.B == a.Id || x.A == b.Id || x.B == b.Id)) x.Proposed = false;
            Remember(a.Name + " and " + b.Name + " married. They can now claim a family home.");
        }
        public void DeferMarriage(CompanionBond bond)
        {
            Require(Bonds.Contains(bond), "Proposal missing.");
            // Drops the proposal and blocks a new one for 2 days.
            bond.Proposed = false; bond.ProposalAfter = Math.Max(0, LastDay) + 2;
        }
        /// <summary>
        /// Adds a new home or replaces the one with the same Id. An existing home cannot change its
        /// village or type, and beds and chests cannot be shared with another home.
        /// </summary>
        public void Designate(HouseholdSite site)
        {
            Require(!Homes.Any(h => h.Id == site.Id && h.IndependentVillage != site.IndependentVillage), "Independent home ownership cannot be reassigned.");
            Require(!string.IsNullOrWhiteSpace(site.Name) && site.Name.Length <= 32, "Give the home a name of 1 to 32 characters.");
            // The longhouse and starter homes need one bed; other family homes need two.
            Require(site.Beds.Count >= (site.Longhouse || site.Starter ? 1 : 2), site.Longhouse ? "The longhouse needs at least one companion bed." : "A family home needs at least two beds.");
            Require(site.Storage.Any(), "Choose at least one chest.");
            string[] keys = site.Beds.Select(b => b.Key).Concat(site.Storage.Select(c => c.Key)).ToArray();
            Require(keys.All(k => !string.IsNullOrEmpty(k)) && keys.Distinct().Count() == keys.Length, "Choose distinct beds and a chest.");
            Require(!Homes.Any(h => h.Id != site.Id && h.Beds.Select(b => b.Key).Concat(h.Storage.Select(c => c.Key)).Intersect(keys).Any()), "A bed or chest already belongs to another home.");
            Require(!site.Longhouse || !Homes.Any(h => h.Longhouse && h.Id != site.Id), "Edit the existing longhouse to move it.");
            HouseholdSite existing = Homes.FirstOrDefault(h => h.Id == site.Id);
            Require(existing == null || existing.Longhouse == site.Longhouse, "A home's type cannot be changed.");
            if (existing != null)
            {
                // A replacement must still have a bed for each current occupant and expected
                // child.
                Require(site.Beds.Count >= Occupants(existing).Count() + ExpectedChildren(existing), "Keep a bed for every resident and expected child.");
                Homes.Remove(existing);
            }
            Homes.Add(site);
            // The longhouse position becomes the settlement home point used by arrivals, births
            // and NearHome.
            if (site.Longhouse) { HasHome = true; HomeX = site.X; HomeY = site.Y; HomeZ = site.Z; }
            // Occupants lose HasBed so they settle into the updated beds.
            foreach (Person p in Occupants(site)) p.HasBed = false;
            Remember(site.Name + " was designated as " + (site.Longhouse ? "the longhouse." : "a family home."));
        }
        /// <summary>
        /// Removes an empty, non-longhouse home that belongs to no independent village and has no
        /// expected births.
        /// </summary>
        public void RemoveHome(HouseholdSite home)
        {
            Require(home.IndependentVillage == "", "That home belongs to an independent village.");
            Require(Homes.Contains(home) && !Occupants(home).Any() && ExpectedChildren(home) == 0, "An occupied home cannot be removed.");
            Require(!home.Longhouse, "Edit the longhouse rather than removing it.");
            Homes.Remove(home);
            // Clears the HouseholdId of absent or dead people who still point at the removed home.
            foreach (Person p in People.Where(p => p.HouseholdId == home.Id)) { p.HouseholdId = ""; p.HasBed = false; }
            Remember(home.Name + " is no longer a family home.");
        }
        /// <summary>
        /// Gives the births the home would expect after the move. These are its current expected
        /// births, plus moving mothers' pregnancies tied elsewhere, plus one if the player
        /// pregnancy's mother moves while it resolves to another home.
        /// </summary>
        private int ExpectedAfterHouseholdMove(HouseholdSite home, Person[] moving)
        {
            int arriving = HouseholdPregnancies.Count(g => g.Home != home.Id &&
                moving.Any(p => p.Id == g.Mother));
            Person pregnancyMother = People.FirstOrDefault(p => p.Id == PregnancyMother);
            // Resolves the player pregnancy's home with the same fallback as ExpectedChildren.
            string pregnancyHomeId = PregnancyHome != "" ? PregnancyHome :
                (pregnancyMother != null ? HomeOf(pregnancyMother) ?? Longhouse : null)?.Id ?? "";
            if (PregnancyMother != "" && pregnancyHomeId != home.Id &&
                moving.Any(p => p.Id == PregnancyMother))
            {
                arriving++;
            }
            return ExpectedChildren(home) + arriving;
        }

        /// <summary>
        /// Ties moving mothers' pregnancies to the new home and restarts the home's growth
        /// readiness.
        /// </summary>
        private void TransferHouseholdPregnancies(HouseholdSite home, Person[] moving)
        {
            foreach (HouseholdPregnancy pregnancy in HouseholdPregnancies.Where(g => moving.Any(p => p.Id == g.Mother)))
            {
                pregnancy.Home = home.Id;
            }
            if (PregnancyMother != "" && moving.Any(p => p.Id == PregnancyMother))
            {
                PregnancyHome = home.Id;
            }
            home.GrowthReadySince = -1;
            home.GrowthStatus = "Verifying food, warmth and safety for the newly settled household";
        }

        /// <summary>
        /// Moves a married adult couple and their minors into an empty private home. Either spouse
        /// may leave a starter home but not another private home.
        /// </summary>
        public bool ClaimHome(HouseholdSite home, Person a, Person b)
        {
            if (home.IndependentVillage != a.IndependentVillage || a.IndependentVillage != b.IndependentVillage ||
                !Homes.Contains(home) || home.Longhouse || Occupants(home).Any() ||
                !People.Contains(a) || !People.Contains(b) || a.ArrivalPending || b.ArrivalPending ||
                a.Age < 18f || b.Age < 18f || !Married(a) || a.Spouse != b.Id ||
                HomeOf(a) is { Starter: false } || HomeOf(b) is { Starter: false })
            {
                return false;
            }
            Person[] minors = Residents.Where(p => p.IndependentVillage == a.IndependentVillage && p.Age < 18f && (p.ParentA == a.Id || p.ParentB == a.Id || p.ParentA == b.Id || p.ParentB == b.Id)).ToArray();
            Person[] moving = new[] { a, b }.Concat(minors).Distinct().ToArray();
            // Refuses when a pregnancy of someone who is not moving is already tied to this home.
            if (HouseholdPregnancies.Any(g => g.Home == home.Id && !moving.Any(p => p.Id == g.Mother)) ||
                (PregnancyMother != "" && PregnancyHome == home.Id && !moving.Any(p => p.Id == PregnancyMother)))
                return false;
            // Needs a bed for every mover and every birth expected after the move.
            if (home.Beds.Count < moving.Length + ExpectedAfterHouseholdMove(home, moving)) return false;
            if (a.MarriedDay < 0) a.MarriedDay = Math.Max(0, LastDay);
            if (b.MarriedDay < 0) b.MarriedDay = Math.Max(0, LastDay);
            foreach (Person p in moving) { p.HouseholdId = home.Id; p.HasBed = false; p.BedKey = ""; }
            TransferHouseholdPregnancies(home, moving);
            Remember(a.Name + " and " + b.Name + " have moved into " + home.Name + ".");
            return true;
        }

        /// <summary>
        /// Moves newcomer and their minors not already living there into the spouse's private home,
        /// as long as it has beds for the existing occupants, the movers and the expected births.
        /// </summary>
        public bool JoinSpouseHome(Person newcomer, Person spouse)
        {
            HouseholdSite home = HomeOf(spouse);
            if (home == null || home.IndependentVillage != newcomer.IndependentVillage ||
                newcomer.IndependentVillage != spouse.IndependentVillage ||
                !People.Contains(newcomer) || !People.Contains(spouse) || newcomer.ArrivalPending ||
                spouse.ArrivalPending || !Married(newcomer) || newcomer.Spouse != spouse.Id ||
                HomeOf(newcomer) != null)
                return false;
            Person[] minors = Residents.Where(p => p.IndependentVillage == newcomer.IndependentVillage && p.Age < 18f && (p.ParentA == newcomer.Id || p.ParentB == newcomer.Id) && p.HouseholdId != home.Id).ToArray();
            Person[] moving = new[] { newcomer }.Concat(minors).Distinct().ToArray();
            if (home.Beds.Count < Occupants(home).Count() + moving.Length + ExpectedAfterHouseholdMove(home, moving)) return false;
            foreach (Person p in moving) { p.HouseholdId = home.Id; p.HasBed = false; p.BedKey = ""; }
            TransferHouseholdPregnancies(home, moving);
            Remember(newcomer.Name + " moved in with " + spouse.Name + " at " + home.Name + ".");
            return true;
        }

        /// <summary>
        /// Returns "" when the home's couple may plan a child, otherwise the first failed check in
        /// this order.
        /// </summary>
        public string ChildReadiness(HouseholdSite home)
        {
            Person[] parents = Occupants(home).Where(p => p.Age >= 18f && Married(p)).ToArray();
            if (home.Longhouse || parents.Length != 2 || parents[0].Spouse != parents[1].Id) return "A married couple must live here first.";
            if (parents.Any(DepartureRules.Leaving)) return "The parents are leaving after mistreatment; they need a safe settled home before planning a child.";
            if (parents.Any(p => p.IndependentVillage != home.IndependentVillage)) return "Both parents must belong to this home's village.";
            if (parents.Any(p => p.ArrivalPending)) return "Wait for both parents to arrive.";
            if (parents.Any(p => p.Id == PregnancyMother || p.Id == PregnancyFather) || HouseholdPregnancies.Any(x => parents.Any(p => p.Id == x.Mother || p.Id == x.Father))) return "Already expecting a child.";
            if (parents[0].Model == parents[1].Model) return "This couple cannot have a biological child together.";
            if (HouseholdPregnancies.Any(p => p.Home == home.Id)) return "Already expecting a child.";
            // Needs at least one bed more than its current occupants.
            if (home.Beds.Count <= Occupants(home).Count()) return "Needs a spare bed for a child.";
            if (!HasPopulationRoom) return "The settlement population limit has been reached.";
            if (parents.Any(p => Math.Max(0, LastDay) < p.NextChildDay)) return "The parents need more time before another child.";
            return "";
        }

        /// <summary>
        /// Registers a household pregnancy for the home's couple, due at least 0.05 days ahead.
        /// </summary>
        public void PlanHouseholdChild(HouseholdSite home, double days)
        {
            Require(Homes.Contains(home), "Home missing.");
            string reason = ChildReadiness(home);
            Require(reason == "", reason);
            Person[] parents = Occupants(home).Where(p => p.Age >= 18f && Married(p)).ToArray();
            // ChildReadiness has already required the two parents to have different models.
            Person mother = parents.First(p => p.Model == FamilyNames.Female), father = parents.First(p => p.Model == FamilyNames.Male);
            HouseholdPregnancies.Add(new HouseholdPregnancy { Mother = mother.Id, Father = father.Id, Home = home.Id,
                Due = Math.Max(0, LastDay) + Math.Max(.05, days), RecoveryDays = ChildRecoveryDays });
            Remember(mother.Name + " and " + father.Name + " are expecting a child in " + home.Name + ".");
        }

        /// <summary>
        /// Runs the household steps. Unmarried adult children who did not choose their household
        /// return to the longhouse while it has room. Due household pregnancies give birth, and
        /// proposals that are no longer valid are dropped. It returns the newborns.
        /// </summary>
        public List<Person> TickHouseholds()
        {
            // Where is evaluated lazily, so each person moved counts toward the longhouse before
            // the next person is tested. Moves therefore stop once its beds are full.
            foreach (Person p in Residents.Where(p => p.HouseholdId != "" && !p.HouseholdByChoice && p.Age >= 18f && p.MarriedDay < 0 && !Married(p) && (p.ParentA != "" || p.ParentB != "") && Longhouse != null && Occupants(Longhouse).Count() + ExpectedChildren(Longhouse) < Longhouse.Beds.Count))
            {
                p.HouseholdId = ""; p.HasBed = false; p.BedKey = "";
            }
            List<Person> born = new List<Person>();
            // Loops over a copy because pregnancies are removed inside the loop.
            foreach (HouseholdPregnancy pregnancy in HouseholdPregnancies.ToArray())
            {
                Person mother = People.FirstOrDefault(p => p.Id == pregnancy.Mother && p.Alive);
                // A pregnancy whose mother is dead or missing is dropped without a birth.
                if (mother == null) { HouseholdPregnancies.Remove(pregnancy); continue; }
                if (LastDay < pregnancy.Due) continue;
                Person father = People.FirstOrDefault(p => p.Id == pregnancy.Father);
                HouseholdSite birthHome = Homes.FirstOrDefault(h => h.Id == pregnancy.Home);
                int index = People.Count;
                // The model comes from the parity of the population count.
                int model = index % 2;
                int seed = index * 31 + (int)Math.Abs(World % 997);
                Person child = new Person
                {
                    Name = FamilyNames.Name(model, People.Select(p => p.Name), seed),
                    Patronymic = FamilyNames.Patronymic(father?.Name ?? "", model),
                    Temperament = FamilyNames.Temperament(seed), Age = 0, Model = model,
                    IndependentVillage = mother.IndependentVillage,
                    HouseholdByChoice = mother.IndependentVillage != "",
                    ParentA = mother.Id, ParentB = pregnancy.Father,
                    HouseholdId = birthHome?.Id ?? "",
                    X = birthHome?.X ?? HomeX, Y = birthHome?.Y ?? HomeY, Z = birthHome?.Z ?? HomeZ
                };
                People.Add(child); born.Add(child); HouseholdPregnancies.Remove(pregnancy);
                CompleteChildRecovery(pregnancy.Mother, pregnancy.Father, pregnancy.RecoveryDays);
                Remember(child.Name + " was born to " + mother.Name + " and " + (father?.Name ?? "their partner") + ".");
            }
            foreach (CompanionBond bond in Bonds.Where(b => b.Proposed).ToArray())
            {
                Person a = People.FirstOrDefault(p => p.Id == bond.A), b = People.FirstOrDefault(p => p.Id == bond.B);
                if (a == null || b == null || !CanCourt(a, b)) bond.Proposed = false;
            }
            return born;
        }

        /// <summary>
        /// Admits a settler chosen by the player rather than a courtship guest, placed at the
        /// settlement home point.
        /// </summary>
        public Person WelcomeSettler(int model, double? today = null)
        {
            string reason = RecruitmentReadiness(false, today);
            Require(reason == "", reason);
            int seed = People.Count * 37;
            Person settler = new Person
            {
                Name = FamilyNames.Name(model, People.Select(p => p.Name), seed),
                Model = model, Temperament = FamilyNames.Temperament(seed),
                X = HomeX, Y = HomeY, Z = HomeZ
            };
            Admit(settler, false, today);
            Remember(settler.Name + " was welcomed to the settlement.");
            return settler;
        }

        /// <summary>
        /// Replaces null lists with empty ones before checking home, fixture, residence, pregnancy
        /// and bond records.
        /// </summary>
        void ValidateSettlement()
        {
            if (Homes == null) Homes = new List<HouseholdSite>();
            if (Bonds == null) Bonds = new List<CompanionBond>();
            if (HouseholdPregnancies == null) HouseholdPregnancies = new List<HouseholdPregnancy>();
            Require(People.All(p => p.HomeSite == null || p.HomeSite.Valid), "Invalid autonomous home reservation.");
            Require(Homes.All(h => h != null && !string.IsNullOrEmpty(h.Id) && h.Beds != null && h.Chest != null && h.Storage.Any() &&
                double.IsFinite(h.GrowthReadySince) && h.GrowthReadySince >= -1 &&
                double.IsFinite(h.NextGrowthDay) && h.NextGrowthDay >= 0 &&
                h.GrowthStatus != null && h.GrowthStatus.Length <= 512 &&
                (h.Access == null || h.Access.Surveyed && h.Access.Project == h.Id)) &&
                Homes.Select(h => h.Id).Distinct().Count() == Homes.Count &&
                Homes.Count(h => h.Longhouse) <= 1, "Invalid household records.");
            // Bed and chest keys must be non-empty and unique across all homes.
            HomeFixture[] fixtures = Homes.SelectMany(h => h.Beds.Concat(h.Storage)).ToArray();
            Require(fixtures.All(f => f != null && !string.IsNullOrEmpty(f.Key)) && fixtures.Select(f => f.Key).Distinct().Count() == fixtures.Length,
                "Household fixtures overlap or are missing.");
            // HouseholdId must be empty or a private home, never the longhouse.
            Require(People.All(p => p.HouseholdId == "" || Homes.Any(h => !h.Longhouse && h.Id == p.HouseholdId)), "A resident's household is missing.");
            // Each pregnancy's parents and home must exist, and each mother may have only one
            // household pregnancy.
            Require(HouseholdPregnancies.All(p => p != null && People.Any(x => x.Id == p.Mother) &&
                People.Any(x => x.Id == p.Father) && Homes.Any(h => h.Id == p.Home)) &&
                HouseholdPregnancies.Select(p => p.Mother).Distinct().Count() == HouseholdPregnancies.Count,
                "Invalid household pregnancies.");
            Require(Bonds.All(b => b != null && b.A != b.B && People.Any(p => p.Id == b.A) && People.Any(p => p.Id == b.B)), "Invalid companion relationships.");
        }
        /// <summary>
        /// Independent villagers and people leaving after mistreatment refuse orders, and so do
        /// people building or holding a home reservation.
        /// </summary>
        public void RequireCanCommand(Person p)
        {
            Require(p.IndependentVillage == "" && !DepartureRules.Leaving(p), "My life is my own now. I will not take your orders.");
            RequireHousingCommand(p);
        }
        void RequireHousingCommand(Person p) => Require(!p.BuildingHome && p.HomeSite == null, "I am building my approved home. Commands resume when the home is finished.");
        /// <summary>
        /// Only an arrived, unmarried, non-guest adult resident who has no home, reservation or
        /// project and is not in the player's household may ask for a home.
        /// </summary>
        internal bool CanRequestOwnHome(Person p)
        {
            return Residents.Contains(p) && p.Age >= 18 && !p.Candidate && !p.ArrivalPending && p.IslandId == "" &&
                !p.BuildingHome && p.HomeSite == null && !Married(p) && !PlayerHouseholdMember(p) && HomeOf(p) == null;
        }
        /// <summary>
        /// Records the construction key (up to 128 characters), sends the resident home to work on
        /// it and clears their wish.
        /// </summary>
        internal void ReserveHomeProject(Person p, string key)
        {
            Require(Residents.Contains(p) && !p.BuildingHome && !string.IsNullOrWhiteSpace(key) && key.Length <= 128, "This resident already has a construction project.");
            p.HomeProject = key; p.Order = "Home"; p.Works = true; p.Intention = "Building my approved home"; p.Wish = p.WishValue = "";
        }
        /// <summary>
        /// Checks a claim on an empty home with no expected births. It needs one bed for a single
        /// adult or two for a couple, plus one per minor child of either partner.
        /// </summary>
        internal bool CanClaimVacantHome(HouseholdSite home, Person p)
        {
            if (home.IndependentVillage != p.IndependentVillage || !Homes.Contains(home) || home.Longhouse || Occupants(home).Any() ||
                ExpectedChildren(home) > 0 || !Residents.Contains(p) || p.Age < 18 ||
                p.ArrivalPending || p.Candidate || p.IslandId != "" || p.BuildingHome ||
                HomeOf(p) != null || PlayerHouseholdMember(p)) return false;
            Person spouse = Married(p) ? Residents.FirstOrDefault(s => s.Id == p.Spouse) : null;
            if (Married(p) && (spouse == null || spouse.BuildingHome || spouse.ArrivalPending ||
                spouse.IslandId != "" || HomeOf(spouse) != null)) return false;
            int dependents = Residents.Count(c => c.IndependentVillage == p.IndependentVillage &&
                c.Age < 18 && (c.ParentA == p.Id || c.ParentB == p.Id ||
                    spouse != null && (c.ParentA == spouse.Id || c.ParentB == spouse.Id)));
            return home.Beds.Count >= (spouse == null ? 1 : 2) + dependents;
        }
        /// <summary>
        /// A married claimant goes through ClaimHome with the spouse; a single one goes through
        /// ClaimOwnHome.
        /// </summary>
        internal bool ClaimVacantHome(HouseholdSite home, Person p)
        {
            if (!CanClaimVacantHome(home, p)) return false;
            Person spouse = Married(p) ? Residents.First(s => s.Id == p.Spouse) : null;
            return spouse != null ? ClaimHome(home, p, spouse) : ClaimOwnHome(home, p);
        }
        /// <summary>
        /// Moves an unmarried adult and their minors into an empty private home that has a bed for
        /// each of them.
        /// </summary>
        internal bool ClaimOwnHome(HouseholdSite home, Person p)
        {
            if (home.IndependentVillage != p.IndependentVillage || !Homes.Contains(home) || home.Longhouse ||
                Occupants(home).Any() || !Residents.Contains(p) || p.Age < 18f ||
                p.ArrivalPending || Married(p) || HomeOf(p) != null) return false;
            Person[] dependents = Residents.Where(c => c.IndependentVillage == p.IndependentVillage &&
                c.Age < 18f && (c.ParentA == p.Id || c.ParentB == p.Id)).ToArray();
            if (home.Beds.Count < 1 + dependents.Length) return false;
            foreach (Person someone in new[] { p }.Concat(dependents)) { someone.HouseholdId = home.Id; someone.HasBed = false; someone.BedKey = ""; }
            p.HouseholdByChoice = true;
            Remember(p.Name + " moved into " + home.Name + ".");
            return true;
        }

        /// <summary>
        /// Covers people outside independent villages who are the player, the player's spouse, or
        /// residents of the player's private home. It also covers minors related to the player
        /// through any shared ancestor.
        /// </summary>
        public bool PlayerHouseholdMember(Person p) => p.IndependentVillage == "" &&
            (p.Id == ActiveId || p.Spouse == ActiveId ||
                HomeOf(Active) is { } home && p.HouseholdId == home.Id ||
                p.Age < 18f && Related(Active, p));

        /// <summary>
        /// Checked in order, so an independent villager or a leaver is reported as such even when
        /// other roles would also fit.
        /// </summary>
        public string ResidentRole(Person p)
        {
            if (p.IndependentVillage != "") return "Independent villager";
            if (DepartureRules.Leaving(p)) return "Leaving your village";
            if (p.Id == ActiveId) return "Chieftain";
            if (p.Order == "Follow") return "Follower";
            if (p.Candidate) return "Guest";
            return PlayerHouseholdMember(p) ? "Household member" : "Free settler";
        }

        /// <summary>
        /// Moves an unmarried adult settler with no minor children into the player's private home.
        /// </summary>
        public void JoinPlayerHousehold(Person p, string playerBedKey = "")
        {
            RequireCanCommand(p);
            Require(Residents.Contains(p) && p.IslandId == "" && p.Age >= 18f && !p.ArrivalPending && !p.Candidate && !Married(p) && HomeOf(p) == null, "Only an arrived, unmarried adult settler without a private home can join.");
            Require(!People.Any(c => c.Alive && c.Age < 18f && (c.ParentA == p.Id || c.ParentB == p.Id)), "Move parents and dependent children together through family housing.");
            Require(p.Happiness >= 50, "I need to feel safe and settled before joining your household.");
            HouseholdSite home = HomeOf(Active);
            Require(home != null, "Designate and occupy your own family home first.");
            // Requires a free bed after counting the occupants and expected births.
            Require(Occupants(home).Count() + ExpectedChildren(home) < home.Beds.Count, "Your home needs a free bed beyond its residents and expected children.");
            // Passing playerBedKey keeps the player's chosen bed out of the candidates.
            string[] used = BedReservations(home, playerBedKey).Values.Select(b => b.Key).ToArray();
            HomeFixture bed = home.Beds.FirstOrDefault(b => !used.Contains(b.Key));
            Require(bed != null, "Your home has no unreserved bed.");
            p.HouseholdByChoice = true;
            p.HouseholdId = home.Id;
            // Storing the key makes BedReservations' second pass keep this bed for them.
            p.BedKey = bed.Key;
            p.HasBed = false;
            p.IndependentWork = false;
            p.WorkChoiceSet = true;
            p.Intention = "Helping our household";
            Remember(p.Name + " joined " + Active.Name + "'s household at " + home.Name + ".");
        }

        /// <summary>
        /// Sends an unmarried adult with no minor children from the player's home back to the
        /// longhouse as a free settler, reserving a longhouse bed first.
        /// </summary>
        public void LeavePlayerHousehold(Person p)
        {
            RequireCanCommand(p);
            Require(Residents.Contains(p) && p.IslandId == "" && p.Id != ActiveId && !p.Candidate && p.Age >= 18f && !p.ArrivalPending && !Married(p) && HomeOf(p) != null && HomeOf(p) == HomeOf(Active), "Only an unmarried adult resident of your home can move out this way.");
            Require(!People.Any(c => c.Alive && c.Age < 18f && (c.ParentA == p.Id || c.ParentB == p.Id)), "Move parents and dependent children together through family housing.");
            HouseholdSite longhouse = Longhouse;
            Require(longhouse != null, "Designate a longhouse before they move out.");
            Require(Occupants(longhouse).Count() + ExpectedChildren(longhouse) < longhouse.Beds.Count, "The longhouse needs another free bed.");
            string[] used = BedReservations(longhouse).Values.Select(b => b.Key).ToArray();
            HomeFixture bed = longhouse.Beds.FirstOrDefault(b => !used.Contains(b.Key));
            Require(bed != null, "The longhouse has no unreserved bed.");
            p.HouseholdByChoice = false;
            p.HouseholdId = "";
            p.BedKey = bed.Key;
            p.HasBed = false;
            p.IndependentWork = true;
            p.WorkChoiceSet = true;
            // A NextWorkDecision of 0 lets them pick new work straight away.
            p.NextWorkDecision = 0;
            p.Intention = "Choosing my own work";
            Remember(p.Name + " moved to the longhouse as a free settler.");
        }

        /// <summary>
        /// At most 256 requests with unique Ids, each passing its own Validate. Board service jobs
        /// need Version 3, and each worker may hold at most one accepted request.
        /// </summary>
        internal void ValidateRequests()
        {
            NoticeContractRules.Validate(this);
            if (Requests == null || Requests.Count > 256 || Requests.Any(q => q == null) || Requests.Select(q => q.Id).Distinct().Count() != Requests.Count)
                throw new InvalidOperationException("Invalid village request registry.");
            if (Version < 3 && Requests.Any(BoardJobRules.Service))
                throw new InvalidOperationException("Board service jobs require family save schema 3.");
            foreach (VillageRequest request in Requests)
            {
                request.Validate();
            }
            if (Requests.Where(q => q.State == VillageRequest.ACCEPTED).GroupBy(q => q.Worker).Any(g => g.Count() > 1))
                throw new InvalidOperationException("A settler cannot accept two requests at once.");
        }
    }
}
