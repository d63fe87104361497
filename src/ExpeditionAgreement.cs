/*
 * Holds one serializable agreement between a leader and a worker for an outing up to a danger
 * biome, with its state, boundary timers and an optional safe point, and checks a loaded copy
 * before use. Validate throws on any field out of range, and ExpeditionRules.Observe and TurnBack
 * call it before they change the agreement.
 */
using System;
using System.Linq;

namespace ZalvaTor
{
    [Serializable]
    public sealed class ExpeditionAgreement
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Leader = "";
        public string Worker = "";
        public string Contract = "";
        public string Source = "Family";
        public string Danger = "Meadows";
        public string State = "Agreed";
        public bool Confirmed = true;
        public bool TurnBackChosen;
        public bool BreachRecorded;
        public string Principal = "";
        public bool HasSafePoint;
        public float SafeX;
        public float SafeY;
        public float SafeZ;
        public double ExposureSeconds;
        public double SafeSeconds;
        public double ServiceSeconds;
        public bool EncounteredDanger;
        public bool HonourRecorded;
        public void Validate()
        {
            if (Principal == null || Principal.Length > 128 || !Finite(ServiceSeconds) || ServiceSeconds < 0 || ServiceSeconds > 1000000000) throw new InvalidOperationException("Invalid expedition relationship or service time");
            // A "Notice" source must carry a non-empty contract and the other two sources an empty
            // one. Exposure is capped at 30 and safe time at 8, the same values as
            // ExpeditionRules.GraceSeconds and ClearSeconds. A recorded breach is allowed only
            // once the state is Refused, Returning or Ended.
            if (!Guid.TryParseExact(Id, "N", out _) || string.IsNullOrWhiteSpace(Leader) || string.IsNullOrWhiteSpace(Worker) || Leader == Worker || Leader.Length > 128 || Worker.Length > 128 || Contract == null || Contract.Length > 128 || !new[] { "Family", "Hire", "Notice" }.Contains(Source) || (Source == "Notice") != (Contract != "") || !ExpeditionRules.Biomes.Contains(Danger) || !new[] { "Agreed", "Travelling", "Warned", "Refused", "Returning", "Ended" }.Contains(State) || !Finite(ExposureSeconds) || ExposureSeconds < 0 || ExposureSeconds > 30 || !Finite(SafeSeconds) || SafeSeconds < 0 || SafeSeconds > 8 || !Finite(SafeX) || !Finite(SafeY) || !Finite(SafeZ) || (BreachRecorded && State is not ("Refused" or "Returning" or "Ended"))) throw new InvalidOperationException("Invalid saved expedition agreement; original save preserved");
        }
        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
