namespace ZalvaTor;

internal static class FollowerTravel
{
    // Whether a present, following resident is far enough behind to be caught up.
    internal static bool CatchUp(Person person, double distance, double threshold) =>
        person.Present && (person.Expedition == null || person.Expedition.State == "Agreed" || person.Expedition.State == "Travelling") &&
        person.Order == "Follow" && !person.ArrivalPending && !person.BuildingHome && distance > threshold && !double.IsNaN(distance) && !double.IsInfinity(distance);
}
