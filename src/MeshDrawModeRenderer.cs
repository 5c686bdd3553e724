/*
 * Draws a mesh as points, edges and triangles straight from GPU buffers instead of through a
 * MeshRenderer. Start copies the shared mesh's vertex data and two index lists into compute
 * buffers once. OnRenderObject binds them, with the object's local-to-world matrix, to each
 * assigned material and issues one procedural draw per material. OnDestroy releases the buffers.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
public class MeshDrawModeRenderer : MonoBehaviour
{
    public Material pointMaterial;
    public Material edgeMaterial;
    public Material polyMaterial;

    private ComputeBuffer posBuffer, normBuffer, uvBuffer, colBuffer;
    private ComputeBuffer edgeIndexBuffer, triIndexBuffer;
    private Mesh mesh;

    void Start()
    {
        // The mesh is read only here, so later edits to it are not drawn.
        mesh = GetComponent<MeshFilter>().sharedMesh;

        Vector3[] verts = mesh.vertices;
        // Without normals, uvs or vertex colours the buffer is filled with zeros so that the shader
        // always has a value for each vertex, and no buffer is made empty.
        Vector3[] norms = mesh.normals.Length > 0 ? mesh.normals : new Vector3[verts.Length];
        Vector2[] uvs = mesh.uv.Length > 0 ? mesh.uv : new Vector2[verts.Length];
        Color[] cols = mesh.colors.Length > 0 ? mesh.colors : new Color[verts.Length];
        int[] tris = mesh.triangles;

        // Vertex buffers
        posBuffer = new ComputeBuffer(verts.Length, sizeof(float) * 3);
        posBuffer.SetData(verts);
        normBuffer = new ComputeBuffer(norms.Length, sizeof(float) * 3);
        normBuffer.SetData(norms);
        uvBuffer = new ComputeBuffer(uvs.Length, sizeof(float) * 2);
        uvBuffer.SetData(uvs);
        colBuffer = new ComputeBuffer(cols.Length, sizeof(float) * 4);
        colBuffer.SetData(cols);

        // Edge buffer
        var edgeList = new System.Collections.Generic.List<int>();
        // Each triangle adds its three edges, so an edge shared by two triangles is listed twice:
        // a quad of two triangles gives 6 edges and 12 indices.
        for (int i = 0; i < tris.Length; i += 3)
        {
            int a = tris[i], b = tris[i + 1], c = tris[i + 2];
            edgeList.Add(a); edgeList.Add(b);
            edgeList.Add(b); edgeList.Add(c);
            edgeList.Add(c); edgeList.Add(a);
        }
        edgeIndexBuffer = new ComputeBuffer(edgeList.Count, sizeof(int));
        edgeIndexBuffer.SetData(edgeList);

        // Triangle index buffer
        triIndexBuffer = new ComputeBuffer(tris.Length, sizeof(int));
        triIndexBuffer.SetData(tris);

        Debug.Log($"Loaded mesh with {verts.Length} vertices, {tris.Length / 3} triangles, and {edgeList.Count / 2} edges.");
    }

    void OnRenderObject()
    {
        // OnRenderObject runs once per rendering camera; with no current camera there is nothing
        // to draw into.
        if (Camera.current == null) return;

        Matrix4x4 ltw = transform.localToWorldMatrix;

        DrawPoints(pointMaterial, ltw);
        DrawEdges(edgeMaterial, ltw);
        DrawTris(polyMaterial, ltw);
    }

    void DrawPoints(Material mat, Matrix4x4 ltw)
    {
        if (!mat) return;
        mat.SetMatrix("_LocalToWorld", ltw);
        mat.SetBuffer("_Positions", posBuffer);
        mat.SetBuffer("_Normals", normBuffer);
        mat.SetBuffer("_UVs", uvBuffer);
        mat.SetBuffer("_Colors", colBuffer);
        // The buffers and matrix are set before SetPass, which applies the material's current
        // properties to the draw that follows.
        mat.SetPass(0);
        // Draws one point per mesh vertex, as a single instance.
        Graphics.DrawProceduralNow(MeshTopology.Points, posBuffer.count, 1);
    }

    void DrawEdges(Material mat, Matrix4x4 ltw)
    {
        if (!mat || edgeIndexBuffer == null) return;
        mat.SetMatrix("_LocalToWorld", ltw);
        mat.SetBuffer("_Positions", posBuffer);
        mat.SetBuffer("_Normals", normBuffer);
        mat.SetBuffer("_UVs", uvBuffer);
        mat.SetBuffer("_Colors", colBuffer);
        mat.SetBuffer("_Indices", edgeIndexBuffer);
        mat.SetPass(0);
        // Every two consecutive vertices form a line, so the vertex count is the edge index count.
        Graphics.DrawProceduralNow(MeshTopology.Lines, edgeIndexBuffer.count, 1);
    }

    void DrawTris(Material mat, Matrix4x4 ltw)
    {
        if (!mat || triIndexBuffer == null) return;
        mat.SetMatrix("_LocalToWorld", ltw);
        mat.SetBuffer("_Positions", posBuffer);
        mat.SetBuffer("_Normals", normBuffer);
        mat.SetBuffer("_UVs", uvBuffer);
        mat.SetBuffer("_Colors", colBuffer);
        mat.SetBuffer("_Indices", triIndexBuffer);
        mat.SetPass(0);
        Graphics.DrawProceduralNow(MeshTopology.Triangles, triIndexBuffer.count, 1);
    }

    void OnDestroy()
    {
        // The null checks cover a Start that failed or never ran.
        posBuffer?.Release();
        normBuffer?.Release();
        uvBuffer?.Release();
        colBuffer?.Release();
        edgeIndexBuffer?.Release();
        triIndexBuffer?.Release();
    }
}
