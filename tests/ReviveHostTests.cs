/*
 * Tests ReviveHost and ReviveClient directly, with no game around them. The host decides whether a
 * revive is allowed and commits numbered orders. It then resends each order until every client
 * acks the player alive, and reports the state of each slot. The client decides whether an order
 * still applies and reconciles its view against the host's state. Times are passed in as
 * milliseconds, so resends and expiry are checked at exact instants.
 */
using System.Collections.Generic;
using System.Linq;
using Lifeline.Core;
using Xunit;

namespace Lifeline.Tests;

public class ReviveHostTests
{
	static readonly Vec3 Here = new(0, 0, 0);

	static ReviveHost Host(ReviveRules rules)
	{
		var h = new ReviveHost(rules);
		// Five players, the count from which the PerTeam pool below is sized.
		h.BeginRound(5);
		return h;
	}

	/// <summary>
	/// The target is dead and the reviver alive, standing 1 m apart, at time 0.
	/// </summary>
	static Refusal Check(ReviveHost h, int slot) => h.Check(slot, true, true, Here, new Vec3(1, 0, 0), 0);

	static ReviveOrder Revive(ReviveHost h, int slot, long now = 0, params ulong[] known) =>
		h.Commit(slot, Here, false, false, known, now);

	static List<Send> Update(ReviveHost h, long now, params ulong[] known)
	{
		var sends = new List<Send>();
		// The predicate is true for every slot; StateBringsBackAPlayerStillDeadHere shows that it
		// marks a slot alive on the host.
		h.Update(now, known, _ => true, sends);
		return sends;
	}

	static ulong[] ApplyTargets(List<Send> sends) =>
		sends.Where(s => s.Data[1] == (byte)Kind.Apply).SelectMany(s => s.Targets).OrderBy(t => t).ToArray();

	// PerPlayer counts each player alone; PerTeam shares a pool of 6 for 5 players (6.25 beats 4).
	[Theory]
	[InlineData(ReviveMode.PerPlayer, 2)]
	[InlineData(ReviveMode.PerTeam, 6)]
	public void LimitRefusesUntilAChargeOrANewRound(ReviveMode mode, int allowed)
	{
		var h = Host(new ReviveRules { Mode = mode });
		var team = mode == ReviveMode.PerTeam;
		for (var i = 0; i < allowed; i++)
		{
			Assert.Equal(Refusal.None, Check(h, team ? i : 0));
			Revive(h, team ? i : 0);
		}
		var next = team ? allowed : 0;
		Assert.Equal(Refusal.NoRevivesLeft, Check(h, next));
		// Someone not yet revived is refused only when the pool is shared.
		Assert.Equal(team ? Refusal.NoRevivesLeft : Refusal.None, Check(h, 7));

		// A charge lifts the limit for one revive and is then used up.
		h.AddCharge();
		Assert.Equal(Refusal.None, Check(h, next));
		Revive(h, next);
		Assert.Equal(0, h.Charges);
		Assert.Equal(Refusal.NoRevivesLeft, Check(h, next));

		h.BeginRound(5);
		Assert.Equal(Refusal.None, Check(h, next));
	}

	[Fact]
	public void UnlimitedStepsHealthDownToTheFloorWithoutACharge()
	{
		var h = Host(new ReviveRules { Mode = ReviveMode.Unlimited });
		h.AddCharge();
		var health = Enumerable.Range(0, 7).Select(_ =>
		{
			Assert.Equal(Refusal.None, Check(h, 0));
			return (int)Revive(h, 0).Health;
		});
		// Unlimited never refuses and never spends the charge. Health falls by 5 with each revive,
		// from 35, and stays at 10.
		Assert.Equal(new[] { 35, 30, 25, 20, 15, 10, 10 }, health.ToArray());
		Assert.Equal(35, Revive(h, 1).Health);
		Assert.Equal(1, h.Charges);
	}

	[Fact]
	public void CheckGivesEachReason()
	{
		var h = Host(new ReviveRules());
		h.OnDeath(0, new DeathRecord { AtMs = 1000 });
		var at = new Vec3(3, 0, 0);
		// The death is at 1000 ms. At 121 000, exactly 120 s later, the revive is still allowed,
		// and one millisecond more is too late. 3 m is in reach and 3.1 m is not.
		Assert.Equal(Refusal.None, h.Check(0, true, true, Here, at, 121_000));
		Assert.Equal(Refusal.TooLate, h.Check(0, true, true, Here, at, 121_001));
		Assert.Equal(Refusal.TooFar, h.Check(0, true, true, Here, new Vec3(3.1f, 0, 0), 0));
		Assert.Equal(Refusal.NoPosition, h.Check(0, true, true, Here, null, 0));
		Assert.Equal(Refusal.ReviverDead, h.Check(0, true, false, Here, at, 0));
		Assert.Equal(Refusal.TargetAlive, h.Check(0, false, false, Here, at, 0));
		h.SetRules(new ReviveRules { TimeLimitSeconds = 0 });
		// A time limit of 0 means there is no limit.
		Assert.Equal(Refusal.None, h.Check(0, true, true, Here, at, 10_000_000));
	}

	[Fact]
	public void OrderIsSentAgainUntilAckedAlive()
	{
		var h = Host(new ReviveRules());
		var seq = Revive(h, 0, 0, 1, 2).Seq;
		Assert.Empty(Update(h, 999, 1, 2));
		// An unacked order is sent again 1 s after the last send: not at 999 ms, but at 1000.
		Assert.Equal(new ulong[] { 1, 2 }, ApplyTargets(Update(h, 1000, 1, 2)));

		h.OnAck(1, seq, false, 1500);
		Assert.Equal(new ulong[] { 2 }, ApplyTargets(Update(h, 2000, 1, 2)));

		h.OnAck(1, seq, true, 2100);
		// A still-dead ack makes the host resend to that client at once.
		Assert.Equal(new ulong[] { 1 }, ApplyTargets(Update(h, 2100, 1, 2)));

		h.OnAck(1, seq, false, 2200);
		h.OnAck(2, seq, false, 2200);
		Assert.Empty(ApplyTargets(Update(h, 9000, 1, 2)));

		var traced = new List<string>();
		h.Trace = traced.Add;
		Revive(h, 1, 10_000, 3);
		// Client 3 never acks. By 40 001 ms, 30 s after the commit and more, the host has stopped
		// resending and has traced this once.
		Assert.Empty(ApplyTargets(Update(h, 40_001, 3)));
		Assert.Single(traced);
	}

	[Fact]
	public void SpentOrderDoesNotApplyAfterANewDeath()
	{
		var c = new ReviveClient();
		var order = new ReviveOrder { Seq = 1, Slot = 0, Health = 35 };
		Assert.True(c.ShouldApply(order, true, 0));
		// An order applies only while the player is dead here, so the second call, which sees them
		// alive, refuses it.
		Assert.False(c.ShouldApply(order, false, 1));
		c.OnDeath(0, 2);
		// After a new death at time 2, the old order 1 is spent, while the newer order 2 applies.
		Assert.False(c.ShouldApply(order, true, 3));
		Assert.True(c.ShouldApply(new ReviveOrder { Seq = 2, Slot = 0, Health = 30 }, true, 4));
	}

	[Fact]
	public void StateBringsBackAPlayerStillDeadHere()
	{
		var h = Host(new ReviveRules());
		var order = Revive(h, 0, 0);
		var other = Revive(h, 1, 0);
		var sends = new List<Send>();
		// Only slot 0 counts as alive on the host, so the state marks slot 1 dead.
		h.Update(5000, new ulong[] { 1 }, slot => slot == 0, sends);
		var state = (StateMsg)Wire.TryDecode(sends.Single().Data, out _)!;

		var c = new ReviveClient();
		c.ShouldApply(order, true, 0);
		c.ShouldApply(other, true, 0);
		// Slot 1 is dead on the host too, so only slot 0 is applied again.
		Assert.Same(order, c.Reconcile(state, _ => true).Single());
		Assert.Empty(c.Reconcile(state, _ => false));
	}
}
