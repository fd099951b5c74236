using UnityEngine;

namespace Lifeline;

/// What the player sees of the mod, drawn on the game's own HUD: the hold prompt in the cursor tip with
/// its fill in the hold bar, and short messages in the tip panel.
internal static class Hud
{
	/// <summary>
	/// Only what this class wrote is cleared, so the game's own tips are left alone.
	/// </summary>
	private static bool _prompting;
	private static string? _toast;
	private static float _toastUntil;

	/// <summary>
	/// Called every frame while a session runs; null hides the prompt. An expired toast is cleared here.
	/// </summary>
	internal static void Prompt(string? text, float progress)
	{
		var hud = HUDManager.Instance;
		var me = GameNetworkManager.Instance?.localPlayerController;
		if (hud == null || me == null)
			return;
		if (text != null || _prompting)
		{
			me.cursorTip.text = text ?? "";
			hud.holdInteractionFillAmount.fillAmount = text == null ? 0f : progress;
			_prompting = text != null;
		}
		if (_toast != null && Time.realtimeSinceStartup >= _toastUntil)
			ClearToast(hud);
	}

	internal static void Toast(string text, float seconds)
	{
		var hud = HUDManager.Instance;
		if (hud == null)
			return;
		hud.DisplayTip("Lifeline", text);
		_toast = text;
		_toastUntil = Time.realtimeSinceStartup + seconds;
	}

	internal static void Hide()
	{
		Prompt(null, 0f);
		if (HUDManager.Instance != null)
			ClearToast(HUDManager.Instance);
	}

	private static void ClearToast(HUDManager hud)
	{
		// A tip that the game showed since is not ours to clear.
		if (hud.tipsPanelBody.text == _toast)
			hud.tipsPanelHeader.text = hud.tipsPanelBody.text = "";
		_toast = null;
	}
}
