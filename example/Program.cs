/*
 * Runs the demo end to end on the engine host. It clears the host, seeds UnityEngine.Random,
 * builds each object through DemoScene and calls the editor hooks, then enters play mode and steps
 * frames at the fixed Dt. Each check is a Report call tagged with a job number, and a
 * SortedDictionary groups the printout by job however the calls interleave. The steps depend on
 * order: later reports read Time.time, pool state and positions left by earlier frames, and some
 * edit-mode changes are undone before play.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

/// <summary>
/// The start: builds the scene in the editor, runs the editor's part (Reset, OnValidate, a gizmo
/// pass), enters play mode, runs the frames at a fixed deltaTime, presses X once, and prints one
/// line per job with what each component computed.
/// </summary>
public static class Program
{
    /// <summary>
    /// 1/32 is a power of two, so 16 frames make exactly 0.5 s, and every multiple of Dt used here
    /// is exact in float.
    /// </summary>
    const float Dt = 1f / 32f;
    /// <summary>
    /// Keyed by job number, so job 1 prints before job 2 even when job 2 is reported first; each
    /// list keeps its lines in call order.
    /// </summary>
    static readonly SortedDictionary<int, List<string>> lines = new SortedDictionary<int, List<string>>();

    static void Report(int job, string name, string text)
    {
        // The first line of a job creates its list and prints as "J2 CameraTessellatedPlane: ...".
        // Each later line for that job is indented four spaces and its name argument is ignored,
        // which is why follow-up calls pass "".
        if (!lines.ContainsKey(job)) lines[job] = new List<string>();
        lines[job].Add(lines[job].Count == 0 ? $"J{job} {name}: {text}" : $"    {text}");
    }

    /// <summary>
    /// Holds "weight/top" pairs collected by RunFor. figure is static so RunFor can reach it
    /// without a parameter.
    /// </summary>
    static readonly List<string> shapeSamples = new List<string>();
    static SkinnedMeshRenderer figure;

    static void RunFor(float seconds)
    {
        // The frame count is seconds / Dt, rounded: 0.5 s gives 16 frames, 1.25 s gives 40, and 2
        // * Dt gives 2.
        for (int i = 0; i < Mathf.RoundToInt(seconds / Dt); i++)
        {
            EngineHost.RunFrame(Dt);
            // At Dt = 1/32, every 8th frame is a quarter second, so samples are taken four times a
            // second and stop once Time.time passes 4 s.
            if (Time.frameCount % 8 == 0 && Time.time <= 4f)
                shapeSamples.Add($"{figure.GetBlendShapeWeight(0):F0}/{figure.GetComponent<MeshCollider>().bounds.max.y:F2}");
        }
    }

    public static void Main()
    {
        // The host is cleared before anything is built, and the seed fixes the UnityEngine.Random
        // sequence for any component that draws from it.
        EngineHost.Clear();
        UnityEngine.Random.InitState(7);

        // ---- The scene, as the editor loads it ----
        Camera cam = DemoScene.MainCamera();
        // The scene-view camera is made before the tessellated plane that is given it.
        Camera sceneView = DemoScene.SceneViewCamera();
        // The figure comes before the shape keys and voxelizer that attach to it, and it is kept
        // in the static field RunFor samples.
        figure = DemoScene.Figure();
        BlendShapeCycleController cycle = DemoScene.ShapeKeys(figure);
        SkinnedMeshVoxelizer voxelizer = DemoScene.Voxelizer(figure, DemoScene.Pool("Voxel Pool", "VoxelA", "VoxelB"));
        CameraTessellatedPlane plane = DemoScene.TessellatedPlane(sceneView);
        ColliderFromMesh colliderFromMesh = DemoScene.ColliderFromMesh();
        GoldenFractalFern fern = DemoScene.Fern();
        // Depth of field focuses on the fern's target cube, so the fern must exist first.
        DepthOfFieldController dof = DemoScene.DepthOfField(fern.conformTarget.gameObject);
        // The near volume sits at the main camera's position and the far one 5 units along x.
        VolumetricFogVolumeController fog = DemoScene.Fog(new Vector3(0f, 0f, -10f), new Vector3(5f, 0f, -10f));
        GPUInstancer instancer = DemoScene.Instancer();
        GrassWindController grass = DemoScene.Grass();
        InfiniteWaveGridController grid = DemoScene.WaveGrid();
        var (scroller, beat, explosion) = DemoScene.Letters(new Vector3(12f, 0f, 0f));
        var (loader, timeline) = DemoScene.SceneLoader("Forest", "Caves");
        LookAtTargetRotator rotator = DemoScene.Rotator(new Vector3(10f, 0f, 0f));
        MeshDrawModeRenderer drawModes = DemoScene.DrawModes();
        ObjectMover mover = DemoScene.Mover();
        ObjectRandomMover randomMover = DemoScene.RandomMover();
        RandomForcePulse pulse = DemoScene.ForcePulse();
        WaterComputeController water = DemoScene.Water(cam, 300);
        new GameObject("Empty Script").AddComponent<NewMonoBehaviourScript>();

        // ---- The editor's part ----
        var fresh = new GameObject("Fresh Cycle").AddComponent<BlendShapeCycleController>();
        // A controller with nothing assigned goes through the editor's Reset. If Reset leaves
        // targets empty, indexing targets[0] throws ArgumentOutOfRangeException.
        EngineHost.ResetComponent(fresh);
        BlendShapeTarget t0 = fresh.targets[0];
        Report(1, "BlendShapeCycleController", $"Reset in the editor: {fresh.targets.Count} default target (values {string.Join("/", t0.blendShapeValues)}, every {t0.intervalSeconds} s over {t0.transitionTime} s)");

        // Validate runs on the collider whose mesh DemoScene cleared. If sharedMesh is still null
        // afterwards, reading its name throws.
        EngineHost.Validate(colliderFromMesh);
        MeshCollider validated = colliderFromMesh.GetComponent<MeshCollider>();
        Report(3, "ColliderFromMesh", $"OnValidate gave the MeshCollider the '{validated.sharedMesh.name}' mesh, convex {validated.convex}, bounds {validated.sharedMesh.bounds}");

        // Each camera move below is followed by a RunFrame before the mesh is read, so the plane
        // gets a frame to respond.
        EngineHost.RunFrame(Dt);
        Report(2, "CameraTessellatedPlane", $"edit mode, viewer over the centre: {MeshOf(plane).vertexCount} vertices ({Resolution(plane)})");
        sceneView.transform.position = new Vector3(5f, 3f, 0f);
        EngineHost.RunFrame(Dt);
        Report(2, "", $"viewer moved to x = 5 (highResRadius): {MeshOf(plane).vertexCount} vertices ({Resolution(plane)})");
        sceneView.transform.position = new Vector3(2.5f, 3f, 0f);
        EngineHost.RunFrame(Dt);
        // Kept for the == below. UnityEngine.Object equality is identity, so true means the filter
        // still holds this same Mesh object.
        Mesh halfway = MeshOf(plane);
        sceneView.transform.position += Vector3.forward * 0.05f;
        EngineHost.RunFrame(Dt);
        Report(2, "", $"viewer at x = 2.5: {Resolution(plane)}; after a move of 0.05 the same mesh: {MeshOf(plane) == halfway}");

        // The fern's instance count is read after each single edit and its frame, so the effect of
        // changing iterations and of moving the target shows separately.
        int fernEdit = FernInstances(fern);
        fern.iterations = 20;
        EngineHost.RunFrame(Dt);
        int afterEdit = FernInstances(fern);
        fern.conformTarget.position += Vector3.up * 0.5f;
        EngineHost.RunFrame(Dt);
        Report(7, "GoldenFractalFern", $"edit mode: {fernEdit} instances generated; iterations 40 -> 20 alone keeps {afterEdit}; after the target moves, the rebuild has {FernInstances(fern)}");
        // Both edits are undone before play with no frame in between, so play mode starts from
        // DemoScene's values.
        fern.iterations = 40;
        fern.conformTarget.position -= Vector3.up * 0.5f;

        // Under the label's weights of 2/3 and 1/3, the start heights 0 and 6 would give 0 * 2/3 +
        // 6 * 1/3 = 2.00.
        EngineHost.Validate(fog);
        Material fogMat = fog.fogMaterial;
        Report(5, "VolumetricFogVolumeController + FogVolume", $"OnValidate: _FogHeight {fogMat.GetFloat("_FogHeight"):F2}, _BottomColor {fogMat.GetColor("_BottomColor")} (weights 1 and 0.5 normalised to 2/3 and 1/3)");

        // One gizmo pass records into Gizmos.drawn. The line filter keeps pure green lines (green
        // 1, red 0), which should come to three per triangle.
        EngineHost.DrawGizmos();
        Report(2, "", $"gizmos: {Gizmos.drawn.Count(g => g.shape == "line" && g.color.g == 1f && g.color.r == 0f)} wireframe lines (3 per triangle)");
        Report(5, "", $"gizmos: {Gizmos.drawn.Count(g => g.shape == "sphere")} wire spheres, radii {string.Join(", ", Gizmos.drawn.Where(g => g.shape == "sphere").Select(g => g.radius))}");
        // Takes the first cube gizmo recorded in the pass.
        var box = Gizmos.drawn.FirstOrDefault(g => g.shape == "cube");
        Report(21, "SkinnedMeshVoxelizer", $"gizmo: bounds box at {box.a} size {box.b}");

        // ---- Play mode ----
        EngineHost.Play();
        // The first play-mode frame. The reports after it read what that one frame set up,
        // including the draw calls recorded in Graphics.drawn.
        EngineHost.RunFrame(Dt);
        Report(6, "GPUInstancer", $"shared material '{instancer.GetComponent<Renderer>().sharedMaterial.name}' instancing {instancer.GetComponent<Renderer>().sharedMaterial.enableInstancing}");
        Report(21, "", $"play: model hidden with '{figure.sharedMaterials[0].name}', {voxelizer.transform.childCount} cubes in the grid, {ActiveCubes(voxelizer)} shown for the rest pose");
        Report(22, "WaterComputeController", $"render texture {water.displayMaterial.GetTexture("_MainTex").width} x {water.displayMaterial.GetTexture("_MainTex").height} bound to _MainTex and Result");
        Report(15, "MeshDrawModeRenderer", $"draws per render: {string.Join(", ", Graphics.drawn.Where(d => d.method == "DrawProceduralNow").Select(d => $"{d.topology} {d.count} with {d.material.name}"))}");
        ReportGrass(grass);
        ReportFern(fern);

        // 16 frames, the first 0.5 s of play.
        RunFor(0.5f);
        ReportScroller(scroller, "t = 0.5 s");
        // Reads the loader's static sceneLoadOperations map. Activation counts as held when no
        // operation has allowSceneActivation set.
        Report(13, "LoadSceneOnActivation", $"after 0.5 s: progress {string.Join(", ", LoadSceneOnActivation.sceneLoadOperations.Select(p => $"{p.Key} {p.Value.progress:F1}"))}, activation held {!LoadSceneOnActivation.sceneLoadOperations.Values.Any(o => o.allowSceneActivation)}, timeline active {timeline.activeSelf}");
        Report(17, "ObjectMover", $"t = 0.5 s: at {mover.transform.position}, facing {mover.transform.forward}");
        Report(14, "LookAtTargetRotator", $"target 90 degrees to the right, 45 degrees a second: after {Time.time:F2} s {Quaternion.Angle(rotator.transform.rotation, Quaternion.identity):F1} degrees turned");
        Report(18, "ObjectRandomMover", $"t = 0.5 s: offset {randomMover.transform.position - new Vector3(5f, 5f, 5f)} from the start pose, yaw {Quaternion.Angle(randomMover.transform.rotation, Quaternion.identity):F2} degrees");
        // InverseTransformPoint gives the WaterFullscreenQuad's position in camera space, where
        // positive z is in front. First throws if no renderer has that name.
        Report(22, "", $"dispatch groups {water.waterCompute.dispatches.Last().x} x {water.waterCompute.dispatches.Last().y} for {cam.pixelWidth} x {cam.pixelHeight}, _ParticleCount {water.waterCompute.values["_ParticleCount"]}, quad at {cam.transform.InverseTransformPoint(GameObject.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).First(r => r.name == "WaterFullscreenQuad").transform.position)} in front of the camera");

        // The beat timer and scroller share this pool, and LetterBuilder builds blocks from its
        // GetCurrentPrefab.
        PrefabPool pool = beat.prefabPool;
        Report(19, "PrefabPool", $"variant after the first beat: {pool.GetCurrentPrefab().name} (of {string.Join(", ", pool.prefabVariants.Select(p => p.name))})");
        // Distinct block names collapse to a single entry when every block came from the same
        // variant.
        Report(11, "LetterBeatTimer", $"beat at 0.5 s: every block is now {string.Join(", ", scroller.GetComponentsInChildren<VoxelExplosionBlock>().Select(b => b.name).Distinct())}; letter scale pulsed to {scroller.GetComponentsInChildren<WaveLetterAnimator>().First().transform.localScale.x:F2}");

        RunFor(0.5f);
        Report(4, "DepthOfFieldController", $"focus distance {dof.GetFocusDistance():F2} = camera-target distance {Vector3.Distance(cam.transform.position, fern.conformTarget.position):F2}");
        // depthOfField is private, so Get reads it to check the override's active flag after this
        // call.
        dof.SetDepthOfFieldEnabled(false);
        Report(4, "", $"SetDepthOfFieldEnabled(false): override active {DemoScene.Get<DepthOfField>(dof, "depthOfField").active}");
        Report(20, "RandomForcePulse", $"interval pulses at 0.5 s and 1 s: velocity {pulse.GetComponent<Rigidbody>().linearVelocity} (x-weighted)");
        // Interval pulses are switched off first, and before is captured after that, so the next
        // frame's velocity change comes from the trigger alone.
        pulse.UseIntervalPulse = false;
        pulse.PulseTrigger = 0.5f;
        Vector3 before = pulse.GetComponent<Rigidbody>().linearVelocity;
        EngineHost.RunFrame(Dt);
        Report(20, "", $"trigger rose to 0.5: impulse {pulse.GetComponent<Rigidbody>().linearVelocity - before}");
        ReportScroller(scroller, "t = 1.0 s");
        // Finds Tile_0_0 among the grid's direct children. First throws if that tile has been
        // destroyed.
        Report(9, "InfiniteWaveGridController", $"{grid.transform.childCount} tiles in {grid.countZ} rows; tile 0_0 at y {grid.transform.Cast<Transform>().First(t => t.name == "Tile_0_0").localPosition.y:F3} = sin({Time.time:F3})");

        // ---- X: explode ----
        var blocks = scroller.GetComponentsInChildren<VoxelExplosionBlock>();
        // The blocks were collected before X is pressed, so later checks measure these same
        // objects.
        EngineHost.PressKey(KeyCode.X);
        EngineHost.RunFrame(Dt);
        // The scroller position and the block local poses taken after the press frame form the
        // baseline for the next second.
        Vector3 scrollerAt = scroller.transform.position;
        var poses = blocks.ToDictionary(b => b, b => b.transform.localPosition);
        RunFor(1f);
        // Subtracting the 1 s run and the one Dt frame from Time.time gives the time at which X
        // was pressed.
        Report(12, "VoxelExplosionManager + VoxelExplosionBlock", $"X pressed at {Time.time - 1f - Dt:F2} s: {blocks.Length} blocks handed to physics; 1 s later scrolling {scroller.isScrolling}, scroller moved {Vector3.Distance(scrollerAt, scroller.transform.position):F2}, blocks {blocks.Average(b => Vector3.Distance(b.transform.localPosition, poses[b])):F2} from their poses on average");
        // A destroyed UnityEngine.Object converts to false, so this counts the blocks that still
        // exist.
        int beatsSkipped = blocks.Count(b => b);
        // 40 frames for the implode and unlock. Max against the same poses shows how far from its
        // pose any block ended.
        RunFor(1.25f);
        Report(12, "", $"after the implode and unlock: scrolling {scroller.isScrolling}, largest distance of a block from its pose {blocks.Max(b => Vector3.Distance(b.transform.localPosition, poses[b])):F4}, kinematic again {blocks.All(b => b.GetComponent<Rigidbody>().isKinematic)}");
        Report(11, "", $"beats skipped while the explosion ran: {beatsSkipped} of {blocks.Length} blocks still the ones exploded");

        RunFor(2.5f);
        ReportScroller(scroller, $"t = {Time.time:F1} s");
        // The host moves the scroller back to its start, and two frames run before the report.
        scroller.transform.position = new Vector3(12f, 0f, 0f);
        RunFor(2 * Dt);
        ReportScroller(scroller, "after the host moves the scroller back");

        // Lists every quarter-second pair up to 4 s, gathered across all RunFor calls.
        Report(1, "", $"shape key weight / collider top every 0.25 s up to 4 s: {string.Join(", ", shapeSamples)}");
        Report(21, "", $"t = {Time.time:F1} s: {ActiveCubes(voxelizer)} cubes shown for shape key {figure.GetBlendShapeWeight(0):F0}");
        Report(17, "", $"t = {Time.time:F1} s: at {mover.transform.position} (looping)");
        // The position after the first second is the baseline, and the distance in the second
        // second shows whether the mover still moves.
        mover.StopSequence();
        RunFor(1f);
        Vector3 stopped = mover.transform.position;
        RunFor(1f);
        Report(17, "", $"StopSequence: the step under way ends at {stopped}, then it stays (moved {Vector3.Distance(stopped, mover.transform.position):F2} in the next second)");
        Report(18, "", $"t = {Time.time:F1} s: offset {randomMover.transform.position - new Vector3(5f, 5f, 5f)}");
        Report(14, "", $"t = {Time.time:F1} s: facing {rotator.transform.forward}");

        int tilesBefore = grid.transform.childCount;
        // The grid jumps 30 to the left in one step, and one frame runs before the tile count is
        // read.
        grid.transform.position += Vector3.left * 30f;
        EngineHost.RunFrame(Dt);
        Report(9, "", $"grid moved 30 left: {tilesBefore} -> {grid.transform.childCount} tiles (those out of view destroyed, new ones spawned)");

        // ---- Callers and the end of the scene ----
        GameObject boxObject = DemoScene.TwoMaterialBox();
        // Cut by the plane y = 0 through the box centre with normal +y. Halves summarises each
        // piece.
        var (upper, lower) = MeshSlicer.Slice(boxObject, Vector3.zero, Vector3.up);
        Report(16, "MeshSlicer.Slice", $"box with 2 submeshes cut at y = 0: {Halves(upper)}; {Halves(lower)}; original active {boxObject.activeSelf}");
        try
        {
            // Slicing a GameObject without a MeshFilter is expected to throw
            // InvalidOperationException. Only that type is caught, so any other exception ends
            // Main.
            MeshSlicer.Slice(new GameObject("No Mesh"), Vector3.zero, Vector3.up);
        }
        catch (InvalidOperationException e)
        {
            Report(16, "", $"no MeshFilter: {e.Message}");
        }

        // Disables the loader's GameObject. IsValid on the scene looked up by name tells whether
        // Forest is loaded or loading.
        loader.gameObject.SetActive(false);
        Report(13, "", $"disabled: Forest loaded or loading {SceneManager.GetSceneByName("Forest").IsValid()}, timeline active {timeline.activeSelf}");

        // The private buffer is fetched before the destroy, while the component can still be
        // reached.
        ComputeBuffer posBuffer = DemoScene.Get<ComputeBuffer>(drawModes, "posBuffer");
        // Object.Destroy takes effect at the end of the frame, so a RunFrame runs before the
        // buffer and materials are checked.
        UnityEngine.Object.Destroy(drawModes.gameObject);
        UnityEngine.Object.Destroy(voxelizer);
        EngineHost.RunFrame(Dt);
        Report(15, "", $"destroyed: buffers released {!posBuffer.IsValid()}");
        Report(21, "", $"destroyed: materials restored to '{figure.sharedMaterials[0].name}'");

        // Jobs print in ascending order, each with its lines in call order.
        foreach (var job in lines.Values)
            foreach (string line in job) Console.WriteLine(line);
        Console.WriteLine("NewMonoBehaviourScript: compiled and added; its Start and Update are empty");
    }

    /// <summary>
    /// The length of the fern's private matrices list.
    /// </summary>
    static int FernInstances(GoldenFractalFern fern) => DemoScene.Get<List<Matrix4x4>>(fern, "matrices").Count;

    static Mesh MeshOf(Component c) => c.GetComponent<MeshFilter>().sharedMesh;

    /// <summary>
    /// Six indices make one quad, so triangles.Length / 6 is the quad count. Dividing by the quads
    /// along z gives those along x: 600 indices and 11 distinct z values give 100 quads, 10 along
    /// z, so "10 x 10 quads".
    /// </summary>
    static string Resolution(CameraTessellatedPlane plane) => $"{MeshOf(plane).triangles.Length / 6 / Side(plane)} x {Side(plane)} quads";

    /// <summary>
    /// Distinct vertex z values minus one is the number of quads along z on a regular grid.
    /// </summary>
    static int Side(CameraTessellatedPlane plane) =>
        MeshOf(plane).vertices.Select(v => v.z).Distinct().Count() - 1;

    /// <summary>
    /// Counts only direct children whose own active flag is set.
    /// </summary>
    static int ActiveCubes(SkinnedMeshVoxelizer v) => v.transform.Cast<Transform>().Count(t => t.gameObject.activeSelf);

    static void ReportGrass(GrassWindController grass)
    {
        // The blade buffer is read back as 10 floats per blade.
        ComputeBuffer buffer = grass.grassMaterial.GetBuffer("_BladeBuffer");
        var raw = new float[buffer.count * 10];
        buffer.GetData(raw);
        // Float 1 of each blade is compared with the ground's centre height to within 1e-4.
        int onGround = Enumerable.Range(0, buffer.count).Count(i => Mathf.Abs(raw[i * 10 + 1] - grass.spawnCollider.bounds.center.y) < 1e-4f);
        var dispatch = grass.windCompute.dispatches.Last();
        // The first draw that used the grass material. First throws if no such draw was recorded.
        var draw = Graphics.drawn.First(d => d.material == grass.grassMaterial);
        Report(8, "GrassWindController", $"{buffer.count} blades, {onGround} on the ground at y {grass.spawnCollider.bounds.center.y}; dispatched {dispatch.x} groups of 64; drew {draw.count} blades procedurally, _WindStrength {grass.windCompute.values["_WindStrength"]}");
    }

    static void ReportFern(GoldenFractalFern fern)
    {
        var draws = Graphics.drawn.Where(d => d.material == fern.material).ToList();
        // Counts, across all draw batches, the instances with a positive _BlendFactorArray entry.
        int conformed = draws.Sum(d => ((float[])d.properties["_BlendFactorArray"]).Count(b => b > 0f));
        Report(7, "", $"play: renderProgress {fern.renderProgress:F3}: {draws.Sum(d => d.count)} instances in batches of {string.Join(", ", draws.Select(d => d.count))} (offsets {string.Join(", ", draws.Select(d => d.properties["_BlendArrayOffset"]))}), {conformed} pulled toward the target");
    }

    static void ReportScroller(TextScroller scroller, string when)
    {
        var letters = scroller.GetComponentsInChildren<LetterBuilder>();
        // A space shows as '_' so blank letters stay visible. Each letter shows its block count
        // and local y.
        Report(10, "TextScroller", $"{when}: scroller at x {scroller.transform.position.x:F2}, {letters.Length} letters alive: {string.Join(" ", letters.Select(l => $"{(l.letter == ' ' ? '_' : l.letter)}({l.GetComponentsInChildren<VoxelExplosionBlock>().Length}, y {l.transform.localPosition.y:F2})"))}");
    }

    static string Halves(GameObject half)
    {
        Mesh mesh = half.GetComponent<MeshFilter>().sharedMesh;
        Vector3[] v = mesh.vertices;
        // One index array per submesh, and t.Length / 3 turns each into a triangle count.
        var subs = Enumerable.Range(0, mesh.subMeshCount).Select(s => mesh.GetTriangles(s));
        // v.Min and v.Max throw on an empty vertex array.
        return $"{half.name} {string.Join(" + ", subs.Select(t => t.Length / 3))} triangles, y {v.Min(p => p.y):F2}..{v.Max(p => p.y):F2}, materials {string.Join("/", half.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name))}, convex collider {half.GetComponent<MeshCollider>().convex}, Rigidbody {half.GetComponent<Rigidbody>() != null}";
    }
}
