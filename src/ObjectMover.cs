/*
 * Moves an object through a list of target positions, with one coroutine per step inside a
 * sequence coroutine. Each step travels from where the last one stopped to its target in distance
 * divided by speed seconds, shaped by an ease curve. Near its end a step can bend into the next
 * step's target along a quadratic curve. The sequence can loop, and StopSequence stops both
 * coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class MovementStep
{
    public Vector3 targetPosition;
    public bool lookAtDirection;
    public float moveSpeed = 1f;
    public float waitAfter = 0f;
    public AnimationCurve easeCurve = AnimationCurve.Linear(0, 0, 1, 1);

    [Header("Blending to next step")]
    public bool enableBlending = false;
    /// <summary>
    /// True reads targetPosition and moves in parent space; false uses world space.
    /// </summary>
    public bool useLocalPosition = true;

    [Range(0f, 1f)]
    public float blendStartT = 0.8f;  // when to start blending into the next move

    [Range(0f, 1f)]
    public float blendEndT = 1.0f;    // when to fully blend
}

public class ObjectMover : MonoBehaviour
{
    public List<MovementStep> movementSteps = new List<MovementStep>();
    public bool loop = false;
    public bool playOnStart = true;

    private Coroutine movementCoroutine;
    private Coroutine stepCoroutine;

    void Start()
    {
        if (playOnStart)
        {
            StartSequence();
        }
    }

    public void StartSequence()
    {
        // Stopping first keeps two sequences from driving the transform at once.
        StopSequence();
        movementCoroutine = StartCoroutine(RunSequence());
    }

    public void StopSequence()
    {
        if (movementCoroutine != null)
            StopCoroutine(movementCoroutine);
        // The step under way runs as its own coroutine, so it is stopped too.
        if (stepCoroutine != null)
            StopCoroutine(stepCoroutine);
    }

    IEnumerator RunSequence()
    {
        // The start space follows only the first step's useLocalPosition.
        if (movementSteps.Count == 0)
            yield break;
        Vector3 startPos = movementSteps[0].useLocalPosition ? transform.localPosition : transform.position;

        do
        {
            int passFrame = Time.frameCount;
            for (int i = 0; i < movementSteps.Count; i++)
            {
                MovementStep step = movementSteps[i];
                // The step coroutine is kept in a field so StopSequence can stop it; yielding it
                // waits for it to end.
                yield return stepCoroutine = StartCoroutine(MoveToStep(step, startPos));
                // Read back from the transform because a blended step ends off its target: with
                // blendEndT 1 it ends on the next step's target.
                startPos = step.useLocalPosition ? transform.localPosition : transform.position;

                if (step.waitAfter > 0f)
                    yield return new WaitForSeconds(step.waitAfter);
            }

            // A pass with no distance and no wait takes no frame; looping it again at once would
            // never yield.
            if (Time.frameCount == passFrame)
                yield return null;
        }
        while (loop);
    }

    IEnumerator MoveToStep(MovementStep step, Vector3 start)
    {
        Vector3 end = step.targetPosition;
        float distance = Vector3.Distance(start, end);
        // 10 units at moveSpeed 2 take 5 seconds; speed is floored at 0.01 so that zero or
        // negative speed cannot divide by zero.
        float duration = distance / Mathf.Max(step.moveSpeed, 0.01f);
        float t = 0f;

        Vector3? nextTarget = null;
        bool blending = false;

        // Try to get next step for blending
        int currentIndex = movementSteps.IndexOf(step);
        if (step.enableBlending && currentIndex + 1 < movementSteps.Count)
        {
            nextTarget = movementSteps[currentIndex + 1].targetPosition;
            blending = true;
        }

        Vector3 currentPos = start;
        // The blend's bezier begins where the straight path is at blendStartT.
        Vector3 blendStart = Vector3.Lerp(start, end, step.easeCurve.Evaluate(step.blendStartT));

        while (t < duration)
        {
            t += Time.deltaTime;
            float normT = Mathf.Clamp01(t / duration);
            float easedT = step.easeCurve.Evaluate(normT);

            Vector3 pos = Vector3.Lerp(start, end, easedT);

            // If blending enabled and entering blend phase, remap the position along a quadratic bezier
            if (blending && normT >= step.blendStartT && normT <= step.blendEndT && nextTarget.HasValue)
            {
                // With blendStartT 0.8, blendEndT 1 and normT 0.9, the phase is 0.5; at phase 0
                // the curve starts on blendStart, so the path has no jump.
                float blendPhase = Mathf.InverseLerp(step.blendStartT, step.blendEndT, normT);
                pos = QuadraticBezier(blendStart, end, nextTarget.Value, blendPhase);
            }

            currentPos = pos;
            if (step.useLocalPosition)
            {
                transform.localPosition = currentPos;
            }
            else
            {
                transform.position = currentPos;
            }
            

            if (step.lookAtDirection)
            {
                // The heading is the straight start-to-end direction, not the curve's, and is
                // eased in by Time.deltaTime * 5 each frame.
                Vector3 dir = (end - start).normalized;
                if (dir.sqrMagnitude > 0.01f)
                {
                    Quaternion lookRot = Quaternion.LookRotation(dir);
                    transform.rotation = Quaternion.Slerp(transform.rotation, lookRot, Time.deltaTime * 5f);
                }
            }

            yield return null;
        }

        // With zero duration the loop never runs, and this leaves the object at start.
        if (step.useLocalPosition)
        {
            transform.localPosition = currentPos;
        }
        else
        {
            transform.position = currentPos;
        }
    }

    /// <summary>
    /// Nested lerps: t 0 gives p0, t 1 gives p2, and points in between are pulled toward p1 without
    /// passing through it.
    /// </summary>
    Vector3 QuadraticBezier(Vector3 p0, Vector3 p1, Vector3 p2, float t)
    {
        Vector3 a = Vector3.Lerp(p0, p1, t);
        Vector3 b = Vector3.Lerp(p1, p2, t);
        return Vector3.Lerp(a, b, t);
    }
}
