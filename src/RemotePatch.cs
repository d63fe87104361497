using System.Collections.Generic;
using UnityEngine;

namespace ZalvaTor
{
    /// <summary>
    /// One world write of an unloaded-household transaction: the record at Key and its Field go
    /// from Before to After. Stored as JSON in the journal, so every part is a public field.
    /// </summary>
    internal sealed class RemotePatch
    {
        public string Key = "", Field = "", Before = "", After = "", Project = "", Fixture = "";
        public int Prefab, Part;
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.identity;
        public long Creator, FireTime;
        public float Fuel;
        public bool SeedPiece;
        public Dictionary<string, string> Strings = new Dictionary<string, string>();
        public Dictionary<string, int> Ints = new Dictionary<string, int>();
        public Dictionary<string, float> Floats = new Dictionary<string, float>();
        public Dictionary<string, bool> Bools = new Dictionary<string, bool>();
    }

    /// <summary>
    /// A worker's property as a transaction sees it: what they carry, wear and owe, captured by
    /// RemoteTransactions.Capture before and after a journal entry.
    /// </summary>
    internal sealed class RemoteWallet
    {
        public string Person = "", Personal = "", Pack = "", Gear = "", Order = "", HomeProject = "", Node = "", Job = "",
            Offers = "", HomeSite = "", Soul = "", Request = "", NewRequest = "";
        public bool Alive;
        public double Meal;
        public float X, Y, Z;
    }
}
