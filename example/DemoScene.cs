/*
 * Creates each GameObject, mesh, material and component of the demo, wires the component's fields,
 * and returns the component Program drives so it can inspect the results later. Several factories
 * take an earlier result, so call order matters. Figure must come before ShapeKeys and Voxelizer,
 * which add components to the figure's own GameObject. Letters hands one PrefabPool object to both
 * the scroller and the beat timer. Public fields are assigned directly. Private ones go through
 * Set, and Program reads private state back with Get.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Builds the scene as the editor loads it: the objects, the assets they use, and each component
/// wired to them. Private [SerializeField] fields are filled in as the scene file fills them.
/// </summary>
public static class DemoScene
{
    /// <summary>
    /// Looks up an instance field of any visibility on the runtime type of target and assigns it.
    /// This is how private serialized fields such as targetObject or sceneNames get their values.
    /// GetField returns null for a misspelt name, so SetValue then throws a NullReferenceException
    /// rather than skipping the field.
    /// </summary>
    public static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

    /// <summary>
    /// Reads a field the same way and casts it. A T that does not match the stored value throws
    /// InvalidCastException.
    /// </summary>
    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);

    public static Camera MainCamera()
    {
        // The MainCamera tag is what Camera.main looks for. At z = -10 with the default forward of
        // +z, the origin lies 10 units ahead, and Program places the near fog volume at exactly
        // this position.
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        go.transform.position = new Vector3(0f, 0f, -10f);
        return go.AddComponent<Camera>();
    }

    public static GameObject Prefab(string name)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        // The named cube is handed to EngineHost.MakePrefab and its result is returned, so each
        // variant is a cube that differs only by name.
        return EngineHost.MakePrefab(go);
    }

    public static PrefabPool Pool(string name, params string[] variants)
    {
        var pool = new GameObject(name).AddComponent<PrefabPool>();
        // Each variant name becomes its own cube prefab, in argument order, so prefabVariants[0]
        // is the first name given.
        pool.prefabVariants = variants.Select(Prefab).ToList();
        return pool;
    }

    /// <summary>A square column, 1 wide and 2 tall in rings 0.25 apart, with a "Squash" shape that halves its height.</summary>
    public static SkinnedMeshRenderer Figure()
    {
        // The vertex list and the squash-delta list grow in step, one entry each per vertex,
        // because a blend shape needs exactly one delta per mesh vertex.
        var verts = new List<Vector3>();
        var squash = new List<Vector3>();
        var tris = new List<int>();
        // The corners run around the square in order, so each corner and the next form one side
        // face, and (side + 1) % 4 joins the last corner back to the first.
        var corners = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(-0.5f, 0f, 0.5f) };
        // Nine rings at heights 0 to 2 in steps of 0.25 give 36 vertices. Corner c of ring r has
        // index r * 4 + c.
        for (int ring = 0; ring <= 8; ring++)
        {
            foreach (Vector3 c in corners)
            {
                verts.Add(c + Vector3.up * (ring * 0.25f));
                // Each delta is half the vertex height, pointing down. At full weight every ring
                // drops to half its height with the base fixed, so the top ring at y = 2 moves to
                // 1.
                squash.Add(Vector3.down * (ring * 0.125f));
            }
            // Ring 0 has no ring below it, so faces start at ring 1, and the column gets only its
            // four sides with no caps.
            if (ring == 0) continue;
            for (int side = 0; side < 4; side++)
            {
                // a and b are neighbouring corners on the lower ring, and adding 4 gives the same
                // corner one ring up. For ring 1, side 3 gives a = 3 and b = 0, since (3 + 1) % 4
                // wraps to 0.
                int a = (ring - 1) * 4 + side, b = (ring - 1) * 4 + (side + 1) % 4;
                // Each quad takes two triangles, (a, a+4, b) and (b, a+4, b+4). 8 rings by 4 sides
                // by 2 gives 64 triangles, and ring 1, side 3 yields (3, 7, 0) and (0, 7, 4).
                tris.AddRange(new[] { a, a + 4, b, b, a + 4, b + 4 });
            }
        }
        var mesh = new Mesh { name = "Column" };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        // One frame at weight 100 carrying position deltas only. A weight of 50 applies half the
        // deltas, which puts the top at 1.5.
        mesh.AddBlendShapeFrame("Squash", 100f, squash.ToArray(), null, null);

        var smr = new GameObject("Figure").AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        // Program reads this material's name back through sharedMaterials[0], once in play mode
        // and again after the voxelizer is destroyed.
        smr.sharedMaterial = new Material("Skin");
        return smr;
    }

    public static BlendShapeCycleController ShapeKeys(SkinnedMeshRenderer figure)
    {
        // The updater lives on the figure's own GameObject and points at the same renderer the
        // cycle controller animates.
        var updater = figure.gameObject.AddComponent<ShapeKeyColliderUpdater>();
        updater.visualRenderer = figure;
        // The collider starts with the renderer's shared mesh, so its top is at y = 2 before any
        // weight applies. Program samples this collider's bounds top alongside the weight.
        updater.GetComponent<MeshCollider>().sharedMesh = figure.sharedMesh;
        var cycle = figure.gameObject.AddComponent<BlendShapeCycleController>();
        // Index 0 is the only shape, "Squash". By the deltas above, values 0, 50 and 100 put the
        // column top at 2, 1.5 and 1.
        cycle.targets = new List<BlendShapeTarget>
        {
            new BlendShapeTarget { targetUpdater = updater, shapeKeyIndex = 0, blendShapeValues = new[] { 0f, 50f, 100f }, intervalSeconds = 1f, transitionTime = 0.5f }
        };
        return cycle;
    }

    public static SkinnedMeshVoxelizer Voxelizer(SkinnedMeshRenderer figure, PrefabPool pool)
    {
        // Shares the figure's GameObject. At 0.25, equal to the ring spacing, the 1 x 2 x 1 column
        // spans 4 x 8 x 4 cells.
        var voxelizer = figure.gameObject.AddComponent<SkinnedMeshVoxelizer>();
        voxelizer.skinnedMeshRenderer = figure;
        voxelizer.prefabPool = pool;
        voxelizer.transparentMaterial = new Material("Transparent");
        voxelizer.voxelSize = 0.25f;
        return voxelizer;
    }

    public static CameraTessellatedPlane TessellatedPlane(Camera viewer)
    {
        var go = new GameObject("Tessellated Plane");
        // Two units below the origin, so the scene-view camera at y = 3 sits five units above the
        // plane.
        go.transform.position = new Vector3(0f, -2f, 0f);
        var plane = go.AddComponent<CameraTessellatedPlane>();
        // Program passes the disabled scene-view camera here, not the main one, and moves it to
        // change what the plane builds.
        plane.targetCamera = viewer;
        return plane;
    }

    /// <summary>A second camera, standing in for the Scene view's, that the plane follows.</summary>
    public static Camera SceneViewCamera()
    {
        var cam = new GameObject("Scene View Camera").AddComponent<Camera>();
        cam.transform.position = new Vector3(0f, 3f, 0f);
        // Disabled, so it renders nothing; Program only moves its transform.
        cam.enabled = false;
        return cam;
    }

    public static ColliderFromMesh ColliderFromMesh()
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = "Collider From Mesh";
        go.transform.position = new Vector3(0f, 40f, 0f);
        // The primitive's collider mesh is cleared and convex is set. Any mesh the collider holds
        // after Program's Validate call was therefore assigned after this point.
        go.GetComponent<MeshCollider>().sharedMesh = null;
        go.GetComponent<MeshCollider>().convex = true;
        return go.AddComponent<ColliderFromMesh>();
    }

    public static DepthOfFieldController DepthOfField(GameObject target)
    {
        var volume = new GameObject("Global Volume").AddComponent<Volume>();
        var dof = new GameObject("Depth Of Field").AddComponent<DepthOfFieldController>();
        // targetObject is private, so it goes through Set. Program passes the fern's target cube
        // and compares the focus distance with the camera-to-target distance.
        Set(dof, "targetObject", target);
        return dof;
    }

    public static VolumetricFogVolumeController Fog(Vector3 first, Vector3 second)
    {
        // The two volumes differ in start height (0 and 6) and bottom colour (pure red and pure
        // blue), so any blend of them shows in the numbers Program reads from the shared material.
        var near = new GameObject("Fog Near").AddComponent<FogVolume>();
        near.transform.position = first;
        near.fogStartHeight = 0f;
        near.bottomColor = new Color(1f, 0f, 0f);
        var far = new GameObject("Fog Far").AddComponent<FogVolume>();
        far.transform.position = second;
        far.fogStartHeight = 6f;
        far.bottomColor = new Color(0f, 0f, 1f);
        var controller = new GameObject("Fog Controller").AddComponent<VolumetricFogVolumeController>();
        // Program reads _FogHeight and _BottomColor back from this material after Validate.
        controller.fogMaterial = new Material("VolumetricFog");
        return controller;
    }

    public static GPUInstancer Instancer()
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = "Instanced Cube";
        go.transform.position = new Vector3(0f, 50f, 0f);
        return go.AddComponent<GPUInstancer>();
    }

    public static GoldenFractalFern Fern()
    {
        // The target is a separate 4 x 4 x 1 cube, 1 up and 3 ahead of the fern. Program moves it
        // in edit mode and passes it to depth of field as the focus object.
        GameObject target = GameObject.CreatePrimitive(PrimitiveType.Cube);
        target.name = "Fern Target";
        target.transform.position = new Vector3(30f, 1f, 3f);
        target.transform.localScale = new Vector3(4f, 4f, 1f);
        var fern = new GameObject("Fern").AddComponent<GoldenFractalFern>();
        fern.transform.position = new Vector3(30f, 0f, 0f);
        // The fern draws instances of the target's own cube mesh.
        fern.mesh = target.GetComponent<MeshFilter>().sharedMesh;
        fern.material = new Material("Leaf");
        // Program drops iterations to 20 in edit mode and restores 40 before play, so these are
        // the values play mode runs with.
        fern.iterations = 40;
        fern.maxBranchDepth = 1;
        fern.conformTarget = target.transform;
        fern.blendToTarget = 0.5f;
        fern.renderProgress = 0.5f;
        fern.autoGrow = true;
        return fern;
    }

    /// <summary>Ground is a 10 x 10 floor on layer 8 at y = -20.</summary>
    public static GrassWindController Grass()
    {
        GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Quad);
        ground.name = "Ground";
        // Layer 8 and the mask 1 << 8 = 256 select the same single layer, so spawnLayerMask
        // matches the ground and nothing on other layers.
        ground.layer = 8;
        ground.transform.position = new Vector3(0f, -20f, 0f);
        // Rotated 90 degrees about x, the unit quad lies flat in the xz-plane. Scaled 10 x 10, it
        // covers x and z from -5 to 5 at y = -20.
        ground.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        ground.transform.localScale = new Vector3(10f, 10f, 1f);
        var grass = new GameObject("Grass").AddComponent<GrassWindController>();
        // 64 threads per group along x. At one thread per blade, 1000 blades need ceil(1000 / 64)
        // = 16 groups.
        grass.windCompute = new ComputeShader("GrassWind", ("CSMain", 64u, 1u, 1u));
        // A second quad primitive supplies the blade mesh, and its GameObject stays in the scene.
        grass.grassBladeMesh = GameObject.CreatePrimitive(PrimitiveType.Quad).GetComponent<MeshFilter>().sharedMesh;
        grass.grassMaterial = new Material("Grass");
        grass.bladeCount = 1000;
        grass.spawnCollider = ground.GetComponent<MeshCollider>();
        grass.spawnLayerMask = 1 << 8;
        return grass;
    }

    public static InfiniteWaveGridController WaveGrid()
    {
        var grid = new GameObject("Wave Grid").AddComponent<InfiniteWaveGridController>();
        // At y = -10. Program later shifts the grid 30 to the left and counts the tiles before and
        // after.
        grid.transform.position = new Vector3(0f, -10f, 0f);
        grid.prefab = Prefab("Tile");
        grid.countZ = 4;
        grid.spawnMargin = 0.5f;
        grid.enableRotation = true;
        return grid;
    }

    /// <summary>The scroller, its beat timer and explosion manager, with a three-variant block pool.</summary>
    public static (TextScroller scroller, LetterBeatTimer beat, VoxelExplosionManager explosion) Letters(Vector3 start)
    {
        // One pool serves both the scroller and the beat timer, so both read the current variant
        // from the same object.
        PrefabPool pool = Pool("Block Pool", "BlockA", "BlockB", "BlockC");
        var scroller = new GameObject("Text Scroller").AddComponent<TextScroller>();
        scroller.transform.position = start;
        scroller.prefabPool = pool;
        scroller.scrollSpeed = 8f;
        scroller.waveAmplitude = 0.5f;

        var beatObject = new GameObject("Beat");
        // Manager and timer share the "Beat" GameObject, and both reference the scroller's
        // transform. The manager also gets the scroller itself, whose isScrolling Program reads
        // after the explosion.
        var explosion = beatObject.AddComponent<VoxelExplosionManager>();
        explosion.scrollerRoot = scroller.transform;
        explosion.textScroller = scroller;
        var beat = beatObject.AddComponent<LetterBeatTimer>();
        beat.scrollerRoot = scroller.transform;
        beat.prefabPool = pool;
        return (scroller, beat, explosion);
    }

    public static (LoadSceneOnActivation loader, GameObject timeline) SceneLoader(params string[] scenes)
    {
        var timeline = new GameObject("Timeline");
        var loader = new GameObject("Scene Loader").AddComponent<LoadSceneOnActivation>();
        // Both fields are private and set through Set. Program checks the timeline's activeSelf
        // before and after disabling the loader.
        Set(loader, "sceneNames", scenes);
        Set(loader, "timelineGameObject", timeline);
        return (loader, timeline);
    }

    public static LookAtTargetRotator Rotator(Vector3 targetPosition)
    {
        var target = new GameObject("Look Target");
        // With the rotator at the origin facing +z, a target at (10, 0, 0) is 90 degrees to the
        // right, and at 45 degrees a second the full turn takes 2 s.
        target.transform.position = targetPosition;
        var rotator = new GameObject("Rotator").AddComponent<LookAtTargetRotator>();
        rotator.target = target.transform;
        rotator.rotationSpeed = 45f;
        return rotator;
    }

    public static MeshDrawModeRenderer DrawModes()
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = "Draw Modes";
        // At y = 60. Program lists the draws of these three materials by topology.
        go.transform.position = new Vector3(0f, 60f, 0f);
        var modes = go.AddComponent<MeshDrawModeRenderer>();
        modes.pointMaterial = new Material("Points");
        modes.edgeMaterial = new Material("Edges");
        modes.polyMaterial = new Material("Polygons");
        return modes;
    }

    /// <summary>A unit box whose first three faces use one material and the other three another.</summary>
    public static GameObject TwoMaterialBox()
    {
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = "Box";
        Mesh mesh = box.GetComponent<MeshFilter>().sharedMesh;
        // Read before the submesh count changes, so the full index list is captured. A cube's 12
        // triangles give 36 indices, two triangles per face.
        int[] tris = mesh.triangles;
        mesh.subMeshCount = 2;
        // The first 18 indices are 6 triangles, the first three faces, and go to submesh 0; the
        // other 18 go to submesh 1.
        mesh.SetTriangles(tris.Take(18).ToArray(), 0);
        mesh.SetTriangles(tris.Skip(18).ToArray(), 1);
        // Material i renders submesh i, so Red takes the first three faces and Blue the rest.
        box.GetComponent<MeshRenderer>().sharedMaterials = new[] { new Material("Red"), new Material("Blue") };
        return box;
    }

    public static ObjectMover Mover()
    {
        var mover = new GameObject("Mover").AddComponent<ObjectMover>();
        mover.loop = true;
        // All steps run at 4 units a second. The 2 units to (2, 0, 0) take 0.5 s, followed by a
        // 0.25 s wait. The 2 units up take another 0.5 s, and the 2.83 units back to the origin
        // take about 0.71 s.
        mover.movementSteps = new List<MovementStep>
        {
            new MovementStep { targetPosition = new Vector3(2f, 0f, 0f), moveSpeed = 4f, waitAfter = 0.25f, lookAtDirection = true },
            new MovementStep { targetPosition = new Vector3(2f, 2f, 0f), moveSpeed = 4f, enableBlending = true },
            new MovementStep { targetPosition = Vector3.zero, moveSpeed = 4f },
        };
        return mover;
    }

    public static ObjectRandomMover RandomMover()
    {
        var mover = new GameObject("Random Mover").AddComponent<ObjectRandomMover>();
        // Program measures this mover's offset from (5, 5, 5), so the start pose must match that
        // point.
        mover.transform.position = new Vector3(5f, 5f, 5f);
        mover.affectRotationY = true;
        return mover;
    }

    public static RandomForcePulse ForcePulse()
    {
        var go = new GameObject("Pulse");
        // With gravity off, the body's velocity changes only through forces applied to it.
        go.AddComponent<Rigidbody>().useGravity = false;
        var pulse = go.AddComponent<RandomForcePulse>();
        pulse.UseIntervalPulse = true;
        pulse.IntervalSeconds = 0.5f;
        return pulse;
    }

    /// <summary>The water renders through the main camera; the host places the fluid particles.</summary>
    public static WaterComputeController Water(Camera cam, int particles)
    {
        var fluid = new GameObject("Fluid").AddComponent<ParticleSystem>();
        var placed = new ParticleSystem.Particle[particles];
        // Particles are placed 0.1 apart along x at z = 5, so for 300 particles x runs from 0 to
        // 29.9. SetParticles takes that many from the start of the array.
        for (int i = 0; i < particles; i++) placed[i].position = new Vector3(i * 0.1f, 0f, 5f);
        fluid.SetParticles(placed, particles);
        // Added to the camera's own GameObject, so the controller works with that camera.
        var water = cam.gameObject.AddComponent<WaterComputeController>();
        water.fluidParticles = fluid;
        // 8 x 8 threads per group. A w x h screen needs ceil(w / 8) x ceil(h / 8) groups to cover
        // every pixel.
        water.waterCompute = new ComputeShader("Water", ("CSMain", 8u, 8u, 1u));
        water.displayMaterial = new Material("WaterDisplay");
        water.noiseTexture = new Texture2D(64, 64);
        return water;
    }
}
