// Stand-in for the IL2CPP game the MelonLoader side patches, as Il2CppInterop exposes it: its Steam
// lobby service, its lobby and its lobby screen, at the game's own cap of 4 players.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.Networking
{
    public class SteamLobbyService : Il2CppObjectBase
    {
        public ulong _lobbyID;
        public CSteamID _lobbySteamID;
        public Il2CppStructArray<CSteamID> _players = new(4);

        public void CreateLobby(int maxPlayers)
        {
            _lobbySteamID = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, maxPlayers);
            _lobbyID = _lobbySteamID.m_SteamID;
            UpdateLobbyMembers();
        }

        public void UpdateLobbyMembers()
        {
            for (var i = 0; i < SteamMatchmaking.GetNumLobbyMembers(_lobbySteamID); i++)
                _players[i] = SteamMatchmaking.GetLobbyMemberByIndex(_lobbySteamID, i);
        }

        public void OpenInviteUI()
        {
            if (_lobbyID == 0UL) CreateLobby(4);
            if (SteamMatchmaking.GetNumLobbyMembers(_lobbySteamID) < 4)
                SteamFriends.ActivateGameOverlayInviteDialog(_lobbySteamID);
        }
    }

    public class Lobby : MonoBehaviour
    {
        public SteamLobbyService _lobbyService = new();

        // False once this player has joined someone else's lobby.
        public bool IsHost = true;

        // The lobby's members, or the local player alone outside one.
        public int PlayerCount => _lobbyService._lobbyID == 0UL ? 1 : SteamMatchmaking.GetNumLobbyMembers(_lobbyService._lobbySteamID);
    }
}

namespace Il2CppScheduleOne.UI.Multiplayer
{
    public class LobbyInterface : MonoBehaviour
    {
        public Lobby? Lobby;
        public Il2CppReferenceArray<RectTransform> PlayerSlots = new(4);
        public TextMeshProUGUI LobbyTitle = null!;
        public Button InviteButton = null!;

        // Makes what the game's screen holds: four player tiles in a grid, the title and the invite
        // button.
        private void Awake()
        {
            var grid = new GameObject("Entries", typeof(RectTransform));
            var layout = grid.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(200, 260);
            layout.spacing = new Vector2(20, 20);
            layout.padding.left = 40;
            for (var i = 0; i < PlayerSlots.Length; i++)
            {
                var entry = new GameObject($"Entry ({i})", typeof(RectTransform));
                entry.transform.parent = grid.transform;
                PlayerSlots[i] = (RectTransform)entry.transform;
            }
            LobbyTitle = new GameObject("Title").AddComponent<TextMeshProUGUI>();
            InviteButton = new GameObject("Invite").AddComponent<Button>();
        }

        private void Start()
        {
            Lobby = FindObjectOfType<Lobby>();
            UpdateUI();
        }

        // One tile shown per member; outside a lobby the title has no count.
        public void UpdateUI()
        {
            var players = Lobby?.PlayerCount ?? 1;
            for (var i = 0; i < PlayerSlots.Length; i++)
                PlayerSlots[i].gameObject.SetActive(i < players);
            LobbyTitle.text = Lobby?._lobbyService._lobbyID is null or 0UL ? "Lobby" : $"Lobby ({players}/4)";
            UpdateButtons();
        }

        public void UpdateButtons() =>
            InviteButton.gameObject.SetActive(Lobby != null && Lobby.IsHost && Lobby.PlayerCount < 4);
    }
}
