/*
 * Accepts an NPC message only from a nonzero connection matching the claimed sender, and inventory
 * requests only from the simulator.
 */
using UnityEngine;

namespace ZalvaTor
{
    internal static class VillageTransportRules
    {
        internal static bool AcceptNpcMessage(long connection, long claimedSender, long simulator, bool inventoryRequest) =>
            connection != 0 && connection == claimedSender && (!inventoryRequest || connection == simulator);
    }
}
