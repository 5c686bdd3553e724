/*
 * Gives the attached Rigidbody a randomly directed impulse when the pulse trigger value rises past
 * 0.1 and, if enabled, once per interval. Update checks both sources each frame, and either one
 * calls ApplyRandomForce, which weights a random vector per axis, normalizes it and scales it by a
 * jittered strength.
 */
using UnityEngine;

public class RandomForcePulse : MonoBehaviour {
    [SerializeField, Range(0f, 6f)] private float forceStrength = 3f;
    [SerializeField, Range(0f, 1f)] private float randomness = 0.5f;

    /// <summary>
    /// With the default weights only x is nonzero, so pulses push along plus or minus x; if all
    /// three weights are 0 the normalized vector is zero and no force results.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float xAxisWeight = 1f;
    [SerializeField, Range(0f, 1f)] private float yAxisWeight;
    [SerializeField, Range(0f, 1f)] private float zAxisWeight;

    [SerializeField, Range(0f, 1f)] private float pulseTrigger = 0f;

    [Header("Debug/Interval Trigger")]
    [SerializeField] private bool useIntervalPulse = false;
    [SerializeField, Min(0.01f)] private float intervalSeconds = 1f;

    private Rigidbody rb;
    private float lastPulseTrigger = 0f;
    private float intervalTimer = 0f;

    public float ForceStrength { get => forceStrength; set => forceStrength = value; }
    public float Randomness { get => randomness; set => randomness = value; }

    public float XAxisWeight { get => xAxisWeight; set => xAxisWeight = value; }
    public float YAxisWeight { get => yAxisWeight; set => yAxisWeight = value; }
    public float ZAxisWeight { get => zAxisWeight; set => zAxisWeight = value; }

    public float PulseTrigger { get => pulseTrigger; set => pulseTrigger = value; }

    public bool UseIntervalPulse { get => useIntervalPulse; set => useIntervalPulse = value; }
    public float IntervalSeconds { get => intervalSeconds; set => intervalSeconds = value; }

    private void Start() {
        rb = GetComponent<Rigidbody>();
    }

    private void Update() {
        // Check if the trigger value has increased and is above the threshold
        if (PulseTrigger > lastPulseTrigger && PulseTrigger > 0.1f) {
            ApplyRandomForce();
        }
        // Storing the value every frame makes only a rise fire: 0 to 0.2 fires, 0.2 to 0.5 fires
        // again, and holding 0.5 fires nothing.
        lastPulseTrigger = PulseTrigger;

        // Interval timer
        if (useIntervalPulse && intervalSeconds > 0f) {
            intervalTimer += Time.deltaTime;
            if (intervalTimer >= intervalSeconds) {
                ApplyRandomForce();
                // Resetting to zero drops any time past the interval, so long frames stretch the
                // period slightly.
                intervalTimer = 0f;
            }
        }
    }

    /// <summary>
    /// With strength 3 and randomness 0.5, the magnitude is drawn from 1.5 to 4.5. With no
    /// Rigidbody found in Start, nothing is applied.
    /// </summary>
    private void ApplyRandomForce() {
        if (rb == null) { return; }

        // Create a random direction vector with axis weights
        Vector3 randomDirection = new Vector3(
            XAxisWeight * Random.Range(-1f, 1f),
            YAxisWeight * Random.Range(-1f, 1f),
            ZAxisWeight * Random.Range(-1f, 1f)
        ).normalized;

        // Apply randomness to force strength
        float finalForceStrength = ForceStrength * Random.Range(1f - Randomness, 1f + Randomness);

        // Apply the force as an impulse
        rb.AddForce(randomDirection * finalForceStrength, ForceMode.Impulse);
    }
}
