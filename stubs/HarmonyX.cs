// Stand-in for HarmonyX's Harmony.UnpatchSelf, which both mod loaders ship in place of Harmony and
// which NuGet's Lib.Harmony lacks. In the global namespace, so every file sees it.
using HarmonyLib;

public static class HarmonyXExtensions
{
    // Removes only the patches made under this instance's id.
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
