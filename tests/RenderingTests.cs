/*
 * Tests the fern, grass, fog, instancer, depth-of-field and water components through the engine
 * host. Each test builds a demo scene, then either enters play mode or stays in edit mode, and
 * runs fixed 1/32 s frames. It then checks what the components left behind: recorded draw calls,
 * compute shader values and dispatches, material properties, gizmos and log messages. Draw calls
 * are filtered by material, so other renderers in the scene do not change the counts. Several
 * cases check that a missing reference logs an error and disables the component.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

public class RenderingTests : SceneTest
{
    [Fact]
    public void FernDrawsTheSpiralInBatchesConformedTowardTheTarget()
    {
        GoldenFractalFern fern = DemoScene.Fern();
        // Full progress with auto-grow off keeps the drawn share fixed at every instance, so the
        // batch sizes below are exact.
        fern.renderProgress = 1f;
        fern.autoGrow = false;
        EngineHost.Play();
        EngineHost.RunFrame(Dt);

        // 40 trunk steps; each of the 30 from iteration 10 on has two 40-step branches: 2440.
        var draws = Graphics.drawn.Where(d => d.material == fern.material).ToList();
        // Instances are drawn in batches of at most 1023: 2440 splits into 1023 + 1023 + 394.
        Assert.Equal(new[] { 1023, 1023, 394 }, draws.Select(d => d.count));
        // Each batch carries its starting offset into the instance list, so the shader can index
        // the right slice of blend factors.
        Assert.Equal(new object[] { 0, 1023, 2046 }, draws.Select(d => d.properties["_BlendArrayOffset"]));
        // The per-batch blend array holds one factor for each instance in that batch, not for the
        // whole fern.
        Assert.All(draws, d => Assert.Equal(d.count, ((float[])d.properties["_BlendFactorArray"]).Length));

        // The root's ray to the target hits its front face (z 2.5) 2.635 away: blend (5 - 2.635) / 5 * 0.5.
        float blend = ((float[])draws[0].properties["_BlendFactorArray"])[0];
        Near(0.2365f, blend);
        Vector3 hit = new Vector3(30f, 2.5f / 3f, 2.5f);
        // The root instance starts at (30, 0, 0) and is moved toward the hit point by the blend
        // fraction, here about 23.65% of the way.
        Near(Vector3.Lerp(new Vector3(30f, 0f, 0f), hit, blend), draws[0].matrices[0].MultiplyPoint(Vector3.zero));

        // With the target cleared after Awake the fern is drawn unconformed.
        fern.conformTarget = null;
        EngineHost.RunFrame(Dt);
        Assert.DoesNotContain(Debug.messages, m => m.StartsWith("Error"));
        // Clearing the target does not log an error, and every blend factor in every batch drops
        // to zero.
        Assert.All(Graphics.drawn.Where(d => d.material == fern.material), d => Assert.All((float[])d.properties["_BlendFactorArray"], b => Assert.Equal(0f, b)));
    }

    [Fact]
    public void FernAutoGrowsTheDrawnShare()
    {
        GoldenFractalFern fern = DemoScene.Fern();
        EngineHost.Play();
        Run(1f);
        // After 32 frames (one second at Dt), auto-grow has raised the progress to about 0.7.
        Near(0.7f, fern.renderProgress);
        // The drawn instance count tracks progress as floor(2440 * progress) across all batches.
        Assert.Equal(Mathf.FloorToInt(2440 * fern.renderProgress), Graphics.drawn.Where(d => d.material == fern.material).Sum(d => d.count));
    }

    [Fact]
    public void FernInEditModeRebuildsOnlyWhenTheTargetChanges()
    {
        GoldenFractalFern fern = DemoScene.Fern();
        fern.autoGrow = false;
        fern.renderProgress = 1f;
        // No Play call here, so this frame runs in edit mode.
        EngineHost.RunFrame(Dt);
        int Drawn() => Graphics.drawn.Where(d => d.material == fern.material).Sum(d => d.count);
        Assert.Equal(2440, Drawn());

        fern.iterations = 20;
        EngineHost.RunFrame(Dt);
        // Changing only the iteration count does not rebuild, so the old 2440 instances are still
        // drawn.
        Assert.Equal(2440, Drawn());
        fern.blendToTarget = 0.4f;
        EngineHost.RunFrame(Dt);
        // Changing blendToTarget triggers a rebuild that also picks up the new iterations. That
        // gives 20 trunk steps plus the 10 iterations from 10 to 19, each with two 20-step
        // branches: 420.
        Assert.Equal(20 + 10 * 2 * 20, Drawn());
    }

    static ComputeBuffer Blades(GrassWindController grass) => grass.grassMaterial.GetBuffer("_BladeBuffer");

    static Vector3[] Positions(ComputeBuffer buffer)
    {
        // Each blade occupies 10 floats (the 40-byte stride checked below). Its first three floats
        // are the position.
        var raw = new float[buffer.count * 10];
        buffer.GetData(raw);
        return Enumerable.Range(0, buffer.count).Select(i => new Vector3(raw[i * 10], raw[i * 10 + 1], raw[i * 10 + 2])).ToArray();
    }

    [Fact]
    public void GrassPlacesBladesOnTheGroundDispatchesAndDraws()
    {
        DemoScene.MainCamera();
        GrassWindController grass = DemoScene.Grass();
        EngineHost.Play();
        EngineHost.RunFrame(Dt);

        ComputeBuffer buffer = Blades(grass);
        Assert.Equal(1000, buffer.count);
        Assert.Equal(40, buffer.stride);
        // Every blade lies on the ground at y = -20, within 5 units of the origin on x and z.
        Assert.All(Positions(buffer), p => Assert.True(Mathf.Abs(p.y + 20f) < 1e-4f && Mathf.Abs(p.x) <= 5f && Mathf.Abs(p.z) <= 5f));
        Assert.Same(buffer, grass.windCompute.values["_BladeBuffer"]);
        // One dispatch of kernel 0 with 16 thread groups along x covers the 1000 blades.
        Assert.Equal((0, 16, 1, 1), grass.windCompute.dispatches.Single());
        Assert.Equal(Time.time, grass.windCompute.values["_TimeOffset"]);
        DrawCall draw = Graphics.drawn.Single(d => d.material == grass.grassMaterial);
        Assert.Equal(1000, draw.count);
        // The draw bounds are centred on the ground height, where the blades were placed.
        Near(new Vector3(0f, -20f, 0f), draw.bounds.center);

        grass.enabled = false;
        // Disabling the component releases its buffer at once; enabling it allocates a fresh one
        // instead of reusing the old one.
        Assert.False(buffer.IsValid());
        grass.enabled = true;
        Assert.True(Blades(grass).IsValid());
        Assert.NotSame(buffer, Blades(grass));

        // More blades than the buffer holds get a new buffer.
        grass.bladeCount = 2000;
        EngineHost.RunFrame(Dt);
        Assert.Equal(2000, Blades(grass).count);
    }

    [Fact]
    public void GrassFallsBackToTheCentreHeightWhenNoRayHits()
    {
        GrassWindController grass = DemoScene.Grass();
        // Tilting the collider and limiting the mask to layer 3 leaves the placement rays with
        // nothing to hit.
        grass.spawnCollider.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
        grass.spawnLayerMask = 1 << 3;
        EngineHost.Play();

        Bounds bounds = grass.spawnCollider.bounds;
        // Each missed blade takes the height of the bounds centre, while z still stays inside the
        // bounds.
        Assert.All(Positions(Blades(grass)), p => Assert.True(p.y == bounds.center.y && p.z >= bounds.min.z && p.z <= bounds.max.z));
    }

    [Fact]
    public void FogBlendsTheVolumesByCameraDistanceAndDrawsTheirSpheres()
    {
        DemoScene.MainCamera();
        VolumetricFogVolumeController fog = DemoScene.Fog(new Vector3(0f, 0f, -10f), new Vector3(5f, 0f, -10f));
        EngineHost.Play();
        EngineHost.RunFrame(Dt);

        // Weights 1 and 0.5, normalised to 2/3 and 1/3.
        Material m = fog.fogMaterial;
        Near(2f, m.GetFloat("_FogHeight"));
        // The bottom colour is the weighted mix of the two volumes, so its red and blue channels
        // show the 2/3 and 1/3 shares.
        Near(2f / 3f, m.GetColor("_BottomColor").r);
        Near(1f / 3f, m.GetColor("_BottomColor").b);
        Near(10f, m.GetFloat("_FogMaxHeight"));

        EngineHost.DrawGizmos();
        // The gizmos draw one sphere per volume, each with radius 10.
        Assert.Equal(new[] { 10f, 10f }, Gizmos.drawn.Where(g => g.shape == "sphere").Select(g => g.radius));
    }

    [Fact]
    public void FogOutOfRangeLeavesTheMaterialAsItIs()
    {
        Camera cam = DemoScene.MainCamera();
        // At 100 units away the camera is outside every volume's range.
        cam.transform.position = new Vector3(0f, 0f, -100f);
        VolumetricFogVolumeController fog = DemoScene.Fog(new Vector3(0f, 0f, -10f), new Vector3(5f, 0f, -10f));
        fog.fogMaterial.SetFloat("_FogHeight", 42f);
        EngineHost.Play();
        EngineHost.RunFrame(Dt);
        Assert.Equal(42f, fog.fogMaterial.GetFloat("_FogHeight"));
        // Out of range, nothing is written: the preset height stays 42 and _TopColor is never set.
        Assert.False(fog.fogMaterial.HasProperty("_TopColor"));
    }

    [Fact]
    public void InstancerTurnsOnInstancingOnTheSharedMaterial()
    {
        GPUInstancer instancer = DemoScene.Instancer();
        EngineHost.Play();
        EngineHost.RunFrame(Dt);
        // Instancing is switched on for the renderer's shared material, so every renderer using
        // that material is affected.
        Assert.True(instancer.GetComponent<Renderer>().sharedMaterial.enableInstancing);
    }

    [Fact]
    public void DepthOfFieldFocusesOnTheTargetEachPlayFrame()
    {
        Camera cam = DemoScene.MainCamera();
        var target = new GameObject("Target");
        target.transform.position = new Vector3(0f, 0f, 5f);
        DepthOfFieldController dof = DemoScene.DepthOfField(target);
        Volume volume = Object.FindFirstObjectByType<Volume>();
        EngineHost.Play();
        EngineHost.RunFrame(Dt);

        Assert.True(volume.profile.TryGet(out DepthOfField over));
        Assert.True(over.active);
        Assert.True(over.mode.value == DepthOfFieldMode.Bokeh && over.mode.overrideState && over.focusDistance.overrideState);
        // The focus distance is the camera-to-target distance: 15 with the target at z = 5, and 30
        // at z = 20. So the camera sits at z = -10.
        Near(15f, over.focusDistance.value);
        target.transform.position = new Vector3(0f, 0f, 20f);
        EngineHost.RunFrame(Dt);
        // The focus is recomputed each play frame, not only on start.
        Near(30f, dof.GetFocusDistance());

        // Later focus goes to the new volume's own override.
        var other = new GameObject("Other Volume").AddComponent<Volume>();
        dof.SetGlobalVolume(other);
        dof.SetDepthOfFieldEnabled(false);
        target.transform.position = new Vector3(0f, 0f, 0f);
        EngineHost.RunFrame(Dt);
        Assert.True(other.profile.TryGet(out DepthOfField moved));
        Assert.False(moved.active);
        // Only the new volume's override receives the update, 10 for a target at the origin, and
        // it is inactive because depth of field was disabled.
        Near(10f, moved.focusDistance.value);
        // The old volume keeps its last value of 30.
        Near(30f, over.focusDistance.value);
    }

    [Theory]
    [InlineData("target", "Target Object is not assigned!")]
    [InlineData("camera", "Target Camera not found!")]
    [InlineData("volume", "Global Volume not found!")]
    public void DepthOfFieldWithAMissingReferenceLogsAnErrorAndDisables(string missing, string error)
    {
        if (missing != "camera") DemoScene.MainCamera();
        DepthOfFieldController dof = DemoScene.DepthOfField(missing == "target" ? null : new GameObject("Target"));
        // Deactivating the scene's only volume leaves nothing for the controller to find.
        if (missing == "volume") Object.FindFirstObjectByType<Volume>().gameObject.SetActive(false);
        EngineHost.Play();
        EngineHost.RunFrame(Dt);

        Assert.Contains("Error: DepthOfFieldController: " + error, Debug.messages);
        // Each missing reference logs its own error and turns the component off, so it does not
        // run again.
        Assert.False(dof.enabled);
    }

    [Fact]
    public void WaterBindsTheTextureUploadsParticlesAndDispatchesOverTheScreen()
    {
        Camera cam = DemoScene.MainCamera();
        WaterComputeController water = DemoScene.Water(cam, 300);
        EngineHost.Play();
        EngineHost.RunFrame(Dt);

        ComputeShader cs = water.waterCompute;
        var target = (RenderTexture)cs.values["Result"];
        Assert.True(target.IsCreated());
        // The render target is created at the screen size of 1920 x 1080.
        Assert.Equal((1920, 1080), (target.width, target.height));
        Assert.Same(target, water.displayMaterial.GetTexture("_MainTex"));
        // 240 x 135 groups of 8 x 8 threads cover 1920 x 1080 pixels exactly.
        Assert.Equal((0, 240, 135, 1), cs.dispatches.Single());
        Assert.Equal(300, cs.values["_ParticleCount"]);
        var uploaded = new Vector4[300];
        ((ComputeBuffer)cs.values["_Particles"]).GetData(uploaded);
        Near(new Vector3(29.9f, 0f, 5f), uploaded[299]);
        // Particle gravity is set to zero.
        Assert.Equal(0f, water.fluidParticles.main.gravityModifier);
        Vector3 p = new Vector3(1f, 2f, 3f);
        // Round-tripping a point through the projection and the uploaded inverse returns the same
        // point.
        Near(p, ((Matrix4x4)cs.values["_CamInvProj"]).MultiplyPoint(cam.projectionMatrix.MultiplyPoint(p)));

        cam.transform.position = new Vector3(3f, 0f, 0f);
        EngineHost.RunFrame(Dt);
        Transform quad = cam.transform.GetChild(0);
        Near(new Vector3(3f, 0f, 0.31f), quad.position);
        // The display quad sits 0.31 in front of the camera and is scaled to 2 * tan(30°) * 0.31
        // high, which fills a 60° vertical field of view at that distance.
        Near(2f * Mathf.Tan(30f * Mathf.Deg2Rad) * 0.31f, quad.localScale.y);
        // The inverse view matrix maps the view-space origin to the camera's new position, so it
        // is refreshed every frame.
        Near(new Vector3(3f, 0f, 0f), ((Matrix4x4)cs.values["_CamInvView"]).MultiplyPoint(Vector3.zero));
    }

    [Theory]
    [InlineData("noise")]
    [InlineData("kernel")]
    public void WaterWithAMissingReferenceLogsAnErrorAndDisables(string missing)
    {
        Camera cam = DemoScene.MainCamera();
        WaterComputeController water = DemoScene.Water(cam, 10);
        if (missing == "noise") water.noiseTexture = null;
        else water.waterCompute = new ComputeShader("Water", ("Other", 8u, 8u, 1u));
        EngineHost.Play();
        EngineHost.RunFrame(Dt);

        Assert.False(water.enabled);
        Assert.Single(Debug.messages, m => m.StartsWith("Error"));
        // After a failed setup, exactly one error is logged and nothing is dispatched.
        Assert.Empty(water.waterCompute.dispatches);
    }
}
