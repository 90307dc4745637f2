/*
 * Tests the level rules by calling the game's code directly, without a window. Each instance loads
 * the levels from leveldata_visland.lvl and the coaster laguna1.coaster. Check places the ball on
 * one segment and asks the level whether it is won, and loss comes back through the out flag.
 * xUnit makes a new instance for each test, so ball, counter and score start fresh per test but
 * carry over between the calls inside one.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using RollinCoaster;
using Xunit;

// The rules that riding a level rests on: when a level is won or lost, laps, which level comes
// next, and where on the track the ball is.
public class LevelRuleTests
{
    readonly Level[] levels;
    readonly Coaster coaster = new Coaster();
    readonly PlayerBall ball = new PlayerBall();
    readonly Counter counter = new Counter();
    readonly Score score = new Score();

    public LevelRuleTests()
    {
        GameSetup.executablePath = Application.StartupPath;
        levels = Level.LoadLevelsFromFile("leveldata_visland.lvl");
        coaster.LoadFromFile(Path.Combine(Application.StartupPath, GameSetup.coasterPath, "laguna1.coaster"));
    }

    Level LevelNum(int indexNum) => Level.LevelFromIndexNum(levels, indexNum);

    // The ball on the surface of the segment, closestZ cells along it.
    bool Check(Level level, int segment, int closestZ, out bool isLost)
    {
        // Only these placing fields are overwritten on each call; levelTime and score are not, so
        // a test's later checks see the values it set earlier.
        ball.ride.segmentNum = segment;
        ball.ride.segmentNums = new[] { segment };
        ball.ride.segsFound = 1;
        ball.ride.closestZ = closestZ;
        ball.ride.isOnSurface = true;
        isLost = false;
        // A fresh Random with seed 0 gives every call the same sequence.
        return level.CheckForVictoryLost(ball, coaster, counter, new Random(0), score, ref isLost);
    }

    /// <summary>
    /// Second-to-last segment, so 40 segments would give 38; HalfWay halves its nZ with integer
    /// division, so nZ 9 gives cell 4.
    /// </summary>
    int Finish => coaster.nSegments - 2;
    int HalfWay => coaster.segments[Finish].nZ / 2;

    [Fact]
    public void FinishLevelIsWonAtTheFinishAndLostThereWithoutTheStars()
    {
        bool isLost;
        Assert.False(Check(LevelNum(1001), Finish, HalfWay - 1, out isLost));
        Assert.True(Check(LevelNum(1001), Finish, HalfWay, out isLost));

        score.numStarsCollected = 2;
        Assert.False(Check(LevelNum(2001), Finish, HalfWay, out isLost));
        Assert.True(isLost);
        score.numStarsCollected = 3;
        Assert.True(Check(LevelNum(2001), Finish, HalfWay, out isLost));
        Assert.False(isLost);
    }

    [Fact]
    public void AllConditionsFinishWaitsForTheStarsAndDirectNeedsNoFinish()
    {
        bool isLost;
        score.numStarsCollected = 1;
        Assert.False(Check(LevelNum(25200), Finish, HalfWay, out isLost));
        Assert.False(isLost);
        score.numStarsCollected = 2;
        Assert.True(Check(LevelNum(25200), Finish, HalfWay, out isLost));

        // The score still holds 2 stars from above, so level 3001, far from the finish, is not won
        // with 2 stars but is won with 3, without reaching the finish.
        Assert.False(Check(LevelNum(3001), 10, 0, out isLost));
        score.numStarsCollected = 3;
        Assert.True(Check(LevelNum(3001), 10, 0, out isLost));
    }

    [Fact]
    public void CountdownIsLostWhenTheTimeRunsOutUnlessTheFinishIsReachedThatFrame()
    {
        bool isLost;
        Level countdown = LevelNum(1002);
        // A negative remaining time has run out: reaching the finish still wins, elsewhere the
        // countdown level is lost, and level 1001 ignores the time.
        ball.rollinProp.levelTime = -0.1f;
        Assert.True(Check(countdown, Finish, HalfWay, out isLost));
        Assert.False(Check(countdown, 10, 0, out isLost));
        Assert.True(isLost);
        Assert.False(score.isTimeLimitCompleted);
        Assert.False(Check(LevelNum(1001), 10, 0, out isLost));
        Assert.False(isLost);
    }

    [Fact]
    public void NextLevelIsTheFirstLinkThePlayerCanAffordAndAvailabilityFollowsCreds()
    {
        PlayerData player = new PlayerData();
        Level first = LevelNum(1001), second = LevelNum(1002);
        // ChoseNextLevel(0) gives the level itself and (1) gives 1002, which that call leaves
        // available; the last level with 0 also returns itself.
        Assert.Same(first, first.ChoseNextLevel(0));
        Assert.Same(second, first.ChoseNextLevel(1));
        Assert.True(second.isAvailable);
        Level last = LevelNum(87804);
        Assert.Same(last, last.ChoseNextLevel(0));

        Assert.True(first.IsAvailable(player));
        Assert.False(LevelNum(2001).IsAvailable(player));
        player.totalGold = 3;
        Assert.True(LevelNum(2001).IsAvailable(player));
    }

    [Fact]
    public void FindIndexKeepsTheClosestHitOfTheSurfaceUnderTheBall()
    {
        Coaster.CoasterSegment segment = coaster.segments[5];
        int i = 2, j = segment.nZ / 2;
        // Centroid of one surface triangle, later raised 0.3 along its unit normal, so FindIndex
        // should report a hit at that centroid 0.3 away.
        Vector3 surface = (segment.vertPos[i, j] + segment.vertPos[i, j + 1] + segment.vertPos[i + 1, j]) * (1f / 3f);
        Vector3 normal = CommonTasks.PlaneNormal(segment.vertPlane[i, j, 0]);
        Assert.Equal(1f, normal.Length(), 3);
        Assert.True(segment.FindIndex(surface + normal * 0.3f, ball.ride, counter));

        int[] ix = ball.ride.ix, iz = ball.ride.iz;
        Vector3 p0 = segment.vertPos[ix[0], iz[0]], p1 = segment.vertPos[ix[1], iz[1]], p2 = segment.vertPos[ix[2], iz[2]];
        // Rebuilds the hit from the recorded corners, with U and V as barycentric weights.
        Vector3 hit = p0 + (p1 - p0) * ball.ride.U + (p2 - p0) * ball.ride.V;
        Assert.True((hit - surface).Length() < 0.01f);
        Assert.Equal(0.3f, ball.ride.distToCoaster, 2);
    }
}
