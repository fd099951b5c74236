/*
 * Sets up logging when the plugin loads, then refuses to run alongside another revive mod. It then
 * builds, in order, the config, the revive key, the network message, the session and the Harmony
 * patches, and finally starts the per-frame runner. A failure in config or patching returns before
 * the later stages, while a failed input setup only logs and carries on.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using Lc.Common;

namespace Lifeline;

[BepInPlugin("dev.valronex.Lifeline", "Lifeline", "0.2.0")]
[BepInDependency(LnapiGuid, "3.4.2")]
[BepInDependency(ReviveInput.InputUtilsGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    const string LnapiGuid = "LethalNetworkAPI";
    static readonly string[] OtherReviveMods = { "UltimateRevive", "ReviveCompany", "BetterRevive", "RevivePlayers" };

    void Awake()
    {
        LogBepInEx.Init(Logger);

        foreach (var kv in Chainloader.PluginInfos)
        {
            foreach (string other in OtherReviveMods)
            {
                // Matches case-insensitively by substring on both the plugin key and its display
                // name, so a plugin named "BetterReviveFix" also counts.
                if (kv.Key.IndexOf(other, StringComparison.OrdinalIgnoreCase) < 0 &&
                    (kv.Value.Metadata?.Name ?? "").IndexOf(other, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                Log.Error("Lifeline: another revive mod is installed (" + kv.Key +
                    "). Two revive mods on the same bodies desync revives, so Lifeline is OFF. Remove one of them.");
                return;
            }
        }

        LifelineConfig config;
        try { config = new LifelineConfig(Config); }
        catch (Exception e) { Log.Error("Lifeline config failed, plugin disabled: " + e); return; }

        try { ReviveInput.Init(config); }
        catch (Exception e) { Log.Error("Lifeline input setup failed (no revive key): " + e); }

        Net.Init();                 // registers LNAPI now, as early as it can
        Session.Init(config);

        try
        {
            var harmony = new HarmonyLib.Harmony("dev.valronex.Lifeline");
            harmony.PatchAll(typeof(Patches.GamePatches));
            harmony.PatchAll(typeof(Patches.TerminalPatches));
        }
        catch (Exception e) { Log.Error("Lifeline: patching failed, revives are off: " + e); return; }

        // Started last, so any early return above leaves no tick running.
        Runner.Ensure();
        Log.Info("Lifeline 0.2.0 loaded");
    }
}
