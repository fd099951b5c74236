/*
 * Drives Lifeline end to end through an Example Lobby, with one scenario in each test. Commands
 * kill, move, aim, hold and wait, and packets are fed in as if other machines sent them. Each test
 * then reads back player fields, the HUD, the log, or what the lobby sent out. Start first points
 * the config folder at a new temporary directory, so every test begins from the default settings.
 * SentOf turns the outgoing texts back into messages, so a test can check a message's kind and the
 * client ids it was sent to.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using Lifeline.Core;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lifeline.Tests;

/// One test a job of shared/PLAN.md, through Plugin as the loader starts it, in a lobby of 4 on the host
/// unless said otherwise. Players stand 2 m apart along x; slot 0 is the local player.
public class JobTests
{
	static Lobby Start(bool client = false, params string[] with)
	{
		Paths.ConfigPath = Directory.CreateTempSubdirectory("lifeline").FullName;
		return Lobby.Start(4, client, with);
	}

	/// <summary>
	/// Builds the text another machine would send, in the form Lobby.Net takes.
	/// </summary>
	static string Packet(Msg m) => WireText.Encode(Wire.Encode(m));

	/// <summary>What left for other machines, decoded, with its targets.</summary>
	static (T Msg, ulong[]? To)[] SentOf<T>(Lobby g) where T : Msg =>
		g.Sent.Select(s => (Wire.TryDecode(Convert.FromBase64String(s.Text), out _) as T, s.To))
			.Where(s => s.Item1 != null).ToArray()!;

	static void Revive(Lobby g, int slot)
	{
		g.Aim(slot);
		// No request goes out in the 1.5 s after the last one.
		g.Wait(1.5f);
		// 5.1 s is past the default hold time of 5 s, which Job2 reads from the first RulesMsg.
		g.Hold(5.1f);
	}

	[Fact]
	public void Job1_LoadsAndStaysOffBesideAnotherReviveMod()
	{
		var g = Start();
		Assert.Contains("Info: Lifeline 0.2.0 loaded", g.Log);
		Assert.True(GameObject.Find("LifelineRunner") != null);

		// A second Start reloads the plug-in with a new config. The listed GUID makes it see
		// another revive mod and stay unloaded, so the kill and revive that follow change nothing.
		g = Start(with: "someone.BetterRevive");
		Assert.Contains(g.Log, l => l.StartsWith("Error: Lifeline: another revive mod is installed (someone.BetterRevive)"));
		Assert.DoesNotContain("Info: Lifeline 0.2.0 loaded", g.Log);
		Assert.True(GameObject.Find("LifelineRunner") == null);
		g.Kill(1);
		Revive(g, 1);
		Assert.True(g.Player(1).isPlayerDead);
	}

	[Fact]
	public void Job2_HostSettingsReachEveryoneOnHelloAndAtRoundEnd()
	{
		var g = Start();
		g.Net(1, Packet(new HelloMsg()));
		var hello = Assert.Single(SentOf<RulesMsg>(g));
		Assert.Equal(5f, hello.Msg.Rules.HoldSeconds);
		Assert.Equal(new ulong[] { 1 }, hello.To);

		g.Set("Revive", "HoldSeconds", "2");
		// A MaxDistance of 50 comes back as 10 in the round-end rules, so at most 10 is expected.
		// The new values go out only at EndRound, to clients 1 to 3.
		g.Set("Revive", "MaxDistance", "50");
		g.EndRound();
		var roundEnd = SentOf<RulesMsg>(g).Last();
		Assert.Equal((2f, 10f), (roundEnd.Msg.Rules.HoldSeconds, roundEnd.Msg.Rules.MaxDistance));
		Assert.Equal(new ulong[] { 1, 2, 3 }, roundEnd.To);
		// The host's own player plays by them too.
		g.Kill(1);
		g.Aim(1);
		// 2.1 s is past the new 2 s but short of the old 5 s, so the revive shows the host uses
		// the changed rules.
		g.Hold(2.1f);
		Assert.False(g.Player(1).isPlayerDead);
	}

	[Fact]
	public void Job3_HoldingTheKeyOverABodyFillsThePromptAndLettingGoOrLookingAwayStartsOver()
	{
		var g = Start();
		g.Kill(1);
		g.Aim(1);
		Assert.Equal("Hold [R] to revive Player1", g.Me.cursorTip.text);
		g.Hold(3);
		// Two separate holds of 3 s do not add up to the 5 s needed, because each hold starts from
		// zero.
		g.Hold(3);
		Keyboard().Press();
		g.Wait(3);
		// 3 s out of 5 fills the prompt to 0.6.
		Assert.InRange(g.Hud.holdInteractionFillAmount.fillAmount, 0.55f, 0.65f);
		g.At(3, -6, 0, 0);
		// Aiming at slot 3, a living player moved to x = -6, clears the prompt. Looking back at
		// the body restarts the fill, so 3 s more and a release still leave slot 1 dead.
		g.Aim(3);
		Assert.Equal("", g.Me.cursorTip.text);
		g.Aim(1);
		g.Wait(3);
		Keyboard().Release();
		g.Wait(0.1f);
		Assert.True(g.Player(1).isPlayerDead);

		g.Hold(5.1f);
		Assert.False(g.Player(1).isPlayerDead);
		Assert.Equal(35, g.Player(1).health);
	}

	static UnityEngine.InputSystem.KeyControl Keyboard() =>
		UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.R];

	[Fact]
	public void Job4_TheHostRefusesAndTheAskerSeesWhy()
	{
		var g = Start();
		g.Kill(1);
		// 121 s is past the default limit of 120 s after the death; ReviveHostTests checks that
		// limit to the millisecond.
		g.Wait(121);
		Revive(g, 1);
		Assert.True(g.Player(1).isPlayerDead);
		Assert.Equal(Refusals.Text(Refusal.TooLate), g.Hud.tipsPanelBody.text);

		g.Net(2, Packet(new RequestMsg { Slot = 3 }));
		var refused = Assert.Single(SentOf<RefusedMsg>(g));
		Assert.Equal(Refusal.TargetAlive, refused.Msg.Reason);
		Assert.Equal(new ulong[] { 2 }, refused.To);
		// Slot 3 stands at x = 6, so moving the asker to x = 30 puts it 24 m away, past the
		// default reach of 3.
		g.At(2, 30, 0, 0);
		g.Kill(3);
		g.Net(2, Packet(new RequestMsg { Slot = 3 }));
		Assert.Equal(Refusal.TooFar, SentOf<RefusedMsg>(g).Last().Msg.Reason);
	}

	[Fact]
	public void Job5_TheReviveReachesEveryMachineAndIsSentAgainWhileStillDeadThere()
	{
		var g = Start();
		g.Kill(0);
		g.Net(1, Packet(new RequestMsg { Slot = 0 }));
		var me = g.Me;
		Assert.False(me.isPlayerDead);
		Assert.Equal(35, me.health);
		// The order puts the player back at (0, 0, 0), where slot 0 stood when it died.
		Assert.Equal(new Vector3(0, 0, 0), me.transform.position);
		Assert.True(me.deadBody == null);
		Assert.Same(me.gameplayCamera, StartOfRound.Instance.activeCamera);
		Assert.Equal((35, false), (g.Hud.healthShown, g.Hud.hudHidden));
		// Every step of the revive ran.
		Assert.DoesNotContain(g.Log, l => l.StartsWith("Error"));
		var order = Assert.Single(SentOf<ApplyMsg>(g));
		Assert.Equal(new ulong[] { 1, 2, 3 }, order.To);

		g.Net(1, Packet(new AckMsg { Seq = order.Msg.Order.Seq, Slot = 0, StillDead = true }));
		// A still-dead ack makes the order go again at once, to that client only.
		Assert.Equal(new ulong[] { 1 }, SentOf<ApplyMsg>(g).Last().To);
		g.Net(1, Packet(new AckMsg { Seq = order.Msg.Order.Seq, Slot = 0 }));
		g.Wait(3);
		// Skip(2) passes over the first send and the resend; after the alive ack, no later Apply
		// may name client 1.
		Assert.DoesNotContain(SentOf<ApplyMsg>(g).Skip(2), a => a.To!.Contains(1ul));

		g.Kill(0);
		g.Net(1, Packet(new RequestMsg { Slot = 0 }));
		// A second revive in the same round gives 5 less health than the first.
		Assert.Equal(30, me.health);
	}

	[Fact]
	public void Job5_AMachineThatIsBehindCatchesUpFromTheHostsState()
	{
		var g = Start(client: true);
		g.Net(0, Packet(new RulesMsg()));
		var order = new ReviveOrder { Seq = 4, Slot = 2, Position = new Vec3(1, 0, 1), Health = 30 };
		// The order comes before this machine has seen the death.
		g.Net(0, Packet(new ApplyMsg { Order = order }));
		g.Kill(2);
		Assert.True(g.Player(2).isPlayerDead);
		// The host's state says slot 2 is alive after order 4, while this machine still has it
		// dead. The stored order is therefore applied late, and an ack with StillDead false goes
		// back.
		g.Net(0, Packet(new StateMsg { Entries = { new StateEntry { Slot = 2, Seq = 4, Alive = true } } }));
		Assert.False(g.Player(2).isPlayerDead);
		Assert.Equal((30, new Vector3(1, 0, 1)), (g.Player(2).health, g.Player(2).transform.position));
		Assert.False(SentOf<AckMsg>(g).Last().Msg.StillDead);
	}

	[Fact]
	public void Job6_APlayerWithoutABodyGetsATombAndIsRevivedThere()
	{
		var g = Start();
		g.At(2, 1, 0, 2);
		// With no body, a tomb stands at the point of death. Slot 2 at (1, 0, 2) is about 2.24 m
		// from slot 0, inside the default reach of 3.
		g.Kill(2, body: false);
		var tomb = GameObject.Find("LifelineTomb2");
		Assert.Equal(new Vector3(1, 0, 2), tomb.transform.position);
		Revive(g, 2);
		Assert.False(g.Player(2).isPlayerDead);
		Assert.True(tomb == null);
	}

	[Fact]
	public void Job7_RevivesPerPlayerRunOutAndANewRoundStartsTheCountAgain()
	{
		var g = Start();
		// PerPlayer allows two revives a round, at 35 and then 30. The third is refused until
		// EndRound resets the count.
		foreach (var health in new[] { 35, 30 })
		{
			g.Kill(1);
			Revive(g, 1);
			Assert.Equal(health, g.Player(1).health);
		}
		g.Kill(1);
		Revive(g, 1);
		Assert.True(g.Player(1).isPlayerDead);
		Assert.Equal(Refusals.Text(Refusal.NoRevivesLeft), g.Hud.tipsPanelBody.text);
		g.EndRound();
		Revive(g, 1);
		Assert.Equal(35, g.Player(1).health);
	}

	[Fact]
	public void Job8_DefibChargesAreBoughtCarriedAndUsedPastTheLimit()
	{
		var g = Start();
		Assert.Contains("Charges: 0\nPrice: 150 credits each", g.Term("defib"));
		g.Term("defib buy");
		// The group starts with 60 credits, short of the 150 price, so nothing is spent.
		Assert.Equal((60, Refusals.Text(Refusal.NotEnoughCredits)), (g.Terminal.groupCredits, g.Hud.tipsPanelBody.text));
		g.Terminal.groupCredits = 500;
		g.Term("defib buy");
		var bought = Assert.Single(SentOf<ChargesMsg>(g));
		// 500 less the price of 150 leaves 350.
		Assert.Equal((1, 0, 350), ((int)bought.Msg.Count, (int)bought.Msg.Bought, g.Terminal.groupCredits));
		Assert.Equal("Player0 bought a defibrillator charge (1 now)", g.Hud.tipsPanelBody.text);
		g.EndRound();
		// The charge is kept past the end of the round.
		Assert.Contains("Charges: 1", g.Term("defib"));

		for (var i = 0; i < 3; i++)
		{
			g.Kill(1);
			Revive(g, 1);
		}
		// The first two revives use the round's allowance, at 35 and 30. The third spends the
		// charge, and health keeps stepping down, to 25.
		Assert.Equal(25, g.Player(1).health);
		Assert.Contains("Charges: 0", g.Term("defib"));

		g.Set("Defibrillator", "Enabled", "false");
		// The changed setting only takes effect at EndRound, as in Job2.
		g.EndRound();
		Assert.Contains("off in this lobby", g.Term("defib buy"));
	}

	[Fact]
	public void Job9_AHostWithoutTheModLeavesRevivesOff()
	{
		var g = Start(client: true);
		// With no reply from a host, the client sends a hello three times in 40 s, each with a
		// null To.
		g.Wait(40);
		Assert.Equal(3, SentOf<HelloMsg>(g).Count(h => h.To == null));
		Assert.Contains(g.Log, l => l.Contains("if the host does not run Lifeline, revives are off"));
		Assert.Contains("The host does not run Lifeline", g.Term("defib"));
	}

	[Fact]
	public void Job10_AnotherVersionIsWarnedOfOncePerSender()
	{
		var g = Start();
		var old = WireText.Encode(new byte[] { 1, 1 });
		g.Net(3, old);
		g.Net(3, old);
		// Two protocol-1 packets from client 3 give a single warning, and this packet of the
		// current protocol gives none. Client 2 then gets a warning of its own.
		g.Net(3, WireText.Encode(new byte[] { 2, 1, 9 }));
		Assert.Single(g.Log, l => l.Contains("another Lifeline version (protocol 1)"));
		g.Net(2, old);
		Assert.Equal(2, g.Log.Count(l => l.Contains("another Lifeline version")));
	}

	[Fact]
	public void Job11_TheKeyComesFromInputUtilsWhenInstalledElseFromTheConfig()
	{
		var g = Start(with: "com.rune580.LethalCompanyInputUtils");
		// With InputUtils present, the config key is not used, so setting it to None does not stop
		// the revive.
		g.Set("Input", "KeyWithoutInputUtils", "None");
		g.Kill(1);
		Revive(g, 1);
		Assert.False(g.Player(1).isPlayerDead);

		g = Start();
		g.Set("Input", "KeyWithoutInputUtils", "None");
		g.Kill(1);
		Revive(g, 1);
		// Without InputUtils, the key None can never be pressed, so the hold never fills.
		Assert.True(g.Player(1).isPlayerDead);
		Assert.Equal("Hold [None] to revive Player1", g.Me.cursorTip.text);
	}

	[Fact]
	public void Job12_RoundOverClearsTombsDeathsAndTheHold()
	{
		var g = Start();
		g.Kill(2, body: false);
		g.Kill(1);
		g.Aim(1);
		Keyboard().Press();
		g.Wait(2);
		// Ending the round in the middle of a hold removes the tomb and empties the fill. The wait
		// after the release shows that neither comes back.
		g.EndRound();
		Assert.True(GameObject.Find("LifelineTomb2") == null);
		Assert.InRange(g.Hud.holdInteractionFillAmount.fillAmount, 0f, 0.05f);
		Keyboard().Release();
		g.Wait(1);
		Assert.True(GameObject.Find("LifelineTomb2") == null);
	}
}
