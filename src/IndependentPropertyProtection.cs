/*
 * Blocks the local player from opening storage that belongs to an independent village, or the pack
 * of someone who is independent or leaving. PrivateHome finds a container's owner: first an
 * independent home whose storage lists the container's key, then a construction plot whose first
 * partner belongs to an independent village. Two Harmony prefixes apply the check, one on
 * Container.Interact and one on InventoryGui.Show, so both ways of opening a chest are covered.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalvaTor
{
    internal static class IndependentPropertyProtection
    {
        private static string PrivateHome(Container container)
        {
            // With no container or no loaded family state, nothing counts as private.
            if (!container || DynastyPlugin.Instance.Family is not FamilyState family)
            {
                return "";
            }
            HouseholdSite home = family.Homes.FirstOrDefault(h => h.IndependentVillage != "" &&
                h.Storage.Any(f => f.Key == Settlement.Key(container)));
            if (home != null)
            {
                return home.Name;
            }
            CottagePlot plot = container.GetComponent<CottagePlot>();
            Person owner = plot ? family.People.FirstOrDefault(p => p.Id == plot.PartnerA) : null;
            return owner != null && owner.IndependentVillage != ""
                ? owner.Name + "'s construction site"
                : "";
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static class Pack
        {
            /// <summary>
            /// Running first lets this refusal skip later prefixes and the original Interact.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
            {
                // Only the local player is restricted, and the family's own actors keep normal
                // access.
                if (character != Player.m_localPlayer)
                {
                    return true;
                }
                string privateHome = PrivateHome(__instance);
                if (privateHome != "")
                {
                    __result = false;
                    // A held interaction sets no message, so holding the key does not repeat the
                    // notice every frame.
                    if (!hold)
                    {
                        DynastyPlugin.Instance.Say("That chest belongs to " + privateHome + ". Trade with its residents instead.");
                    }
                    return false;
                }
                // A container on a FamilyActor is that person's pack. Opening it as an independent
                // or departing person turns into a conversation, and the interaction is reported
                // as handled.
                FamilyActor actor = __instance.GetComponent<FamilyActor>();
                if (!actor || character != Player.m_localPlayer ||
                    actor.Person.IndependentVillage == "" && !DepartureRules.Leaving(actor.Person))
                {
                    return true;
                }
                __result = true;
                if (!hold)
                {
                    DynastyPlugin.Instance.Act(() =>
                        DynastyPlugin.Instance.GetComponent<CompanionConversation>().Open(actor));
                }
                return false;
            }
        }

        // Trading opens Valheim's chest inventory panel directly, outside the
        // Container.Interact path above. An independent home chest is
        // therefore protected at the actual trading-panel entrance too.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static class OpenPack
        {
            private static bool Prefix(Container container)
            {
                // Returning false skips Show, so the panel never opens.
                if (PrivateHome(container) != "")
                {
                    DynastyPlugin.Instance.Say("That storage belongs to an independent village. Trade with its residents instead.");
                    return false;
                }
                FamilyActor actor = container ? container.GetComponent<FamilyActor>() : null;
                if (!actor || actor.Person.IndependentVillage == "" && !DepartureRules.Leaving(actor.Person))
                {
                    return true;
                }
                DynastyPlugin.Instance.Say("Their belongings are private. Speak with them to trade.");
                return false;
            }
        }
    }
}
