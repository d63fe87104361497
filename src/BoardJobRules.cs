/*
 * Holds the village board's service-job rules: the allowed task and blueprint names, blueprint
 * labels, a split between service tasks and delivery or equipment tasks, detection of duplicate
 * manual tickets, field validation that throws, and reconciliation of world work receipts against
 * accepted tickets.
 */
namespace ZalvaTor;
using System;
using System.Linq;

internal static class BoardJobRules
{
    internal static readonly string[] Tasks={"Delivery","Plant","Cook","Refuel","Repair","Build","Recipe","Escort","Equipment"};
    internal static readonly string[] Blueprints={"FourBedHome","wood_floor","woodwall","wood_pole","wood_beam","wood_roof"};
    internal static string BlueprintLabel(string item)=>item switch{"FourBedHome"=>"House with four beds","wood_floor"=>"Wood floor","woodwall"=>"Wood wall","wood_pole"=>"Wood post","wood_beam"=>"Wood beam","wood_roof"=>"Thatched roof",_=>item};
    /// <summary>
    /// Every task except "Delivery" and "Equipment" counts as a service.
    /// </summary>
    internal static bool Service(VillageRequest q)=>q.Task!="Delivery"&&q.Task!="Equipment";
    internal static bool QueuedBehind(VillageRequest q,System.Collections.Generic.IEnumerable<VillageRequest> requests)
    {
        // Only duplicate manual service tickets compete for the same point.
        if(!Service(q)||q.Task=="Escort"||q.AutoBuild||string.IsNullOrEmpty(q.Target.Key))return false;
        // Finds the first Open or Accepted manual service ticket for the same target key, in
        // enumeration order; `q` itself may be that ticket.
        var earlier=requests.FirstOrDefault(r=>Service(r)&&r.Task!="Escort"&&!r.AutoBuild&&(r.State=="Open"||r.State=="Accepted")&&r.Target.Key==q.Target.Key);
        // A ticket is queued only when some other ticket comes first; if `q` is the earliest
        // match, it is not.
        return earlier!=null&&earlier.Id!=q.Id;
    }
    internal static void Validate(VillageRequest q)
    {
        // Only services get the field checks. An employer is allowed only for "Notice" or for an
        // allowed "Household" request. Items must be 1 to 128 letters, digits or underscores.
        // Repair must be item "Repair" with quantity 1, and only "FourBedHome" may build more than
        // one.
        if(!Tasks.Contains(q.Task)||q.Target==null||Service(q)&&(q.Employer!=""&&q.Purpose!="Notice"&&(q.Purpose!="Household"||!HouseholdEconomyRules.RequestAllowed(q))||
        string.IsNullOrWhiteSpace(q.Target.Key)||!Finite(q.Target.X)||!Finite(q.Target.Y)||!Finite(q.Target.Z)||!Finite(q.Yaw)||string.IsNullOrWhiteSpace(q.Item)||q.Item.Length>128||
        q.Item.Any(c=>!char.IsLetterOrDigit(c)&&c!='_')||q.Task=="Repair"&&(q.Item!="Repair"||q.Quantity!=1)||
        q.Task=="Build"&&(!Blueprints.Contains(q.Item)||q.Item!="FourBedHome"&&q.Quantity!=1)))throw new InvalidOperationException("Invalid board service job.");
    }
    private static bool Finite(float n)=>!float.IsNaN(n)&&!float.IsInfinity(n);
    internal static void Reconcile(VillageRequest q,int completed)
    {
        // A receipt outside 0..Quantity throws before any change is made.
        if(completed<0||completed>q.Quantity)throw new InvalidOperationException("Invalid world work receipt.");
        // Only the new part is credited: with Delivered 2 and completed 5, it records 3, while a
        // lower or equal receipt does nothing.
        if(q.State=="Accepted"&&completed>q.Delivered)q.RecordDelivery(q.Worker,completed-q.Delivered);
    }
}
