/*
 * Binds every revive, rule, defibrillator, input and debug setting to the BepInEx config file
 * under a section and key, with a default and, for most numbers, an allowed range. BuildRules
 * copies the current values of the rule settings into a new ReviveRules and clamps it, so the
 * result is ready for ReviveRules.Write. FallbackKey and DebugLog stay out of ReviveRules;
 * ReviveInput reads FallbackKey straight from its entry.
 */
using BepInEx.Configuration;
using Lc.Common;
using Lifeline.Core;
using UnityEngine.InputSystem;

namespace Lifeline;

sealed class LifelineConfig
{
    /// <summary>
    /// The section and key strings are the names written to the config file. Renaming one makes
    /// BepInEx treat it as a new setting that starts at its default.
    /// </summary>
    internal LifelineConfig(ConfigFile file)
    {
        // These ranges match the ones in ReviveRules.Validate. AcceptableValueRange limits the
        // entry itself, while Validate limits the rules object built from it.
        HoldSeconds = file.Bind("Revive", "HoldSeconds", 5f,
            new ConfigDescription("Host: how long the key must be held.",
                new AcceptableValueRange<float>(0.5f, 30f)));
        MaxDistance = file.Bind("Revive", "MaxDistance", 3f,
            new ConfigDescription("Host: how close you must be to the body or tombstone (m).",
                new AcceptableValueRange<float>(1f, 10f)));
        Health = file.Bind("Revive", "Health", 35,
            new ConfigDescription("Host: health after a revive.",
                new AcceptableValueRange<int>(1, 100)));
        HealthLoss = file.Bind("Revive", "HealthLossPerRevive", 5,
            new ConfigDescription("Host: each further revive of the same player this round gives this much less health.",
                new AcceptableValueRange<int>(0, 100)));
        MinHealth = file.Bind("Revive", "MinHealth", 10,
            new ConfigDescription("Host: never less health than this.",
                new AcceptableValueRange<int>(1, 100)));
        // Mode is bound without a range object, so any enum value the file parses to is accepted
        // here.
        Mode = file.Bind("Rules", "Mode", ReviveMode.PerPlayer,
            "Host: PerPlayer = each player can be revived RevivesPerPlayer times per round; PerTeam = the crew shares a pool; Unlimited.");
        RevivesPerPlayer = file.Bind("Rules", "RevivesPerPlayer", 2,
            new ConfigDescription("Host (PerPlayer).",
                new AcceptableValueRange<int>(0, 99)));
        // Per the two descriptions, the team pool is this minimum or players times
        // TeamRevivesPerPlayer, whichever is larger. For example, 5 players x 1.25 = 6.25 beats a
        // minimum of 4.
        TeamMin = file.Bind("Rules", "TeamRevivesMin", 4,
            new ConfigDescription("Host (PerTeam): at least this many revives per round...",
                new AcceptableValueRange<int>(0, 99)));
        TeamPerPlayer = file.Bind("Rules", "TeamRevivesPerPlayer", 1.25f,
            new ConfigDescription("Host (PerTeam): ...or players x this, if more.",
                new AcceptableValueRange<float>(0f, 10f)));
        // 0 is inside the range and, per the description, means no time limit.
        TimeLimit = file.Bind("Rules", "TimeLimitSeconds", 120,
            new ConfigDescription(
                "Host: seconds after death until a player can no longer be revived (0 = no limit).",
                new AcceptableValueRange<int>(0, 3600)));
        AllowTombs = file.Bind("Rules", "AllowTombs", true,
            "Host: when the body is gone, revive at a tombstone where the player died.");
        DefibEnabled = file.Bind("Defibrillator", "Enabled", true,
            "Host: charges can be bought in the terminal (\"defib buy\"); each revives once beyond the revive limit.");
        DefibPrice = file.Bind("Defibrillator", "Price", 150,
            new ConfigDescription("Host: credits per charge.",
                new AcceptableValueRange<int>(0, 10000)));
        // Used only when InputUtils is absent or its setup yields nothing; see ReviveInput.Init.
        FallbackKey = file.Bind("Input", "KeyWithoutInputUtils", Key.R,
            "The revive key when InputUtils is not installed (with InputUtils: rebind it in its keybind menu).");
        DebugLog = file.Bind("Debug", "VerboseLogging", false, "Log every revive request and acknowledgement.");
    }

    internal ConfigEntry<float> HoldSeconds { get; }
    internal ConfigEntry<float> MaxDistance { get; }
    internal ConfigEntry<int> Health { get; }
    internal ConfigEntry<int> HealthLoss { get; }
    internal ConfigEntry<int> MinHealth { get; }
    internal ConfigEntry<ReviveMode> Mode { get; }
    internal ConfigEntry<int> RevivesPerPlayer { get; }
    internal ConfigEntry<int> TeamMin { get; }
    internal ConfigEntry<float> TeamPerPlayer { get; }
    internal ConfigEntry<int> TimeLimit { get; }
    internal ConfigEntry<bool> AllowTombs { get; }
    internal ConfigEntry<Key> FallbackKey { get; }
    internal ConfigEntry<bool> DefibEnabled { get; }
    internal ConfigEntry<int> DefibPrice { get; }
    internal ConfigEntry<bool> DebugLog { get; }

    /// <summary>
    /// Values are read when this is called, so each call reflects the entries' current values. The
    /// result is a new object, so later changes to the entries do not alter rules already built.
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
        // Clamped again so Write's byte and ushort casts keep their values, whatever the entries
        // hold.
        r.Validate();
        return r;
    }
}
