/*
 * Jitters an object around its starting local pose with Perlin noise. Start records the pose and a
 * random seed; each Update rebuilds position and rotation from that pose, so offsets never pile
 * up.
 */
using UnityEngine;

[RequireComponent(typeof(Transform))]
public class ObjectRandomMover : MonoBehaviour
{
    [Header("Position Glitch Settings")]
    public bool affectPositionX = true;
    public bool affectPositionY = true;
    public bool affectPositionZ = true;
    public float positionAmplitude = 0.1f;
    public float positionFrequency = 1f;
    public float positionScale = 1f;

    [Header("Rotation Glitch Settings")]
    public bool affectRotationX = false;
    public bool affectRotationY = true;
    public bool affectRotationZ = false;
    public float rotationAmplitude = 5f;
    public float rotationFrequency = 1f;
    public float rotationScale = 1f;

    private Vector3 initialPosition;
    private Quaternion initialRotation;
    private float seed;

    void Start()
    {
        initialPosition = transform.localPosition;
        initialRotation = transform.localRotation;
        // A random seed gives each instance its own noise path.
        seed = Random.value * 1000f;
    }

    void Update()
    {
        float time = Time.time;

        // Position noise
        Vector3 posOffset = Vector3.zero;
        // Noise is mapped from about 0..1 to about -1..1, and each axis reads at its own offsets,
        // so the axes do not move in lockstep.
        if (affectPositionX) posOffset.x = Mathf.PerlinNoise(seed, time * positionFrequency) * 2f - 1f;
        if (affectPositionY) posOffset.y = Mathf.PerlinNoise(seed + 100f, time * positionFrequency + 10f) * 2f - 1f;
        if (affectPositionZ) posOffset.z = Mathf.PerlinNoise(seed + 200f, time * positionFrequency + 20f) * 2f - 1f;

        // Amplitude 0.1 and scale 1 keep each axis within about 0.1 units of the start.
        posOffset *= positionAmplitude * positionScale;
        transform.localPosition = initialPosition + posOffset;

        // Rotation noise
        Vector3 eulerOffset = Vector3.zero;
        if (affectRotationX) eulerOffset.x = (Mathf.PerlinNoise(seed + 300f, time * rotationFrequency + 30f) * 2f - 1f) * rotationAmplitude * rotationScale;
        if (affectRotationY) eulerOffset.y = (Mathf.PerlinNoise(seed + 400f, time * rotationFrequency + 40f) * 2f - 1f) * rotationAmplitude * rotationScale;
        if (affectRotationZ) eulerOffset.z = (Mathf.PerlinNoise(seed + 500f, time * rotationFrequency + 50f) * 2f - 1f) * rotationAmplitude * rotationScale;

        // The offset is multiplied after the start rotation, so it turns about the object's own
        // axes; amplitude 5 gives about ±5 degrees.
        transform.localRotation = initialRotation * Quaternion.Euler(eulerOffset);
    }
}
