/*
 * Checks that GameStatusFreshness.IsActive is true only when the two ids are equal and non-empty,
 * the number is nonzero, the string is not blank, and the flag is set. Each false case breaks
 * exactly one of these conditions.
 */
using WorldClient.EditorServices;

namespace WorldClient.Tests;

public class GameStatusFreshnessTests
{
    [Fact]
    public void ActiveOnlyWhenEveryConditionHolds()
    {
        Assert.True(GameStatusFreshness.IsActive("r1", "r1", 42, "job", true));
        Assert.False(GameStatusFreshness.IsActive("r1", "r1", 42, "job", false));
        Assert.False(GameStatusFreshness.IsActive("", "", 42, "job", true));
        Assert.False(GameStatusFreshness.IsActive("r0", "r1", 42, "job", true));
        Assert.False(GameStatusFreshness.IsActive("r1", "r1", 0, "job", true));
        Assert.False(GameStatusFreshness.IsActive("r1", "r1", 42, " ", true));
    }
}
