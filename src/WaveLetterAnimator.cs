using UnityEngine;

/// <summary>
/// Moves its letter up and down on a sine wave about the position it was spawned at, and pulses
/// its scale on each beat.
/// </summary>
public class WaveLetterAnimator : LetterAnimator
{
    [Header("Wave")]
    [Tooltip("Height of the wave")]
    public float amplitude = 1f;
    [Tooltip("Oscillations per second")]
    public float frequency = 1f;
    [Tooltip("Phase in radians")]
    public float phaseOffset = 0f;

    // A beat scales the letter up by this much, easing back at this rate per second.
    private const float BeatScale = 0.3f;
    private const float BeatDecay = 4f;

    private Vector3 basePosition;
    private float pulse;

    void Start()
    {
        basePosition = transform.localPosition;
    }

    void Update()
    {
        float wave = Mathf.Sin(2f * Mathf.PI * frequency * Time.time + phaseOffset) * amplitude;
        transform.localPosition = basePosition + Vector3.up * wave;

        // The pulse eases back towards zero, so a beat reads as a short pop.
        pulse = Mathf.Lerp(pulse, 0f, BeatDecay * Time.deltaTime);
        transform.localScale = Vector3.one * (1f + pulse);
    }

    public override void OnBeat()
    {
        pulse = BeatScale;
    }
}
