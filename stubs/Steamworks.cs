// Stand-in for Steamworks.NET as Il2CppInterop exposes it: lobbies kept in memory, and the overlay's
// invite dialog printed, as there is no Steam client here.
using System;
using System.Collections.Generic;

namespace Il2CppSteamworks
{
    public record struct CSteamID(ulong m_SteamID)
    {
        public override string ToString() => m_SteamID.ToString();
    }

    public enum ELobbyType
    {
        k_ELobbyTypeFriendsOnly = 1,
    }

    public static class SteamMatchmaking
    {
        // The Steam user of this process, who creates its lobbies.
        public static readonly CSteamID LocalUser = new(76561190000000001);

        private static readonly Dictionary<CSteamID, (List<CSteamID> Members, int Limit)> Lobbies = new();
        private static ulong _lastLobby = 109775240000000000;

        // Steam answers with the new lobby in a callback; here it comes back at once.
        public static CSteamID CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            var lobby = new CSteamID(++_lastLobby);
            Lobbies[lobby] = (new List<CSteamID> { LocalUser }, cMaxMembers);
            return lobby;
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) =>
            Lobbies.TryGetValue(steamIDLobby, out var lobby) ? lobby.Members.Count : 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) => Lobbies[steamIDLobby].Members[iMember];

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => Lobbies[steamIDLobby].Limit;

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
        {
            if (!Lobbies.TryGetValue(steamIDLobby, out var lobby)) return false;
            Lobbies[steamIDLobby] = lobby with { Limit = cMaxMembers };
            return true;
        }

        // A friend joining the lobby; refused once it is at its member limit.
        public static bool JoinLobby(CSteamID steamIDLobby, CSteamID member)
        {
            var lobby = Lobbies[steamIDLobby];
            if (lobby.Members.Count >= lobby.Limit) return false;
            lobby.Members.Add(member);
            return true;
        }
    }

    public static class SteamFriends
    {
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) =>
            Console.WriteLine($"Steam overlay: invite friends to lobby {steamIDLobby}");
    }
}
