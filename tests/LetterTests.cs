/*
 * Drives the scrolling voxel-letter demo through the engine host: each test builds a scene, plays
 * it, runs frames or presses keys, and then checks the spawned letters, their block children and
 * their animators. Block counts are compared against the glyph patterns through Filled, so a
 * letter's block count must match the number of filled cells in its pattern. The tests cover three
 * things over simulated time: culling at the view margins, prefab cycling on the beat, and the
 * explode/implode cycle started by X and cut short by C.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class LetterTests : SceneTest
{
    (TextScroller scroller, LetterBeatTimer beat, VoxelExplosionManager explosion) PlayLetters(float startX = 12f)
    {
        DemoScene.MainCamera();
        var letters = DemoScene.Letters(new Vector3(startX, 0f, 0f));
        EngineHost.Play();
        return letters;
    }

    /// <summary>
    /// Counts the '1' cells over all rows of the character's pattern; a character with no pattern
    /// counts 0, which matches a letter that builds no blocks.
    /// </summary>
    static int Filled(char c) =>
        VoxelPatterns.Letters.TryGetValue(c, out string[] rows) ? rows.Sum(row => row.Count(ch => ch == '1')) : 0;

    [Fact]
    public void ScrollerSpawnsLettersInViewAsVoxelBlocksThatWave()
    {
        var (scroller, _, _) = PlayLetters();
        Run(2 * Dt);

        // At x 11.75 only H, E and the first L stand within the view plus margin (x <= 14.37).
        LetterBuilder[] letters = scroller.GetComponentsInChildren<LetterBuilder>();
        Assert.Equal("HEL", new string(letters.Select(l => l.letter).ToArray()));
        // Two frames at 8 units per second to the left; with the 11.75 in the comment above, 2 *
        // Dt * 8 = 0.25, so a frame here is 1/64 s.
        Near(12f - 2 * Dt * 8f, scroller.transform.position.x);
        foreach (LetterBuilder l in letters)
            Assert.Equal(Filled(l.letter), l.GetComponentsInChildren<VoxelExplosionBlock>().Length);

        var wave = letters[1].GetComponent<WaveLetterAnimator>();
        // Recomputes the wave height from the animator's own frequency, phase offset and amplitude
        // at the current Time.time, so the check holds for any of those settings.
        float expected = Mathf.Sin(2f * Mathf.PI * wave.frequency * Time.time + wave.phaseOffset) * wave.amplitude;
        // The second letter sits one spacing to the right of the scroller origin.
        Near(1f * scroller.spacing, wave.transform.localPosition.x);
        Near(expected, wave.transform.localPosition.y);
        Near(0.5f, wave.phaseOffset);
    }

    [Fact]
    public void LettersPastTheLeftMarginAreDestroyedAndSpawnAgainWhenTheyComeBack()
    {
        var (scroller, _, _) = PlayLetters();
        Run(0.5f);
        // At x -30 every letter is past the left margin, so a single frame must remove them all.
        scroller.transform.position = new Vector3(-30f, 0f, 0f);
        EngineHost.RunFrame(Dt);
        Assert.Empty(scroller.GetComponentsInChildren<LetterBuilder>());

        scroller.transform.position = new Vector3(0f, 0f, 0f);
        Run(2 * Dt);
        // Back at 0, all eleven characters are present, including the space, which has a builder
        // but no blocks.
        Assert.Equal("HELLO WORLD", new string(scroller.GetComponentsInChildren<LetterBuilder>().Select(l => l.letter).ToArray()));
        // Index 6 of "HELLO WORLD" is the W (H0 E1 L2 L3 O4 space5 W6), so a respawned letter is
        // rebuilt with its full block set.
        Assert.Equal(Filled('W'), scroller.GetComponentsInChildren<LetterBuilder>()[6].GetComponentsInChildren<VoxelExplosionBlock>().Length);
    }

    [Fact]
    public void GlyphBlocksStandUprightWithinTheLetterSpacing()
    {
        var scroller = new GameObject("Scroller").AddComponent<TextScroller>();
        // A spacing of 2 makes each cell 0.5, so the local positions divided by 0.5 give whole
        // grid coordinates.
        scroller.spacing = 2f;
        var letter = new GameObject("T");
        letter.transform.SetParent(scroller.transform);
        var builder = letter.AddComponent<LetterBuilder>();
        builder.prefabPool = DemoScene.Pool("Pool", "Block");
        EngineHost.Play();

        builder.BuildLetter('T');

        // A block of 2 / 4 = 0.5 per cell; the top row "111", then the stem in the middle column.
        var cells = letter.transform.Cast<Transform>().Select(b => (b.localPosition.x / 0.5f, b.localPosition.y / 0.5f)).OrderBy(c => c).ToArray();
        Assert.Equal(new[] { (0f, 4f), (1f, 0f), (1f, 1f), (1f, 2f), (1f, 3f), (1f, 4f), (2f, 4f) }, cells);
        Assert.All(letter.transform.Cast<Transform>(), b => Near(0.5f, b.localScale.x));
        Assert.All(letter.transform.Cast<Transform>(), b => Assert.NotNull(b.GetComponent<VoxelExplosionBlock>()));

        builder.ClearLetter();
        // A frame is run before the count so that destruction deferred to the end of the frame has
        // taken effect.
        EngineHost.RunFrame(Dt);
        Assert.Equal(0, letter.transform.childCount);
    }

    [Theory]
    [InlineData(' ')]
    [InlineData('a')]
    public void CharacterWithoutGlyphBuildsNothing(char c)
    {
        var builder = new GameObject("Letter").AddComponent<LetterBuilder>();
        builder.prefabPool = DemoScene.Pool("Pool", "Block");
        builder.BuildLetter(c);
        Assert.Equal(0, builder.transform.childCount);
    }

    [Fact]
    public void BeatCyclesThePoolRebuildsEveryLetterAndPulsesTheAnimators()
    {
        // From x 12.2 the W comes into view in the frame of the first beat.
        var (scroller, beat, _) = PlayLetters(12.2f);
        // Stops one frame short of 0.5 s, so the first beat has not fired yet and every block is
        // still a BlockA clone.
        Run(0.5f - Dt);
        Assert.All(scroller.GetComponentsInChildren<VoxelExplosionBlock>(), b => Assert.Equal("BlockA(Clone)", b.name));

        // The frame that reaches 0.5 s fires the beat: the pool moves to BlockB, and every letter
        // is rebuilt from it with its full block count.
        EngineHost.RunFrame(Dt);
        Assert.Equal("BlockB", beat.prefabPool.GetCurrentPrefab().name);
        VoxelExplosionBlock[] blocks = scroller.GetComponentsInChildren<VoxelExplosionBlock>();
        Assert.Equal(scroller.GetComponentsInChildren<LetterBuilder>().Sum(l => Filled(l.letter)), blocks.Length);
        Assert.All(blocks, b => Assert.Equal("BlockB(Clone)", b.name));
        EngineHost.RunFrame(Dt);
        // One frame after the beat, every animator's x scale is above 1.1, which is the pulse.
        Assert.All(scroller.GetComponentsInChildren<WaveLetterAnimator>(), a => Assert.True(a.transform.localScale.x > 1.1f));
        // Starting at 12.2, the letters H, E, L, L, O, the space and W are in view by now, which
        // makes seven builders.
        Assert.Equal(7, scroller.GetComponentsInChildren<LetterBuilder>().Length);
        Assert.All(scroller.GetComponentsInChildren<LetterBuilder>(), l => Assert.Equal(Filled(l.letter), l.transform.childCount));

        // The pulse eases back before the next beat.
        Run(1f - 2 * Dt);
        Assert.All(scroller.GetComponentsInChildren<WaveLetterAnimator>(), a => Assert.True(a.transform.localScale.x < 1.1f));
    }

    [Fact]
    public void PrefabPoolGivesTheCurrentVariantAndCyclesAround()
    {
        PrefabPool pool = DemoScene.Pool("Pool", "A", "B");
        Assert.Equal("A", pool.GetCurrentPrefab().name);
        // Cycling past the last variant wraps back to the first.
        pool.CyclePrefab();
        Assert.Equal("B", pool.GetCurrentPrefab().name);
        pool.CyclePrefab();
        Assert.Equal("A", pool.GetCurrentPrefab().name);

        PrefabPool empty = DemoScene.Pool("Empty");
        // Cycling an empty pool does not throw, and the current prefab is then null.
        empty.CyclePrefab();
        Assert.Null(empty.GetCurrentPrefab());
    }

    [Fact]
    public void XExplodesTheBlocksThenTheyImplodeAndScrollingResumes()
    {
        var (scroller, beat, explosion) = PlayLetters();
        Run(2 * Dt);
        VoxelExplosionBlock[] blocks = scroller.GetComponentsInChildren<VoxelExplosionBlock>();
        // The local poses before the explosion are kept so the implosion can be checked against
        // them.
        var poses = blocks.ToDictionary(b => b, b => b.transform.localPosition);

        EngineHost.PressKey(KeyCode.X);
        // The key press takes effect in the next frame: scrolling stops and the blocks become
        // non-kinematic, so the physics step starts moving them.
        EngineHost.RunFrame(Dt);
        Assert.False(scroller.isScrolling);
        Assert.True(explosion.IsExplodingOrImploding);
        Assert.All(blocks, b => Assert.False(b.GetComponent<Rigidbody>().isKinematic));
        Vector3 stoppedAt = scroller.transform.position;

        Run(0.25f);
        // A quarter second after X, every block has moved more than 0.5 from its pose.
        Assert.All(blocks, b => Assert.True(Vector3.Distance(poses[b], b.transform.localPosition) > 0.5f));

        // The beat at 0.5 s is skipped: same pool variant, same blocks.
        Run(0.75f);
        Assert.Equal("BlockA", beat.prefabPool.GetCurrentPrefab().name);
        // Unity objects convert to false once destroyed, so this shows that the same blocks still
        // exist and that no rebuild happened.
        Assert.All(blocks, b => Assert.True(b));

        // Implode 1.5 s after X, 0.4 s of snapping back, unlock 0.6 s after the implode.
        Run(0.5f + 0.4f);
        Assert.All(blocks, b => Near(poses[b], b.transform.localPosition));
        Assert.All(blocks, b => Assert.True(b.GetComponent<Rigidbody>().isKinematic));
        Assert.False(scroller.isScrolling);
        Assert.Equal(stoppedAt, scroller.transform.position);
        // About 2.15 s after X, which is past the unlock at 1.5 + 0.6 = 2.1 s, so scrolling has
        // resumed and the scroller moves left again.
        Run(0.25f);
        Assert.True(scroller.isScrolling);
        Assert.False(explosion.IsExplodingOrImploding);
        Assert.True(scroller.transform.position.x < stoppedAt.x);
    }

    [Fact]
    public void CImplodesBeforeTheTimer()
    {
        var (scroller, _, _) = PlayLetters();
        Run(2 * Dt);
        VoxelExplosionBlock[] blocks = scroller.GetComponentsInChildren<VoxelExplosionBlock>();
        var poses = blocks.ToDictionary(b => b, b => b.transform.localPosition);
        EngineHost.PressKey(KeyCode.X);
        Run(0.25f);

        // C comes about 0.25 s after X, well before the 1.5 s timer; half a second later the
        // blocks are back on their poses.
        EngineHost.PressKey(KeyCode.C);
        Run(0.5f);
        Assert.All(blocks, b => Near(poses[b], b.transform.localPosition));
    }
}
