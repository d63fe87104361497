/*
 * Restores a character's earlier saved JSON when, after world acknowledgement, the new state and
 * the current player both point HomeProject at the site and the current player otherwise matches
 * that earlier state exactly; any other case returns current unchanged.
 */
using Newtonsoft.Json.Linq;

namespace ZalvaTor;
internal static class HousingRecoveryState
{
  internal static string NormalizeDerivedLink(string current, string before, string after, string site, bool worldAcknowledged)
  {
    if (!worldAcknowledged || string.IsNullOrEmpty(site)) return current;
    JObject oldAfter = JObject.Parse(before), newAfter = JObject.Parse(after), currentPlayer = JObject.Parse(current);
    if ((string?)newAfter["HomeProject"] != site || (string?)currentPlayer["HomeProject"] != site || oldAfter["HomeProject"] is null) return current;
    currentPlayer["HomeProject"] = oldAfter["HomeProject"]!.DeepClone();
    return JToken.DeepEquals(currentPlayer, oldAfter) ? before : current;
  }
}
