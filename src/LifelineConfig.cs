using Lc.Common;
using Lifeline.Core;

namespace Lifeline;

/// <summary>
/// Host settings plus this player's own key and logging. Only BuildRules turns them into
/// ReviveRules; FallbackKey and DebugLog stay local.
/// </summary>
sealed class LifelineConfig
{
    internal LifelineConfig(BepInEx.Configuration.ConfigFile file)
    {
        // These ranges repeat the ones in ReviveRules.Validate; change both together so the file
        // and the rules agree.
        HoldSeconds = file.Bind("Revive", "HoldSeconds", 5f,
            new BepInEx.Configuration.ConfigDescription("Host: how long the key must be held.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 30f)));
        MaxDistance = file.Bind("Revive", "MaxDistance", 3f,
            new BepInEx.Configuration.ConfigDescription("Host: how close you must be to the body or tombstone (m).",
                new BepInEx.Configuration.AcceptableValueRange<float>(1f, 10f)));
        Health = file.Bind("Revive", "Health", 35,
            new BepInEx.Configuration.ConfigDescription("Host: health after a revive.",
                new BepInEx.Configuration.AcceptableValueRange<int>(1, 100)));
        // Going by these descriptions, the defaults give 35, then 30, then 25 health for the same
        // player, and never below 10.
        HealthLoss = file.Bind("Revive", "HealthLossPerRevive", 5,
            new BepInEx.Configuration.ConfigDescription("Host: each further revive of the same player this round gives this much less health.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 100)));
        MinHealth = file.Bind("Revive", "MinHealth", 10,
            new BepInEx.Configuration.ConfigDescription("Host: never less health than this.",
                new BepInEx.Configuration.AcceptableValueRange<int>(1, 100)));
        // An enum, so it has no range; Validate leaves it as it is.
        Mode = file.Bind("Rules", "Mode", ReviveMode.PerPlayer,
            "Host: PerPlayer = each player can be revived RevivesPerPlayer times per round; PerTeam = the crew shares a pool; Unlimited.");
        RevivesPerPlayer = file.Bind("Rules", "RevivesPerPlayer", 2,
            new BepInEx.Configuration.ConfigDescription("Host (PerPlayer).",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 99)));
        // Per these descriptions, the PerTeam pool is the larger of the two: 5 players x 1.25 =
        // 6.25 beats the minimum of 4.
        TeamMin = file.Bind("Rules", "TeamRevivesMin", 4,
            new BepInEx.Configuration.ConfigDescription("Host (PerTeam): at least this many revives per round...",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 99)));
        TeamPerPlayer = file.Bind("Rules", "TeamRevivesPerPlayer", 1.25f,
            new BepInEx.Configuration.ConfigDescription("Host (PerTeam): ...or players x this, if more.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 10f)));
        TimeLimit = file.Bind("Rules", "TimeLimitSeconds", 120,
            new BepInEx.Configuration.ConfigDescription(
                "Host: seconds after death until a player can no longer be revived (0 = no limit).",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 3600)));
        AllowTombs = file.Bind("Rules", "AllowTombs", true,
            "Host: when the body is gone, revive at a tombstone where the player died.");
        DefibEnabled = file.Bind("Defibrillator", "Enabled", true,
            "Host: charges can be bought in the terminal (\"defib buy\"); each revives once beyond the revive limit.");
        DefibPrice = file.Bind("Defibrillator", "Price", 150,
            new BepInEx.Configuration.ConfigDescription("Host: credits per charge.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 10000)));
        // KeyHold reads this entry on every poll, so a new value takes effect at once; Key.None
        // leaves the fallback key never held.
        FallbackKey = file.Bind("Input", "KeyWithoutInputUtils", UnityEngine.InputSystem.Key.R,
            "The revive key when InputUtils is not installed (with InputUtils: rebind it in its keybind menu).");
        DebugLog = file.Bind("Debug", "VerboseLogging", false, "Log every revive request and acknowledgement.");
    }

    internal BepInEx.Configuration.ConfigEntry<float> HoldSeconds { get; }
    internal BepInEx.Configuration.ConfigEntry<float> MaxDistance { get; }
    internal BepInEx.Configuration.ConfigEntry<int> Health { get; }
    internal BepInEx.Configuration.ConfigEntry<int> HealthLoss { get; }
    internal BepInEx.Configuration.ConfigEntry<int> MinHealth { get; }
    internal BepInEx.Configuration.ConfigEntry<ReviveMode> Mode { get; }
    internal BepInEx.Configuration.ConfigEntry<int> RevivesPerPlayer { get; }
    internal BepInEx.Configuration.ConfigEntry<int> TeamMin { get; }
    internal BepInEx.Configuration.ConfigEntry<float> TeamPerPlayer { get; }
    internal BepInEx.Configuration.ConfigEntry<int> TimeLimit { get; }
    internal BepInEx.Configuration.ConfigEntry<bool> AllowTombs { get; }
    internal BepInEx.Configuration.ConfigEntry<UnityEngine.InputSystem.Key> FallbackKey { get; }
    internal BepInEx.Configuration.ConfigEntry<bool> DefibEnabled { get; }
    internal BepInEx.Configuration.ConfigEntry<int> DefibPrice { get; }
    internal BepInEx.Configuration.ConfigEntry<bool> DebugLog { get; }

    /// <summary>
    /// Copies the current values into a new object on each call, so later config changes never
    /// alter rules already built. Validate also covers values set outside the file's range checks.
    /// </summary>
    internal ReviveRules BuildRules()
    {
        var r = new ReviveRules
        {
            HoldSeconds = HoldSeconds.Value,
            MaxDistance = MaxDistance.Value,
            Health = Health.Value,
            HealthLossPerRevive = HealthLoss.Value,
            MinHealth = MinHealth.Value,
            Mode = Mode.Value,
            RevivesPerPlayer = RevivesPerPlayer.Value,
            TeamRevivesMin = TeamMin.Value,
            TeamRevivesPerPlayer = TeamPerPlayer.Value,
            TimeLimitSeconds = TimeLimit.Value,
            AllowTombs = AllowTombs.Value,
            DefibEnabled = DefibEnabled.Value,
            DefibPrice = DefibPrice.Value
        };
        r.Validate();
        return r;
    }
}
