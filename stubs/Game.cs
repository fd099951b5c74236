// Stand-in for the game itself (its Assembly-CSharp), which cannot be had here. The classes hold the fields
// and methods that Lifeline touches, as plain members. The game's own actions that Lifeline hooks do the
// plain minimum: a dying player is marked dead and leaves a body unless told not to, the ship leaving ends
// the round, and the terminal parses a typed line into a node it shows.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
	public class PlayerControllerB : NetworkBehaviour
	{
		public string playerUsername = "Player";
		public ulong playerClientId, actualClientId;
		public int health = 100, isMovementHindered, sourcesCausingSinking;
		public bool isPlayerDead, isPlayerControlled = true, disconnectedMidGame, isInsideFactory, isInHangarShipRoom, isInElevator;
		public bool inTerminalMenu, isTypingChat, setPositionOfDeadPlayer, voiceMuffledByEnemy, isClimbingLadder, clampLooking;
		public bool inVehicleAnimation, overridePoisonValue, disableMoveInput, hasBeenCriticallyInjured, disableLookInput, disableInteract;
		public bool parentedToElevatorLastFrame, criticallyInjured, bleedingHeavily, activatingItem, twoHanded, inShockingMinigame;
		public bool inSpecialInteractAnimation, freeRotationInInteractAnimation, disableSyncInAnimation, holdingWalkieTalkie;
		public bool speakingToWalkieTalkie, isSinking, isUnderwater, hasBegunSpectating, isCrouching;
		public float sinkingValue, carryWeight = 1f, hinderedMultiplier = 1f, isInGameOverAnimation;
		public Vector3 externalForceAutoFade;
		public DeadBodyInfo deadBody;
		public QuickMenuManager quickMenuManager;
		public Camera gameplayCamera;
		public CharacterController thisController;
		public Light nightVisionRadar, helmetLight;
		public Animator playerBodyAnimator, mapRadarDotAnimator;
		public AudioSource statusEffectAudio;
		public SkinnedMeshRenderer thisPlayerModelArms;
		public EnemyAI enemyWaitingForBodyRagdoll, inAnimationWithEnemy;
		public Transform overrideGameOverSpectatePivot;
		public PlayerControllerB spectatedPlayerScript;
		public ReverbPreset reverbPreset;
		public TextMeshProUGUI cursorTip;
		public GameObject audioListenerObject;

		/// <summary>The owner's own death.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true) => Die(spawnBody);

		/// <summary>Another player's death, as their machine reports it.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity) => Die(spawnBody);

		void Die(bool spawnBody)
		{
			if (isPlayerDead) return;
			isPlayerDead = true;
			isPlayerControlled = false;
			health = 0;
			StartOfRound.Instance.livingPlayers--;
			if (spawnBody) deadBody = DeadBodyInfo.Spawn(this);
			HUDManager.Instance?.AddSpectateBox(this);
			// The local player's HUD goes and the camera leaves their eyes.
			if (this != GameNetworkManager.Instance?.localPlayerController) return;
			HUDManager.Instance?.HideHUD(true);
			StartOfRound.Instance.activeCamera = null;
		}

		/// <summary>
		/// Only the position moves here, and the rotation arguments and controller flag are
		/// ignored; the game's teleport also turns the player when withRotation is set.
		/// </summary>
		public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) =>
			transform.position = pos;
		public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false) => playerObject.SetActive(enable);
		/// <summary>
		/// Does nothing, so a dying player keeps whatever they held; in the game this drops the
		/// held items.
		/// </summary>
		public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false, bool a = false, bool b = false,
			Vector3 c = default, Vector3 d = default, int e = 0, int f = 0, bool g = false) { }
		public void ResetPlayerBloodObjects(bool resetBodyBlood = true) { }
		public void ResetZAndXRotation() { }
		public void Crouch(bool crouch) => isCrouching = crouch;
		public void DisableJetpackControlsLocally() { }
		public void ChangeAudioListenerToObject(GameObject addToObject) => audioListenerObject = addToObject;
	}
}

public class EnemyAI : NetworkBehaviour { }
public class ReverbPreset : ScriptableObject { }
public class QuickMenuManager : MonoBehaviour { public bool isMenuOpen; }

public class GrabbableObject : NetworkBehaviour
{
	public bool isHeld;
	public PlayerControllerB playerHeldBy;
}

public class DeadBodyInfo : MonoBehaviour
{
	public GrabbableObject grabBodyObject;
	public Rigidbody[] bodyParts;

	internal static DeadBodyInfo Spawn(PlayerControllerB p)
	{
		var body = new GameObject("Body of " + p.playerUsername).AddComponent<DeadBodyInfo>();
		body.transform.position = p.transform.position;
		var grab = new GameObject("Grabbable body");
		grab.transform.SetParent(body.transform, false);
		grab.AddComponent<NetworkObject>().IsSpawned = true;
		body.grabBodyObject = grab.AddComponent<GrabbableObject>();
		return body;
	}
}

public class StartOfRound : NetworkBehaviour
{
	public static StartOfRound Instance { get; set; }
	public PlayerControllerB[] allPlayerScripts;
	public GameObject[] allPlayerObjects;
	public int livingPlayers, connectedPlayersAmount;
	public int collidersAndRoomMaskAndDefault = 2305;
	public bool allPlayersDead, inShipPhase;
	public ReverbPreset shipReverb;
	public Camera activeCamera;

	/// <summary>The ship has left the moon: the round is over on every machine.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ShipHasLeft() => inShipPhase = true;

	public void UpdatePlayerVoiceEffects() { }
	public void SendChangedWeightEvent() { }
	public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null) { }
	public void SwitchCamera(Camera newCamera) => activeCamera = newCamera;
}

public class GameNetworkManager : MonoBehaviour
{
	public static GameNetworkManager Instance { get; set; }
	public PlayerControllerB localPlayerController;
}

public class RoundManager : NetworkBehaviour
{
	public static RoundManager Instance { get; set; }
	/// <summary>The stand-in has no navmesh: the point stays where it is.</summary>
	public Vector3 GetNavMeshPosition(Vector3 pos, float sampleRadius = 5f, int areaMask = -1) => pos;
}

public class SoundManager : NetworkBehaviour
{
	public static SoundManager Instance { get; set; }
	public float[] playerVoicePitchTargets = new float[4];
	public float[] playerVoicePitches = new float[4];
	public void SetPlayerPitch(float pitch, int playerObjNum) => playerVoicePitches[playerObjNum] = pitch;
}

public class HUDManager : NetworkBehaviour
{
	public static HUDManager Instance { get; set; }
	public Animator gasHelmetAnimator, gameOverAnimator;
	public AudioLowPassFilter audioListenerLowPass;
	public Image holdInteractionFillAmount;
	public TextMeshProUGUI tipsPanelHeader, tipsPanelBody;
	public float cadaverFilter, visorCracks;
	public int healthShown = 100;
	public bool hudHidden, nearDepthOfField, spectateUIShown;
	private Dictionary<Animator, PlayerControllerB> spectatingPlayerBoxes = new();
	private int boxesAdded;
	private float yOffsetAmount;

	/// <summary>A dead player gets a box in the spectate list, one row (70) below the last.</summary>
	public void AddSpectateBox(PlayerControllerB p)
	{
		var box = new GameObject("Spectate box " + p.playerUsername).AddComponent<Animator>();
		box.gameObject.AddComponent<RectTransform>().anchoredPosition = new Vector2(0f, yOffsetAmount);
		spectatingPlayerBoxes[box] = p;
		boxesAdded++;
		yOffsetAmount -= 70f;
	}

	public void SetCracksOnVisor(float playerHealth) => visorCracks = playerHealth;
	public void RemoveSpectateUI() => spectateUIShown = false;
	public void HideHUD(bool hide) => hudHidden = hide;
	public void SetNearDepthOfFieldEnabled(bool enabled) => nearDepthOfField = enabled;
	public void UpdateHealthUI(int health, bool hurtPlayer = true) => healthShown = health;

	public void DisplayTip(string headerText, string bodyText, bool isWarning = false)
	{
		tipsPanelHeader.text = headerText;
		tipsPanelBody.text = bodyText;
	}
}

public class TerminalNode : ScriptableObject
{
	public string displayText = "";
	public bool clearPreviousText;
}

public class Terminal : NetworkBehaviour
{
	public int groupCredits, numberOfItemsInDropship, textAdded;
	public TMP_InputField screenText;
	public TerminalNode currentNode;

	/// <summary>Enter was pressed: the last textAdded characters of the screen are the typed line.</summary>
	public void OnSubmit() => LoadNewNode(ParsePlayerSentence());

	[MethodImpl(MethodImplOptions.NoInlining)]
	public TerminalNode ParsePlayerSentence()
	{
		var node = ScriptableObject.CreateInstance<TerminalNode>();
		node.displayText = "[There is no such command.]\n\n";
		return node;
	}

	public void LoadNewNode(TerminalNode node)
	{
		currentNode = node;
		screenText.text = node.displayText;
		textAdded = 0;
	}

	public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
	{
		groupCredits = newGroupCredits;
		numberOfItemsInDropship = numItemsInShip;
	}
}
