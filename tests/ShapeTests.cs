/*
 * Tests the shape-key cycling, voxelizing and mesh-collider components on a demo figure with one
 * blend shape. Each test runs fixed frames, then reads back shape weights, collider bounds, pooled
 * voxel children and materials. The figure's top sits at y = 2 when the squash weight is 0, and
 * drops to 1 at full weight.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class ShapeTests : SceneTest
{
    [Fact]
    public void CycleLerpsTheShapeKeyToEachValueAndTheColliderFollows()
    {
        SkinnedMeshRenderer figure = DemoScene.Figure();
        DemoScene.ShapeKeys(figure);
        MeshCollider collider = figure.GetComponent<MeshCollider>();
        EngineHost.Play();

        Run(1f);
        Assert.Equal(0f, figure.GetBlendShapeWeight(0));
        // Halfway through the 0.5 s transition to 50; the squash halves the height at 100.
        Run(0.25f);
        // Halfway through the 0.5 s transition from 0 to 50, the weight is 25. The collider top
        // follows it at 2 - 25/100 = 1.75.
        Near(25f, figure.GetBlendShapeWeight(0));
        Near(1.75f, collider.bounds.max.y);
        Run(0.25f);
        Assert.Equal(50f, figure.GetBlendShapeWeight(0));
        Near(1.5f, collider.bounds.max.y);
        // The collider gets its own baked mesh rather than sharing the renderer's mesh.
        Assert.NotSame(figure.sharedMesh, collider.sharedMesh);
        Run(1f);
        Assert.Equal(100f, figure.GetBlendShapeWeight(0));
        Near(1f, collider.bounds.max.y);
        Run(1f);
        // After 100, the cycle wraps back to the first value, 0.
        Assert.Equal(0f, figure.GetBlendShapeWeight(0));
    }

    [Fact]
    public void ResetGivesOneDefaultTarget()
    {
        var cycle = new GameObject("Cycle").AddComponent<BlendShapeCycleController>();
        EngineHost.ResetComponent(cycle);
        BlendShapeTarget target = Assert.Single(cycle.targets);
        Assert.Equal(new[] { 0f, 50f, 100f }, target.blendShapeValues);
    }

    [Fact]
    public void WithoutUpdaterTheControllersOwnRendererIsDriven()
    {
        SkinnedMeshRenderer figure = DemoScene.Figure();
        var cycle = figure.gameObject.AddComponent<BlendShapeCycleController>();
        cycle.targets = new List<BlendShapeTarget> { new BlendShapeTarget { intervalSeconds = 0.5f, transitionTime = 0f } };
        EngineHost.Play();

        // With no transition time, the weight jumps to 50 once the 0.5 s interval has passed.
        Run(0.5f + Dt);
        Assert.Equal(50f, figure.GetBlendShapeWeight(0));
    }

    [Fact]
    public void ShapeIndexOutOfRangeSkipsTheWriteWhileTheTransitionRuns()
    {
        SkinnedMeshRenderer figure = DemoScene.Figure();
        BlendShapeCycleController cycle = DemoScene.ShapeKeys(figure);
        BlendShapeTarget target = cycle.targets[0];
        target.shapeKeyIndex = 3;
        EngineHost.Play();

        Run(1.25f);
        Assert.True(target.isLerping);
        Assert.Equal(1, target.currentIndex);
        // Index 3 is beyond the figure's shapes, so shape 0 keeps its weight, while the timer
        // still advances to index 1 and logs no error.
        Assert.Equal(0f, figure.GetBlendShapeWeight(0));
        Assert.DoesNotContain(Debug.messages, m => m.StartsWith("Error"));
        // The updater still baked the (unchanged) pose into the collider.
        Assert.NotSame(figure.sharedMesh, figure.GetComponent<MeshCollider>().sharedMesh);
        Run(0.5f);
        Assert.False(target.isLerping);
    }

    static int Shown(SkinnedMeshVoxelizer v) => v.transform.Cast<Transform>().Count(t => t.gameObject.activeSelf);

    [Fact]
    public void VoxelizerShowsTheCubesWhoseCellsHoldAVertexEveryNFrames()
    {
        SkinnedMeshRenderer figure = DemoScene.Figure();
        SkinnedMeshVoxelizer voxelizer = DemoScene.Voxelizer(figure, DemoScene.Pool("Voxels", "VoxelA", "VoxelB"));
        EngineHost.Play();
        EngineHost.RunFrame(Dt);

        // Bounds 1 x 2 x 1 in cells of 0.25, both ends inclusive: 5 x 9 x 5 cubes, pooled in turn.
        Assert.Equal(225, voxelizer.transform.childCount);
        // Children alternate between the pool entries, so the second cube comes from VoxelB.
        Assert.Equal("VoxelB(Clone)", voxelizer.transform.GetChild(1).name);
        // While the voxelizer is active, the figure is shown with a transparent material.
        Assert.Equal("Transparent", figure.sharedMaterials[0].name);
        // Four corners on each of the 9 rings.
        Assert.Equal(36, Shown(voxelizer));
        Transform corner = voxelizer.transform.Cast<Transform>().First(t => t.gameObject.activeSelf);
        Near(0.25f, corner.localScale.x);

        figure.SetBlendShapeWeight(0, 100f);
        EngineHost.RunFrame(Dt);
        Assert.Equal(36, Shown(voxelizer));
        EngineHost.RunFrame(Dt);
        // The first frame after the change still shows 36, so the voxels refresh every other
        // frame. At height 1 there are 5 rings of 4 corners: 20.
        Assert.Equal(20, Shown(voxelizer));

        Object.Destroy(voxelizer);
        EngineHost.RunFrame(Dt);
        // Destroying the voxelizer restores the figure's own material.
        Assert.Equal("Skin (Instance)", figure.sharedMaterials[0].name);
    }

    [Fact]
    public void VoxelizerWithoutPoolLogsAnErrorAndDisablesItself()
    {
        SkinnedMeshVoxelizer voxelizer = DemoScene.Voxelizer(DemoScene.Figure(), null);
        EngineHost.Play();
        EngineHost.RunFrame(Dt);

        Assert.False(voxelizer.enabled);
        Assert.Contains(Debug.messages, m => m.StartsWith("Error: Assign SkinnedMeshRenderer"));
        // Without a pool, no cubes are created.
        Assert.Equal(0, voxelizer.transform.childCount);
    }

    [Fact]
    public void ColliderFromMeshGivesTheColliderTheFiltersMeshOnValidate()
    {
        ColliderFromMesh c = DemoScene.ColliderFromMesh();
        EngineHost.Validate(c);
        MeshCollider collider = c.GetComponent<MeshCollider>();
        Assert.Same(c.GetComponent<MeshFilter>().sharedMesh, collider.sharedMesh);
        Assert.False(collider.convex);
        // Only the top of the collider bounds is compared, at y = 40.5.
        Near(new Vector3(0f, 40.5f, 0f), new Vector3(0f, collider.bounds.max.y, 0f));
    }
}
