/*
 * Picks a short spoken line for a household member from the speaker's age band, the moment being
 * voiced and the speaker's temperament. Line is the entry point. It asks Bucket for an age band,
 * gathers the matching stock lines from Bank and the temperament lines from Flavour, then drops or
 * fills lines that carry the {name} placeholder and picks one at random. Every call shares two
 * pieces of static state: the LastSaid memory of each speaker's previous line per moment, and a
 * single Random. Forget wipes that memory, after which any speaker may repeat the line they said
 * just before.
 */
namespace ZalvaTor
{
    /// <summary>
    /// The class is static, so the repeat memory and the random source last for the whole process
    /// and are shared by every speaker; nothing here is held per instance.
    /// </summary>
    internal static class FamilyVoice
    {
        /// <summary>
        /// The last line each speaker said in each moment, so the same speaker
        /// does not say the same sentence twice in a row when other lines exist.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> LastSaid =
            new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Each value selects a bank in Bank and in Flavour. Its ToString name is also part of the
        /// LastSaid key, so each moment keeps its own memory of the last line.
        /// </summary>
        internal enum Moment
        {
            /// <summary>
            /// The three greetings are separate values; this class never decides which greeting
            /// fits, and the caller passes the one it wants.
            /// </summary>
            Greet, GreetWounded, GreetLongAway,
            Talk,
            Night,
            /// <summary>
            /// The Mourn and Farewell banks are built around the {name} placeholder, so these two
            /// moments depend on a subject; without one, most of their lines are skipped.
            /// </summary>
            Mourn, Farewell,
        }

        /// <summary>
        /// A single generator created without an explicit seed is reused by every call, so
        /// consecutive picks draw from one sequence rather than from fresh generators.
        /// </summary>
        private static readonly System.Random Chance = new System.Random();

        /// <summary>
        /// Drops the remembered last line for every speaker and every moment at once; there is no
        /// way to clear one speaker alone.
        /// </summary>
        internal static void Forget()
        {
            LastSaid.Clear();
        }

        /// <summary>
        /// Maps an age to one of exactly four stage strings that Bank switches on. The checks run
        /// in order, so the child and teen thresholds win over elderAge: with elderAge 10, a
        /// 12-year-old is still "Child" and a 15-year-old is "Teen".
        /// </summary>
        private static string Bucket(Person p, float elderAge)
        {
            // The test is strict less-than, so age 12.9 is "Child" and 13 is "Teen"; float ages
            // land on each boundary exactly as written.
            if (p.Age < 13f)
                return "Child";
            // Ages from 13 up to but not including 18 are "Teen"; 17.9 gives "Teen", while 18
            // falls through to the checks below.
            if (p.Age < 18f)
                return "Teen";
            // Elder starts at elderAge inclusive: with elderAge 60, age 60 is "Elder" and 59.5 is
            // "Adult".
            if (p.Age >= elderAge)
                return "Elder";
            // Covers every age from 18 up to just under elderAge.
            return "Adult";
        }

        /// <summary>
        /// Pick a line for this speaker at this moment, or "" if we have nothing
        /// to say. `subject` fills {name}; lines that need a subject are skipped
        /// when there is none.
        /// </summary>
        internal static string Line(Person speaker, Moment moment, float elderAge,
            string subject = null)
        {
            // Stage and temperament are worked out on every call with nothing cached, so a speaker
            // who ages across a threshold switches banks on the very next call.
            string stage = Bucket(speaker, elderAge);
            var bank = Bank(moment, stage);
            // An unrecognised or null temperament matches no case in Flavour and adds nothing,
            // leaving only the stage bank.
            var flavour = Flavour(moment, speaker.Temperament);

            // Bank and flavour lines go into one flat list with equal weight, so identical strings
            // from both sources count twice. For a Quiet child at Farewell with a subject, the
            // filled "Goodbye, {name}." line comes from both sources and is twice as likely as any
            // other line.
            var pool = new System.Collections.Generic.List<string>();
            // Concat yields the bank lines first and the flavour lines after. That order only
            // decides which index the random pick maps to, not the odds.
            foreach (string line in System.Linq.Enumerable.Concat(bank, flavour))
            {
                // With no subject, any line that needs one is dropped rather than spoken with a
                // gap. For example, an adult at Farewell without a subject loses every bank line
                // and every flavour line, since all of them carry {name}, and the pool ends up
                // empty.
                if (subject == null && line.Contains("{name}"))
                    continue;
                // Replace fills every occurrence of the placeholder. When subject is null, the
                // lines that reach this point have no placeholder, so the empty-string fallback
                // never changes their text.
                pool.Add(line.Replace("{name}", subject ?? ""));
            }
            // The empty string is the "nothing to say" result. It also covers a Moment value
            // outside the declared names, for which Bank and Flavour both return empty arrays.
            // Returning here leaves LastSaid untouched for this speaker and moment.
            if (pool.Count == 0)
                return "";

            // Prefer not to repeat what this speaker just said.
            string key = speaker.Id + ":" + moment.ToString();
            // The key joins the speaker's Id and the moment name, so Greet and GreetWounded are
            // remembered separately. The subject is not part of the key, so mourning two different
            // people shares one memory.
            string previous;
            // Filtering runs only when there are at least two candidates and a remembered line. A
            // one-line pool is returned as it is, even if it matches what was said last.
            if (pool.Count > 1 && LastSaid.TryGetValue(key, out previous))
            {
                // The comparison is made on the finished text after {name} is filled, so the same
                // template with a different subject counts as fresh. Every copy of the previous
                // line is removed, not just one.
                var fresh = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Where(pool, l => l != previous));
                // fresh can be empty only if every entry equals the previous line, as in a pool
                // made of duplicates; in that case the full pool is kept rather than choosing from
                // nothing.
                if (fresh.Count > 0)
                    pool = fresh;
            }

            // Next(Count) returns a value from 0 to Count-1, so every result is a valid index;
            // with 14 candidates, the indices run from 0 through 13.
            string chosen = pool[Chance.Next(pool.Count)];
            // This runs after every successful pick, including one-line pools, and overwrites the
            // earlier entry. Only the single most recent line per key is avoided, not a longer
            // history.
            LastSaid[key] = chosen;
            return chosen;
        }

        /// <summary>
        /// Returns the stock lines for a moment and a stage. Each call builds a new array, so a
        /// caller can keep or change the result without touching later calls.
        /// </summary>
        private static string[] Bank(Moment moment, string stage)
        {
            // The outer switch picks the moment and the inner switch picks the stage string. Stage
            // values must match Bucket's spellings exactly, because string cases are
            // case-sensitive.
            switch (moment)
            {
                case Moment.Greet:
                    // Bucket only yields these four strings, so one of these cases returns. The
                    // break after each inner switch runs only for a stage outside that set, and
                    // leads to the empty array at the end.
                    switch (stage)
                    {
                        // None of the Greet lines use {name}, so they are all kept whether or not
                        // a subject is given.
                        case "Child": return new[] {
                            "You're home! Did you bring anything?",
                            "I waited by the door all day.",
                            "Tell me where you went. Tell me all of it.",
                            "I made something while you were gone. Come and see.",
                            "You were gone ages.",
                            "I found a beetle. It is enormous. Do you want to see it?",
                            "Can I come next time? I can be quiet.",
                            "I counted to a hundred four times waiting for you.",
                            "Did you see a troll? Did you fight it?",
                            "I was good the whole time. Ask anyone.",
                            "You smell like outside.",
                            "I drew the house. You are the big one at the front.",
                        };
                        case "Teen": return new[] {
                            "You're back. I kept things in order.",
                            "I could have come with you, you know.",
                            "Good. I was starting to wonder.",
                            "Everything held together while you were away.",
                            "You always come back at the worst time. I had it handled.",
                            "I chopped the whole east side. Go and look before you say anything.",
                            "Nothing broke. Nothing burned. You are welcome.",
                            "I am not a child any more. I could have helped.",
                            "Was it worth it, whatever you went for?",
                            "I have questions. Sit down first.",
                            "You look tired. You always look tired.",
                        };
                        case "Adult": return new[] {
                            "Welcome home. It is good to see you.",
                            "The fire is still warm. Sit a while.",
                            "You are back later than I expected.",
                            "Home safe. That is enough for one day.",
                            "I kept food back for you.",
                            "The roof held through the rain. Just.",
                            "Put that pack down. It can wait.",
                            "There you are. I was about to start worrying properly.",
                            "Long day out there?",
                            "The house was too quiet without you in it.",
                            "Sit. Eat. Then tell me.",
                            "I heard something in the trees last night. Nothing came of it.",
                        };
                        case "Elder": return new[] {
                            "You came back. I am glad I was still here to see it.",
                            "Sit with me. My legs are done walking for today.",
                            "Every time you leave I count the days.",
                            "Come closer. My eyes are not what they were.",
                            "Another homecoming. I never tire of them.",
                            "I told them you would be back. I am usually right.",
                            "The young go out. The old wait. That is the arrangement.",
                            "You walk like your mother did. Same hurry.",
                            "Do not mind me. I am only glad.",
                            "I have been sitting here so long the bench has learned my shape.",
                            "Give me your hand a moment. There.",
                        };
                    }
                    // Reached only for an unmatched stage; control goes to the empty result at the
                    // end instead of into the next moment.
                    break;

                // The wounded greetings carry no placeholder either, so they need no subject.
                case Moment.GreetWounded:
                    switch (stage)
                    {
                        case "Child": return new[] {
                            "You're bleeding! Sit down, sit down.",
                            "Does it hurt? It looks like it hurts.",
                            "I do not like it when you come back like this.",
                            "I will get water. Do not go anywhere.",
                            "Who did that to you?",
                            "Is it bad? Tell me the truth.",
                            "I am not scared. You are the one who is hurt.",
                            "Stay home tomorrow. Please.",
                        };
                        case "Teen": return new[] {
                            "You're hurt. Let me help before you argue.",
                            "Next time take me with you.",
                            "That is deeper than you are admitting.",
                            "Sit down. I am not asking.",
                            "You cannot keep doing this alone.",
                            "I have got it. Hold still.",
                            "One day you will not walk back from one of these.",
                            "Do not tell me it is nothing. I can see it.",
                        };
                        case "Adult": return new[] {
                            "You are hurt. Sit down before you fall down.",
                            "Whatever did that to you, it nearly finished the job.",
                            "Rest. The world will still be there tomorrow.",
                            "Let me see it. All of it, not the part you want to show me.",
                            "You came back. That is the part that matters. Now sit.",
                            "I have bandages ready. I always have bandages ready.",
                            "This house does not work without you. Remember that out there.",
                            "Say nothing. Just sit down.",
                            "Another scar for the collection.",
                        };
                        case "Elder": return new[] {
                            "I have seen enough blood for one lifetime. Sit.",
                            "You will outlive me only if you are careful.",
                            "I have patched worse. Come here.",
                            "I buried people who came home looking better than you.",
                            "Do not make me watch this again.",
                            "Old hands still know how to bind a wound. Sit.",
                            "You frighten me, and I do not frighten easily any more.",
                        };
                    }
                    break;

                // The long-absence greetings also need no subject; each stage has six to eight
                // bank lines, plus two flavour lines for a known temperament.
                case Moment.GreetLongAway:
                    switch (stage)
                    {
                        case "Child": return new[] {
                            "You were gone so long I thought you forgot us.",
                            "I grew while you were away. Look.",
                            "I stopped asking when you were coming back.",
                            "Everyone said you would come home. I knew already.",
                            "I learned three new things. You missed all of them.",
                            "Do not go for that long again.",
                            "I kept your seat. Nobody sat in it.",
                        };
                        case "Teen": return new[] {
                            "You were gone a long time. We managed.",
                            "I stopped expecting you at the door.",
                            "A lot changed. You will see.",
                            "I did your work as well as mine. Every day.",
                            "You could have sent word somehow.",
                            "I am glad you are back. I will only say it once.",
                            "We were fine. That is not the point.",
                        };
                        case "Adult": return new[] {
                            "It has been a long time. Too long.",
                            "I had begun to fear the worst.",
                            "You are thinner than when you left.",
                            "I kept the fire going every night you were gone.",
                            "Word travels slowly out here. I heard nothing for weeks.",
                            "Whatever kept you, I hope it was worth these weeks.",
                            "I had started to think about what I would tell the children.",
                            "Come in. Just come in.",
                        };
                        case "Elder": return new[] {
                            "I did not think I would see you again.",
                            "You were gone a long while. I am still here.",
                            "At my age, a long absence is a gamble on both ends.",
                            "I kept myself alive out of stubbornness. Mostly to see this.",
                            "Time runs differently when you are waiting.",
                            "I had made my peace with it. Now look.",
                        };
                    }
                    break;

                // Talk lines have no placeholder. With 10 or 11 bank lines plus 3 flavour lines
                // for a known temperament, the pool holds 13 or 14 candidates before repeat
                // filtering.
                case Moment.Talk:
                    switch (stage)
                    {
                        case "Child": return new[] {
                            "Tell me about the mountains. Are they really that cold?",
                            "When I am big I am going out there too.",
                            "Do you think I could carry an axe yet?",
                            "I like it when you stay.",
                            "What is the biggest thing you ever saw?",
                            "Why is the sea that colour?",
                            "Do the gods watch this far out?",
                            "I am going to build a house bigger than this one.",
                            "Tell me the story about the wolf again.",
                            "If I practise every day, how long until I am strong?",
                            "I like our house best when everyone is in it.",
                        };
                        case "Teen": return new[] {
                            "I have been practising. I am better than you think.",
                            "What was it like, the first time you went out alone?",
                            "I want my own name for something. Something I did.",
                            "One day this will all be mine to look after. I know.",
                            "Were you frightened, the first time? Truthfully.",
                            "I am ready for more than firewood.",
                            "Everyone treats me like I will break.",
                            "What happens to this place when you are gone?",
                            "I want to see the far coast before I am old.",
                            "Teach me something. Anything real.",
                        };
                        case "Adult": return new[] {
                            "It is good to have you home.",
                            "We should make this place bigger before winter.",
                            "I dreamt of the sea again.",
                            "Say what you like about the wilds. This is better.",
                            "Nothing needs doing this hour. Sit.",
                            "The children grow faster than the walls go up.",
                            "Do you ever think about stopping? Properly stopping.",
                            "I like the sound this place makes in the evening.",
                            "We have enough. It took me years to believe that.",
                            "There is something out past the marsh. I can feel it.",
                            "Tell me something that is not about work.",
                        };
                        case "Elder": return new[] {
                            "I have told you this story before. I will tell it again.",
                            "There was a winter, years back, that made this one look kind.",
                            "Do not waste the years. They go faster at the end.",
                            "I am proud of what this house became.",
                            "I remember when none of this was here. Just grass.",
                            "Your grandparents would not believe it.",
                            "I have outlived most of my mistakes. Not all of them.",
                            "Sit with an old fool a while. It costs you nothing.",
                            "Everything I know I learned too late to use it well.",
                            "Keep the fire lit after I am gone. That is all I ask.",
                        };
                    }
                    break;

                // The Night lines need no subject; each stage has six or seven of them, plus two
                // flavour lines for a known temperament.
                case Moment.Night:
                    switch (stage)
                    {
                        case "Child": return new[] {
                            "Is it bedtime already?",
                            "I am not tired. I am not.",
                            "Can I stay up until the fire goes out?",
                            "The dark sounds different out here.",
                            "Tell me one more thing and then I will sleep.",
                            "Leave the fire burning a little.",
                            "Goodnight. Do not go anywhere.",
                        };
                        case "Teen": return new[] {
                            "I will sleep when the fire is down.",
                            "Quiet night. Good.",
                            "I will take the last watch if you want.",
                            "Nothing moving out there. I checked.",
                            "You should sleep. I will bank the fire.",
                            "Long day. Longer tomorrow.",
                        };
                        case "Adult": return new[] {
                            "The fire is low. Rest well.",
                            "Another day closed. Sleep.",
                            "It is a clear night. Cold, but clear.",
                            "Bar the door and let tomorrow wait.",
                            "I will sit up a while. Go on.",
                            "Listen to that. Nothing at all.",
                            "Goodnight. We did well today.",
                        };
                        case "Elder": return new[] {
                            "Night comes quicker than it used to.",
                            "Wake me if you need me. I sleep light.",
                            "I have never minded the dark. Only the quiet.",
                            "One more day behind us. That is the way of it.",
                            "Sleep while you can sleep deeply. It does not last.",
                            "Goodnight. I will still be here in the morning.",
                        };
                    }
                    break;

                // Without a subject, the child bank here is emptied entirely, since every line
                // carries {name}. A Quiet child then has only "..." from Flavour, a one-line pool
                // that is returned even if it was said last time.
                case Moment.Mourn:
                    switch (stage)
                    {
                        case "Child": return new[] {
                            "Is {name} really not coming back?",
                            "I keep looking for {name} at the door.",
                            "I do not want to talk about {name} yet.",
                            "Where does {name} go now?",
                            "Nobody will tell me properly about {name}.",
                            "I said goodbye but {name} did not hear me.",
                            "It is not the same house without {name}.",
                            "Did {name} know I was sorry?",
                        };
                        case "Teen": return new[] {
                            "I keep expecting {name} to walk in.",
                            "Tell me about {name}. I want to remember it right.",
                            "It is not fair, what happened to {name}.",
                            "I should have been there when {name} needed someone.",
                            "Everyone keeps working. How does everyone keep working?",
                            "I will not forget {name}. Not one thing.",
                            "I did not get to say what I meant to {name}.",
                        };
                        // For an adult mourning with no subject, only the "There is work to do"
                        // line survives. A Gruff adult then has three candidates, because both
                        // Gruff mourning lines lack the placeholder.
                        case "Adult": return new[] {
                            "The house is quieter without {name}.",
                            "I set a place for {name} this morning. Habit.",
                            "We will say the words for {name} properly.",
                            "{name} should be buried, not left lying.",
                            "I hear {name} in the house sometimes. Just the timbers.",
                            "There is work to do. There is always work. It helps.",
                            "We were not finished, {name} and I.",
                            "Do not let {name} wait much longer.",
                        };
                        case "Elder": return new[] {
                            "I have buried too many. {name} should not have been one of them.",
                            "I will see {name} again soon enough.",
                            "Remember {name} out loud. That is how they stay.",
                            "The old should go first. That is the order of it.",
                            "I have no tears left for this. Only the ache.",
                            "{name} deserved more years than the world gave.",
                            "Grief does not get lighter. You only get used to the weight.",
                        };
                    }
                    break;

                // The child bank has one farewell line without a placeholder, so a child still
                // speaks without a subject. The teen, adult and elder banks all require one.
                case Moment.Farewell:
                    switch (stage)
                    {
                        case "Child": return new[] {
                            "Goodbye, {name}.",
                            "I will remember {name}. I promise.",
                            "Sleep well, {name}.",
                            "I am not crying. The smoke is in my eyes.",
                            "Bye, {name}. Bye.",
                        };
                        case "Teen": return new[] {
                            "Rest well, {name}.",
                            "Go easy, {name}.",
                            "I will carry it from here, {name}.",
                            "You were good to me, {name}.",
                            "Thank you, {name}. For all of it.",
                        };
                        // Every adult farewell line requires {name}, and so do all flavour
                        // farewell lines, so an adult with no subject gets "".
                        case "Adult": return new[] {
                            "Farewell, {name}.",
                            "Go to the hall, {name}. You earned it.",
                            "Rest now, {name}. You did enough.",
                            "We will speak your name, {name}. Often.",
                            "Safe travelling, {name}.",
                            "The fire takes you home, {name}.",
                        };
                        case "Elder": return new[] {
                            "Wait for me, {name}.",
                            "Farewell, {name}. I will not be long behind.",
                            "Save me a seat, {name}.",
                            "Go on ahead, {name}. I know the road.",
                            "It should have been me first, {name}.",
                        };
                    }
                    break;
            }
            // The empty result for a moment with no case, such as an integer cast to Moment
            // outside the declared names, or for an unmatched stage.
            return System.Array.Empty<string>();
        }

        /// <summary>A temperament adds a couple of flavour lines on top
        /// of the bank, so a Warm person and a Gruff person are never quite the
        /// same even under the same heading.</summary>
        private static string[] Flavour(Moment moment, string temperament)
        {
            // Has the same two-level shape as Bank, keyed by temperament. The recognised spellings
            // are "Warm", "Gruff", "Bright", "Quiet" and "Bold"; matching is exact, so "warm" gets
            // no flavour lines.
            switch (moment)
            {
                case Moment.Greet:
                    switch (temperament)
                    {
                        // Greet and Talk add three lines per temperament, and every other moment
                        // adds two.
                        case "Warm": return new[] { "There you are. Come here.", "The house is better when you are in it.", "I missed you. Plainly said." };
                        case "Gruff": return new[] { "Took your time.", "Hm. Still breathing, then.", "Door was open. It always is." };
                        case "Bright": return new[] { "You're back! Good, good, good.", "I have so much to tell you.", "Today just improved considerably." };
                        case "Quiet": return new[] { "You are back.", "Good.", "Mm. Welcome home." };
                        case "Bold": return new[] { "Tell me you fought something.", "Next time I am coming with you.", "Well? What did you kill?" };
                    }
                    // An unmatched temperament leads to the empty array at the end rather than
                    // into the next moment.
                    break;

                case Moment.GreetWounded:
                    switch (temperament)
                    {
                        case "Warm": return new[] { "Oh, come here. Let me see.", "You are safe now. That is all that matters." };
                        case "Gruff": return new[] { "Careless.", "Bind it properly this time." };
                        case "Bright": return new[] { "Right. Nothing we cannot fix.", "You will be up by morning. I have decided." };
                        case "Quiet": return new[] { "Sit.", "Give me your arm." };
                        case "Bold": return new[] { "Point me at whatever did this.", "We go back for it together. When you can stand." };
                    }
                    break;

                case Moment.GreetLongAway:
                    switch (temperament)
                    {
                        case "Warm": return new[] { "I thought about you every day. Every one.", "You are home. Nothing else needs saying." };
                        case "Gruff": return new[] { "Thought you were dead.", "Long trip. Hope it was worth the worry." };
                        case "Bright": return new[] { "You are back! I refused to give up on it.", "Wait until you see what I did while you were gone." };
                        case "Quiet": return new[] { "It was a long while.", "I waited." };
                        case "Bold": return new[] { "I nearly came looking for you.", "Another week and I would have gone out after you." };
                    }
                    break;

                case Moment.Talk:
                    switch (temperament)
                    {
                        case "Warm": return new[] { "You do not have to earn your rest here.", "Whatever happens out there, this stays.", "You are allowed to be tired." };
                        case "Gruff": return new[] { "Talking does not chop wood.", "Say what you mean and I will listen.", "Words are cheap. Winter is not." };
                        case "Bright": return new[] { "I have three ideas and two of them are good.", "Everything is better than it was last year.", "We should do something ridiculous soon." };
                        case "Quiet": return new[] { "I like this. Just sitting.", "You do not need to fill the quiet.", "Mm." };
                        case "Bold": return new[] { "We should go further out. Much further.", "I am wasted standing here.", "There is a whole world past that ridge." };
                    }
                    break;

                case Moment.Night:
                    switch (temperament)
                    {
                        case "Warm": return new[] { "Sleep well. Truly.", "I am glad you are under this roof tonight." };
                        case "Gruff": return new[] { "Fire's banked. Sleep.", "Late. Go on." };
                        case "Bright": return new[] { "Tomorrow will be a good one. I can tell.", "What a day. What a day." };
                        case "Quiet": return new[] { "Goodnight.", "Rest." };
                        case "Bold": return new[] { "I could go another few hours.", "Dawn cannot come soon enough." };
                    }
                    break;

                case Moment.Mourn:
                    switch (temperament)
                    {
                        case "Warm": return new[] { "Come here. Do not carry {name} alone.", "It is all right to stop working and feel it." };
                        case "Gruff": return new[] { "I will not pretend it is fine. It is not.", "Say nothing. I would rather you said nothing." };
                        case "Bright": return new[] { "I keep trying to be cheerful about {name}. It is not working.", "I do not know how to be, today." };
                        // "..." has no placeholder, so a Quiet speaker keeps one mourning flavour
                        // line even without a subject.
                        case "Quiet": return new[] { "...", "I cannot talk about {name}. Not yet." };
                        case "Bold": return new[] { "{name} deserved a better end than that.", "Someone should answer for {name}." };
                    }
                    break;

                case Moment.Farewell:
                    switch (temperament)
                    {
                        case "Warm": return new[] { "Go gently, {name}. You were loved.", "Thank you for every day of it, {name}." };
                        case "Gruff": return new[] { "Good life, {name}. Good enough.", "That is that. Goodbye, {name}." };
                        case "Bright": return new[] { "I will remember the good of you, {name}. All of it.", "No dark faces, {name} would hate it." };
                        // "Goodbye, {name}." is the same template as the first child farewell
                        // line, so after substitution a Quiet child holds it twice in the pool.
                        case "Quiet": return new[] { "Goodbye, {name}.", "Rest, {name}." };
                        case "Bold": return new[] { "Feast well, {name}. You earned your place.", "They will hear your name again, {name}." };
                    }
                    break;
            }
            // Also returned for a null temperament, because a switch on a null string matches none
            // of the cases.
            return System.Array.Empty<string>();
        }
    }
}
