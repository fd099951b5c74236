/*
 * Tells whether the revive key is held and what label to show for it. Init picks one IHold: an
 * InputUtils action when that plugin is loaded and the bridge yields a value, otherwise a keyboard
 * key read from the config. InputUtils types are used only inside InputUtilsBridge, which Init
 * reaches through ReflectionGuard.Run with null as its fallback, so a null result drops through to
 * the config key.
 */
using BepInEx.Bootstrap;
using LethalCompanyInputUtils.Api;
using Lc.Common;
using System;
using UnityEngine.InputSystem;

namespace Lifeline;

/// <summary>Whether the revive key is held, through InputUtils when it is installed.</summary>
static class ReviveInput
{
    internal const string InputUtilsGuid = "com.rune580.LethalCompanyInputUtils";

    internal interface IHold { bool Held { get; } string Label { get; } }

    static IHold _hold;

    internal static void Init(LifelineConfig cfg)
    {
        if (Chainloader.PluginInfos.ContainsKey(InputUtilsGuid))
        {
            _hold = ReflectionGuard.Run("Lifeline.Input.InputUtils",
                InputUtilsBridge.Create, (IHold)null);
            if (_hold != null)
            {
                Log.Info("Lifeline: revive key registered with InputUtils (default R / D-pad up, hold)");
                return;
            }
        }
        _hold = new KeyHold(cfg);
        Log.Info("Lifeline: InputUtils not found, revive key from the config (" + cfg.FallbackKey.Value + ")");
    }

    /// <summary>
    /// Before Init sets a hold, Held is false and Label is "R".
    /// </summary>
    internal static bool Held => _hold != null && _hold.Held;
    internal static string Label => _hold?.Label ?? "R";

    sealed class KeyHold : IHold
    {
        readonly LifelineConfig _cfg;
        internal KeyHold(LifelineConfig cfg) { _cfg = cfg; }
        public bool Held
        {
            get
            {
                Keyboard kb = Keyboard.current;
                // Key.None switches the key off, and a missing keyboard also reads as not held.
                if (kb == null || _cfg.FallbackKey.Value == Key.None) return false;
                // The key is read from the entry on every call, so a changed config value applies
                // at the next poll.
                return kb[_cfg.FallbackKey.Value].isPressed;
            }
        }
        public string Label => _cfg.FallbackKey.Value.ToString();
    }
}

/// <summary>
/// Wrapped so a missing InputUtils never costs the assembly its revives.
/// </summary>
static class InputUtilsBridge
{
    internal static ReviveInput.IHold Create()
    {
        return new ActionHold(new LifelineActions());
    }

    sealed class ActionHold : ReviveInput.IHold
    {
        readonly LifelineActions _a;
        internal ActionHold(LifelineActions a) { _a = a; }
        /// <summary>
        /// A null action reads as not held; otherwise this is the action's pressed state at the
        /// moment it is polled.
        /// </summary>
        public bool Held => _a.Revive != null && _a.Revive.IsPressed();
        public string Label
        {
            get
            {
                try
                {
                    // Shows binding index 0; an empty display string or any exception falls back
                    // to "R".
                    string b = _a.Revive?.GetBindingDisplayString(0,
                        InputBinding.DisplayStringOptions.DontIncludeInteractions);
                    return string.IsNullOrEmpty(b) ? "R" : b;
                }
                catch (Exception) { return "R"; }
            }
        }
    }
}

/// <summary>One hold key, rebindable in the InputUtils keybind menu.</summary>
internal sealed class LifelineActions : LcInputActions
{
    /// <summary>
    /// Defaults to R on the keyboard and D-pad up on a gamepad; players can rebind both in the
    /// InputUtils menu.
    /// </summary>
    [InputAction("<Keyboard>/r", Name = "Revive (hold)", GamepadPath = "<Gamepad>/dpad/up")]
    public InputAction Revive { get; set; }
}
