/*
 * Each time the inspector validates this component, it hands the object's MeshFilter mesh to its
 * MeshCollider as a non-convex collider and recalculates that mesh's bounds.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ColliderFromMesh : MonoBehaviour
{
    void OnValidate()
    {
        // Grab mesh filter and mesh collider
        var mf = GetComponent<MeshFilter>();
        var col = GetComponent<MeshCollider>();

        if (mf != null && col != null)
        {
            // Assign the mesh
            col.sharedMesh = mf.sharedMesh;
            col.convex = false;
            if (mf.sharedMesh != null)
                mf.sharedMesh.RecalculateBounds();
            col.sharedMesh = mf.sharedMesh;
        }
    }
}
