/*
 * A serializable record of one independent village: its id, names, site coordinates and founding
 * day.
 */
namespace ZalvaTor
{
    [System.Serializable]
    public sealed class IndependentVillage
    {
        public string Id = System.Guid.NewGuid().ToString("N");
        public string Name = "";
        public string Founder = "";
        public string Steward = "";
        public float X, Y, Z;
        public double FoundedDay;
    }
}
