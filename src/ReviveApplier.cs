/*
 * Carries out a revive order on the machine that receives it. It looks the player up by slot,
 * clears the body and tombstone, resets the player's state, teleports them to the ordered
 * position, then restores the counts, voice and, for the local player only, camera and HUD. Each
 * stage runs through Step, which logs a failure and moves on, so one broken stage does not stop
 * the rest. The spectator box is removed through HUDManager fields looked up by reflection once
 * and cached.
 */
using GameNetcodeStuff;
using Lc.Common;
using Lifeline.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace Lifeline;

/// <summary>
/// Brings a dead player back up the same way on the host and every client by
/// setting the player's state directly and placing them at the ordered position.
/// </summary>
static class ReviveApplier
{
    /// <summary>
    /// Reflection cache for RemoveSpectateBox. _looked makes the lookup run once, and a field that
    /// was not found stays null from then on.
    /// </summary>
    static FieldInfo _boxes;
    static FieldInfo _boxesAdded;
    static FieldInfo _yOffset;
    static bool _looked;

    /// <returns>whether the player is alive as a result (false = this level could not be applied)</returns>
    internal static bool Apply(ReviveOrder o)
    {
        StartOfRound sor = StartOfRound.Instance;
        // A missing StartOfRound, or a slot outside allPlayerScripts, returns false because the
        // order cannot be applied here.
        if (sor == null || sor.allPlayerScripts == null || o.Slot >= sor.allPlayerScripts.Length) return false;
        var p = sor.allPlayerScripts[o.Slot];
        if (p == null) return false;
        // A player who is already alive counts as success, so a repeated order changes nothing.
        if (!p.isPlayerDead) return true;

        var pos = new Vector3(o.Position.X, o.Position.Y, o.Position.Z);
        // local decides whether OwnerView runs; only the revived player's own machine switches
        // camera, HUD and audio.
        bool local = ReferenceEquals(p, GameNetworkManager.Instance?.localPlayerController);

        // An exception in any stage is logged and the next stage still runs, so a player can end
        // up partly revived.
        Step("Body",           () => RemoveBody(p, sor));
        Step("Tomb",           () => Tombs.Remove(o.Slot));
        Step("State",          () => ResetState(p, sor, o));
        Step("Place",          () =>
        {
            p.TeleportPlayer(pos, false, 0, false, true);
            p.setPositionOfDeadPlayer = false;
            p.DisablePlayerModel(sor.allPlayerObjects[o.Slot], true, true);
        });
        Step("Counts",         () =>
        {
            // Counts up by one but caps at connectedPlayersAmount + 1. For example, with
            // connectedPlayersAmount 3 and livingPlayers already 4, it stays 4.
            sor.livingPlayers = Math.Min(sor.livingPlayers + 1, sor.connectedPlayersAmount + 1);
            sor.allPlayersDead = false;
        });
        if (local) Step("Owner", () => OwnerView(p, sor, o));
        Step("SpectateBoxes",  () => RemoveSpectateBox(p));
        Step("Voice",          () =>
        {
            // voice back to normal pitch
            p.voiceMuffledByEnemy = false;
            if (SoundManager.Instance != null)
            {
                SoundManager.Instance.playerVoicePitchTargets[o.Slot] = 1f;
                SoundManager.Instance.SetPlayerPitch(1f, o.Slot);
            }
            sor.UpdatePlayerVoiceEffects();
        });

        Log.Info("Lifeline: " + p.playerUsername + " revived (" + o.Health + " HP, " +
            (o.Inside ? "inside" : o.InShip ? "in the ship" : "outside") + ")");
        // The result depends on the State stage, which clears isPlayerDead. If that stage threw,
        // Apply returns false even though later stages ran.
        return !p.isPlayerDead;
    }

    static void Step(string what, Action body)
    {
        // Failures go through ErrorOnce with a key built from the stage name.
        try { body(); }
        catch (Exception e) { Log.ErrorOnce("Lifeline.Apply." + what,
            "Lifeline: revive step '" + what + "' failed (the rest still runs): " + e); }
    }

    static void RemoveBody(PlayerControllerB p, StartOfRound sor)
    {
        // the grabbable body is a network object: only the host despawns it
        DeadBodyInfo body = p.deadBody;
        // A player with no body record skips this stage; the tombstone and state stages still run.
        if (body == null) return;
        GrabbableObject held = body.grabBodyObject;
        if (held != null)
        {
            // Whoever carries the body drops it first, so it is no longer held when it is
            // despawned.
            if (held.isHeld && held.playerHeldBy != null)
                held.playerHeldBy.DropAllHeldItems(true, false, false, false,
                    default, default, default, default, default);
            if (sor.IsServer && held.NetworkObject != null && held.NetworkObject.IsSpawned)
                held.NetworkObject.Despawn(true);
        }
        // The body object is destroyed on every machine, and deadBody is cleared so nothing keeps
        // pointing at the destroyed object.
        UnityEngine.Object.Destroy(body.gameObject);
        p.deadBody = null;
    }

    static void ResetState(PlayerControllerB p, StartOfRound sor, ReviveOrder o)
    {
        p.ResetPlayerBloodObjects(true);
        p.isClimbingLadder = false;
        p.clampLooking = false;
        p.inVehicleAnimation = false;
        p.overridePoisonValue = false;
        p.disableMoveInput = false;
        p.ResetZAndXRotation();
        p.thisController.enabled = true;
        p.hasBeenCriticallyInjured = false;
        p.disableLookInput = false;
        p.disableInteract = false;
        p.nightVisionRadar.enabled = false;
        // This flag is what Apply's early return and its final result read.
        p.isPlayerDead = false;
        p.enemyWaitingForBodyRagdoll = null;
        p.isPlayerControlled = true;
        // The order's Inside and InShip flags set where the game treats the player as being;
        // InShip sets both the elevator and the hangar flag.
        p.isInsideFactory = o.Inside;
        p.isInElevator = o.InShip;
        p.isInHangarShipRoom = o.InShip;
        p.parentedToElevatorLastFrame = false;
        p.overrideGameOverSpectatePivot = null;
        p.helmetLight.enabled = false;
        p.Crouch(false);
        p.criticallyInjured = false;
        if (p.playerBodyAnimator != null) p.playerBodyAnimator.SetBool("Limp", false);
        p.bleedingHeavily = false;
        p.activatingItem = false;
        p.twoHanded = false;
        p.inShockingMinigame = false;
        p.inSpecialInteractAnimation = false;
        p.freeRotationInInteractAnimation = false;
        p.disableSyncInAnimation = false;
        p.inAnimationWithEnemy = null;
        p.holdingWalkieTalkie = false;
        p.speakingToWalkieTalkie = false;
        p.isSinking = false;
        p.isUnderwater = false;
        p.sinkingValue = 0f;
        p.statusEffectAudio.Stop();
        p.DisableJetpackControlsLocally();
        // Health is taken from the order, not from ReviveRules, so every machine uses the value
        // the sender put in the order.
        p.health = o.Health;
        p.mapRadarDotAnimator.SetBool("dead", false);
        p.externalForceAutoFade = Vector3.zero;
        p.carryWeight = 1f;
    }

    static void OwnerView(PlayerControllerB p, StartOfRound sor, ReviveOrder o)
    {
        HUDManager hud = HUDManager.Instance;
        p.hasBegunSpectating = false;
        p.spectatedPlayerScript = null;
        p.hinderedMultiplier = 1f;
        p.isMovementHindered = 0;
        p.sourcesCausingSinking = 0;
        p.isInGameOverAnimation = 0f;
        p.thisPlayerModelArms.enabled = true;
        // Ship reverb is applied only when placed in the ship; otherwise the preset is left as it
        // was.
        if (o.InShip) p.reverbPreset = sor.shipReverb;
        sor.SendChangedWeightEvent();
        sor.SetSpectateCameraToGameOverMode(false, p);
        sor.SwitchCamera(p.gameplayCamera);
        p.ChangeAudioListenerToObject(p.gameplayCamera.gameObject);
        if (hud != null)
        {
            hud.SetCracksOnVisor(100f);
            hud.gasHelmetAnimator.SetBool("gasEmitting", false);
            hud.RemoveSpectateUI();
            hud.gameOverAnimator.SetTrigger("revive");
            hud.HideHUD(false);
            hud.SetNearDepthOfFieldEnabled(false);
            hud.audioListenerLowPass.enabled = false;
            hud.cadaverFilter = 0f;
            // Shows the order's health, the same value ResetState wrote to the player.
            hud.UpdateHealthUI(o.Health, false);
        }
    }

    /// <summary>
    /// Remove a player's spectator box. ``spectatingPlayerBoxes`` is read by reflection.
    /// </summary>
    static void RemoveSpectateBox(PlayerControllerB p)
    {
        HUDManager hud = HUDManager.Instance;
        if (hud == null) return;
        // The lookup happens on the first call that finds a HUDManager; with no HUD the method
        // returns before it, so the lookup waits for a later call.
        if (!_looked)
        {
            _looked = true;
            _boxes = typeof(HUDManager).GetField("spectatingPlayerBoxes",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            _boxesAdded = typeof(HUDManager).GetField("boxesAdded",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            _yOffset = typeof(HUDManager).GetField("yOffsetAmount",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // Only the dictionary is required. Without boxesAdded or yOffsetAmount the box is
            // still removed, but the remaining boxes are not moved.
            if (_boxes == null) Log.Warn("Lifeline: HUDManager.spectatingPlayerBoxes not found; "
                + "revived players may stay in the spectate list.");
        }
        var boxes = _boxes?.GetValue(hud) as IDictionary;
        if (boxes == null) return;
        Animator box = null;
        foreach (DictionaryEntry e in boxes)
            if (ReferenceEquals(e.Value, p)) box = e.Key as Animator;
        if (box == null) return;
        // The gap is closed only for a visible box: every other visible box below it (lower y)
        // moves up 70. For example, with the revived box at -140 and others at -70 and -210, the
        // result is -70 and -140.
        if (box.gameObject.activeSelf && _boxesAdded != null && _yOffset != null)
        {
            int added = (int)_boxesAdded.GetValue(hud);
            float y = box.transform.GetComponent<RectTransform>().anchoredPosition.y;
            var others = new List<RectTransform>();
            foreach (DictionaryEntry e in boxes)
            {
                var b = e.Key as Animator;
                if (b != null && !ReferenceEquals(b, box) && b.gameObject.activeSelf)
                    others.Add(b.transform.GetComponent<RectTransform>());
            }
            foreach (var rt in others)
                if (rt.anchoredPosition.y < y)
                    rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, rt.anchoredPosition.y + 70f);
            // boxesAdded drops by one with a floor of 0, and yOffsetAmount moves back by the same
            // 70 the other boxes moved.
            _boxesAdded.SetValue(hud, Math.Max(0, added - 1));
            _yOffset.SetValue(hud, (float)_yOffset.GetValue(hud) + 70f);
        }
        // Removed from the dictionary before destroying its object, so no entry is left pointing
        // at a destroyed animator.
        boxes.Remove(box);
        UnityEngine.Object.Destroy(box.gameObject);
    }
}
