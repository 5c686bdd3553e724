using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Per-target settings plus runtime state that BlendShapeCycleController advances each frame.
/// </summary>
[System.Serializable]
public class BlendShapeTarget
{
    [Tooltip("Reference to the object with the ShapeKeyColliderUpdater component")]
    public ShapeKeyColliderUpdater targetUpdater;

    [Tooltip("Blend shape index to modify")]
    public int shapeKeyIndex;

    /// <summary>
    /// Blend shape weights, normally from 0 to 100.
    /// </summary>
    [Tooltip("Values to cycle through (0-100)")]
    public float[] blendShapeValues = new float[] { 0f, 50f, 100f };

    [Tooltip("Interval (in seconds) between each update")]
    public float intervalSeconds = 2f;

    [Tooltip("Transition time (in seconds) for lerping between values")]
    public float transitionTime = 0.5f;

    [HideInInspector] public float timer = 0f;
    [HideInInspector] public int currentIndex = 0;
    [HideInInspector] public float lerpTimer = 0f;
    [HideInInspector] public float previousValue = 0f;
    [HideInInspector] public bool isLerping = false;
}

public class BlendShapeCycleController : MonoBehaviour
{
    [Tooltip("List of blend shape targets to control")]
    public List<BlendShapeTarget> targets = new List<BlendShapeTarget>();

    void Reset()
    {
        targets = new List<BlendShapeTarget> { new BlendShapeTarget() };
    }

    void Update()
    {
        // Targets are independent; each keeps its own timers and index.
        foreach (var target in targets)
        {
            if (target.blendShapeValues == null || target.blendShapeValues.Length == 0)
                continue;

            // Increment timer for the interval between cycles
            target.timer += Time.deltaTime;

            if (target.isLerping)
            {
                // Increment lerp timer
                target.lerpTimer += Time.deltaTime;
                // The 0.0001 floor avoids division by zero, so a transition time of 0 finishes in
                // one frame.
                float lerpT = Mathf.Clamp01(target.lerpTimer / Mathf.Max(0.0001f, target.transitionTime));

                // Interpolate between the previous value and the target value
                float interpolatedValue = Mathf.Lerp(target.previousValue, target.blendShapeValues[target.currentIndex], lerpT);

                // Update the blend shape value on the updater's visual renderer if available
                SkinnedMeshRenderer smr = null;
                if (target.targetUpdater != null && target.targetUpdater.visualRenderer != null)
                {
                    smr = target.targetUpdater.visualRenderer;
                }
                else
                {
                    // Fallback: try to find a SkinnedMeshRenderer on this object
                    smr = GetComponent<SkinnedMeshRenderer>();
                }

                // An out-of-range index or missing mesh skips the write, but the lerp and updater
                // call still proceed.
                if (smr != null && target.shapeKeyIndex >= 0 &&
                    smr.sharedMesh != null &&
                    target.shapeKeyIndex < smr.sharedMesh.blendShapeCount)
                {
                    smr.SetBlendShapeWeight(target.shapeKeyIndex, interpolatedValue);
                }

                // Optionally, update the updater component which may trigger collider recalculation
                if (target.targetUpdater != null)
                {
                    target.targetUpdater.UpdateColliderFromCurrentBlendShape();
                }

                // When the transition is complete, stop lerping.
                if (lerpT >= 1f)
                {
                    target.isLerping = false;
                }
            }
            else if (target.timer >= target.intervalSeconds)
            {
                // Before starting a new lerp, capture the current blend shape value as the previous value
                float currentValue = 0f;
                SkinnedMeshRenderer smr = null;
                if (target.targetUpdater != null && target.targetUpdater.visualRenderer != null)
                {
                    smr = target.targetUpdater.visualRenderer;
                }
                else
                {
                    smr = GetComponent<SkinnedMeshRenderer>();
                }

                if (smr != null && target.shapeKeyIndex >= 0 &&
                    smr.sharedMesh != null &&
                    target.shapeKeyIndex < smr.sharedMesh.blendShapeCount)
                {
                    currentValue = smr.GetBlendShapeWeight(target.shapeKeyIndex);
                }

                // Starting from the actual weight means outside changes are blended from, not
                // jumped over.
                target.previousValue = currentValue;

                // Advance the current index to the next value
                target.currentIndex = (target.currentIndex + 1) % target.blendShapeValues.Length;

                // Reset lerp parameters and start the lerp
                target.lerpTimer = 0f;
                target.isLerping = true;
                target.timer = 0f;
            }
        }
    }
}
