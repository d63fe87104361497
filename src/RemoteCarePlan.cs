/*
 * Plain data for a remote care plan: a creator id, a worker name, the next funding retry time, and
 * lists of pantries, workshops, funding templates and hearths, each list starting empty rather
 * than null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalvaTor
{
    internal sealed class RemoteCarePlan
    {
        public long Creator;
        public string Worker = "";
        public double NextFundingTry;
        public List<RemotePantry> Pantries = new List<RemotePantry>();
        public List<RemoteWorkshop> Workshops = new List<RemoteWorkshop>();
        public List<RemoteHouseholdTemplate> Funding = new List<RemoteHouseholdTemplate>();
        public List<RemoteHouseholdFire> Hearths = new List<RemoteHouseholdFire>();
    }
}
