using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Lifeline;
using LethalNetworkAPI;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Example;

/// <summary>
/// The loader's and the game's part, played with the stand-ins: a fresh game start with Lifeline loaded as
/// the loader loads it, then a lobby of players in which slot 0 is the local player, the host or, with
/// client, a client of a host that does not answer. The example's commands and the tests run through it.
/// </summary>
public sealed class Lobby
{
	public const float FrameSeconds = 0.02f;
	/// <summary>Lifeline's channel (Net.Identifier).</summary>
	const string Channel = "lifeline.net";
	static Lobby? _current;

	/// <summary>Every line logged, as "Level: text".</summary>
	public readonly List<string> Log = new();
	/// <summary>What left this machine: the text and its targets (null: the host).</summary>
	public readonly List<(string Text, ulong[]? To)> Sent = new();
	public readonly Plugin Plugin;
	public readonly Terminal Terminal;
	readonly NetworkManager _net;

	Lobby(int players, bool client, string[] with)
	{
		ManualLogSource.LogEvent += OnLog;
		Chainloader.PluginInfos.Clear();
		foreach (var guid in new[] { "LethalNetworkAPI", "dev.valronex.Lifeline" }.Concat(with))
			Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
		var loader = new GameObject("BepInEx_Manager");
		UnityEngine.Object.DontDestroyOnLoad(loader);
		Plugin = loader.AddComponent<Plugin>();

		_net = NetworkManager.Singleton = new NetworkManager
		{
			IsListening = true, IsConnectedClient = true, IsServer = !client, LocalClientId = client ? 1ul : 0ul,
		};
		if (!client)
			_net.ConnectedClientsIds.AddRange(Enumerable.Range(0, players).Select(i => (ulong)i));
		_net.Sent += (_, data, to) =>
		{
			Sent.Add(((string)data, to));
			Console.WriteLine($"-> {(to == null ? "host" : "clients " + string.Join(",", to))}: {data}");
		};

		var round = StartOfRound.Instance = Make<StartOfRound>("StartOfRound");
		round.connectedPlayersAmount = players - 1;
		round.livingPlayers = players;
		round.allPlayerScripts = new PlayerControllerB[players];
		round.allPlayerObjects = new GameObject[players];
		for (var i = 0; i < players; i++)
		{
			var p = round.allPlayerScripts[i] = Make<PlayerControllerB>("Player" + i);
			round.allPlayerObjects[i] = p.gameObject;
			p.playerUsername = "Player" + i;
			p.playerClientId = (ulong)i;
			// On a client, slot 1 is the host (client id 0) and slot 0 this machine (client id 1).
			p.actualClientId = client && i < 2 ? (ulong)(1 - i) : (ulong)i;
			p.transform.position = new Vector3(2f * i, 0f, 0f);
			p.gameplayCamera = Make<Camera>("Camera" + i);
			p.gameplayCamera.transform.SetParent(p.transform, false);
			p.thisController = p.gameObject.AddComponent<CharacterController>();
			p.nightVisionRadar = p.gameObject.AddComponent<Light>();
			p.helmetLight = p.gameObject.AddComponent<Light>();
			p.playerBodyAnimator = p.gameObject.AddComponent<Animator>();
			p.mapRadarDotAnimator = p.gameObject.AddComponent<Animator>();
			p.statusEffectAudio = p.gameObject.AddComponent<AudioSource>();
			p.thisPlayerModelArms = p.gameObject.AddComponent<SkinnedMeshRenderer>();
			p.quickMenuManager = p.gameObject.AddComponent<QuickMenuManager>();
			p.cursorTip = p.gameObject.AddComponent<TextMeshProUGUI>();
		}
		GameNetworkManager.Instance = Make<GameNetworkManager>("GameNetworkManager");
		GameNetworkManager.Instance.localPlayerController = round.allPlayerScripts[0];
		RoundManager.Instance = Make<RoundManager>("RoundManager");
		SoundManager.Instance = Make<SoundManager>("SoundManager");
		SoundManager.Instance.playerVoicePitchTargets = new float[players];
		SoundManager.Instance.playerVoicePitches = new float[players];
		var hud = HUDManager.Instance = Make<HUDManager>("HUDManager");
		hud.gasHelmetAnimator = hud.gameObject.AddComponent<Animator>();
		hud.gameOverAnimator = hud.gameObject.AddComponent<Animator>();
		hud.audioListenerLowPass = hud.gameObject.AddComponent<AudioLowPassFilter>();
		hud.holdInteractionFillAmount = hud.gameObject.AddComponent<Image>();
		hud.tipsPanelHeader = hud.gameObject.AddComponent<TextMeshProUGUI>();
		hud.tipsPanelBody = hud.gameObject.AddComponent<TextMeshProUGUI>();
		Terminal = Make<Terminal>("Terminal");
		Terminal.screenText = Terminal.gameObject.AddComponent<TMP_InputField>();
		Terminal.groupCredits = 60;
		Keyboard.current = new Keyboard();
		Wait(0.1f);
	}

	/// <summary>
	/// A fresh start: the last lobby is left (its session sees the connection drop), every object is gone,
	/// no patch is applied, and the loader loads Lifeline again beside the plug-ins named in with.
	/// </summary>
	public static Lobby Start(int players = 4, bool client = false, params string[] with)
	{
		if (_current != null)
		{
			_current._net.IsListening = false;
			_current.Wait(2f);
			ManualLogSource.LogEvent -= _current.OnLog;
		}
		Engine.Reset();
		new Harmony("Example.Lobby").UnpatchAll();
		return _current = new Lobby(players, client, with);
	}

	public PlayerControllerB Player(int slot) => StartOfRound.Instance.allPlayerScripts[slot];
	public PlayerControllerB Me => Player(0);
	public HUDManager Hud => HUDManager.Instance;

	/// <summary>Player slot dies through the game's own death: the local player's, or one another machine reports.</summary>
	public void Kill(int slot, bool body = true)
	{
		if (slot == 0) Me.KillPlayer(Vector3.zero, body);
		else Player(slot).KillPlayerClientRpc(slot, body, Vector3.zero);
		Wait(0.1f);
	}

	public void At(int slot, float x, float y, float z)
	{
		Player(slot).transform.position = new Vector3(x, y, z);
		Wait(0.1f);
	}

	/// <summary>The local player looks at slot's body, else its tomb, else the player.</summary>
	public void Aim(int slot)
	{
		var p = Player(slot);
		var tomb = GameObject.Find("LifelineTomb" + slot);
		var at = p.deadBody != null ? p.deadBody.grabBodyObject.transform.position
			: tomb != null ? tomb.transform.position + Vector3.up * 0.5f : p.transform.position;
		var cam = Me.gameplayCamera.transform;
		cam.forward = (at - cam.position).normalized;
		Wait(0.1f);
	}

	/// <summary>The revive key (R) held for that long, then let go; gives the prompt as it was just before.</summary>
	public string Hold(float seconds)
	{
		Keyboard.current[Key.R].Press();
		Wait(seconds);
		var prompt = Prompt;
		Keyboard.current[Key.R].Release();
		Wait(0.1f);
		return prompt;
	}

	public string Prompt => $"prompt: \"{Me.cursorTip.text}\" {Hud.holdInteractionFillAmount.fillAmount.ToString("P0", CultureInfo.InvariantCulture)}";

	public void Wait(float seconds)
	{
		for (var i = 0; i < Math.Round(seconds / FrameSeconds); i++)
			Engine.Frame(FrameSeconds);
	}

	/// <summary>A line typed at the terminal; gives what the terminal then shows.</summary>
	public string Term(string text)
	{
		Terminal.screenText.text += text;
		Terminal.textAdded = text.Length;
		Terminal.OnSubmit();
		var shown = Terminal.screenText.text;
		Wait(0.1f);
		return shown;
	}

	/// <summary>A config value changed while the game runs, as a config editor changes it.</summary>
	public void Set(string section, string key, string value) => Plugin.Config[section, key].SetSerializedValue(value);

	public void EndRound()
	{
		StartOfRound.Instance.ShipHasLeft();
		Wait(0.1f);
	}

	/// <summary>Text on Lifeline's channel from another machine: on the host from client from, on a client from the host.</summary>
	public void Net(ulong from, string text)
	{
		LNetworkMessage<string>.Receive(Channel, text, from);
		Wait(0.1f);
	}

	public string Status()
	{
		var lines = new List<string>();
		foreach (var p in StartOfRound.Instance.allPlayerScripts)
			lines.Add($"{p.playerClientId} {p.playerUsername}: {(p.isPlayerDead ? "dead" : "alive")}, {p.health} HP, at {p.transform.position}"
				+ (p.deadBody != null ? $", body at {p.deadBody.transform.position}" : ""));
		for (var i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
			if (GameObject.Find("LifelineTomb" + i) is { } tomb && tomb != null)
				lines.Add($"tomb of {i} at {tomb.transform.position}");
		lines.Add(Prompt);
		lines.Add($"toast: \"{Hud.tipsPanelBody.text}\"");
		// The charges are what the terminal's "defib" tells; the line is parsed there, not shown.
		var screen = Terminal.screenText.text;
		Terminal.screenText.text = screen + "defib";
		Terminal.textAdded = 5;
		var defib = Terminal.ParsePlayerSentence().displayText;
		Terminal.screenText.text = screen;
		Terminal.textAdded = 0;
		lines.Add($"credits: {Terminal.groupCredits}, {defib.Split('\n').FirstOrDefault(l => l.StartsWith("Charges")) ?? "charges: unknown"}");
		return string.Join("\n", lines);
	}

	void OnLog(string level, string text) => Log.Add(level + ": " + text);

	static T Make<T>(string name) where T : Component, new() => new GameObject(name).AddComponent<T>();
}
