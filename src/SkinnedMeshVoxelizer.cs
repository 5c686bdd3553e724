using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Generates a voxel (low‑poly) representation of a SkinnedMeshRenderer on the CPU.
/// A fixed grid of cubes is created at initialization; each refresh shows only the cubes
/// whose cells contain at least one vertex of the current animated pose.
/// 
/// Workflow:
/// 1. On Start: bake mesh, compute bounds, create voxel grid.
/// 2. Each Update: recompute vertex voxels -> activate/deactivate cubes.
/// 
/// Typical use: stylized low‑poly procedural humanoid, enemy, or isometric object representation.
/// Attach this script to the GameObject that also has a SkinnedMeshRenderer.
/// </summary>
[RequireComponent(typeof(MeshCollider))]
public class SkinnedMeshVoxelizer : MonoBehaviour
{
    [Header("References")]
    public SkinnedMeshRenderer skinnedMeshRenderer;
    public PrefabPool prefabPool;
    public Material transparentMaterial;

    [Header("Voxel Settings")]
    [Tooltip("Size of each voxel cube in world units")] public float voxelSize = 0.1f;
    [Tooltip("Scale multiplier for the prefab before applying voxelSize")] public Vector3 prefabScale = Vector3.one;
    [Tooltip("Update mesh and voxels every N frames (set >1 to lower cost)")] public int framesBetweenUpdates = 2;
    [Tooltip("Use custom bounds instead of mesh bounds")] public bool useCustomBounds = false;

    [Header("Grid Bounds")]
    [Tooltip("Hide original mesh using transparent material during play")] public bool hideOriginalMesh = true;
    [Tooltip("Local-space minimum bound for voxel grid")] public Vector3 customBoundsMin = Vector3.zero;
    [Tooltip("Local-space maximum bound for voxel grid")] public Vector3 customBoundsMax = Vector3.one;

    // Internal structures
    private Mesh bakedMesh;               // CPU baked mesh (animated pose)
    private Transform smrTransform;      // Transform reference of SkinnedMeshRenderer
    private Dictionary<Vector3Int, GameObject> voxelMap = new Dictionary<Vector3Int, GameObject>(); // cell -> cube instance
    private List<Vector3Int> allCells = new List<Vector3Int>();            // all initial grid cells
    private int frameCounter;             // counts frames for update throttle
    private Material[] originalMaterials; // cached original materials to restore on disable

    /// <summary>
    /// Unity lifecycle: Called before first frame. We defer generation until Start so that
    /// inspector values (voxelSize, bounds, etc.) are final. Only runs in play mode.
    /// </summary>
    void Start()
    {
        // Start only runs in play mode for a plain MonoBehaviour, so this guard changes nothing
        // there.
        if (!Application.isPlaying) return; // Skip when not in play mode

        // Store original materials and apply transparent material
        if (hideOriginalMesh && skinnedMeshRenderer != null && transparentMaterial != null)
        {
            // Reading materials returns instance copies, which are kept so OnDestroy can put them
            // back.
            originalMaterials = skinnedMeshRenderer.materials;
            Material[] transparentMats = new Material[originalMaterials.Length];
            for (int i = 0; i < transparentMats.Length; i++)
            {
                transparentMats[i] = transparentMaterial;
            }
            skinnedMeshRenderer.materials = transparentMats;
        }

        // This check runs after the materials may have been swapped, so with a missing pool they
        // are put back before the component disables itself.
        if (skinnedMeshRenderer == null || prefabPool == null || prefabPool.prefabVariants.Count == 0)
        {
            Debug.LogError("Assign SkinnedMeshRenderer, PrefabPool, and Transparent Material (if hiding).");
            if (originalMaterials != null)
                skinnedMeshRenderer.materials = originalMaterials;
            enabled = false;
            return;
        }

        smrTransform = skinnedMeshRenderer.transform;

        // Allocate and prime baked mesh with one initial bake so bounds are known.
        bakedMesh = new Mesh();
        // This first bake sizes the mesh; InitializeGrid bakes again and reads its bounds from
        // that second bake.
        skinnedMeshRenderer.BakeMesh(bakedMesh);
        // Ensure bounds match the initial pose.
        bakedMesh.RecalculateBounds();

        InitializeGrid();

        // Initialize frame counter to trigger immediate update on first Update
        frameCounter = framesBetweenUpdates;

        // Perform first toggle integrity pass for newly created grid (ensures correct initial state)
        RefreshVoxels();
    }

    void OnDestroy()
    {
        // Restore original materials when destroyed
        if (originalMaterials != null && skinnedMeshRenderer != null)
        {
            skinnedMeshRenderer.materials = originalMaterials;
        }
    }

    /// <summary>
    /// Creates the uniform voxel grid covering current mesh bounds (or custom bounds).
    /// Each voxel represents a cube placed at its center. Indices (cells) computed with
    /// floor(positionOnAxis / voxelSize). Cubes are children of this GameObject.
    /// </summary>
    void InitializeGrid()
    {
        // Always destroy grid and recalc from scratch when this method is called
        voxelMap.Clear();
        allCells.Clear();

        // Rebake to determine bounds from the current pose (or custom bounds if enabled)
        skinnedMeshRenderer.BakeMesh(bakedMesh);
        // Custom bounds are used as given; if a min component exceeds its max, that axis loop runs
        // zero times and no cubes are created.
        Vector3 min = useCustomBounds ? customBoundsMin : bakedMesh.bounds.min;
        Vector3 max = useCustomBounds ? customBoundsMax : bakedMesh.bounds.max;

        // Convert bounds into integer cell index ranges. floor ensures we include back/left padding to avoid gaps.
        int minX = Mathf.FloorToInt(min.x / voxelSize);
        int minY = Mathf.FloorToInt(min.y / voxelSize);
        int minZ = Mathf.FloorToInt(min.z / voxelSize);
        int maxX = Mathf.FloorToInt(max.x / voxelSize);
        int maxY = Mathf.FloorToInt(max.y / voxelSize);
        int maxZ = Mathf.FloorToInt(max.z / voxelSize);

        // Both ends are inclusive, so a span from 0 to 0.35 with voxelSize 0.1 gives cells 0
        // through 3, four per axis. The cube count is the product of the three axis counts and
        // grows with the cube of 1/voxelSize.
        for (int x = minX; x <= maxX; x++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    Vector3Int cell = new Vector3Int(x, y, z);
                    // World position is the voxel root center: cell + 0.5 * voxelSize
                    Vector3 voxelCenterLocal = new Vector3(
                        (x + 0.5f) * voxelSize,
                        (y + 0.5f) * voxelSize,
                        (z + 0.5f) * voxelSize);
                    Vector3 worldPos = smrTransform.TransformPoint(voxelCenterLocal); // local -> world

                    // Get prefab from pool
                    GameObject prefab = prefabPool.GetCurrentPrefab();
                    // A null prefab skips the cell without cycling the pool, so the next cell asks
                    // for the same variant again.
                    if (prefab == null) continue;

                    // Cubes are parented to this GameObject but positioned from the renderer's
                    // transform, so they track the pose only while the two transforms move
                    // together.
                    GameObject go = Instantiate(prefab, worldPos, Quaternion.identity, transform);
                    // prefabScale is multiplied per axis by voxelSize, so a unit prefab scaled by
                    // (1,1,1) fills exactly one cell.
                    go.transform.localScale = Vector3.Scale(prefabScale, Vector3.one * voxelSize);
                    // Each cube starts hidden so that cells the pose doesn't touch never flash on
                    // before the first refresh.
                    go.SetActive(false); // Start inactive; RefreshVoxels will activate as needed
                    voxelMap[cell] = go;
                    allCells.Add(cell);

                    // Cycle to next prefab variant
                    prefabPool.CyclePrefab();
                }
            }
        }
    }

    /// <summary>
    /// Unity lifecycle: Called every frame. We first throttle by framesBetweenUpdates,
    /// then rebake and recompute which voxel cells contain mesh vertices.
    /// Voxels that contain at least one vertex are activated; all others deactivated.
    /// This gives a dynamically updating point cloud / sparse voxel skeleton.
    /// </summary>
    void Update()
    {
        if (!Application.isPlaying) return; // Skip when not in play mode

        frameCounter++;
        // With framesBetweenUpdates at 2, a refresh runs on every second frame; a value of 1 or
        // less refreshes every frame.
        if (frameCounter < framesBetweenUpdates) return;
        frameCounter = 0;

        RefreshVoxels();
    }

    /// <summary>
    /// Performs the actual per-frame voxel visibility refresh.
    /// Steps:
    /// 1. Rebake for the current animated pose.
    /// 2. Build occupied cell set from all vertices.
    /// 3. Set each existing grid cube active if its cell is occupied else inactive.
    /// Complexity: O(V + C) where V = vertex count, C = grid cell count.
    /// Dictionary-based O(1) average lookups.
    /// </summary>
    void RefreshVoxels()
    {
        // Rebake for animated pose update
        skinnedMeshRenderer.BakeMesh(bakedMesh);

        Vector3[] vertices = bakedMesh.vertices;

        // Active set computation: build HashSet of integer cell coordinates containing at least one vertex.
        // collisions are skipped because HashSet ignores duplicates.
        HashSet<Vector3Int> occupiedCells = new HashSet<Vector3Int>(vertices.Length);
        // Vertices outside the initial grid, such as a limb swinging past the start-pose bounds,
        // produce cells with no cube and are never shown.
        foreach (Vector3 v in vertices)
        {
            // Mesh is already in local space (vertices are local). Convert directly with voxelSize scale.
            Vector3Int cell = new Vector3Int(
                Mathf.FloorToInt(v.x / voxelSize),
                Mathf.FloorToInt(v.y / voxelSize),
                Mathf.FloorToInt(v.z / voxelSize));
            // If a cell index was never pre-created (e.g., outside initial bounds), it will simply never toggle on.
            // Adding never degrades correctness; it just won't render at all.
            occupiedCells.Add(cell);
        }

        // Toggle visibility of all grid cubes based on whether their cell is occupied.
        // This keeps a deterministic indicator of the deforming surface envelope.
        foreach (Vector3Int cell in allCells)
        {
            // Every cell in allCells has a map entry unless a later duplicate key overwrote it, so
            // the lookup guards only that case.
            if (voxelMap.TryGetValue(cell, out GameObject go))
            {
                // We don't recompute positions each frame because cubes are parented to this object.
                // They automatically follow because they are children of this transform.
                go.SetActive(occupiedCells.Contains(cell));
            }
        }
    }

    /// <summary>
    /// Draws a bounding box for visualization in editor.
    /// </summary>
    void OnDrawGizmos()
    {
        Transform targetTransform = skinnedMeshRenderer != null ? skinnedMeshRenderer.transform : transform;
        Bounds gizmoBounds;

        if (useCustomBounds)
        {
            // Custom bounds are local to the renderer's transform, matching the gizmo matrix
            // below.
            gizmoBounds = new Bounds((customBoundsMin + customBoundsMax) * 0.5f, customBoundsMax - customBoundsMin);
        }
        else if (skinnedMeshRenderer != null)
        {
            // The renderer's localBounds can differ from the baked-mesh bounds that the grid is
            // actually built from.
            gizmoBounds = skinnedMeshRenderer.localBounds;
        }
        else
        {
            return;
        }

        Gizmos.color = Color.yellow;
        Gizmos.matrix = targetTransform.localToWorldMatrix;
        Gizmos.DrawWireCube(gizmoBounds.center, gizmoBounds.size);
    }
}
