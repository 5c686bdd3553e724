/*
 * Holds one fog volume's settings and does nothing by itself. VolumetricFogVolumeController
 * weights each volume by the camera's distance inside its radius and blends every field here into
 * the fog material.
 */
using UnityEngine;

[ExecuteAlways]
public class FogVolume : MonoBehaviour
{
    [Header("Height Levels")]
    public float fogStartHeight;
    public float noiseOffset;
    // Radius within which this volume influences the fog
    [Tooltip("Radius within which this volume influences the fog (for smooth falloff)")]
    public float radius = 10f;

    [Header("Color Gradient")]
    public Color bottomColor = Color.white;
    public Color topColor = Color.white;
    public float fogMaxHeight = 10f;
    public float heightFalloff = 1f;

    [Header("Noise & Density")]
    public Vector3 noiseMovement = Vector3.zero;
    public float densityMultiplier = 1f;
    public float noiseTiling = 1f;
    public float densityThreshold = 0.1f;

    [Header("Raymarching")]
    public float maxDistance = 100f;

    /// <summary>
    /// Min only limits the inspector; the controller also treats a negative step size as 0 when
    /// blending.
    /// </summary>
    [Min(0)]
    public float stepSize = 1f;

    [Header("Lighting")]
    [ColorUsage(true, true)] 
    public Color lightContribution = Color.white;
    
    public float lightScattering = 0.2f;
}
