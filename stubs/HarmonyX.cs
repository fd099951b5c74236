// Stand-in for the one overload that the loader's Harmony build (HarmonyX) has and Lib.Harmony, the real
// patcher used here, has not: Harmony.PatchAll(Type) patches the one annotated class.
using HarmonyLib;

public static class HarmonyXExtensions
{
	public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
}
