/*
 * Builds a spiral, branching set of instance transforms and draws a mesh at each one. Each trunk
 * step moves by a golden-angle-turned offset and shrinks, and steps from branchStartIteration on
 * spawn two tilted branches that restart their step count. With a conform target, points are
 * pulled toward a raycast hit on its MeshCollider, and the pull is kept as a per-instance blend
 * factor. Update rebuilds the set, then draws a renderProgress share of the instances.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
public class GoldenFractalFern : MonoBehaviour
{
    [Header("Fractal Parameters")]
    public Mesh mesh;
    public Material material;
    [Range(1, 1000)] public int iterations = 100;
    [Range(0f, 180f)] public float goldenAngle = 137.5f;
    [Range(-45f, 45f)] public float spiralTwistOffset = 10f;
    public float verticalOffset = 0.1f;
    public float scaleFactor = 0.97f;
    public bool autoGrow;

    [Header("Branching")]
    public int branchStartIteration = 10;
    public int maxBranchDepth = 2;
    public float branchAngle = 35f;
    public float branchScaleMultiplier = 0.7f;

    [Header("Rendering Control")]
    [Range(0f, 1f)] public float renderProgress = 1f;
    public float growSpeed = 0.2f;

    [Header("Mesh Conforming")]
    public Transform conformTarget;
    [Range(0f, 1f)] public float blendToTarget = 0f;
    public float blendDistance = 5f;

    private List<Matrix4x4> matrices = new List<Matrix4x4>();
    private List<float> blendFactors = new List<float>();
    private bool _needsRebuild = true;

    private MeshCollider targetCollider;
    private MaterialPropertyBlock propertyBlock;

    private float _lastBlendToTarget;
    private Vector3 _lastTargetPosition;
    private Quaternion _lastTargetRotation;

    void Awake()
    {
        // The collider is looked up only here, so a conform target assigned later has no collider
        // cached and is not conformed to.
        CacheConformTarget();
    }

    void Update()
    {
        if (autoGrow)
        {
            renderProgress = Mathf.Clamp01(renderProgress + Time.deltaTime * growSpeed);
        }

        // In the editor a rebuild happens only on the first frame or after a change of target pose
        // or blend.
        if (Application.isPlaying || _needsRebuild || TargetMoved())
        {
            RebuildFractal();
            _needsRebuild = false;

            if (conformTarget)
            {
                _lastTargetPosition = conformTarget.position;
                _lastTargetRotation = conformTarget.rotation;
                _lastBlendToTarget = blendToTarget;
            }
        }

        RenderFractal();
    }

    bool TargetMoved()
    {
        if (!conformTarget) return false;
        return _lastTargetPosition != conformTarget.position ||
               _lastTargetRotation != conformTarget.rotation ||
               _lastBlendToTarget != blendToTarget;
    }

    void CacheConformTarget()
    {
        if (conformTarget != null)
        {
            targetCollider = conformTarget.GetComponent<MeshCollider>();
        }
    }

    void RebuildFractal()
    {
        matrices.Clear();
        blendFactors.Clear();
        GenerateBranch(transform.position, Quaternion.identity, 1f, 0, 0);
    }

    void GenerateBranch(Vector3 position, Quaternion rotation, float scale, int iteration, int depth)
    {
        // A chain stops after iterations steps; depth counts branch levels from 0, so levels 0
        // through maxBranchDepth are built.
        if (iteration >= iterations || depth > maxBranchDepth) return;

        Vector3 originalPosition = position;
        float blend = 0f;

        // The collider is cached in Awake, so the target is checked too in case it was cleared since.
        if (blendToTarget > 0f && targetCollider != null && conformTarget != null)
        {
            Vector3 dirToTarget = (conformTarget.position - position).normalized;
            Ray ray = new Ray(position, dirToTarget);

            if (targetCollider.Raycast(ray, out RaycastHit hit, blendDistance * 2f))
            {
                float dist = Vector3.Distance(position, hit.point);
                // With blendDistance 5, a hit 2 away and blendToTarget 0.5, blend is (5 - 2) / 5 *
                // 0.5 = 0.3; hits from 5 to 10 away give 0.
                blend = Mathf.Clamp01((blendDistance - dist) / blendDistance) * blendToTarget;
                position = Vector3.Lerp(position, hit.point, blend);
            }
        }

        matrices.Add(Matrix4x4.TRS(position, rotation, Vector3.one * scale));
        blendFactors.Add(blend);

        float twist = goldenAngle + spiralTwistOffset * depth;
        // The angle grows with the step index: at depth 0 with the default 137.5, step 2 sits at
        // 275 degrees.
        float angle = twist * Mathf.Deg2Rad * iteration;

        Vector3 localOffset = rotation * new Vector3(
            Mathf.Cos(angle),
            1f,
            Mathf.Sin(angle)
        ) * verticalOffset;

        // The next step starts from the unpulled position, so conforming does not pile up along
        // the chain.
        Vector3 newPos = originalPosition + localOffset;
        Quaternion newRot = rotation * Quaternion.Euler(0f, twist * iteration, 0f);
        float newScale = scale * scaleFactor;

        // Recurse trunk
        GenerateBranch(newPos, newRot, newScale, iteration + 1, depth);

        // Recurse branches after a few iterations
        if (iteration >= branchStartIteration)
        {
            // With the defaults, a depth-0 trunk of 100 instances spawns 2 branches at each of
            // steps 10 to 99, 180 in all, so the count rises steeply with maxBranchDepth.
            Quaternion leftRot = rotation * Quaternion.Euler(branchAngle, 0f, 0f);
            Quaternion rightRot = rotation * Quaternion.Euler(-branchAngle, 0f, 0f);
            float branchScale = newScale * branchScaleMultiplier;

            GenerateBranch(newPos, leftRot, branchScale, 0, depth + 1);
            GenerateBranch(newPos, rightRot, branchScale, 0, depth + 1);
        }
    }

    void RenderFractal()
    {
        if (material == null || mesh == null || matrices.Count == 0) return;
        if (propertyBlock == null) propertyBlock = new MaterialPropertyBlock();

        // For example, 250 instances at renderProgress 0.5 draw the first 125, in list order.
        int renderCount = Mathf.FloorToInt(matrices.Count * Mathf.Clamp01(renderProgress));
        // 1023 is the most instances DrawMeshInstanced takes in one call.
        for (int i = 0; i < renderCount; i += 1023)
        {
            int batchCount = Mathf.Min(1023, renderCount - i);
            List<Matrix4x4> batchMatrices = matrices.GetRange(i, batchCount);
            float[] batchBlends = blendFactors.GetRange(i, batchCount).ToArray();

            propertyBlock.Clear();
            propertyBlock.SetFloatArray("_BlendFactorArray", batchBlends);
            // The float array holds only this batch's factors, from index 0; the batch's start in
            // the full list is passed beside it.
            propertyBlock.SetInt("_BlendArrayOffset", i);

            Graphics.DrawMeshInstanced(mesh, 0, material, batchMatrices, propertyBlock);
        }
    }
}
