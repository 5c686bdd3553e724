/*
 * Cuts a mesh object in two along a world-space plane and makes each half its own physics object.
 * Slice sorts every triangle of every submesh by its corners' signed distances to the plane. Whole
 * triangles go to one side, and a crossing triangle splits into a triangle on one side and a
 * two-triangle quad on the other. AddTriangle appends each piece to per-submesh lists for its
 * side, and these are merged into two meshes. SetupSliceObject gives each mesh a renderer, convex
 * collider and Rigidbody, and the original is then deactivated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

public static class MeshSlicer
{
    /// <summary>
    /// Slices the given GameObject with a mesh into two halves,
    /// generates upper and lower mesh halves with new vertices, and returns these GameObjects.
    /// The original object is disabled (deactivated).
    /// </summary>
    public static (GameObject, GameObject) Slice(GameObject original, Vector3 planePos, Vector3 planeNormal)
    {
        // Plane needs a unit normal. Points on the side the normal faces have positive distance
        // and go to the upper half, so flipping planeNormal swaps the two returned objects.
        Plane plane = new Plane(planeNormal.normalized, planePos);
        MeshFilter mf = original.GetComponent<MeshFilter>();
        if (mf == null)
            throw new InvalidOperationException("Original object must have a MeshFilter");

        // Reading MeshFilter.mesh gives the object its own copy of the mesh if it still shares
        // one; this method only reads from it.
        Mesh mesh = mf.mesh;
        int subMeshCount = mesh.subMeshCount;

        // Original vertex data
        Vector3[] verts = mesh.vertices;
        // Normals and uv are indexed with the same vertex indices as positions, so a mesh with no
        // normals or no UVs gets zeros for each vertex.
        Vector3[] normals = mesh.normals.Length > 0 ? mesh.normals : new Vector3[verts.Length];
        Vector2[] uvs = mesh.uv.Length > 0 ? mesh.uv : new Vector2[verts.Length];

        // Prepare lists to submesh data for upper and lower halves
        var upperVertsPerSub = new List<Vector3>[subMeshCount];
        var upperNormsPerSub = new List<Vector3>[subMeshCount];
        var upperUVsPerSub = new List<Vector2>[subMeshCount];
        var upperTriPerSub = new List<int>[subMeshCount];

        var lowerVertsPerSub = new List<Vector3>[subMeshCount];
        var lowerNormsPerSub = new List<Vector3>[subMeshCount];
        var lowerUVsPerSub = new List<Vector2>[subMeshCount];
        var lowerTriPerSub = new List<int>[subMeshCount];

        // Every list is created up front, so a submesh that gets no triangles still yields an
        // empty list and keeps its index in the new meshes.
        for (int sm = 0; sm < subMeshCount; sm++)
        {
            upperVertsPerSub[sm] = new List<Vector3>();
            upperNormsPerSub[sm] = new List<Vector3>();
            upperUVsPerSub[sm] = new List<Vector2>();
            upperTriPerSub[sm] = new List<int>();

            lowerVertsPerSub[sm] = new List<Vector3>();
            lowerNormsPerSub[sm] = new List<Vector3>();
            lowerUVsPerSub[sm] = new List<Vector2>();
            lowerTriPerSub[sm] = new List<int>();
        }

        for (int sm = 0; sm < subMeshCount; sm++)
        {
            // Each index triple is handled on its own, so a vertex shared by several triangles is
            // copied once per triangle into the output.
            var tris = mesh.GetTriangles(sm);

            for (int i = 0; i < tris.Length; i += 3)
            {
                int i0 = tris[i];
                int i1 = tris[i + 1];
                int i2 = tris[i + 2];

                Vector3 v0 = verts[i0];
                Vector3 v1 = verts[i1];
                Vector3 v2 = verts[i2];

                Vector3 n0 = normals[i0];
                Vector3 n1 = normals[i1];
                Vector3 n2 = normals[i2];

                Vector2 uv0 = uvs[i0];
                Vector2 uv1 = uvs[i1];
                Vector2 uv2 = uvs[i2];

                // Transform local vertices to world space
                Vector3 w0 = original.transform.TransformPoint(v0);
                Vector3 w1 = original.transform.TransformPoint(v1);
                Vector3 w2 = original.transform.TransformPoint(v2);

                // Only this side test runs in world space, and the emitted vertices stay in the
                // original's local space. TransformPoint is affine, so a fraction along an edge is
                // the same in both spaces, and t found from world distances can interpolate local
                // positions.
                float d0 = plane.GetDistanceToPoint(w0);
                float d1 = plane.GetDistanceToPoint(w1);
                float d2 = plane.GetDistanceToPoint(w2);

                // A corner at distance 0 counts as lower, so a triangle lying in the plane goes
                // wholly to the lower half.
                bool s0 = d0 > 0;
                bool s1 = d1 > 0;
                bool s2 = d2 > 0;

                int posCount = (s0 ? 1 : 0) + (s1 ? 1 : 0) + (s2 ? 1 : 0);

                if (posCount == 0)
                {
                    // All on lower side
                    AddTriangle(lowerVertsPerSub[sm], lowerNormsPerSub[sm], lowerUVsPerSub[sm], lowerTriPerSub[sm],
                        v0, n0, uv0,
                        v1, n1, uv1,
                        v2, n2, uv2);
                }
                else if (posCount == 3)
                {
                    // All on upper side
                    AddTriangle(upperVertsPerSub[sm], upperNormsPerSub[sm], upperUVsPerSub[sm], upperTriPerSub[sm],
                        v0, n0, uv0,
                        v1, n1, uv1,
                        v2, n2, uv2);
                }
                else
                {
                    // Triangle is intersected by plane — need to clip it
                    Vector3[] vertsLocal = { v0, v1, v2 };
                    Vector3[] normalsLocal = { n0, n1, n2 };
                    Vector2[] uvsLocal = { uv0, uv1, uv2 };
                    float[] distances = { d0, d1, d2 };
                    bool[] sides = { s0, s1, s2 };

                    // One vertex opposite side from other two
                    if (posCount == 1)
                    {
                        // Identify the single vertex
                        int posIndex = sides[0] ? 0 : sides[1] ? 1 : 2;
                        int negIndex1 = (posIndex + 1) % 3;
                        int negIndex2 = (posIndex + 2) % 3;

                        float dPos = distances[posIndex];
                        float dNeg1 = distances[negIndex1];
                        float dNeg2 = distances[negIndex2];

                        // Interpolate fractions for intersections
                        float t1 = dPos / (dPos - dNeg1);
                        // t is where the distance reaches zero going from the upper corner to a
                        // lower one. For example, dPos 2 and dNeg -1 give t = 2 / 3, two thirds of
                        // the way to the lower corner. dPos is above 0 and dNeg at most 0, so the
                        // denominator is positive and t lies in (0, 1].
                        float t2 = dPos / (dPos - dNeg2);

                        Vector3 posV = vertsLocal[posIndex];
                        Vector3 negV1 = vertsLocal[negIndex1];
                        Vector3 negV2 = vertsLocal[negIndex2];

                        Vector3 posN = normalsLocal[posIndex];
                        Vector3 negN1 = normalsLocal[negIndex1];
                        Vector3 negN2 = normalsLocal[negIndex2];

                        Vector2 posUV = uvsLocal[posIndex];
                        Vector2 negUV1 = uvsLocal[negIndex1];
                        Vector2 negUV2 = uvsLocal[negIndex2];

                        // Intersection points on triangle edges
                        Vector3 ip1 = posV + t1 * (negV1 - posV);
                        // ip1 lies on edge posV to negV1 and ip2 on posV to negV2; normals and UVs
                        // below use the same t so they match these positions.
                        Vector3 ip2 = posV + t2 * (negV2 - posV);

                        Vector3 in1 = Vector3.Lerp(posN, negN1, t1);
                        Vector3 in2 = Vector3.Lerp(posN, negN2, t2);

                        Vector2 iuv1 = Vector2.Lerp(posUV, negUV1, t1);
                        Vector2 iuv2 = Vector2.Lerp(posUV, negUV2, t2);

                        // Upper side (1 vertex above plane)
                        AddTriangle(upperVertsPerSub[sm], upperNormsPerSub[sm], upperUVsPerSub[sm], upperTriPerSub[sm],
                            posV, posN, posUV,
                            ip1, in1, iuv1,
                            ip2, in2, iuv2);

                        // Lower side (2 vertices below plane)
                        AddTriangle(lowerVertsPerSub[sm], lowerNormsPerSub[sm], lowerUVsPerSub[sm], lowerTriPerSub[sm],
                            negV1, negN1, negUV1,
                            negV2, negN2, negUV2,
                            ip2, in2, iuv2);

                        // The lower quad negV1, negV2, ip2, ip1 is fanned from negV1 into two
                        // triangles. Walking the source edges pos, ip1, negV1, negV2, ip2 shows
                        // that both triangles keep its winding.
                        AddTriangle(lowerVertsPerSub[sm], lowerNormsPerSub[sm], lowerUVsPerSub[sm], lowerTriPerSub[sm],
                            negV1, negN1, negUV1,
                            ip2, in2, iuv2,
                            ip1, in1, iuv1);
                    }
                    else // posCount == 2, inverse of above
                    {
                        // Mirror of the case above: negIndex is the lone lower corner and the two
                        // upper corners follow it cyclically. Its small triangle goes to the lower
                        // half and the quad to the upper half.
                        int negIndex = (!sides[0]) ? 0 : (!sides[1]) ? 1 : 2;
                        int posIndex1 = (negIndex + 1) % 3;
                        int posIndex2 = (negIndex + 2) % 3;

                        float dNeg = distances[negIndex];
                        float dPos1 = distances[posIndex1];
                        float dPos2 = distances[posIndex2];

                        // Here dNeg is at most 0 and dPos is above 0, so t lies in [0, 1). For
                        // example, dNeg -1 and dPos 3 give t = -1 / -4 = 0.25 from the lower
                        // corner.
                        float t1 = dNeg / (dNeg - dPos1);
                        float t2 = dNeg / (dNeg - dPos2);

                        Vector3 negV = vertsLocal[negIndex];
                        Vector3 posV1 = vertsLocal[posIndex1];
                        Vector3 posV2 = vertsLocal[posIndex2];

                        Vector3 negN = normalsLocal[negIndex];
                        Vector3 posN1 = normalsLocal[posIndex1];
                        Vector3 posN2 = normalsLocal[posIndex2];

                        Vector2 negUV = uvsLocal[negIndex];
                        Vector2 posUV1 = uvsLocal[posIndex1];
                        Vector2 posUV2 = uvsLocal[posIndex2];

                        Vector3 ip1 = negV + t1 * (posV1 - negV);
                        Vector3 ip2 = negV + t2 * (posV2 - negV);

                        Vector3 in1 = Vector3.Lerp(negN, posN1, t1);
                        Vector3 in2 = Vector3.Lerp(negN, posN2, t2);

                        Vector2 iuv1 = Vector2.Lerp(negUV, posUV1, t1);
                        Vector2 iuv2 = Vector2.Lerp(negUV, posUV2, t2);

                        // Lower side (1 vertex below plane)
                        AddTriangle(lowerVertsPerSub[sm], lowerNormsPerSub[sm], lowerUVsPerSub[sm], lowerTriPerSub[sm],
                            negV, negN, negUV,
                            ip1, in1, iuv1,
                            ip2, in2, iuv2);

                        // Upper side (2 vertices above plane)
                        AddTriangle(upperVertsPerSub[sm], upperNormsPerSub[sm], upperUVsPerSub[sm], upperTriPerSub[sm],
                            posV1, posN1, posUV1,
                            posV2, posN2, posUV2,
                            ip2, in2, iuv2);

                        AddTriangle(upperVertsPerSub[sm], upperNormsPerSub[sm], upperUVsPerSub[sm], upperTriPerSub[sm],
                            posV1, posN1, posUV1,
                            ip2, in2, iuv2,
                            ip1, in1, iuv1);
                    }
                }
            }
        }

        // Build upper and lower meshes with submeshes. The vertices are not welded, so a large half
        // needs 32-bit indices past 65535 vertices.
        Mesh upperMesh = new Mesh { name = mesh.name + "_Upper", subMeshCount = subMeshCount };
        Mesh lowerMesh = new Mesh { name = mesh.name + "_Lower", subMeshCount = subMeshCount };
        // Every emitted corner is its own vertex, three per triangle. So 21,846 triangles make
        // 65,538 vertices, which is above 65,535 and switches that half to UInt32. The format is
        // chosen before any vertex or index is assigned.
        upperMesh.indexFormat = upperVertsPerSub.Sum(v => v.Count) > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
        lowerMesh.indexFormat = lowerVertsPerSub.Sum(v => v.Count) > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;

        // SetVertices replaces the whole vertex buffer, so each half gets all its submeshes'
        // vertices in one list. Each submesh's triangles index its own list from 0, so they are
        // offset by the vertices of the submeshes before it.
        upperMesh.SetVertices(upperVertsPerSub.SelectMany(v => v).ToList());
        upperMesh.SetNormals(upperNormsPerSub.SelectMany(n => n).ToList());
        upperMesh.SetUVs(0, upperUVsPerSub.SelectMany(uv => uv).ToList());

        lowerMesh.SetVertices(lowerVertsPerSub.SelectMany(v => v).ToList());
        lowerMesh.SetNormals(lowerNormsPerSub.SelectMany(n => n).ToList());
        lowerMesh.SetUVs(0, lowerUVsPerSub.SelectMany(uv => uv).ToList());

        // Example: if the upper half's submesh 0 holds 6 vertices, submesh 1's local indices 0, 1,
        // 2 become 6, 7, 8. Offsets grow only after a submesh's triangles are set, so each offset
        // counts just the earlier submeshes.
        int upperOffset = 0, lowerOffset = 0;
        for (int sm = 0; sm < subMeshCount; sm++)
        {
            // Triangles are set after the whole vertex buffer exists, since the offset indices
            // point into it.
            upperMesh.SetTriangles(upperTriPerSub[sm].ConvertAll(i => i + upperOffset), sm);
            lowerMesh.SetTriangles(lowerTriPerSub[sm].ConvertAll(i => i + lowerOffset), sm);
            upperOffset += upperVertsPerSub[sm].Count;
            lowerOffset += lowerVertsPerSub[sm].Count;
        }

        GameObject upperGO = new GameObject(original.name + "_Upper");
        SetupSliceObject(upperGO, upperMesh, original);

        GameObject lowerGO = new GameObject(original.name + "_Lower");
        SetupSliceObject(lowerGO, lowerMesh, original);

        original.SetActive(false);

        return (upperGO, lowerGO);
    }

    /// <summary>
    /// Appends one triangle with no vertex sharing: its indices are the list's earlier length plus
    /// 0, 1 and 2, so lists holding 9 vertices get 9, 10, 11. All four lists must stay equal in
    /// length for positions, normals and UVs to line up.
    /// </summary>
    private static void AddTriangle(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris,
        Vector3 v0, Vector3 n0, Vector2 uv0,
        Vector3 v1, Vector3 n1, Vector2 uv1,
        Vector3 v2, Vector3 n2, Vector2 uv2)
    {
        int startIdx = verts.Count;

        verts.Add(v0);
        norms.Add(n0);
        uvs.Add(uv0);

        verts.Add(v1);
        norms.Add(n1);
        uvs.Add(uv1);

        verts.Add(v2);
        norms.Add(n2);
        uvs.Add(uv2);

        tris.Add(startIdx);
        tris.Add(startIdx + 1);
        tris.Add(startIdx + 2);
    }

    /// <summary>
    /// The new meshes keep the original's local-space vertices. Copying its world position and
    /// rotation, plus the world scale below, lines each half up with the part of the original it
    /// came from.
    /// </summary>
    private static void SetupSliceObject(GameObject go, Mesh mesh, GameObject original)
    {
        go.transform.position = original.transform.position;
        go.transform.rotation = original.transform.rotation;
        // The halves have no parent, so they take the original's world scale.
        go.transform.localScale = original.transform.lossyScale;

        var mf = go.AddComponent<MeshFilter>();
        mf.mesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        // Both halves keep the source's submesh count, so its material array still matches them
        // slot for slot.
        mr.sharedMaterials = original.GetComponent<MeshRenderer>().sharedMaterials; // Copy materials
        var mc = go.AddComponent<MeshCollider>();
        // A MeshCollider under a non-kinematic Rigidbody must be convex; convex mode builds a hull
        // around the half rather than colliding with its exact triangles.
        mc.convex = true;
        go.AddComponent<Rigidbody>();
    }
}
