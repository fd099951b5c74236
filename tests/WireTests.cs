/*
 * Checks Wire's binary packets. Every message kind must survive an encode and a decode. Malformed
 * packets of this protocol must decode to null while reporting protocol byte 2. Packets of another
 * protocol must report their own first byte. An out-of-range reason or rule value is read
 * leniently instead of being rejected.
 */
using System;
using System.Collections.Generic;
using Lifeline.Core;
using Xunit;

namespace Lifeline.Tests;

public class WireTests
{
	[Fact]
	public void EveryKindGoesThroughWithItsFields()
	{
		var msgs = new Msg[]
		{
			new HelloMsg(),
			new RequestMsg { Slot = 3 },
			new AckMsg { Seq = 513, Slot = 2, StillDead = true },
			new BuyMsg(),
			new ChargesMsg { Count = 4, Bought = 1 },
			new RulesMsg { Rules = new ReviveRules { HoldSeconds = 2.5f, Health = 50, Mode = ReviveMode.PerTeam, TeamRevivesPerPlayer = 2f, TimeLimitSeconds = 3000, AllowTombs = false, DefibPrice = 9000 } },
			new ApplyMsg { Order = new ReviveOrder { Seq = 700, Slot = 5, Position = new Vec3(1.5f, -90f, 3f), Health = 25, InShip = true } },
			new StateMsg { Entries = new List<StateEntry> { new() { Slot = 1, Seq = 9, Alive = true }, new() { Slot = 2, Seq = 300 } } },
			new RefusedMsg { Slot = 1, Reason = Refusal.TooLate },
		};
		foreach (var m in msgs)
		{
			var bytes = Wire.Encode(m);
			var back = Wire.TryDecode(bytes, out var bad);
			Assert.Equal(0, bad);
			Assert.Equal(m.GetType(), back!.GetType());
			// Writing it again gives the same bytes only if every field came back.
			Assert.Equal(bytes, Wire.Encode(back));
		}
		var rules = ((RulesMsg)Wire.TryDecode(Wire.Encode(msgs[5]), out _)!).Rules;
		Assert.Equal((ReviveMode.PerTeam, 9000, false), (rules.Mode, rules.DefibPrice, rules.AllowTombs));
	}

	[Fact]
	public void UnreadablePacketsOfOurProtocolGiveNullAndOurProtocolByte()
	{
		var apply = Wire.Encode(new ApplyMsg { Order = new ReviveOrder { Seq = 1, Health = 35 } });
		var rules = Wire.Encode(new RulesMsg());
		byte[] With(byte[] p, int i, byte v)
		{
			var b = (byte[])p.Clone();
			b[i] = v;
			return b;
		}
		// Each case changes one byte of a valid packet or is written by hand, and all of them
		// start with protocol byte 2.
		var bad = new[]
		{
			With(apply, 18, 4),     // an unknown flag bit
			With(apply, 17, 0),     // health 0
			With(apply, 17, 101),   // health above 100
			With(rules, 13, 3),     // a Mode that does not exist
			new byte[] { 2, 8, 65 }, // a StateMsg count above 64
			new byte[] { 2, 3, 1, 0, 0, 2 }, // an AckMsg whose bool is 2
			new byte[] { 2, 99 },   // an unknown kind
			apply[..^1],            // cut short
			[.. apply, 0],          // a byte left over
		};
		foreach (var b in bad)
		{
			Assert.Null(Wire.TryDecode(b, out var badProtocol));
			// The out value is the packet's first byte, which lets a caller tell a broken packet
			// of this protocol from one of another version.
			Assert.Equal(2, badProtocol);
		}
	}

	[Fact]
	public void OtherProtocolGivesItsByteAndEmptyGivesZero()
	{
		Assert.Null(Wire.TryDecode(new byte[] { 1, 1 }, out var other));
		Assert.Equal(1, other);
		Assert.Null(Wire.TryDecode(Array.Empty<byte>(), out var empty));
		Assert.Equal(0, empty);
	}

	[Fact]
	public void ReasonPastNotEnoughCreditsReadsAsUnknown()
	{
		// Kind 9 is read as a RefusedMsg for slot 1 with reason byte 11. The unknown reason still
		// decodes, as Unknown, whereas a bad Mode byte makes a RulesMsg fail.
		var msg = (RefusedMsg)Wire.TryDecode(new byte[] { 2, 9, 1, 11 }, out _)!;
		Assert.Equal(Refusal.Unknown, msg.Reason);
	}

	[Fact]
	public void RulesAreValidatedWhenRead()
	{
		var packet = Wire.Encode(new RulesMsg { Rules = new ReviveRules { Health = 200 } });
		// A Health of 200 is held to 100 when read, whereas an ApplyMsg with health 101 fails to
		// decode.
		Assert.Equal(100, ((RulesMsg)Wire.TryDecode(packet, out _)!).Rules.Health);
	}
}
