/*
 * Covers the motion and loading behaviours by playing small scenes and checking the transforms,
 * rigidbody velocities and scene state they leave. The wave grid spawns tiles over the camera view
 * and culls those that leave it. The scene loader holds loads near completion until every load is
 * ready, then enables a timeline. The movers, rotator and force pulse are checked against times
 * made of whole frames.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class MotionTests : SceneTest
{
    /// <summary>
    /// Tile names carry their integer x and z grid indices as the second and third '_'-separated
    /// parts.
    /// </summary>
    static (int x, int z) Index(Transform tile)
    {
        string[] parts = tile.name.Split('_');
        return (int.Parse(parts[1]), int.Parse(parts[2]));
    }

    [Fact]
    public void WaveGridSpawnsTheViewMovesTilesOnTheWaveAndDestroysThoseThatLeave()
    {
        Camera cam = DemoScene.MainCamera();
        InfiniteWaveGridController grid = DemoScene.WaveGrid();
        EngineHost.Play();
        Run(0.5f);

        Transform[] tiles = grid.transform.Cast<Transform>().ToArray();
        // Row 0 lies 10 in front of the camera: indices -10..10 fit viewport -0.5..1.5; the deeper rows fit -11..11.
        Assert.Equal(21 + 3 * 23, tiles.Length);
        Assert.Equal(Enumerable.Range(-10, 21), tiles.Select(Index).Where(i => i.z == 0).Select(i => i.x).OrderBy(x => x));
        foreach (Transform tile in tiles)
        {
            var (x, z) = Index(tile);
            // Each tile's height follows sin(Time.time + (x + z) * 2), so neighbouring tiles are
            // out of phase.
            Near(Mathf.Sin(Time.time + (x + z) * 2f), tile.localPosition.y);
            // Tiles are laid out 2 units apart on x and z.
            Near(new Vector3(x * 2f, 0f, z * 2f), new Vector3(tile.localPosition.x, 0f, tile.localPosition.z));
            // The expected angle is 30 degrees times the 0.5 s that have run.
            Near(30f * 0.5f, Quaternion.Angle(Quaternion.identity, tile.localRotation), 0.01f);
        }

        // After shifting the grid 30 to the left, tile (-10, 0) is out of view and is gone, and
        // every remaining tile lies within viewport x -0.5 to 1.5.
        grid.transform.position += Vector3.left * 30f;
        EngineHost.RunFrame(Dt);
        Assert.DoesNotContain(grid.transform.Cast<Transform>(), t => Index(t) == (-10, 0));
        Assert.All(grid.transform.Cast<Transform>(), t => Assert.InRange(cam.WorldToViewportPoint(t.position).x, -0.5f, 1.5f));
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void WaveGridOptionsFilterTheTiles(bool checkerboard, bool onlyAfterThisX)
    {
        DemoScene.MainCamera();
        InfiniteWaveGridController grid = DemoScene.WaveGrid();
        grid.useCheckerboard = checkerboard;
        grid.onlySpawnAfterThisX = onlyAfterThisX;
        EngineHost.Play();
        EngineHost.RunFrame(Dt);

        Transform[] tiles = grid.transform.Cast<Transform>().ToArray();
        Assert.NotEmpty(tiles);
        // With the checkerboard option, only tiles whose x + z is even are kept.
        if (checkerboard) Assert.All(tiles, t => Assert.Equal(0, (Index(t).x + Index(t).z) & 1));
        // With the x option, only tiles at world x above 0 are spawned.
        if (onlyAfterThisX) Assert.All(tiles, t => Assert.True(t.position.x > 0f));
    }

    [Fact]
    public void LoaderHoldsTheScenesAndEnablesTheTimelineWhenAllReachNinetyPercent()
    {
        // An empty name is skipped and not waited for.
        var (loader, timeline) = DemoScene.SceneLoader("Forest", "", "Caves");
        EngineHost.Play();
        Run(3 * Dt);
        Assert.False(timeline.activeSelf);
        // After three frames, both named scenes have an operation at 0.6 and the timeline is still
        // off; the empty name has none.
        Assert.Equal(new[] { 0.6f, 0.6f }, LoadSceneOnActivation.sceneLoadOperations.Values.Select(o => o.progress));

        EngineHost.RunFrame(Dt);
        // On the next frame every operation reaches the 0.9 hold, the timeline turns on, and
        // activation stays disallowed.
        Assert.True(timeline.activeSelf);
        Assert.All(LoadSceneOnActivation.sceneLoadOperations.Values, o => Assert.False(o.allowSceneActivation));
        Assert.True(SceneManager.GetSceneByName("Caves").IsValid());
        // The held scene exists but is not loaded.
        Assert.False(SceneManager.GetSceneByName("Caves").isLoaded);

        // Deactivating the loader turns the timeline off, drops the scenes and empties the static
        // table of operations.
        loader.gameObject.SetActive(false);
        Assert.False(timeline.activeSelf);
        Assert.False(SceneManager.GetSceneByName("Forest").IsValid());
        Assert.Empty(LoadSceneOnActivation.sceneLoadOperations);
    }

    [Fact]
    public void LoaderWithoutNamesWarns()
    {
        var (loader, timeline) = DemoScene.SceneLoader();
        EngineHost.Play();
        Run(0.25f);
        // The warning names the loader's object, and with nothing to wait for, the timeline is
        // already on.
        Assert.Contains("Warning: LoadSceneOnActivation on 'Scene Loader' has no Scene Names set.", Debug.messages);
        Assert.True(timeline.activeSelf);
    }

    [Theory]
    [InlineData(false, 90f, 1f, 0f, 0f)]
    [InlineData(true, 180f, 0f, 0f, -1f)]
    public void RotatorTurnsTowardTheTargetAtItsSpeed(bool local, float startAngle, float x, float y, float z)
    {
        LookAtTargetRotator rotator = DemoScene.Rotator(new Vector3(10f, 0f, 0f));
        var parent = new GameObject("Parent");
        parent.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        rotator.transform.SetParent(parent.transform);
        // The parent's 90-degree yaw and the child's -90-degree yaw cancel, so the world forward
        // is +Z while the local forward is -X.
        rotator.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
        rotator.useLocalRotation = local;
        EngineHost.Play();

        Run(0.5f);
        Quaternion start = local ? rotator.transform.localRotation : rotator.transform.rotation;
        Near(startAngle - 22.5f, Quaternion.Angle(start, Quaternion.LookRotation(Vector3.right)), 0.01f);
        Run(4f);
        // After 4.5 s, 202.5 degrees of turning covers either start. In local mode the local
        // rotation faces +X, and the parent's yaw then turns the world forward to (0, 0, -1).
        Near(new Vector3(x, y, z), rotator.transform.forward);
    }

    [Fact]
    public void MoverRunsTheStepsInOrderLoopsAndStops()
    {
        ObjectMover mover = DemoScene.Mover();
        EngineHost.Play();

        // 2 m at 4 m/s, facing along the travel as it goes.
        Run(0.5f);
        // The first step is 2 m at 4 m/s, which takes 0.5 s.
        Near(new Vector3(2f, 0f, 0f), mover.transform.position);
        Assert.True(mover.transform.forward.x > 0.9f);
        // It waits 0.25 s, then heads up toward (2, 2, 0).
        Run(0.25f + Dt);
        Near(new Vector3(2f, 0f, 0f), mover.transform.position);
        Run(0.25f);
        // Step two is 2 m in 0.5 s, so a quarter second brings it to about y 1 while x stays at 2.
        Assert.True(mover.transform.position.y > 0.9f);
        Near(2f, mover.transform.position.x);

        // The step under way stops with the sequence.
        mover.StopSequence();
        Vector3 stopped = mover.transform.position;
        // After StopSequence, the position does not change over a further second.
        Run(1f);
        Assert.Equal(stopped, mover.transform.position);

        mover.StartSequence();
        Run(0.5f);
        // StartSequence moves the object again from where it stopped.
        Assert.NotEqual(stopped, mover.transform.position);
    }

    [Fact]
    public void MoverBlendsIntoTheNextStepAlongABezier()
    {
        ObjectMover mover = DemoScene.Mover();
        EngineHost.Play();
        // This is the first step plus the wait, which puts the mover at the start of step two.
        Run(0.75f + Dt);

        // Step two runs 0.5 s; from 80 % of it, at (2, 1.6, 0), the path bends toward (0, 0, 0).
        Run(0.45f);
        Assert.True(mover.transform.position.x < 1.9f, $"at {mover.transform.position}");
        Assert.True(mover.transform.position.y > 1.5f);
    }

    [Fact]
    public void MoverLoopingOneStepWithNoWaitLetsTheFramesRun()
    {
        var mover = new GameObject("Mover").AddComponent<ObjectMover>();
        mover.loop = true;
        mover.movementSteps.Add(new MovementStep { targetPosition = Vector3.right, moveSpeed = 4f });
        EngineHost.Play();
        // A single looping step with no wait restarts as soon as it arrives. The frames run on a
        // task with a 5 s limit, so a loop that never yields fails the test instead of hanging it.
        Assert.True(System.Threading.Tasks.Task.Run(() => Run(0.5f)).Wait(5000), "the frames hang");
        Near(Vector3.right, mover.transform.position);
    }

    [Fact]
    public void RandomMoverJittersAroundTheStartPoseOnTheChosenAxes()
    {
        ObjectRandomMover mover = DemoScene.RandomMover();
        mover.affectPositionY = false;
        EngineHost.Play();

        var seen = new System.Collections.Generic.HashSet<Vector3>();
        for (int i = 0; i < 32; i++)
        {
            EngineHost.RunFrame(Dt);
            // The pose starts at (5, 5, 5); with Y switched off, the y offset stays exactly 0
            // while x and z stay within 0.1.
            Vector3 offset = mover.transform.position - new Vector3(5f, 5f, 5f);
            Assert.True(Mathf.Abs(offset.x) <= 0.1f && Mathf.Abs(offset.z) <= 0.1f);
            Assert.Equal(0f, offset.y);
            Assert.True(Quaternion.Angle(Quaternion.identity, mover.transform.rotation) <= 5f);
            // The forward keeps no vertical part to four places, along with the rotation staying
            // within 5 degrees.
            Assert.Equal(0f, mover.transform.forward.y, 4);
            seen.Add(offset);
        }
        // More than 16 distinct offsets over 32 frames shows the jitter changes from frame to
        // frame.
        Assert.True(seen.Count > 16);
    }

    [Fact]
    public void PulsePushesOnARisingTriggerAndEveryInterval()
    {
        RandomForcePulse pulse = DemoScene.ForcePulse();
        Rigidbody rb = pulse.GetComponent<Rigidbody>();
        pulse.UseIntervalPulse = false;
        EngineHost.Play();

        pulse.PulseTrigger = 0.5f;
        // The rising trigger pushes once, with |v.x| between 1.5 and 4.5 and no vertical part.
        EngineHost.RunFrame(Dt);
        Vector3 v = rb.linearVelocity;
        Assert.InRange(Mathf.Abs(v.x), 1.5f, 4.5f);
        Assert.Equal(0f, v.y);
        Run(0.5f);
        // Holding the trigger at 0.5 for another half second gives no second push.
        Assert.Equal(v, rb.linearVelocity);

        pulse.UseIntervalPulse = true;
        pulse.IntervalSeconds = 0.25f;
        Run(0.25f - Dt);
        // With a 0.25 s interval, nothing happens until the frame that reaches 0.25 s.
        Assert.Equal(v, rb.linearVelocity);
        EngineHost.RunFrame(Dt);
        Assert.NotEqual(v, rb.linearVelocity);
    }

    [Fact]
    public void PulseWithNoWeightedAxisDoesNotPush()
    {
        RandomForcePulse pulse = DemoScene.ForcePulse();
        pulse.XAxisWeight = 0f;
        EngineHost.Play();
        // With the X weight at zero, no push happens over a whole second and the body stays at
        // rest.
        Run(1f);
        Assert.Equal(Vector3.zero, pulse.GetComponent<Rigidbody>().linearVelocity);
    }
}
