/*
 * Defines the messages exchanged between clients and the host of a revive feature. Each subclass
 * reports its Kind and writes and reads its fields in a fixed order, so a class's Write and Read
 * must stay in step field for field. Hello, Request, Ack and Buy go from client to host and carry
 * at most a slot, a sequence and a flag. Host messages carry charges, rules, a revive order, a
 * batch of per-slot state or a refusal. The Read methods throw on unknown order flags, on health
 * outside 1..100, and let r.Count bound the state list by Max. They map unknown refusal reasons to
 * Unknown.
 */
using System;
using System.Collections.Generic;

namespace Lifeline.Core;

/// One message on the wire: Kind names it, Write and Read carry its fields.
public abstract class Msg
{
	public abstract Kind Kind { get; }
	internal abstract void Write(PacketWriter w);
	internal abstract void Read(PacketReader r);
}

// ---- client -> host ----

public sealed class HelloMsg : Msg
{
	public override Kind Kind => Kind.Hello;
	/// <summary>
	/// Hello has no fields; on the host its Kind alone triggers a reply with the rules and the
	/// charge count.
	/// </summary>
	internal override void Write(PacketWriter w) { }
	internal override void Read(PacketReader r) { }
}

public sealed class RequestMsg : Msg
{
	public byte Slot;
	public override Kind Kind => Kind.Request;
	/// <summary>
	/// Slot is the index of the dead player the requester wants revived.
	/// </summary>
	internal override void Write(PacketWriter w) => w.Byte(Slot);
	internal override void Read(PacketReader r) => Slot = r.Byte();
}

public sealed class AckMsg : Msg
{
	public ushort Seq;
	public byte Slot;

	// True means the player is still dead here after revive Seq; the host
	// then resends it.
	public bool StillDead;
	public override Kind Kind => Kind.Ack;

	internal override void Write(PacketWriter w)
	{
		// The order seq, slot, flag must match Read below.
		w.UShort(Seq);
		w.Byte(Slot);
		w.Bool(StillDead);
	}

	internal override void Read(PacketReader r)
	{
		Seq = r.UShort();
		Slot = r.Byte();
		StillDead = r.Bool();
	}
}

public sealed class BuyMsg : Msg
{
	public override Kind Kind => Kind.Buy;
	internal override void Write(PacketWriter w) { }
	internal override void Read(PacketReader r) { }
}

// ---- host -> client ----

public sealed class ChargesMsg : Msg
{
	/// <summary>
	/// A single byte, so senders clamp the charge count to 255.
	/// </summary>
	public byte Count;
	// Who just bought one, or 255 when this is not a purchase.
	public byte Bought = 255;

	public override Kind Kind => Kind.Charges;

	internal override void Write(PacketWriter w)
	{
		w.Byte(Count);
		w.Byte(Bought);
	}

	internal override void Read(PacketReader r)
	{
		Count = r.Byte();
		Bought = r.Byte();
	}
}

public sealed class RulesMsg : Msg
{
	public ReviveRules Rules = new();
	public override Kind Kind => Kind.Rules;
	internal override void Write(PacketWriter w) => Rules.Write(w);
	internal override void Read(PacketReader r) => Rules = ReviveRules.Read(r);
}

public sealed class ApplyMsg : Msg
{
	public ReviveOrder Order = new();

	public override Kind Kind => Kind.Apply;

	internal override void Write(PacketWriter w)
	{
		w.UShort(Order.Seq);
		w.Byte(Order.Slot);
		w.Float(Order.Position.X);
		w.Float(Order.Position.Y);
		w.Float(Order.Position.Z);
		w.Byte(Order.Health);
		// Two booleans share one byte: bit 0 is Inside, bit 1 is InShip, so inside and in the ship
		// gives 3.
		w.Byte((byte)((Order.Inside ? 1 : 0) | (Order.InShip ? 2 : 0)));
	}

	internal override void Read(PacketReader r)
	{
		// Initializers run in textual order, so the fields are read in Write's order: seq, slot,
		// X, Y, Z, health, then flags.
		Order = new ReviveOrder
		{
			Seq = r.UShort(),
			Slot = r.Byte(),
			Position = new Vec3(r.Float(), r.Float(), r.Float()),
			Health = r.Byte(),
		};
		var flags = r.Byte();
		// Unknown flag bits are rejected.
		if ((flags & ~0b11) != 0)
			throw new PacketFormatException("bad order flags");
		Order.Inside = (flags & 1) != 0;
		Order.InShip = (flags & 2) != 0;
		// An order must revive with health 1 to 100; 0 or more than 100 fails the whole packet.
		if (Order.Health == 0 || Order.Health > 100)
			throw new PacketFormatException("bad health");
	}
}

public sealed class StateMsg : Msg
{
	public const int Max = 64;
	public List<StateEntry> Entries = new();

	public override Kind Kind => Kind.State;

	internal override void Write(PacketWriter w)
	{
		// A silent truncation here would desynchronise whoever missed
		// the tail for the rest of the round.
		if (Entries.Count > Max)
			throw new ArgumentOutOfRangeException(nameof(Entries));
		// The one-byte count cannot overflow, since the check above keeps it at most 64.
		w.Byte((byte)Entries.Count);
		foreach (var e in Entries)
		{
			w.Byte(e.Slot);
			w.UShort(e.Seq);
			w.Bool(e.Alive);
		}
	}

	internal override void Read(PacketReader r)
	{
		// The count is read with Max as its bound, the same limit the writer enforces.
		var n = r.Count(Max);
		Entries = new List<StateEntry>(n);
		for (var i = 0; i < n; i++)
		{
			Entries.Add(new StateEntry
			{
				Slot = r.Byte(),
				Seq = r.UShort(),
				Alive = r.Bool(),
			});
		}
	}
}

public sealed class RefusedMsg : Msg
{
	public byte Slot;
	public Refusal Reason;
	public override Kind Kind => Kind.Refused;

	internal override void Write(PacketWriter w)
	{
		w.Byte(Slot);
		w.Byte((byte)Reason);
	}

	internal override void Read(PacketReader r)
	{
		Slot = r.Byte();
		// The cast accepts any byte, so the range check below is what keeps Reason within the
		// known values.
		Reason = (Refusal)r.Byte();
		// Any reason byte past NotEnoughCredits becomes Unknown.
		if (Reason > Refusal.NotEnoughCredits)
			Reason = Refusal.Unknown;
	}
}
