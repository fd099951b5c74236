using System;
using System.Collections.Generic;
using System.Linq;

namespace Lifeline.Core;

/// The host's side of revives: the checks, the counts, the charges, and the orders it sends
/// again until every client has the player alive.
public sealed class ReviveHost
{
	private const long ResendMs = 1000, GiveUpMs = 30_000, StateMs = 5000;

	private sealed class Pending
	{
		public ReviveOrder Order = null!;
		public byte[] Data = null!;
		public long Since;
		// Each client yet to ack it alive, and when it is due again.
		public readonly Dictionary<ulong, long> Due = new();
	}

	// This round's revives per slot, its deaths, and the latest order per slot.
	private readonly Dictionary<int, int> _revives = new();
	private readonly Dictionary<int, DeathRecord> _deaths = new();
	private readonly Dictionary<int, ReviveOrder> _latest = new();
	private readonly List<Pending> _pending = new();
	private int _teamUsed;
	private int _teamPool;
	private ushort _seq;
	private long _stateAt;

	public ReviveHost(ReviveRules rules) => Rules = rules;

	public ReviveRules Rules { get; private set; }

	// Told when an order is given up on.
	public Action<string>? Trace { get; set; }

	// Defibrillator charges; they carry across rounds.
	public int Charges { get; private set; }

	public void SetRules(ReviveRules rules) => Rules = rules;

	public void AddCharge() => Charges++;

	// The PerTeam pool is in whole revives: 5 x 1.25 gives 6.
	public void BeginRound(int playerCount)
	{
		_revives.Clear();
		_deaths.Clear();
		_latest.Clear();
		_pending.Clear();
		_teamUsed = 0;
		_teamPool = Math.Max(Rules.TeamRevivesMin, (int)(playerCount * Rules.TeamRevivesPerPlayer));
	}

	// A new death voids the player's earlier orders, so they are no longer sent.
	public void OnDeath(int slot, DeathRecord rec)
	{
		_deaths[slot] = rec;
		_pending.RemoveAll(p => p.Order.Slot == slot);
	}

	public bool TryDeath(int slot, out DeathRecord rec) => _deaths.TryGetValue(slot, out rec);

	/// <summary>
	/// None, or the first reason against the revive.
	/// </summary>
	public Refusal Check(int target, bool targetDead, bool askerAlive, Vec3 askerPos, Vec3? tombPos, long now)
	{
		if (!targetDead)
			return Refusal.TargetAlive;
		if (!askerAlive)
			return Refusal.ReviverDead;
		if (tombPos is not { } at)
			return Refusal.NoPosition;
		float dx = at.X - askerPos.X, dy = at.Y - askerPos.Y, dz = at.Z - askerPos.Z;
		if (dx * dx + dy * dy + dz * dz > Rules.MaxDistance * Rules.MaxDistance)
			return Refusal.TooFar;
		if (Rules.TimeLimitSeconds > 0 && _deaths.TryGetValue(target, out var death)
			&& now - death.AtMs > Rules.TimeLimitSeconds * 1000L)
			return Refusal.TooLate;
		// A charge lets one revive past the limit.
		if (AtLimit(target) && !(Rules.DefibEnabled && Charges > 0))
			return Refusal.NoRevivesLeft;
		return Refusal.None;
	}

	/// <summary>
	/// Counts the revive, or spends a charge past the limit. The order is kept until every known
	/// client acks it alive.
	/// </summary>
	public ReviveOrder Commit(int target, Vec3 pos, bool inside, bool inShip, ulong[] known, long now)
	{
		if (AtLimit(target) && Charges > 0)
			Charges--;
		var earlier = _revives.GetValueOrDefault(target);
		_revives[target] = earlier + 1;
		_teamUsed++;

		var order = new ReviveOrder
		{
			Seq = ++_seq,
			Slot = (byte)target,
			Position = pos,
			// Each earlier revive this round takes HealthLossPerRevive off.
			Health = (byte)Math.Max(Rules.MinHealth, Rules.Health - Rules.HealthLossPerRevive * earlier),
			Inside = inside,
			InShip = inShip,
		};
		// The first order of the round starts the state clock.
		if (_latest.Count == 0)
			_stateAt = now + StateMs;
		_latest[target] = order;

		var p = new Pending { Order = order, Data = Order(order), Since = now };
		foreach (var c in known)
			p.Due[c] = now + ResendMs;
		if (p.Due.Count > 0)
			_pending.Add(p);
		return order;
	}

	// An alive ack settles that client; a still-dead one makes the order due for it at once.
	public void OnAck(ulong sender, ushort seq, bool stillDead, long now)
	{
		var p = _pending.Find(x => x.Order.Seq == seq);
		if (p == null)
			return;
		if (stillDead)
			p.Due[sender] = now;
		else if (p.Due.Remove(sender) && p.Due.Count == 0)
			_pending.Remove(p);
	}

	/// <summary>
	/// Adds what is due: kept orders to the clients yet to ack them, and while the round has
	/// orders, its state to the known clients.
	/// </summary>
	public void Update(long now, ulong[] known, Func<int, bool> aliveHere, List<Send> sends)
	{
		for (var i = _pending.Count - 1; i >= 0; i--)
		{
			var p = _pending[i];
			if (now - p.Since > GiveUpMs)
			{
				Trace?.Invoke($"revive {p.Order.Seq} unconfirmed by {p.Due.Count} client(s) after 30 s; giving up");
				_pending.RemoveAt(i);
				continue;
			}
			var due = p.Due.Where(d => d.Value <= now).Select(d => d.Key).ToArray();
			if (due.Length == 0)
				continue;
			foreach (var c in due)
				p.Due[c] = now + ResendMs;
			sends.Add(new Send(p.Data, due));
		}

		if (_latest.Count == 0 || known.Length == 0 || now < _stateAt)
			return;
		_stateAt = now + StateMs;
		var state = new StateMsg();
		foreach (var o in _latest.Values.Take(StateMsg.Max))
			state.Entries.Add(new StateEntry { Slot = o.Slot, Seq = o.Seq, Alive = aliveHere(o.Slot) });
		sends.Add(new Send(Wire.Encode(state), known));
	}

	public static byte[] Order(ReviveOrder order) => Wire.Encode(new ApplyMsg { Order = order });

	private bool AtLimit(int slot) => Rules.Mode switch
	{
		ReviveMode.PerPlayer => _revives.GetValueOrDefault(slot) >= Rules.RevivesPerPlayer,
		ReviveMode.PerTeam => _teamUsed >= _teamPool,
		_ => false,
	};
}
