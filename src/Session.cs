/*
 * Drives the revive feature once per frame through Tick. While connected, the host drains up to
 * 128 client packets, answers them through ReviveHost, and sends whatever that object's Update
 * queues. Every machine then drains its own inbox, applies and acknowledges revive orders, greets
 * the host until rules arrive, places tombs and runs the hold-to-revive prompt. All state is
 * static: the host object (set only on the host), the ReviveClient, the known sender ids, death
 * positions and inside flags, and the hold target and progress. Start runs on the first connected
 * Tick and Stop on disconnect, and BeforeDeath must precede OnDeath for the inside flag to be
 * recorded.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Lc.Common;
using Lifeline.Core;
using UnityEngine;

namespace Lifeline;

/// Everything a round is: discovery, the host machine, the client machine,
/// deaths, tombs, the prompt the player sees while holding the key.
internal static class Session
{
	/// <summary>
	/// A body whose y is below this counts as inside at death, whatever flag BeforeDeath stored.
	/// </summary>
	private const float InsideBelowY = -80f;

	/// <summary>
	/// Set by Init; Start, OnDeath and Tick read it, so Init must run before the first connected
	/// Tick.
	/// </summary>
	private static LifelineConfig _cfg = null!;

	// ---- host side ----

	private static ReviveHost? _host;
	/// <summary>
	/// The same instance lives for the whole process; Start and OnRoundOver reset it instead of
	/// replacing it.
	/// </summary>
	private static readonly ReviveClient Client = new();
	/// <summary>
	/// Client ids that have sent any valid client-to-host message since Start; the host receives a
	/// copy of them in Update and Commit.
	/// </summary>
	private static readonly HashSet<ulong> Known = new();

	// Where each player died, and whether they died inside the facility.
	private static readonly Dictionary<int, Vector3> DeathPos = new();
	private static readonly Dictionary<int, bool> InsideAtDeath = new();

	/// <summary>
	/// A reusable buffer that _host.Update fills; it is cleared before each call so no send goes
	/// out twice.
	/// </summary>
	private static readonly List<Send> Sends = new();

	private static bool _active;

	// ---- the hold-to-revive state ----

	private static int _target = -1;
	private static float _progress;
	/// <summary>
	/// A realtimeSinceStartup value; no new request is sent before it.
	/// </summary>
	private static float _cooldownUntil;

	/// <summary>
	/// Milliseconds of real time, the one clock passed to both the host and the client logic.
	/// </summary>
	internal static long NowMs =>
		(long)(Time.realtimeSinceStartupAsDouble * 1000);

	internal static void Init(LifelineConfig cfg) => _cfg = cfg;

	internal static void Tick()
	{
		if (!Net.Ready)
			return;

		// Losing any of the three ends the session, so the next connection goes through Start
		// again.
		var connected = Net.IsConnected() && StartOfRound.Instance != null
			&& GameNetworkManager.Instance?.localPlayerController != null;
		if (!connected)
		{
			if (_active)
				Stop();
			return;
		}
		if (!_active)
			Start();

		var now = NowMs;

		// ---- host actions: answer requests, commit, resend ----
		if (_host != null)
		{
			// A bound on how many messages we take per frame, so a flood
			// cannot stall a frame.
			var guard = 0;
			// With 300 queued, 128 are handled now and the rest on later frames.
			while (Net.ServerInbox.Count > 0 && guard++ < 128)
			{
				var item = Net.ServerInbox.Dequeue();
				// One bad packet must not break the frame.
				ReflectionGuard.Run("Lifeline.Host",
					() => HostReceive(item.Key, item.Value, now));
			}

			Sends.Clear();
			// ToArray passes a snapshot of Known, and AliveHere lets the host test each slot
			// against this machine's view.
			_host.Update(now, ToArray(Known), AliveHere, Sends);
			foreach (var s in Sends)
				Net.ToClients(s.Data, s.Targets);
		}

		// ---- client actions: adopt rules, apply orders, acknowledge ----
		var taken = 0;
		while (Net.ClientInbox.Count > 0 && taken++ < 128)
		{
			var datum = Net.ClientInbox.Dequeue();
			ReflectionGuard.Run("Lifeline.Client", () => ClientReceive(datum, now));
		}

		// ---- discover the host ----
		if (!_hostAnswered && _hellos < 3 && Time.realtimeSinceStartup >= _helloAt)
		{
			_hellos++;
			_helloAt = Time.realtimeSinceStartup + 10f;
			Net.ToServer(new HelloMsg());
			if (_hellos == 3)
				Log.Info("Lifeline: no answer from the host yet; if the host does not run Lifeline, revives are off in this lobby.");
		}

		ReflectionGuard.Run("Lifeline.Tombs", UpdateTombs);
		ReflectionGuard.Run("Lifeline.Interact", Interact);
	}

	internal static void BeforeDeath(int slot)
	{
		var p = PlayerAt(slot);
		if (p != null)
			InsideAtDeath[slot] = p.isInsideFactory;
	}

	internal static void OnDeath(int slot)
	{
		var p = PlayerAt(slot);
		if (p == null)
			return;
		var pos = p.transform.position;
		DeathPos[slot] = pos;

		Client.OnDeath(slot, NowMs);
		if (slot == _target)
			ResetHold();

		if (_host == null)
			return;
		// If BeforeDeath never ran for this slot, wasInside is false and only the depth test can
		// mark the death as inside.
		InsideAtDeath.TryGetValue(slot, out var wasInside);
		_host.OnDeath(slot, new DeathRecord
		{
			AtMs = NowMs,
			Position = ToVec3(pos),
			// Inside was read before the death; a body far below the map
			// counts as inside too.
			Inside = wasInside || pos.y < InsideBelowY,
			InShip = p.isInHangarShipRoom,
		});

		if (_cfg.DebugLog.Value)
			Log.Info($"Lifeline: player {slot} died at {pos}{(wasInside ? " (inside)" : "")}");
	}

	/// <summary>
	/// Clears round data on every machine. On the host it then rebuilds rules from config, begins a
	/// round for the current player count and broadcasts the rules.
	/// </summary>
	internal static void OnRoundOver()
	{
		Tombs.Clear();
		DeathPos.Clear();
		InsideAtDeath.Clear();
		Client.Reset();
		ResetHold();

		if (_host == null)
			return;

		_host.SetRules(_cfg.BuildRules());
		_host.BeginRound(PlayerCount());
		Net.ToClients(Wire.Encode(new RulesMsg { Rules = _host.Rules }), Net.AllClients());
	}

	// ---- the interaction prompt ----

	// The terminal word, from the client's own copy of the rules.
	internal static string DefibCommand(bool buy)
	{
		// _hostAnswered is checked first, because no rules have arrived from the host before it
		// turns true.
		var rules = Client.Rules;
		if (!_hostAnswered)
			return "DEFIBRILLATOR\nThe host does not run Lifeline, so there are no revives in this lobby.";
		if (!rules.DefibEnabled)
			return "DEFIBRILLATOR\nDefibrillators are off in this lobby (host config).";
		if (buy)
		{
			// The buy path only sends the request; the count shown later comes from the host's
			// ChargesMsg.
			Net.ToServer(new BuyMsg());
			return $"DEFIBRILLATOR\nOrdering one charge for {rules.DefibPrice} credits.\nThe host confirms it in a moment.";
		}
		return $"DEFIBRILLATOR\nCharges: {_charges}\nPrice: {rules.DefibPrice} credits each"
			+ "\n\nA charge revives a crewmate once beyond the revive limit (it is used automatically)."
			+ "\nCharges last until they are used.\n\nType \"defib buy\" to order one.";
	}

	private static void Start()
	{
		_active = true;
		// A fresh session forgets the old answer too, and asks the host again.
		_hostAnswered = false;
		_helloAt = 0f;
		_hellos = 0;
		_charges = 0;

		Known.Clear();
		Client.Reset();
		Net.ServerInbox.Clear();
		Net.ClientInbox.Clear();

		// Only the host builds a ReviveHost, and its Trace messages go to the log as warnings.
		if (Net.IsHost())
		{
			_host = new ReviveHost(_cfg.BuildRules())
			{
				Trace = m => Log.Warn($"Lifeline: {m}"),
			};
			_host.BeginRound(PlayerCount());
		}
	}

	private static void Stop()
	{
		_active = false;
		_host = null;
		Tombs.Clear();
		DeathPos.Clear();
		Hud.Hide();
		ResetHold();
	}

	// ---- message handling ----

	private static bool _hostAnswered;
	private static float _helloAt;
	private static int _hellos;

	private static void HostReceive(ulong sender, byte[] data, long now)
	{
		// TryDecode's badProtocol 0 and Wire.Protocol are dropped silently. Any other failure is reported
		// as a version mismatch, once per sender.
		var msg = Wire.TryDecode(data, out var badProtocol);
		if (msg == null)
		{
			// A packet from another protocol version gets one warning per sender.
			switch (badProtocol)
			{
			case 0:
			case Wire.Protocol:
				break;
			default:
				Log.WarnOnce($"Lifeline.Version.{sender}",
					$"Lifeline: a player runs another Lifeline version (protocol {badProtocol}); everyone needs the same one.");
				break;
			}
			return;
		}
		// A message of a host-to-client kind is dropped before its sender is added to Known.
		if (!Wire.IsClientToHost(msg.Kind))
			return;

		Known.Add(sender);

		switch (msg)
		{
		case HelloMsg:
			Net.ToClients(Wire.Encode(new RulesMsg { Rules = _host!.Rules }), new[] { sender });
			// The reply goes to the greeting sender alone, with the charge count clamped to fit
			// its byte.
			Net.ToClients(Wire.Encode(new ChargesMsg { Count = (byte)Mathf.Min(255, _host!.Charges) }), new[] { sender });
			break;
		case BuyMsg:
			HostBuy(sender);
			break;
		case AckMsg ack:
			_host!.OnAck(sender, ack.Seq, ack.StillDead, now);
			if (_cfg.DebugLog.Value)
				Log.Info($"Lifeline: ack from {sender} for revive {ack.Seq}{(ack.StillDead ? " (still dead there: resending)" : "")}");
			break;
		case RequestMsg req:
			HostRequest(sender, req.Slot, now);
			break;
		}
	}

	private static void HostRequest(ulong sender, int target, long now)
	{
		var asker = PlayerOfClient(sender);
		var body = PlayerAt(target);

		// The refusal starts at Unknown, so a missing asker or body is refused with that reason.
		var refusal = Refusal.Unknown;
		Vec3? tombPos = null;

		if (asker != null && body != null)
		{
			// Without a body, fall back to where the host saw them die.
			var bodyPos = BodyPosition(body);
			// The corpse position is preferred. The host's recorded death spot is used only when
			// tombs are allowed and there is no body.
			if (bodyPos == null && _host!.Rules.AllowTombs
				&& _host.TryDeath(target, out var rec))
				tombPos = rec.Position;
			else if (bodyPos != null)
				tombPos = ToVec3(bodyPos.Value);

			// The asker counts as able only while alive and controlled.
			refusal = _host!.Check(target,
				body.isPlayerDead,
				!asker.isPlayerDead && asker.isPlayerControlled,
				ToVec3(asker.transform.position),
				tombPos,
				now);
		}

		// A request passes only with Refusal.None and a known position. Any refusal goes to
		// the asker alone.
		if (refusal != Refusal.None || tombPos == null)
		{
			Net.ToClients(Wire.Encode(new RefusedMsg { Slot = (byte)target, Reason = refusal }), new[] { sender });
			if (_cfg.DebugLog.Value)
				Log.Info($"Lifeline: revive of {target} refused: {refusal}");
			return;
		}

		// Inside or in the ship is taken from the reviver.
		var inside = asker!.isInsideFactory;
		var inShip = asker.isInHangarShipRoom;

		var pos = new Vector3(tombPos.Value.X, tombPos.Value.Y, tombPos.Value.Z);
		// Positions outside the ship are snapped onto the navigation mesh; ship positions are kept
		// as they are.
		if (!inShip && RoundManager.Instance != null)
			pos = RoundManager.Instance.GetNavMeshPosition(pos);

		// A change in the count across Commit is how a used charge is detected and then broadcast.
		var chargesBefore = _host!.Charges;
		var order = _host.Commit(target, ToVec3(pos), inside, inShip, ToArray(Known), now);
		Net.ToClients(ReviveHost.Order(order), Net.AllClients());
		if (_host.Charges != chargesBefore)
		{
			Net.ToClients(Wire.Encode(new ChargesMsg { Count = (byte)Mathf.Min(255, _host.Charges) }), Net.AllClients());
			Log.Info($"Lifeline: a defibrillator charge was used ({_host.Charges} left)");
		}
		Log.Info($"Lifeline: {asker.playerUsername} revives {body!.playerUsername} (order {order.Seq})");
	}

	// Credits and stock live on the host; everyone else asks. The credits
	// are synced through the terminal's own RPC.
	private static void HostBuy(ulong sender)
	{
		var rules = _host!.Rules;
		var buyer = PlayerOfClient(sender);
		if (!rules.DefibEnabled)
		{
			Net.ToClients(Wire.Encode(new RefusedMsg { Slot = 255, Reason = Refusal.DefibOff }), new[] { sender });
			return;
		}
		var terminal = Object.FindObjectOfType<Terminal>();
		if (terminal == null || terminal.groupCredits < rules.DefibPrice)
		{
			Net.ToClients(Wire.Encode(new RefusedMsg { Slot = 255, Reason = Refusal.NotEnoughCredits }), new[] { sender });
			return;
		}
		// Credits are deducted on the host first, then pushed to everyone with the dropship count
		// unchanged.
		terminal.groupCredits -= rules.DefibPrice;
		terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
		_host.AddCharge();
		Net.ToClients(Wire.Encode(new ChargesMsg
		{
			Count = (byte)Mathf.Min(255, _host.Charges),
			Bought = buyer == null ? (byte)255 : (byte)buyer.playerClientId,
		}), Net.AllClients());
		Log.Info($"Lifeline: {buyer?.playerUsername ?? "someone"} bought a defibrillator charge ({_host.Charges} now)");
	}

	private static int _charges;

	private static void ClientReceive(byte[] data, long now)
	{
		// An undecodable packet gives null, matches no case and is ignored.
		var msg = Wire.TryDecode(data, out _);
		switch (msg)
		{
		case RulesMsg rules:
			Client.Rules = rules.Rules;
			_hostAnswered = true;
			break;

		case ApplyMsg apply:
			ApplyAndAck(apply.Order, now, false);
			break;

		case StateMsg state:
			// Every order Reconcile returns for a slot that is dead here is applied again and
			// acknowledged.
			foreach (var o in Client.Reconcile(state, slot => !AliveHere(slot)))
				ApplyAndAck(o, now, true);
			break;

		case RefusedMsg refused:
			Hud.Toast(Refusals.Text(refused.Reason), 3f);
			break;

		case ChargesMsg c:
			// With before 2, Count 1 and Bought 255, the toast reads "Defibrillator used (1
			// left)"; a rise with no buyer shows nothing.
			var before = _charges;
			_charges = c.Count;
			if (c.Bought != 255 && PlayerAt(c.Bought) != null)
				Hud.Toast($"{PlayerAt(c.Bought)!.playerUsername} bought a defibrillator charge ({c.Count} now)", 3f);
			else if (c.Count < before)
				Hud.Toast($"Defibrillator used ({c.Count} left)", 3f);
			break;
		}
	}

	private static void ApplyAndAck(ReviveOrder o, long now, bool reconcile = false)
	{
		// The ack is sent whether or not the order applies, and StillDead is read after Apply, so
		// a failed revive is reported.
		var dead = !AliveHere(o.Slot);
		if (Client.ShouldApply(o, dead, now))
		{
			if (reconcile)
				Log.Info($"Lifeline: player {o.Slot} is alive on the host but dead here: applying revive {o.Seq} again");

			ReviveApplier.Apply(o);
		}

		// The host collects these and resends to whoever is still dead.
		Net.ToServer(new AckMsg { Seq = o.Seq, Slot = o.Slot, StillDead = !AliveHere(o.Slot) });
	}

	// A tomb stands wherever a dead player has no body left to aim at.
	private static void UpdateTombs()
	{
		var round = StartOfRound.Instance;
		for (var i = 0; i < round.allPlayerScripts.Length; i++)
		{
			var p = round.allPlayerScripts[i];
			// A tomb appears only while the player is dead, still connected and without a body,
			// tombs are allowed, the host has answered and a death position is known. Otherwise
			// any tomb is removed.
			var show = p != null && p.isPlayerDead && !p.disconnectedMidGame
				&& Client.Rules.AllowTombs && _hostAnswered
				&& BodyPosition(p) == null && DeathPos.ContainsKey(i);
			if (show)
				Tombs.Show(i, DeathPos[i]);
			else
				Tombs.Remove(i);
		}
	}

	// Picks the nearest dead player in view and fills the hold bar.
	private static void Interact()
	{
		var me = GameNetworkManager.Instance.localPlayerController;
		// Any blocking state clears both the hold and the prompt.
		if (me == null || me.isPlayerDead || !me.isPlayerControlled || !_hostAnswered
			|| me.inTerminalMenu || me.isTypingChat
			|| (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen))
		{
			ResetHold();
			Hud.Prompt(null, 0f);
			return;
		}

		var rules = Client.Rules;
		var cam = me.gameplayCamera.transform;
		var best = -1;
		var bestDist = float.MaxValue;
		var round = StartOfRound.Instance;
		for (var i = 0; i < round.allPlayerScripts.Length; i++)
		{
			var p = round.allPlayerScripts[i];
			if (p == null || p == me || !p.isPlayerDead || p.disconnectedMidGame)
				continue;

			var at = BodyPosition(p);
			if (at == null && rules.AllowTombs && Tombs.TryGet(i, out var tomb))
				at = tomb + Vector3.up * 0.5f;
			if (at == null)
				continue;

			var dist = Vector3.Distance(me.transform.position, at.Value);
			if (dist > rules.MaxDistance)
				continue;
			var dir = (at.Value - cam.position).normalized;
			// A dot product of 0.25 keeps targets within about 75 degrees of the view direction.
			if (Vector3.Dot(cam.forward, dir) < 0.25f || dist >= bestDist)
				continue;
			bestDist = dist;
			best = i;
		}

		// Switching targets restarts the bar.
		if (best != _target)
		{
			_target = best;
			_progress = 0f;
		}
		if (best < 0)
		{
			Hud.Prompt(null, 0f);
			return;
		}

		var name = round.allPlayerScripts[best].playerUsername;
		// During the cooldown the bar shows full and input is ignored.
		if (Time.realtimeSinceStartup < _cooldownUntil)
		{
			Hud.Prompt($"Reviving {name}...", 1f);
			return;
		}

		if (ReviveInput.Held)
			_progress += Time.deltaTime / Mathf.Max(0.1f, rules.HoldSeconds);
		else
			_progress = 0f;

		if (_progress >= 1f)
		{
			Net.ToServer(new RequestMsg { Slot = (byte)best });
			_cooldownUntil = Time.realtimeSinceStartup + 1.5f;
			_progress = 0f;
			if (_cfg.DebugLog.Value)
				Log.Info($"Lifeline: revive request for player {best}");
		}
		Hud.Prompt($"Hold [{ReviveInput.Label}] to revive {name}", _progress);
	}

	private static void ResetHold()
	{
		_target = -1;
		_progress = 0f;
	}

	// ---- shared helpers ----

	internal static Vector3? BodyPosition(PlayerControllerB p)
	{
		// A present corpse always has an active game object.
		var b = p.deadBody;
		if (b == null || !b.gameObject.activeInHierarchy)
			return null;
		// The grabbable part of the body is preferred, then the first body part, then the body's
		// own transform.
		if (b.grabBodyObject != null)
			return b.grabBodyObject.transform.position;
		if (b.bodyParts != null && b.bodyParts.Length > 0 && b.bodyParts[0] != null)
			return b.bodyParts[0].position;
		return b.transform.position;
	}

	private static bool AliveHere(int slot)
	{
		var p = PlayerAt(slot);
		return p != null && !p.isPlayerDead;
	}

	private static PlayerControllerB? PlayerAt(int slot)
	{
		var round = StartOfRound.Instance;
		if (round == null || round.allPlayerScripts == null || slot < 0 || slot >= round.allPlayerScripts.Length)
			return null;
		return round.allPlayerScripts[slot];
	}

	private static PlayerControllerB? PlayerOfClient(ulong clientId)
	{
		var round = StartOfRound.Instance;
		if (round == null || round.allPlayerScripts == null)
			return null;
		foreach (var p in round.allPlayerScripts)
		{
			// The slot must be controlled or dead, which skips unused slots that may share the id.
			if (p != null && p.actualClientId == clientId && (p.isPlayerControlled || p.isPlayerDead))
				return p;
		}
		return null;
	}

	private static int PlayerCount()
	{
		var round = StartOfRound.Instance;
		// One more than connectedPlayersAmount, or 1 when no round exists.
		return round == null ? 1 : round.connectedPlayersAmount + 1;
	}

	private static Vec3 ToVec3(Vector3 v) => new(v.x, v.y, v.z);

	private static ulong[] ToArray(HashSet<ulong> set)
	{
		var a = new ulong[set.Count];
		set.CopyTo(a);
		return a;
	}
}
