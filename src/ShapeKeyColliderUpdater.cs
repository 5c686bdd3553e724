using UnityEngine;

/// <summary>
/// Keeps the MeshCollider on this object in the shape of visualRenderer's current blend shapes;
/// BlendShapeCycleController calls it on every frame of a transition.
/// </summary>
[RequireComponent(typeof(MeshCollider))]
public class ShapeKeyColliderUpdater : MonoBehaviour
{
    [Tooltip("Renderer whose blend shapes are driven and baked into the collider")]
    public SkinnedMeshRenderer visualRenderer;

    private Mesh bakedMesh;

    public void UpdateColliderFromCurrentBlendShape()
    {
        if (visualRenderer == null)
            return;

        // One mesh is reused for every bake, so a transition doesn't create a mesh per frame.
        if (bakedMesh == null)
        {
            bakedMesh = new Mesh();
        }
        visualRenderer.BakeMesh(bakedMesh);

        MeshCollider meshCollider = GetComponent<MeshCollider>();
        // Clearing first makes the collider rebuild from the changed mesh.
        meshCollider.sharedMesh = null;
        meshCollider.sharedMesh = bakedMesh;
    }
}
