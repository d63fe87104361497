/*
 * Holds one home site as serializable public fields, and Valid checks the loaded values: every
 * coordinate must be finite, both names at most 64 characters, and a partner is allowed only on a
 * family home.
 */
using System.Linq;

namespace ZalvaTor
{
    [System.Serializable]
    public sealed class AutonomousHomeSite
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, which is what Valid demands.
        /// </summary>
        public string Id = System.Guid.NewGuid().ToString("N");
        public float X, Y, Z, Yaw, OriginX, OriginY, OriginZ;
        public string Partner = "", Workbench = "";
        public bool FamilyHome;
        public VillageAccessPlan Access;
        public bool Valid =>
            Id != null && Id.Length == 32 && Id.All(System.Uri.IsHexDigit) &&
            Finite(X) && Finite(Y) && Finite(Z) && Finite(Yaw) &&
            Finite(OriginX) && Finite(OriginY) && Finite(OriginZ) &&
            Partner != null && Partner.Length <= 64 && Workbench != null && Workbench.Length <= 64 &&
            (FamilyHome || Partner == "") && (Access == null || (Access.Surveyed && Access.Project == Id));

        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
