// Stand-in for the lobby manager of the game version in namespace Ox1: its cap of 4 players and the
// lobby it creates.
using System.Collections.Generic;

namespace Ox1
{
    public static class OnlineLobbyManager
    {
        public static int MaxConnectedPlayers { get; private set; } = 4;
        public static bool IsLobbyOwner { get; private set; }

        // Slots of the lobby this player created, and the data published on it.
        public static int LobbySlots { get; private set; }
        public static readonly Dictionary<string, string> LobbyData = new();

        public static void SetLobbyData(string key, string value) => LobbyData[key] = value;

        public static void CreateLobby()
        {
            LobbySlots = MaxConnectedPlayers;
            IsLobbyOwner = true;
        }

        public static void RequestCreateLobby() => CreateLobby();

        // The owner's command to every player: the running lobby's new cap.
        private static void SetMaxPlayersCommand(int maxPlayers)
        {
            MaxConnectedPlayers = maxPlayers;
            LobbySlots = maxPlayers;
        }
    }
}
