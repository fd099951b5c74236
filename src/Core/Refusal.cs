namespace Lifeline.Core;

/// Why the host said no. None lets a request through; RefusedMsg reads any byte past
/// NotEnoughCredits as Unknown.
public enum Refusal : byte
{
	None,
	Unknown,
	TargetAlive,
	ReviverDead,
	TooFar,
	TooLate,
	NoRevivesLeft,
	NoPosition,
	DefibOff,
	NotEnoughCredits,
}

public static class Refusals
{
	// The line the asker sees on the HUD.
	public static string Text(Refusal r) => r switch
	{
		Refusal.TargetAlive => "They are not dead.",
		Refusal.ReviverDead => "You cannot revive while dead.",
		Refusal.TooFar => "Too far away to revive.",
		Refusal.TooLate => "Too late: they have been dead too long.",
		Refusal.NoRevivesLeft => "No revives left.",
		Refusal.NoPosition => "Nothing to revive at.",
		Refusal.DefibOff => "Defibrillators are off in this lobby.",
		Refusal.NotEnoughCredits => "Not enough credits for a defibrillator.",
		_ => "The host refused the revive.",
	};
}
