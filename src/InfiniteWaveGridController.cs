/*
 * Keeps a band of prefab tiles across the camera's horizontal view, plus a margin, and animates
 * them as a travelling sine wave. Each frame, Update spawns tiles for grid cells that come into
 * range, moves every tile, then destroys tiles that leave the range. The shared `spawned`
 * dictionary maps each grid index to its tile, and Start must set the camera first.
 */
using UnityEngine;
using System.Collections.Generic;

public class InfiniteWaveGridController : MonoBehaviour
{
    [Header("Grid Settings")]
    public GameObject prefab;
    public int countZ = 10;
    public float spacing = 2f;
    public bool useCheckerboard = false;

    [Header("Wave Settings")]
    public float amplitude = 1f;
    public float waveSpeed = 1f;
    public float waveFrequency = 1f;

    [Header("Rotation Settings")]
    [Tooltip("Should each tile rotate over time?")]
    public bool enableRotation = false;
    [Tooltip("Axis around which each tile will rotate")]
    public Vector3 rotationAxis = Vector3.up;
    [Tooltip("Rotation speed in degrees per second")]
    public float rotationSpeed = 30f;

    [Header("Spawn Settings")]
    [Range(0f, 4f)]
    [Tooltip("Viewport margin for spawning/persisting tiles (0–1)")]
    public float spawnMargin = 2f;

    [Space]
    [Tooltip("If enabled, only spawn tiles whose world‐X is greater than this GameObject’s X")]
    public bool onlySpawnAfterThisX = false;

    private struct TileData
    {
        public Vector2Int index;
        public Transform instance;
    }

    /// <summary>
    /// Holds at most one tile per (x, z) cell. Cleanup removes the key, so a cell that comes back
    /// into range is spawned again.
    /// </summary>
    private readonly Dictionary<Vector2Int, TileData> spawned = new Dictionary<Vector2Int, TileData>();
    private Camera mainCam;
    /// <summary>
    /// Used as the viewport depth when the margin edges are mapped to world X.
    /// </summary>
    private float planeDistance;

    void Start()
    {
        mainCam = Camera.main;
        if (mainCam == null)
        {
            Debug.LogError("InfiniteWaveGridController: no Camera tagged MainCamera in scene!");
            // Disabling the component stops Update, so the spawn, animate and cleanup steps never
            // run without a camera.
            enabled = false;
            return;
        }

        // Cache the vertical distance from camera to this object's pivot
        planeDistance = Mathf.Abs(mainCam.transform.position.y - transform.position.y);
    }

    void Update()
    {
        // Advance phase over time
        float timePhase = Time.time * waveSpeed;

        // Spawn any new tiles that have come into view
        SpawnTilesInView();

        // Animate all existing tiles (wave offset + optional rotation)
        AnimateTiles(timePhase);

        // Remove tiles once they're off either edge (+ margin)
        CleanupTilesOutOfView();
    }

    void SpawnTilesInView()
    {
        // Compute viewport-space bounds based on spawnMargin
        Vector3 minViewport = new Vector3(-spawnMargin, 0.5f, planeDistance);
        // A margin of 2 gives viewport X from -2 to 3, which adds two screen widths past each
        // edge.
        Vector3 maxViewport = new Vector3(1f + spawnMargin, 0.5f, planeDistance);
        Vector3 worldMin = mainCam.ViewportToWorldPoint(minViewport);
        Vector3 worldMax = mainCam.ViewportToWorldPoint(maxViewport);

        // Convert these bounds into X-index range
        float localMinX = worldMin.x - transform.position.x;
        float localMaxX = worldMax.x - transform.position.x;
        // With spacing 2, a local range from -5.5 to 7 gives floor(-2.75) = -3 and ceil(3.5) = 4,
        // so columns -3 to 4 are visited.
        int startX = Mathf.FloorToInt(localMinX / spacing);
        int endX = Mathf.CeilToInt(localMaxX / spacing);

        // Loop through index space and instantiate missing tiles
        for (int x = startX; x <= endX; x++)
        {
            // Rows cover only local Z 0 to countZ-1, while X is unbounded. The checkerboard keeps
            // cells whose x+z is even, and & 1 gives the parity of negative x too (x = -3, z = 0
            // is skipped).
            for (int z = 0; z < countZ; z++)
            {
                // Optional checkerboard filter
                if (useCheckerboard && ((x + z) & 1) != 0) continue;

                Vector2Int idx = new Vector2Int(x, z);
                if (spawned.ContainsKey(idx)) continue;

                // Local-space position offset
                Vector3 localPos = new Vector3(
                    x * spacing,
                    0f,
                    z * spacing
                );
                // The view test uses the flat y = 0 position, not the waved height.
                Vector3 worldPos = transform.TransformPoint(localPos);

                // Check if this tile would be in view
                Vector3 viewportPos = mainCam.WorldToViewportPoint(worldPos);
                // This compares world X, so it ignores the controller's rotation.
                if (onlySpawnAfterThisX && worldPos.x <= transform.position.x)
                {
                    continue;
                }
                // Points behind the camera (z <= 0) give viewport X values that mean nothing here,
                // so they are skipped.
                if (viewportPos.z <= 0f
                    || viewportPos.x < -spawnMargin
                    || viewportPos.x > 1f + spawnMargin)
                {
                    continue;
                }

                // Instantiate prefab as a child of this controller
                GameObject tileGO = Instantiate(prefab, worldPos, Quaternion.identity, transform);
                tileGO.name = $"{prefab.name}_{x}_{z}";

                // Store spawn data
                TileData data = new TileData
                {
                    index = idx,
                    instance = tileGO.transform
                };
                spawned.Add(idx, data);
            }
        }
    }

    void AnimateTiles(float timePhase)
    {
        foreach (var kvp in spawned)
        {
            TileData data = kvp.Value;
            // The position is rebuilt from the grid index every frame, so the wave height never
            // builds up or drifts.
            Vector3 localPos = new Vector3(
                data.index.x * spacing,
                0f,
                data.index.y * spacing
            );

            // Compute sine-wave offset based on local pos
            float phaseOffset = (localPos.x + localPos.z) * waveFrequency;
            // With spacing 2 and frequency 1, tile (1, 2) sits at local (2, 0, 4) and gets phase
            // 6, so crests run along the x+z diagonal.
            float yOffset = Mathf.Sin(timePhase + phaseOffset) * amplitude;

            // Apply the wave offset first (local position)
            data.instance.localPosition = new Vector3(localPos.x, yOffset, localPos.z);

            // Then apply rotation, if enabled
            if (enableRotation)
            {
                // Rotate adds to the current orientation, so each tile's spin builds up from the
                // moment it spawned.
                data.instance.Rotate(
                    rotationAxis.normalized,
                    rotationSpeed * Time.deltaTime,
                    Space.Self
                );
            }
        }
    }

    void CleanupTilesOutOfView()
    {
        List<Vector2Int> toRemove = new List<Vector2Int>();

        // This test uses the waved world position. Tiles behind the camera are never removed.
        foreach (var kvp in spawned)
        {
            TileData data = kvp.Value;
            Vector3 viewport = mainCam.WorldToViewportPoint(data.instance.position);

            if (viewport.z > 0f)
            {
                if (viewport.x < -spawnMargin || viewport.x > 1f + spawnMargin)
                {
                    Destroy(data.instance.gameObject);
                    toRemove.Add(kvp.Key);
                }
            }
        }

        // Keys are removed after the loop ends, because changing a Dictionary while enumerating it
        // throws.
        foreach (var key in toRemove)
            spawned.Remove(key);
    }
}
