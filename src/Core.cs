/*
 * Registers a mod that raises the lobby player cap. On start it creates a preference for the cap
 * and reapplies the cap whenever that preference changes. It then applies every Harmony patch in
 * the assembly, and if any patch fails it removes them all. Cap is how other code reads the
 * setting.
 */
using MelonLoader;

[assembly: MelonInfo(typeof(MorePlayers.Core), MorePlayers.Core.ModName, MorePlayers.Core.ModVersion, "pelvitor")]

namespace MorePlayers;

public class Core : MelonMod
{
    public const string ModName = "MorePlayers";
    public const string ModVersion = "0.1.0";

    internal const int MaxCap = 250;

    internal static MelonLogger.Instance Log;
    internal static MelonPreferences_Entry<int> MaxPlayers;

    /// <summary>
    /// Clamps even hand-edited values: a stored 300 reads as 250, and a stored 0 reads as 1.
    /// </summary>
    internal static int Cap => System.Math.Clamp(MaxPlayers.Value, 1, MaxCap);

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;

        var category = MelonPreferences.CreateCategory(ModName, "More Players");
        MaxPlayers = category.CreateEntry("MaxPlayers", 8, "Max players",
            "Most players allowed in a lobby, including the host. The game's default is 4. " +
            "Everyone in the lobby needs the mod. Changing it while hosting updates the current lobby.",
            false, false,
            new MelonLoader.Preferences.ValueRange<int>(1, MaxCap),
            null);
        // Runs on every change of the entry, pushing the new cap into a running lobby.
        MaxPlayers.OnEntryValueChanged.Subscribe((_, _) => Patches.PlayerCap.ApplyLive());

        // If any game member fails to patch, all patches are removed and the game keeps its default cap.
        try
        {
            HarmonyInstance.PatchAll(typeof(Core).Assembly);
        }
        catch (System.Exception e)
        {
            Log.Error($"Patching failed, likely a game update; the player cap stays at the game's default. {e}");
            // Removes patches already applied before the failure, so the game is not left partly
            // patched.
            HarmonyInstance.UnpatchSelf();
            return;
        }

        Log.Msg($"{ModName} {ModVersion} loaded (max players {Cap})");
    }
}
