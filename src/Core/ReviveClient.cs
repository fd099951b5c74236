using System;
using System.Collections.Generic;
using System.Linq;

namespace Lifeline.Core;

/// What each machine keeps of the host's orders: the latest per slot, and the ones a later death
/// has spent.
public sealed class ReviveClient
{
	private readonly Dictionary<int, ReviveOrder> _kept = new();
	private readonly HashSet<ushort> _spent = new();
	private readonly HashSet<ushort> _applied = new();

	// The defaults until the host's RulesMsg arrives.
	public ReviveRules Rules { get; set; } = new();

	// Forgets the orders; the rules stay.
	public void Reset()
	{
		_kept.Clear();
		_spent.Clear();
		_applied.Clear();
	}

	// The order that revived this player is spent, so a late copy cannot bring them back. One that
	// came while they were still alive here revived nobody, and stays for Reconcile.
	public void OnDeath(int slot, long now)
	{
		if (_kept.TryGetValue(slot, out var o) && _applied.Contains(o.Seq))
			_spent.Add(o.Seq);
	}

	// Keeps the order for Reconcile; true while the player is dead here and it is not spent.
	public bool ShouldApply(ReviveOrder order, bool dead, long now)
	{
		if (_spent.Contains(order.Seq))
			return false;
		_kept[order.Slot] = order;
		if (dead)
			_applied.Add(order.Seq);
		return dead;
	}

	// The kept orders the host reports alive while the player is still dead here.
	public IEnumerable<ReviveOrder> Reconcile(StateMsg state, Func<int, bool> deadHere) =>
		state.Entries
			.Where(e => e.Alive && _kept.TryGetValue(e.Slot, out var o) && o.Seq == e.Seq && deadHere(e.Slot))
			.Select(e => _kept[e.Slot])
			.ToList();
}
