/*
 * Checks ReflectionGuard. Any exception other than a missing member only yields the fallback and
 * leaves the name on, while a MissingFieldException turns the name off, so the next Run under it
 * is skipped. That is why calls ends at 2.
 */
using System;
using Lc.Common;
using Xunit;

namespace Lifeline.Tests;

public class CommonTests
{
	[Fact]
	public void ReflectionGuardTurnsANameOffOnlyWhenTheGameLacksAMember()
	{
		var calls = 0;
		Assert.Equal(-1, ReflectionGuard.Run<int>("Test.Other", () => { calls++; throw new InvalidOperationException(); }, -1));
		ReflectionGuard.Run("Test.Other", () => calls++);
		Assert.True(ReflectionGuard.IsEnabled("Test.Other"));

		ReflectionGuard.Run("Test.Missing", () => throw new MissingFieldException("HUDManager", "gone"));
		ReflectionGuard.Run("Test.Missing", () => calls++);
		Assert.False(ReflectionGuard.IsEnabled("Test.Missing"));
		Assert.Equal(2, calls);
	}
}
