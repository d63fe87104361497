/*
 * Holds the data an idol carries: a version, a random token created for each new instance, source
 * world, keeper, day, clock, the person and a death flag.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Newtonsoft.Json;

namespace ZalvaTor
{
    public sealed class SoulIdolPayload
    {
        public int Version = 1;
        public string Token = Guid.NewGuid().ToString("N");
        public long SourceWorld;
        public long Keeper;
        public double SourceDay;
        public double SourceClock;
        public Person Person = new Person();
        public bool Deceased;
    }

}
