/*
 * Checks the BepInEx plugin's effect on each game system, one test per behaviour: loading and its
 * config file, the connection cap, the hub label, combat and forge scaling, wave sizes, item
 * yields, the online lobby, random rounding and what a client keeps. Host and Run set up a hosted
 * game and a server run with a given player count. Most tests then compare game fields against
 * numbers worked from the default settings: cap 8, 0.25 enemies and 0.15 yield per extra player,
 * and both multipliers 1. Settings change through Plugin's static entries, so a value set in one
 * step holds for every later step of that test.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Mirror;
using Ox1;
using UnityEngine;
using Xunit;

namespace MorePlayers.Tests
{
    // The BepInEx side, with Plugin loaded as BepInEx loads it.
    public sealed class BepInExTests : Session
    {
        /// <summary>
        /// Must match where the BepInEx base class writes the plugin's config,
        /// BepInEx/config/&lt;guid&gt;.cfg; otherwise the reload test reads and edits a different
        /// file.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/com.pelvitor.stonewards.moreplayers.cfg";
        private Plugin _plugin;
        private NetworkManager? _network;

        public BepInExTests() : base("BepInEx") => _plugin = Add<Plugin>();

        /// <summary>
        /// Mirror keeps server state in static members, so a host left running would still be
        /// active in the next test. Tests that never host leave _network null.
        /// </summary>
        public override void Dispose()
        {
            _network?.StopHost();
            base.Dispose();
        }

        // The network manager wakes up and the host opens the Steam lobby, as a hosted game starts.
        private void Host()
        {
            _network = Add<StoneWardsNetworkManager>();
            Add<SteamLobby>().HostLobby();
        }

        // A run with this many players.
        private DifficultyManager Run(int players)
        {
            // OnStartServer comes before SetPlayerCount because the tests treat it as the start of
            // a run, where the highest count seen so far begins again.
            var difficulty = Add<DifficultyManager>();
            difficulty.OnStartServer();
            difficulty.SetPlayerCount(players);
            return difficulty;
        }

        /// <summary>
        /// Both entries use equal minimum and maximum, so each spawn count is exact. The second
        /// entry gives the tests an enemy whose count of 1 should stay 1.
        /// </summary>
        private static EnemyWaveDataSO Wave(float skeletons)
        {
            var wave = new EnemyWaveDataSO();
            wave.Enemies.Add(new EnemySpawnEntry { enemyName = "Skeleton", countRange = new Vector2(skeletons, skeletons) });
            wave.Enemies.Add(new EnemySpawnEntry { enemyName = "Boss", countRange = new Vector2(1, 1) });
            return wave;
        }

        [Fact]
        public void LoadsBindsEverySettingPatchesAndUnloads()
        {
            Assert.Contains("MorePlayers 0.2.0 loaded (max players 8)", Output.ToString());
            var saved = File.ReadAllText(ConfigPath);
            foreach (var line in new[] { "MaxPlayers = 8", "EnemyCountPerExtraPlayer = 0.25", "ResourceYieldPerExtraPlayer = 0.15",
                         "CombatDifficultyMultiplier = 1", "ForgeCostMultiplier = 1" })
                Assert.Contains(line, saved);
            Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));

            // Destroying the plugin component should remove every patch under its GUID, which lets
            // it be added again below without patching twice.
            Object.Destroy(_plugin);
            Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));

            // A hand edit is read on the next start, clamped to the setting's range.
            File.WriteAllText(ConfigPath, saved.Replace("MaxPlayers = 8", "MaxPlayers = 100").Replace("ForgeCostMultiplier = 1", "ForgeCostMultiplier = 2.5"));
            _plugin = Add<Plugin>();
            // 100 lies above the setting's range, so it loads as 64. 2.5 is inside the forge
            // multiplier's range and loads unchanged.
            Assert.Equal(64, Plugin.MaxPlayers.Value);
            Assert.Equal(2.5f, Plugin.ForgeCostMultiplier.Value);
        }

        [Fact]
        public void ConnectionCapIsTheSettingAtAwakeAndAgainAtHostLobby()
        {
            // The network manager takes the cap when it wakes (8 by default). The later change to
            // 12 is seen only because HostLobby reads the setting again.
            _network = Add<StoneWardsNetworkManager>();
            Assert.Equal(8, _network.maxConnections);
            Plugin.MaxPlayers.Value = 12;
            var lobby = Add<SteamLobby>();
            lobby.HostLobby();
            Assert.Equal(12, lobby.memberLimit);
        }

        [Fact]
        public void HubLabelCountsUpToTheCapOnlyInAHostedGame()
        {
            // Without a hosted game the label keeps the game's own form, here 1/1. Once hosting,
            // it counts against the cap: 6/8.
            Assert.Equal("1/1", Add<HubPlayersNameHolder>().Label(1));
            Host();
            Assert.Equal("6/8", Add<HubPlayersNameHolder>().Label(6));
        }

        [Fact]
        public void CombatScalesWithTheHighestRealCountOfTheRun()
        {
            Host();
            var difficulty = Run(4);
            Assert.Equal(1.75f, difficulty.enemyStrength); // the game's own 0.75 + 0.25 × 4
            difficulty.SetPlayerCount(8);
            // 0.75 + 0.25 × 8 = 2.75.
            Assert.Equal(2.75f, difficulty.enemyStrength);
            difficulty.SetPlayerCount(6);
            // Dropping to 6 keeps 2.75, the value for 8, because the factor follows the highest
            // count of the run.
            Assert.Equal(2.75f, difficulty.NetworksyncPlayerFactor);

            // Starting a new run forgets the 8, so the next count of 6 is used as it is.
            difficulty.OnStartServer();
            Plugin.CombatDifficultyMultiplier.Value = 2f;
            difficulty.SetPlayerCount(6);
            Assert.Equal(4.5f, difficulty.enemyStrength); // (0.75 + 0.25 × 6) × 2
        }

        [Fact]
        public void ForgeCostGrowsByTheMultiplierWhileCombatFollowsTheRealCount()
        {
            Host();
            Plugin.ForgeCostMultiplier.Value = 2f;
            var difficulty = Run(6);
            Assert.Equal(3.2f, difficulty.forgeCostMultiplier, 3); // (1 + 0.1 × 6) × 2
            // 0.75 + 0.25 × 6 = 2.25, so the forge multiplier leaves the combat factor alone.
            Assert.Equal(2.25f, difficulty.NetworksyncPlayerFactor);
            difficulty.SetPlayerCount(5);
            Assert.Equal(3.2f, difficulty.forgeCostMultiplier, 3); // a player leaving keeps the highest count
        }

        [Fact]
        public void ForgeCostMovesInWholePlayerStepsAndOnlyPastFour()
        {
            Host();
            // With 6 players the game's own cost factor is 1 + 0.1 × 6 = 1.6. 1.6 × 1.05 = 1.68,
            // which is the factor for 6.8 players.
            Plugin.ForgeCostMultiplier.Value = 1.05f;
            var difficulty = Run(6);
            Assert.Equal(1.7f, difficulty.forgeCostMultiplier, 3); // 1.68 is 6.8 players, shown as 7
            Plugin.ForgeCostMultiplier.Value = 1.01f;
            difficulty.SetPlayerCount(6);
            Assert.Equal(1.6f, difficulty.forgeCostMultiplier, 3); // 6.16 players stays at the real 6
            Plugin.ForgeCostMultiplier.Value = 2f;
            difficulty.OnStartServer();
            // At four players the multiplier of 2 has no effect, and the cost stays at the game's
            // 1 + 0.1 × 4 = 1.4.
            difficulty.SetPlayerCount(4);
            Assert.Equal(1.4f, difficulty.forgeCostMultiplier, 3);
        }

        [Fact]
        public void WaveCountsScaleWhileBossesAndTheWaveAssetStay()
        {
            Host();
            Run(8); // 1 + 0.25 × 4 = twice the enemies
            var wave = Wave(3);
            var enemies = Add<EnemyManager>();
            enemies.SpawnCurrentWave(wave);
            // The 3 skeletons are doubled to 6 and the boss entry of 1 stays 1. The asset's own
            // range is unchanged, so the scaling happens at spawn and is not written into the
            // wave.
            Assert.Equal(6, enemies.spawned["Skeleton"]);
            Assert.Equal(1, enemies.spawned["Boss"]);
            Assert.Equal(new Vector2(3, 3), wave.Enemies[0].countRange);
        }

        [Fact]
        public void MiningBarrelsAndDropsYieldExtrasThatYieldNoMore()
        {
            Host();
            Run(8);
            Plugin.ResourceYieldPerExtraPlayer.Value = 0.25f; // 1 + 0.25 × 4 = one extra each
            var items = Add<ItemManager>();
            Add<DiggingManager>().ServerTrySpawnResource("Iron Ore", default);
            // Mining gives the ore plus one extra, both with the same rotation, and the barrel and
            // the enemy drop each add two. A player's own dropped item adds only one, so it is not
            // multiplied.
            Assert.Equal(2, items.spawned.Count);
            Assert.Equal(items.spawned[0].transform.rotation, items.spawned[1].transform.rotation);
            Add<ItemBarrel>();
            Assert.Equal(4, items.spawned.Count);
            items.ServerInstantiateEnemyDrop(default);
            Assert.Equal(6, items.spawned.Count);
            items.ServerInstantiatePickableItem("Apple", 1, default, false, false);
            Assert.Equal(7, items.spawned.Count);
        }

        [Fact]
        public void OnlineLobbyTakesTheSettingAndItsLiveChange()
        {
            // The slot count and the MaxPlayers lobby data both come from the setting (8). A later
            // change to 12 reaches the connected-player limit and the slots without making the
            // lobby again.
            OnlineLobbyManager.RequestCreateLobby();
            Assert.Equal(8, OnlineLobbyManager.LobbySlots);
            Assert.Equal("8", OnlineLobbyManager.LobbyData["MaxPlayers"]);
            Plugin.MaxPlayers.Value = 12;
            Assert.Equal(12, OnlineLobbyManager.MaxConnectedPlayers);
            Assert.Equal(12, OnlineLobbyManager.LobbySlots);
        }

        [Fact]
        public void RandomRoundingStaysAtTheFloorOrTheNextWhole()
        {
            // 400 draws of 2.25 should give 3 about a quarter of the time. The chance that either
            // value never appears is about 0.75^400, near 1e-50, so both Contains checks
            // practically always hold; a whole number is never rounded up.
            var rounded = Enumerable.Range(0, 400).Select(_ => Scaling.RandomRound(2.25f)).ToList();
            Assert.All(rounded, n => Assert.InRange(n, 2, 3));
            Assert.Contains(2, rounded);
            Assert.Contains(3, rounded);
            Assert.Equal(3, Scaling.RandomRound(3f));
        }

        [Fact]
        public void ClientsKeepTheGamesOwnScalingWavesAndYield()
        {
            Host();
            Run(8);
            Plugin.ResourceYieldPerExtraPlayer.Value = 0.25f;
            // Stopping the host leaves this game as a client's, with the 8-player count and the
            // 0.25 yield still kept from the run above.
            _network!.StopHost();

            // A client's game never starts a server run, so the count kept from the run above stays.
            var difficulty = Add<DifficultyManager>();
            difficulty.SetPlayerCount(8);
            // 1.75 is the four-player value, 0.75 + 0.25 × 4, so without a server run the count
            // above four goes unused. Waves and yields below stay unscaled in the same way.
            Assert.Equal(1.75f, difficulty.enemyStrength);
            var enemies = Add<EnemyManager>();
            enemies.SpawnCurrentWave(Wave(3));
            Assert.Equal(3, enemies.spawned["Skeleton"]);
            var items = Add<ItemManager>();
            Add<DiggingManager>().ServerTrySpawnResource("Iron Ore", default);
            Assert.Single(items.spawned);
        }
    }
}
