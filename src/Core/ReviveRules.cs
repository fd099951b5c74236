/*
 * Holds the host's revive settings, clamps them into fixed ranges, and turns them into a packet of
 * floats, bytes, ushorts and bools in a fixed order. Read decodes the same field order that Write
 * emits, rejects an undefined mode, then runs Validate, so a received rule set is clamped just
 * like one built locally. A field added, removed or moved must change in Write and Read together,
 * or every later field is misread.
 */
namespace Lifeline.Core;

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
        // Each value is forced into its range. For example, a HoldSeconds of 0.2 becomes 0.5 and a
        // TimeLimitSeconds of 5000 becomes 3600. Mode is not checked here.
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

    // Within Validate's ranges the counts fit a byte, the time limit and price a ushort.
    internal void Write(PacketWriter w)
    {
        w.Float(HoldSeconds);
        w.Float(MaxDistance);
        // The casts do not check their range, so Write relies on Validate having run first. For
        // example, an unclamped Health of 300 would go out as 44.
        w.Byte((byte)Health);
        w.Byte((byte)HealthLossPerRevive);
        w.Byte((byte)MinHealth);
        w.Byte((byte)Mode);
        w.Byte((byte)RevivesPerPlayer);
        w.Byte((byte)TeamRevivesMin);
        w.Float(TeamRevivesPerPlayer);
        w.UShort((ushort)TimeLimitSeconds);
        w.Bool(AllowTombs);
        w.Bool(DefibEnabled);
        w.UShort((ushort)DefibPrice);
    }

    // An unknown Mode is refused.
    internal static ReviveRules Read(PacketReader r)
    {
        var rules = new ReviveRules
        {
            HoldSeconds = r.Float(),
            MaxDistance = r.Float(),
            Health = r.Byte(),
            HealthLossPerRevive = r.Byte(),
            MinHealth = r.Byte(),
            Mode = (ReviveMode)r.Byte(),
            RevivesPerPlayer = r.Byte(),
            TeamRevivesMin = r.Byte(),
            TeamRevivesPerPlayer = r.Float(),
            TimeLimitSeconds = r.UShort(),
            AllowTombs = r.Bool(),
            DefibEnabled = r.Bool(),
            DefibPrice = r.UShort(),
        };
        // Casting a byte to ReviveMode never fails by itself, and Validate only clamps numbers.
        // This check is therefore what stops a value such as 200 from becoming an undeclared mode.
        if (!System.Enum.IsDefined(rules.Mode))
            throw new PacketFormatException("bad mode");
        // Clamping after decoding keeps a packet sent with wider ranges inside this build's
        // limits.
        rules.Validate();
        return rules;
    }

    /// <summary>
    /// Returns lo below the range, hi above it and v otherwise. For example, Clamp(12, 1, 10) gives
    /// 10.
    /// </summary>
    static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
    static int ClampInt(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
}
