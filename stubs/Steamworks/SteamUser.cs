// Stand-in for the game's Steam sign-in (the assembly assembly_steamworks): the signed-in account's Steam id,
// which the plug-in reads by reflection as the host player's identity in hosted play. The stand-in signs in
// this machine's user: an id of Steam's individual-account form, made from the user name.
namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            uint account = 2166136261;
            foreach (char c in System.Environment.UserName) account = (account ^ c) * 16777619;
            return new CSteamID { m_SteamID = 76561197960265728UL + account };
        }
    }
}
