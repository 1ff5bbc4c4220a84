using NOTacMap;
using Xunit;

// The code under test keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RuleTests
{
    [Fact]
    public void NuclearAndConventionalSplitAt100000()
    {
        Assert.Equal(0f, SnapshotBuilder.BlastRadiusOf(100000f));
        Assert.Equal(928f, SnapshotBuilder.ReachOf(100000f));
        Assert.Equal(600f, SnapshotBuilder.BlastRadiusOf(100001f));
        Assert.Equal(0f, SnapshotBuilder.ReachOf(100001f));
    }

    [Fact]
    public void FallTimeFromRestAndClimbing()
    {
        Assert.Equal(4.515f, Kinematics.FallTime(100f, 0f), 3);
        // Up for a second and down for a second
        Assert.Equal(2f, Kinematics.FallTime(0f, 9.81f), 3);
    }
}
