using UnityEngine;

/// <summary>
/// Runs in edit mode too, so the plane is rebuilt in the Scene view when the camera moves there.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class CameraTessellatedPlane : MonoBehaviour
{
    public Camera targetCamera;

    public float width = 10f;
    public float height = 10f;

    public int baseResolution = 10;
    public int maxResolution = 100;
    public float highResRadius = 5f;

    [Header("Debug")]
    public bool showWireframe = true;
    public Color wireColor = Color.green;

    private MeshFilter meshFilter;
    private Mesh generatedMesh;
    private Vector3 lastCamPosition;

    void OnEnable()
    {
        meshFilter = GetComponent<MeshFilter>();
        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }
        // With no camera there is nothing to measure from; Update waits for one the same way.
        if (targetCamera != null)
            Regenerate();
    }

    void Update()
    {
        if (targetCamera == null)
            return;

        // Rebuilds only after the camera moves more than 0.1 units, so small movements don't
        // create a new mesh every frame.
        if (Vector3.Distance(lastCamPosition, targetCamera.transform.position) > 0.1f)
        {
            Regenerate();
        }
    }

    void Regenerate()
    {
        lastCamPosition = targetCamera.transform.position;

        // A new Mesh is made on every rebuild, so the previous one is destroyed here. Immediate,
        // because Destroy is not allowed in edit mode.
        if (generatedMesh != null)
            DestroyImmediate(generatedMesh);
        generatedMesh = new Mesh();
        generatedMesh.name = "TessellatedPlane";

        // Get camera's X/Z relative to plane
        Vector3 camLocalPos = transform.InverseTransformPoint(targetCamera.transform.position);

        // Calculate separate X and Z resolutions based on camera position
        int resX = Mathf.Clamp(GetResolutionAtDistance(camLocalPos.x, width), baseResolution, maxResolution);
        // Clamping keeps each axis between baseResolution and maxResolution, so it never reaches
        // zero quads when baseResolution is at least 1.
        int resZ = Mathf.Clamp(GetResolutionAtDistance(camLocalPos.z, height), baseResolution, maxResolution);

        // A grid of resX by resZ quads needs (resX+1)*(resZ+1) vertices, e.g. 10x10 quads use 121
        // vertices.
        Vector3[] verts = new Vector3[(resX + 1) * (resZ + 1)];
        Vector2[] uvs = new Vector2[verts.Length];
        // Each quad is two triangles of three indices, so six indices per quad.
        int[] tris = new int[resX * resZ * 6];

        // Vertices and UVs
        for (int z = 0; z <= resZ; z++)
        {
            for (int x = 0; x <= resX; x++)
            {
                float u = (float)x / resX;
                float v = (float)z / resZ;
                // Subtracting half the size centres the plane on the local origin, so it spans
                // -width/2 to +width/2.
                verts[z * (resX + 1) + x] = new Vector3(u * width, 0, v * height) - new Vector3(width, 0, height) * 0.5f;
                uvs[z * (resX + 1) + x] = new Vector2(u, v);
            }
        }

        // Indices
        int iTri = 0;
        for (int z = 0; z < resZ; z++)
        {
            for (int x = 0; x < resX; x++)
            {
                // Row stride is resX+1, so i+resX+1 is the vertex directly above i and i+resX+2 is
                // the one above and to the right.
                int i = z * (resX + 1) + x;
                tris[iTri++] = i;
                // This winding order sets which side the normals from RecalculateNormals point to;
                // reversing it flips the faces.
                tris[iTri++] = i + resX + 1;
                tris[iTri++] = i + 1;

                tris[iTri++] = i + 1;
                tris[iTri++] = i + resX + 1;
                tris[iTri++] = i + resX + 2;
            }
        }

        generatedMesh.vertices = verts;
        generatedMesh.triangles = tris;
        generatedMesh.uv = uvs;
        generatedMesh.RecalculateNormals();

        meshFilter.sharedMesh = generatedMesh;
    }

    int GetResolutionAtDistance(float camAxis, float size)
    {
        // The distance is measured from the plane's centre, the local origin, because the
        // vertices are centred on it.
        float dist = Mathf.Clamp01(Mathf.Abs(camAxis) / highResRadius);
        // The value is maxResolution at distance 0 and falls linearly to baseResolution at
        // highResRadius or more. With 100, 10 and radius 5, a distance of 2.5 gives 55.
        return Mathf.RoundToInt(Mathf.Lerp(maxResolution, baseResolution, dist));
    }

    void OnDrawGizmos()
    {
        if (!showWireframe || generatedMesh == null)
            return;

        Gizmos.color = wireColor;
        // Reads the mesh arrays every gizmo draw, which copies them each time.
        Vector3[] verts = generatedMesh.vertices;
        int[] tris = generatedMesh.triangles;

        for (int i = 0; i < tris.Length; i += 3)
        {
            Vector3 a = transform.TransformPoint(verts[tris[i]]);
            Vector3 b = transform.TransformPoint(verts[tris[i + 1]]);
            Vector3 c = transform.TransformPoint(verts[tris[i + 2]]);

            Gizmos.DrawLine(a, b);
            Gizmos.DrawLine(b, c);
            Gizmos.DrawLine(c, a);
        }
    }
}
