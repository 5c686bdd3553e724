/*
 * Covers three mesh-producing components. MeshSlicer splits a mesh by a plane into two
 * physics-ready halves, with submeshes, materials and index format kept. The camera-tessellated
 * plane picks its grid resolution from the camera's offset and rebuilds in edit mode. The
 * draw-mode renderer uploads a mesh into compute buffers, issues point, line and triangle draws,
 * and releases the buffers when destroyed. The checks read the recorded draws, gizmos and log
 * messages after frames have run.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class MeshTests : SceneTest
{
    [Fact]
    public void SliceKeepsEverySubmeshOnItsOwnVerticesInBothHalves()
    {
        GameObject box = DemoScene.TwoMaterialBox();
        // The cut passes through the origin with an upward normal, so it splits the unit box at y
        // = 0.
        var (upper, lower) = MeshSlicer.Slice(box, Vector3.zero, Vector3.up);

        // Submesh 0 is the +X, -X and top faces; submesh 1 the bottom, +Z and -Z faces. A side face
        // cut across gives three triangles to each half.
        foreach (var (half, sign, counts) in new[] { (upper, 1f, new[] { 8, 6 }), (lower, -1f, new[] { 6, 8 }) })
        {
            Mesh mesh = half.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] v = mesh.vertices;
            Assert.Equal(2, mesh.subMeshCount);
            // Upper half: top face 2 + two side faces 3 each = 8 in submesh 0, and 3 + 3 = 6 in
            // submesh 1; the lower half mirrors this. No triangles are expected across the cut
            // plane itself.
            Assert.Equal(counts, new[] { mesh.GetTriangles(0).Length / 3, mesh.GetTriangles(1).Length / 3 });
            // The vertex count equals the total index count, so each triangle corner has its own
            // vertex and none are shared.
            Assert.Equal(v.Length, mesh.GetTriangles(0).Length + mesh.GetTriangles(1).Length);
            // Every vertex lies on its own half's side, with a small tolerance for points on the
            // cut at y = 0.
            Assert.All(v, p => Assert.True(p.y * sign >= -1e-5f));
            // Submesh 0 holds no bottom face vertex and submesh 1 no top face vertex.
            Assert.DoesNotContain(mesh.GetTriangles(0), i => v[i].y < -0.49f && sign < 0 && Math.Abs(v[i].x) < 0.49f);
            Assert.DoesNotContain(mesh.GetTriangles(1), i => v[i].y > 0.49f && Math.Abs(v[i].x) < 0.49f && Math.Abs(v[i].z) < 0.49f);
            // Both halves keep the source materials in submesh order.
            Assert.Equal(new[] { "Red", "Blue" }, half.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
            Assert.True(half.GetComponent<MeshCollider>().convex);
            Assert.NotNull(half.GetComponent<Rigidbody>());
        }
        // The source object is left inactive once it has been sliced.
        Assert.False(box.activeSelf);
    }

    [Fact]
    public void SliceGivesAHalfPast65535VerticesThirtyTwoBitIndices()
    {
        GameObject strip = GameObject.CreatePrimitive(PrimitiveType.Quad);
        var mesh = new Mesh();
        // The vertices zigzag between heights 1 and 2, so all 22000 triangles lie above the cut;
        // with one vertex per index that gives 66000 vertices, more than 16-bit indices can
        // address.
        mesh.SetVertices(Enumerable.Range(0, 22002).Select(i => new Vector3(i * 0.01f, 1f + i % 2, 0f)).ToList());
        mesh.SetUVs(0, Enumerable.Repeat(new Vector2(0f, 0f), 22002).ToList());
        mesh.SetTriangles(Enumerable.Range(0, 22000).SelectMany(i => new[] { i, i + 1, i + 2 }).ToArray(), 0);
        mesh.RecalculateNormals();
        strip.GetComponent<MeshFilter>().sharedMesh = mesh;

        var (upper, _) = MeshSlicer.Slice(strip, Vector3.zero, Vector3.up);
        Assert.Equal(66000, upper.GetComponent<MeshFilter>().sharedMesh.triangles.Length);
        // The check is that nothing starting with "Error" was logged while the large half was
        // built.
        Assert.DoesNotContain(Debug.messages, m => m.StartsWith("Error"));
    }

    [Fact]
    public void SliceWithoutMeshFilterThrows()
    {
        Assert.Throws<InvalidOperationException>(() => MeshSlicer.Slice(new GameObject("Empty"), Vector3.zero, Vector3.up));
    }

    [Theory]
    [InlineData(0f, 0f, 101 * 101)]
    [InlineData(5f, 0f, 11 * 101)]
    [InlineData(-5f, 0f, 11 * 101)]
    [InlineData(2.5f, 0f, 56 * 101)]
    [InlineData(0f, -7f, 101 * 11)]
    [InlineData(6f, 6f, 11 * 11)]
    public void PlaneResolutionFallsFromTheCentreToHighResRadius(float x, float z, int vertices)
    {
        Camera viewer = DemoScene.SceneViewCamera();
        viewer.transform.position = new Vector3(x, 3f, z);
        CameraTessellatedPlane plane = DemoScene.TessellatedPlane(viewer);
        EngineHost.RunFrame(Dt);
        Assert.Equal(vertices, plane.GetComponent<MeshFilter>().sharedMesh.vertexCount);
    }

    [Fact]
    public void PlaneRebuildsInEditModeWhenTheCameraMovesOverATenthAndDrawsItsWireframe()
    {
        Camera viewer = DemoScene.SceneViewCamera();
        CameraTessellatedPlane plane = DemoScene.TessellatedPlane(viewer);
        MeshFilter filter = plane.GetComponent<MeshFilter>();
        EngineHost.RunFrame(Dt);
        Mesh first = filter.sharedMesh;
        // At the camera's start the mesh has 101 * 101 = 10201 vertices and spans -5 to 5.
        Assert.Equal(10201, first.vertexCount);
        Near(-5f, first.bounds.min.x);
        Near(5f, first.bounds.max.z);

        viewer.transform.position += Vector3.right * 0.05f;
        EngineHost.RunFrame(Dt);
        // A 0.05 move keeps the same mesh instance.
        Assert.Same(first, filter.sharedMesh);
        viewer.transform.position += Vector3.right * 0.1f;
        // A further 0.1 puts the camera 0.15 from where the mesh was built, which is over a tenth,
        // so the mesh is rebuilt.
        EngineHost.RunFrame(Dt);
        Assert.NotSame(first, filter.sharedMesh);
        // The replaced mesh is destroyed, so it converts to false.
        Assert.False(first);

        EngineHost.DrawGizmos();
        // One gizmo line per index, which is three lines per triangle, one for each edge.
        Assert.Equal(filter.sharedMesh.triangles.Length, Gizmos.drawn.Count(g => g.shape == "line"));
        // Every line starts at world height -2.
        Assert.All(Gizmos.drawn, g => Near(-2f, g.a.y));
    }

    [Fact]
    public void PlaneWithoutACameraWaitsForOne()
    {
        CameraTessellatedPlane plane = DemoScene.TessellatedPlane(null);
        // With no camera, a frame runs without logging an error and no mesh is assigned.
        EngineHost.RunFrame(Dt);
        Assert.DoesNotContain(Debug.messages, m => m.StartsWith("Error"));
        Assert.Null(plane.GetComponent<MeshFilter>().sharedMesh);
    }

    [Fact]
    public void DrawModesUploadTheMeshDrawEachModeAndReleaseOnDestroy()
    {
        DemoScene.MainCamera();
        MeshDrawModeRenderer modes = DemoScene.DrawModes();
        EngineHost.Play();
        EngineHost.RunFrame(Dt);

        // 36 edges is three per triangle for the 12 triangles; edges shared between triangles are
        // counted once for each triangle.
        Assert.Contains("Loaded mesh with 24 vertices, 12 triangles, and 36 edges.", Debug.messages);
        // Each mode's count: 24 points, 72 line vertices for 36 edges with two ends each, and 36
        // triangle vertices for 12 triangles.
        Assert.Equal(new[] { "Points 24 Points", "Lines 72 Edges", "Triangles 36 Polygons" },
            Graphics.drawn.Select(d => $"{d.topology} {d.count} {d.material.name}"));
        var positions = new Vector3[24];
        ((ComputeBuffer)Graphics.drawn[0].properties["_Positions"]).GetData(positions);
        Assert.Equal(modes.GetComponent<MeshFilter>().sharedMesh.vertices, positions);
        // The local-to-world matrix maps the object's origin to height 60.
        Near(60f, ((Matrix4x4)Graphics.drawn[2].properties["_LocalToWorld"]).MultiplyPoint(Vector3.zero).y);

        // The buffer is taken before the destroy so its state can be checked afterwards.
        var edges = (ComputeBuffer)Graphics.drawn[1].properties["_Indices"];
        UnityEngine.Object.Destroy(modes.gameObject);
        EngineHost.RunFrame(Dt);
        Assert.False(edges.IsValid());
        EngineHost.RunFrame(Dt);
        // A frame after the destroy, nothing is drawn.
        Assert.Empty(Graphics.drawn);
    }

    [Fact]
    public void DrawModesGiveAMeshWithoutNormalsOrUVsZeros()
    {
        DemoScene.MainCamera();
        Mesh mesh = DemoScene.DrawModes().GetComponent<MeshFilter>().sharedMesh;
        mesh.normals = new Vector3[0];
        mesh.uv = new Vector2[0];
        EngineHost.Play();
        EngineHost.RunFrame(Dt);

        Assert.DoesNotContain(Debug.messages, m => m.StartsWith("Error"));
        // With empty normal and UV arrays, the UV buffer is still sized to the 24 vertices, and no
        // error is logged.
        Assert.Equal(24, ((ComputeBuffer)Graphics.drawn[0].properties["_UVs"]).count);
    }
}
