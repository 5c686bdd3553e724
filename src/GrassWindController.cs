using UnityEngine;

/// <summary>
/// ExecuteAlways makes the buffer lifecycle and drawing run in edit mode too, driven by OnEnable,
/// OnDisable and OnRenderObject.
/// </summary>
[ExecuteAlways]
public class GrassWindController : MonoBehaviour
{
    [Header("Compute Shader & Buffer")]
    public ComputeShader windCompute;
    public Mesh grassBladeMesh;            // Blade mesh (e.g. a small quad)
    public Material grassMaterial;         // Must be a shader that supports GPU instancing

    [Header("Spawn Settings")]
    public int bladeCount = 10000;         // Number of GrassBlade instances
    public MeshCollider spawnCollider;     // MeshCollider defining the spawn area
    public float raycastHeightOffset = 5f;   // Vertical distance above the collider’s top to cast one ray
    public LayerMask spawnLayerMask = ~0;    // Which layers count as “ground” for spawn raycast

    [Header("Wind Settings")]
    [Range(0f, 10f)]
    public float windStrength = 1f;        // How far blades bend horizontally
    [Range(0f, 5f)]
    public float windSpeed = 1f;           // How fast the wind cycles over time
    public Vector3 windDirection = Vector3.right;  // Direction from which wind comes

    // Struct matching the GPU buffer layout
    struct GrassBlade
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 sway;
    }

    private ComputeBuffer bladeBuffer;
    private int kernelID;
    private uint threadGroupSizeX;
    private bool initialized = false;

    void OnEnable()
    {
        InitBuffer();
    }

    void OnDisable()
    {
        ReleaseBuffer();
    }

    private void InitBuffer()
    {
        // Returns early without setting initialized, so OnRenderObject keeps retrying until every
        // reference is assigned.
        if (initialized) return;
        if (windCompute == null || grassMaterial == null || spawnCollider == null) return;

        // 1) Allocate buffer (GrassBlade = 12 + 12 + 16 = 40 bytes)
        bladeBuffer = new ComputeBuffer(bladeCount, sizeof(float) * (3 + 3 + 4));

        // 2) Pre-calculate spawn positions using a downward raycast
        GrassBlade[] blades = new GrassBlade[bladeCount];
        Bounds bounds = spawnCollider.bounds;
        // Rays start above and end below the bounds by raycastHeightOffset, so the ray length
        // always covers the full collider height.
        float topY = bounds.max.y + raycastHeightOffset;
        float bottomY = bounds.min.y - raycastHeightOffset;

        for (int i = 0; i < bladeCount; i++)
        {
            Vector3 spawnPos = Vector3.zero;
            bool hasHit = false;

            // Try up to 3 random horizontal samples; if a ray hits ground, use that
            for (int attempt = 0; attempt < 3; attempt++)
            {
                float rx = Random.Range(bounds.min.x, bounds.max.x);
                float rz = Random.Range(bounds.min.z, bounds.max.z);
                Vector3 origin = new Vector3(rx, topY, rz);
                // Any collider on spawnLayerMask can be hit, not just spawnCollider.
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, topY - bottomY, spawnLayerMask))
                {
                    spawnPos = hit.point;
                    hasHit = true;
                    break;
                }
            }

            // Fallback: if no ray hit, sample at collider center height
            if (!hasHit)
            {
                float fx = Random.Range(bounds.min.x, bounds.max.x);
                float fz = Random.Range(bounds.min.z, bounds.max.z);
                spawnPos = new Vector3(fx, bounds.center.y, fz);
            }

            blades[i].position = spawnPos;
            blades[i].normal = Vector3.up;      // Every normal initially points straight up
            blades[i].sway = Vector4.zero;      // sway.xz starts at (0,0), .w is reserved
        }

        bladeBuffer.SetData(blades);

        // 3) Find compute kernel and query its thread group size
        kernelID = windCompute.FindKernel("CSMain");
        windCompute.GetKernelThreadGroupSizes(kernelID, out threadGroupSizeX, out _, out _);

        // 4) Bind buffer to compute shader & material
        windCompute.SetBuffer(kernelID, "_BladeBuffer", bladeBuffer);
        grassMaterial.SetBuffer("_BladeBuffer", bladeBuffer);

        initialized = true;
    }

    private void ReleaseBuffer()
    {
        if (bladeBuffer != null)
        {
            bladeBuffer.Release();
        }
        bladeBuffer = null;
        // Clearing the flag lets the next OnEnable or OnRenderObject rebuild the buffer with fresh
        // random positions.
        initialized = false;
    }

    void OnRenderObject()
    {
        // A blade count raised in the Inspector needs a larger buffer than the one built.
        if (bladeBuffer != null && bladeBuffer.count < bladeCount)
            ReleaseBuffer();
        if (!initialized)
            InitBuffer();

        if (bladeBuffer == null) return;

        // 1) Send wind parameters to compute shader
        windCompute.SetVector("_WindDirection", windDirection.normalized);
        windCompute.SetFloat("_WindStrength", windStrength);
        windCompute.SetFloat("_WindSpeed", windSpeed);
        windCompute.SetFloat("_TimeOffset", Time.time);

        // 2) Dispatch compute shader to update sway for all blades
        int groups = Mathf.CeilToInt((float)bladeCount / threadGroupSizeX);
        windCompute.Dispatch(kernelID, groups, 1, 1);

        // 3) Draw instanced grass blades procedurally
        Graphics.DrawMeshInstancedProcedural(
            grassBladeMesh,
            0,
            grassMaterial,
            spawnCollider.bounds,
            bladeCount);
    }
}
