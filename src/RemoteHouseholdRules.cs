using System.Linq;

namespace ZalvaTor {
  internal static class RemoteHouseholdRules {
    // One unit when it is wanted, there is room and the coins cover the price while keeping a
    // reserve of four; otherwise none.
    internal static int Quantity(int wanted, int coins, int price, int room) =>
        wanted <= 0 || room <= 0 || price <= 0 || coins - 4L < price ? 0 : 1;
    // Whether an unsettled request is still open for this employer or for this home's household.
    internal static bool OpenCommitment(FamilyState family, string owner, string home) =>
        family.Requests.Any(q => !q.Settled && (q.Employer == owner || q.Purpose == "Household" && q.Project == home));
  }
}
