/*
 * Holds pure interaction checks: a distance must be finite, from 0 to 6, and both available and
 * allowed, and board pages differ at an altar versus elsewhere.
 */
namespace ZalvaTor;

internal static class LocalInteractionRules
{
    internal static bool InRange(double distance, bool available, bool allowed) { return available && allowed && !double.IsNaN(distance) && !double.IsInfinity(distance) && distance >= 0 && distance <= 6.0; }

    internal static bool Page(string page, bool altar)
    {
        return page == "Homes" || page == "Storage" || page == "Construction" || page == "Family record" || (altar ? page == "Arrivals" || page == "Memorials" : page == "Requests" || page == "Work areas" || page == "Settings");
    }
}
