namespace Lifeline.Core;

/// <summary>
/// Revive settings as the host applies them. Validate keeps every number inside the same range the
/// config file declares, whatever the source of the values.
/// </summary>
public sealed class ReviveRules
{
    public float HoldSeconds { get; set; } = 5f;   // host's view
    public float MaxDistance { get; set; } = 3f;   // (m) to the body or tombstone

    public int Health { get; set; } = 35;          // health after a revive
    public int HealthLossPerRevive { get; set; } = 5;
    public int MinHealth { get; set; } = 10;

    public ReviveMode Mode { get; set; } = ReviveMode.PerPlayer;
    public int RevivesPerPlayer { get; set; } = 2;
    public int TeamRevivesMin { get; set; } = 4;
    public float TeamRevivesPerPlayer { get; set; } = 1.25f;

    public int TimeLimitSeconds { get; set; } = 120; // 0 = no limit
    public bool AllowTombs { get; set; } = true;

    /// <summary>purchased at the terminal ("defib buy"), one extra revive each</summary>
    public bool DefibEnabled { get; set; } = true;
    public int DefibPrice { get; set; } = 150;

    /// <summary>Clamps to sane values (host config or a host on an older/newer version).</summary>
    public void Validate()
    {
        // Out-of-range values snap to the nearest bound, e.g. a hold of 0.2 s becomes 0.5 s and a
        // price of 20000 becomes 10000. Mode, AllowTombs and DefibEnabled need no clamping.
        HoldSeconds = Clamp(HoldSeconds, 0.5f, 30f);
        MaxDistance = Clamp(MaxDistance, 1f, 10f);
        Health = ClampInt(Health, 1, 100);
        HealthLossPerRevive = ClampInt(HealthLossPerRevive, 0, 100);
        MinHealth = ClampInt(MinHealth, 1, 100);
        RevivesPerPlayer = ClampInt(RevivesPerPlayer, 0, 99);
        TeamRevivesMin = ClampInt(TeamRevivesMin, 0, 99);
        TeamRevivesPerPlayer = Clamp(TeamRevivesPerPlayer, 0f, 10f);
        TimeLimitSeconds = ClampInt(TimeLimitSeconds, 0, 3600);
        DefibPrice = ClampInt(DefibPrice, 0, 10_000);
    }

    static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
    static int ClampInt(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
}
