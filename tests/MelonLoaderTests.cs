/*
 * Checks the MelonLoader mod: loading through the assembly's MelonInfo with a clamped cap, and
 * undoing every patch when one fails. It also checks how the cap reaches the Steam lobby limit,
 * the member list, the invite button, the FishySteamworks client limit and the lobby screen,
 * including a live change. Each test starts from a freshly loaded mod and unpatches it on Dispose.
 * Host makes a lobby with the local player plus friends whose ids run from 1 to members − 1, under
 * the default cap of 8 unless a test changes Core.MaxPlayers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppFishySteamworks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.UI.Multiplayer;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine.UI;
using Xunit;

namespace MorePlayers.Tests
{
    // The MelonLoader side, with Core loaded as MelonLoader loads it.
    public sealed class MelonLoaderTests : Session
    {
        /// <summary>
        /// Static because Harmony calls the transpiler as a static method with no test instance. It
        /// stays false except inside the one test that wants patching to fail.
        /// </summary>
        private static bool _breakPatching;
        private MelonMod _mod;

        public MelonLoaderTests() : base("UserData") => _mod = Load();

        public override void Dispose()
        {
            // Removes this mod's patches so the next test's load patches the game anew instead of
            // stacking a second set.
            _mod.HarmonyInstance.UnpatchSelf();
            base.Dispose();
        }

        // MelonLoader makes the mod type that the assembly's MelonInfo names.
        private static MelonMod Load()
        {
            var info = typeof(Core).Assembly.GetCustomAttribute<MelonInfoAttribute>()!;
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
            mod.OnInitializeMelon();
            return mod;
        }

        // A lobby the local player hosts, with friends joined up to this many members.
        private Lobby Host(int members)
        {
            var lobby = Add<Lobby>();
            // Asks for only 4 members; the tests show the limit becomes the cap anyway, so friends
            // beyond four can join.
            lobby._lobbyService.CreateLobby(4);
            for (var friend = 1; friend < members; friend++)
                SteamMatchmaking.JoinLobby(lobby._lobbyService._lobbySteamID, new CSteamID((ulong)friend));
            return lobby;
        }

        private static int Shown(LobbyInterface screen) =>
            Enumerable.Range(0, screen.PlayerSlots.Length).Count(i => screen.PlayerSlots[i].gameObject.activeSelf);

        // Another mod's transpiler, which fails while a test asks it to.
        private static IEnumerable<CodeInstruction> BreakWhenAsked(IEnumerable<CodeInstruction> code) =>
            _breakPatching ? throw new InvalidOperationException("game member changed") : code;

        [Fact]
        public void LoadsThroughMelonInfoAndClampsAnEditedCap()
        {
            Assert.Contains("MorePlayers 0.1.0 loaded (max players 8)", Output.ToString());
            Assert.Contains("MaxPlayers = 8", File.ReadAllText("UserData/MelonPreferences.cfg"));
            Assert.True(Harmony.HasAnyPatches(Core.ModName));

            _mod.HarmonyInstance.UnpatchSelf();
            // 999 is beyond the cap's range and loads as 250, the upper bound, which the load
            // message also reports.
            File.WriteAllText("UserData/MelonPreferences.cfg", "[MorePlayers]\nMaxPlayers = 999\n");
            _mod = Load();
            Assert.Equal(250, Core.Cap);
            Assert.Contains("loaded (max players 250)", Output.ToString());
        }

        [Fact]
        public void AFailedPatchUndoesEveryPatch()
        {
            // This mod is unpatched first, so the failing load starts with none of its own
            // patches. Afterwards none should remain, and the load must log the failure rather
            // than throw, since a throw would end the test before the asserts.
            _mod.HarmonyInstance.UnpatchSelf();
            var other = new Harmony("another mod");
            other.Patch(AccessTools.Method(typeof(FishySteamworks), nameof(FishySteamworks.StartConnection)),
                transpiler: new HarmonyMethod(typeof(MelonLoaderTests), nameof(BreakWhenAsked)));
            _breakPatching = true;
            try
            {
                _mod = Load();
            }
            finally
            {
                // Reset in finally so that, even if Load throws, the transpiler stops failing and
                // the other mod's patch is removed.
                _breakPatching = false;
                other.UnpatchSelf();
            }
            Assert.Contains("Patching failed", Output.ToString());
            Assert.False(Harmony.HasAnyPatches(Core.ModName));
        }

        [Fact]
        public void SteamLobbyLimitIsTheCapSoFriendsPastFourJoin()
        {
            // CreateLobby asked for 4, yet the limit is the cap of 8, so all seven friends join
            // and a ninth member is refused.
            var id = Host(8)._lobbyService._lobbySteamID;
            Assert.Equal(8, SteamMatchmaking.GetLobbyMemberLimit(id));
            Assert.Equal(8, SteamMatchmaking.GetNumLobbyMembers(id));
            Assert.False(SteamMatchmaking.JoinLobby(id, new CSteamID(99)));
        }

        [Fact]
        public void MemberListHoldsEveryMemberEvenPastALoweredCap()
        {
            var service = Host(8)._lobbyService;
            service.UpdateLobbyMembers();
            Assert.Equal(8, service._players.Length);
            Assert.Equal(new CSteamID(7), service._players[7]);

            // Even after the cap is lowered to 6 and the array cut to 4, the update gives 8
            // entries again: the list is sized by the members in the lobby, not by the cap.
            Core.MaxPlayers.Value = 6;
            service._players = new Il2CppStructArray<CSteamID>(4);
            service.UpdateLobbyMembers();
            Assert.Equal(8, service._players.Length);
        }

        [Fact]
        public void InviteCreatesALobbyOpensBelowTheCapAndRefusesAtIt()
        {
            // With no lobby, inviting creates one first. With 7 of 8 members the overlay opens;
            // once an eighth member joins, the lobby is at the cap and the invite is refused.
            Add<Lobby>()._lobbyService.OpenInviteUI();
            Assert.Contains("Not currently in a lobby, creating one...", Output.ToString());

            var service = Host(7)._lobbyService;
            service.OpenInviteUI();
            Assert.Contains($"invite friends to lobby {service._lobbySteamID}", Output.ToString());
            SteamMatchmaking.JoinLobby(service._lobbySteamID, new CSteamID(99));
            service.OpenInviteUI();
            Assert.Contains("Lobby already at max capacity!", Output.ToString());
        }

        [Fact]
        public void TransportLimitRisesToTheCapOnServerStartOnly()
        {
            var transport = Add<FishySteamworks>();
            // A client start leaves the game's limit of 4; only a server start raises it to the
            // cap.
            transport.StartConnection(false);
            Assert.Equal(4, transport._maximumClients);
            transport.StartConnection(true);
            Assert.Equal(8, transport._maximumClients);
        }

        [Fact]
        public void LobbyScreenHasATileAMemberUpToTheCap()
        {
            var lobby = Host(6);
            var screen = Add<LobbyInterface>();
            // There is one tile per possible member (8) and one shown per member present (6). All
            // tiles sit in one grid of 5 fixed columns, and the title carries the count.
            Assert.Equal(8, screen.PlayerSlots.Length);
            Assert.Equal(6, Shown(screen));
            Assert.Same(screen.PlayerSlots[0].parent, screen.PlayerSlots[7].parent);
            var grid = screen.PlayerSlots[0].parent.GetComponent<GridLayoutGroup>();
            Assert.Equal(GridLayoutGroup.Constraint.FixedColumnCount, grid.constraint);
            Assert.Equal(5, grid.constraintCount);
            Assert.Equal("Lobby (6/8)", screen.LobbyTitle.text);
            Assert.True(screen.InviteButton.gameObject.activeSelf);

            // The invite button shows only to a host with room left. It is hidden when not
            // hosting, and hidden again once two more members make the lobby 8/8.
            lobby.IsHost = false;
            screen.UpdateButtons();
            Assert.False(screen.InviteButton.gameObject.activeSelf);
            lobby.IsHost = true;
            SteamMatchmaking.JoinLobby(lobby._lobbyService._lobbySteamID, new CSteamID(98));
            SteamMatchmaking.JoinLobby(lobby._lobbyService._lobbySteamID, new CSteamID(99));
            screen.UpdateUI();
            Assert.Equal("Lobby (8/8)", screen.LobbyTitle.text);
            Assert.False(screen.InviteButton.gameObject.activeSelf);
        }

        [Fact]
        public void LobbyScreenShrinksTilesPastFifteenAndLeavesATitleWithoutACount()
        {
            Core.MaxPlayers.Value = 20;
            Add<Lobby>();
            var screen = Add<LobbyInterface>();
            var grid = screen.PlayerSlots[0].parent.GetComponent<GridLayoutGroup>();
            Assert.Equal(7, grid.constraintCount); // 21 cells over 3 rows
            // The tiles shrink so that 7 columns fill the width 5 cells of 200 px would take,
            // about 142.9 px each. At this cap the title drops the member count.
            Assert.Equal(200f * 5 / 7, grid.cellSize.x, 3);
            Assert.Equal(20f, grid.spacing.y);
            Assert.Equal("Lobby", screen.LobbyTitle.text);
        }

        [Fact]
        public void LiveCapChangeReachesSteamTransportAndScreenAndLoweringKeepsRoom()
        {
            var id = Host(8)._lobbyService._lobbySteamID;
            var transport = Add<FishySteamworks>();
            transport.StartConnection(true);
            var screen = Add<LobbyInterface>();

            // Raising the cap to 12 reaches the Steam limit, the transport, the tile count, the
            // title and the invite button at once, and logs the new cap.
            Core.MaxPlayers.Value = 12;
            Assert.Equal(12, SteamMatchmaking.GetLobbyMemberLimit(id));
            Assert.Equal(12, transport._maximumClients);
            Assert.Equal(12, screen.PlayerSlots.Length);
            Assert.Equal("Lobby (8/12)", screen.LobbyTitle.text);
            Assert.True(screen.InviteButton.gameObject.activeSelf);
            Assert.Contains("Max players: 12", Output.ToString());

            // Lowering to 6 puts the Steam limit below the 8 members present. The transport and
            // the screen keep 12, so members already connected keep their room and their tiles.
            Core.MaxPlayers.Value = 6;
            Assert.Equal(6, SteamMatchmaking.GetLobbyMemberLimit(id));
            Assert.Equal(12, transport._maximumClients);
            Assert.Equal(12, screen.PlayerSlots.Length);
        }
    }
}
