/*
 * Binds the mod's five settings when BepInEx loads it, then applies every Harmony patch in the
 * assembly. The settings go into static fields that the patches read when they run. Binding comes
 * first, so the settings are in place before any patch can run. Changing MaxPlayers at run time
 * calls MaxPlayersCap.ApplyLive. The scaling settings need no such hook because the patches read
 * their .Value on each call. OnDestroy removes the patches again.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace MorePlayers
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.pelvitor.stonewards.moreplayers";
        public const string PluginName = "MorePlayers";
        public const string PluginVersion = "0.2.0";

        /// <summary>
        /// Filled in by Awake; null! only quiets the nullable check, so anything reading these
        /// before Awake finds null.
        /// </summary>
        internal static ManualLogSource Log = null!;
        internal static ConfigEntry<int> MaxPlayers = null!;
        internal static ConfigEntry<float> EnemyCountPerExtraPlayer = null!;
        internal static ConfigEntry<float> ResourceYieldPerExtraPlayer = null!;
        internal static ConfigEntry<float> CombatDifficultyMultiplier = null!;
        internal static ConfigEntry<float> ForgeCostMultiplier = null!;

        private Harmony? _harmony;

        private void Awake()
        {
            Log = Logger;

            // Bind returns the value saved in the config file if there is one, otherwise the
            // default of 8, kept within 1 to 64 by the range.
            MaxPlayers = Config.Bind(
                "General", "MaxPlayers", 8,
                new ConfigDescription(
                    "Most players allowed in a hosted session, including the host. The game's default is 4. Only the host needs this mod; takes effect the next time you host.",
                    new AcceptableValueRange<int>(1, 64),
                    new ConfigurationManagerAttributes { DispName = "Max players" }));
            MaxPlayers.SettingChanged += (_, _) => Patches.MaxPlayersCap.ApplyLive();

            // With ExtraPlayers being players past 4, 8 players give 1 + 0.25 × 4 = 2, the
            // doubling the description states.
            EnemyCountPerExtraPlayer = Config.Bind(
                "Scaling", "EnemyCountPerExtraPlayer", 0.25f,
                new ConfigDescription(
                    "Extra enemies per wave for each player beyond 4, as a fraction of the wave. 0.25 means 8 players fight twice as many enemies. 0 turns it off. Bosses and other single spawns are never multiplied.",
                    new AcceptableValueRange<float>(0f, 2f),
                    new ConfigurationManagerAttributes { DispName = "Enemy count per extra player" }));

            ResourceYieldPerExtraPlayer = Config.Bind(
                "Scaling", "ResourceYieldPerExtraPlayer", 0.15f,
                new ConfigDescription(
                    "Extra mining, enemy drop and barrel yield for each player beyond 4. 0.15 means 8 players get 1.6x. 0 turns it off.",
                    new AcceptableValueRange<float>(0f, 2f),
                    new ConfigurationManagerAttributes { DispName = "Resource yield per extra player" }));

            // The floor of 1 means the postfix can only keep or raise the game's own per-player
            // combat factor.
            CombatDifficultyMultiplier = Config.Bind(
                "Scaling", "CombatDifficultyMultiplier", 1f,
                new ConfigDescription(
                    "Multiplies the game's own enemy strength scaling once there are more than 4 players. 1 leaves it as vanilla.",
                    new AcceptableValueRange<float>(1f, 5f),
                    new ConfigurationManagerAttributes { DispName = "Combat difficulty multiplier" }));

            // At the default of 1, ReportedForgeCount returns the count it was given, so no
            // players are added for forge cost.
            ForgeCostMultiplier = Config.Bind(
                "Scaling", "ForgeCostMultiplier", 1f,
                new ConfigDescription(
                    "Multiplies the game's own forge cost scaling once there are more than 4 players. 1 leaves it as vanilla. Applied in steps of about one player's worth of cost.",
                    new AcceptableValueRange<float>(1f, 5f),
                    new ConfigurationManagerAttributes { DispName = "Forge cost multiplier" }));

            // The GUID also serves as the Harmony ID, which lets UnpatchSelf pick out only this
            // mod's patches.
            _harmony = new Harmony(PluginGuid);
            // PatchAll finds every class marked HarmonyPatch in this assembly, including the scope
            // and yield patches.
            _harmony.PatchAll();

            Log.LogInfo($"{PluginName} {PluginVersion} loaded (max players {MaxPlayers.Value})");
        }

        private void OnDestroy()
        {
            // Null-conditional in case Awake stopped before _harmony was created.
            _harmony?.UnpatchSelf();
        }
    }
}
