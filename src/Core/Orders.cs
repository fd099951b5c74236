namespace Lifeline.Core;

/// A position without the engine's vector type.
public readonly struct Vec3
{
	public readonly float X, Y, Z;

	public Vec3(float x, float y, float z)
	{
		X = x;
		Y = y;
		Z = z;
	}
}

public enum ReviveMode
{
	PerPlayer,
	PerTeam,
	Unlimited,
}

/// What every machine does for one revive; Seq tells orders apart.
public sealed class ReviveOrder
{
	public ushort Seq;
	public byte Slot;
	public Vec3 Position;
	public byte Health;
	public bool Inside;
	public bool InShip;
}

/// One slot's latest order in the host's StateMsg, and whether the player is alive on the host.
public struct StateEntry
{
	public byte Slot;
	public ushort Seq;
	public bool Alive;
}

/// Where and when the host saw a player die.
public struct DeathRecord
{
	public long AtMs;
	public Vec3 Position;
	public bool Inside;
	public bool InShip;
}

/// A packet for the host to send to these clients.
public sealed record Send(byte[] Data, ulong[] Targets);
