// Stand-in for the one member the mod calls that the Lib.Harmony package lacks: UnpatchSelf,
// which the loader's own Harmony build has. It hands on to Lib.Harmony's UnpatchAll for this id.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
