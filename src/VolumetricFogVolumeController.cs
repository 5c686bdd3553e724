/*
 * Blends the settings of all FogVolumes by the camera's distance and writes the result into one
 * fog material, in edit mode as well as in play. Volumes are collected in Start, OnEnable and
 * OnValidate, and the camera is fetched each frame. UpdateFogParameters weights each volume inside
 * its radius, normalizes the weights, mixes every field and sets the matching shader property.
 * With no volume in range, the material keeps its last values.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteAlways]
public class VolumetricFogVolumeController : MonoBehaviour
{
    [Tooltip("Material using the VolumetricFog shader")]
    public Material fogMaterial;

    List<FogVolume> volumes = new List<FogVolume>();
    Camera _cam;

    void Start()
    {
        // The list is only rebuilt here, in OnEnable and in OnValidate, so a FogVolume added later
        // is not blended until one of them runs.
        volumes = new List<FogVolume>(GameObject.FindObjectsByType<FogVolume>(FindObjectsSortMode.None));
    }

    void OnEnable()
    {
        volumes = new List<FogVolume>(GameObject.FindObjectsByType<FogVolume>(FindObjectsSortMode.None));
        _cam = Camera.main;
        UpdateFogParameters();
    }
    void Update()
    {
        // Camera.main is fetched each frame so that a change of main camera is followed.
        _cam = Camera.main;
        UpdateFogParameters();
    }
    void OnValidate()
    {
        // OnValidate leaves _cam as it is, so before OnEnable has found a camera this call returns
        // without touching the material.
        volumes = new List<FogVolume>(GameObject.FindObjectsOfType<FogVolume>());
        UpdateFogParameters();
    }

    void UpdateFogParameters()
    {
        if (fogMaterial == null || volumes.Count == 0 || _cam == null)
            return;

        Vector3 camPos = _cam.transform.position;
        float totalWeight = 0f;
        float[] weights = new float[volumes.Count];

        // Collect per-volume weight by distance falloff
        for (int i = 0; i < volumes.Count; i++)
        {
            var v = volumes[i];
            if (v == null) continue;

            float dist = Vector3.Distance(camPos, v.transform.position);
            // smooth falloff between 0 and 1 based on radius
            float w = Mathf.Clamp01(1f - (dist / Mathf.Max(v.radius, 1e-4f)));
            weights[i] = w;
            totalWeight += w;
        }

        if (totalWeight <= 0f)
        {
            // nothing in range, leave the material as it is
            return;
        }

        // Blend everything by weight
        Color blendedBottom = Color.black;
        Color blendedTop = Color.black;
        float blendedStart = 0f, blendedMax = 0f;
        float blendedFalloff = 0f;
        Vector3 blendedNoiseMove = Vector3.zero;
        float blendedDensityMult = 0f, blendedTiling = 0f, blendedThreshold = 0f, blendedOffset = 0f;
        float blendedMaxDist = 0f, blendedStep = 0f;
        Color blendedLightColor = Color.black;
        float blendedLightScattering = 0f;

        for (int i = 0; i < volumes.Count; i++)
        {
            var v = volumes[i];
            if (v == null) continue;

            // Normalized weights sum to 1, so each result stays between the volumes' own values.
            // For example, weights 0.6 and 0.2 become 0.75 and 0.25, which blends fogMaxHeight 10
            // and 20 to 12.5.
            float w = weights[i] / totalWeight;
            blendedBottom += v.bottomColor * w;
            blendedTop += v.topColor * w;
            blendedStart += v.fogStartHeight * w;
            blendedMax += v.fogMaxHeight * w;
            blendedFalloff += v.heightFalloff * w;
            blendedNoiseMove += v.noiseMovement * w;
            blendedDensityMult += v.densityMultiplier * w;
            blendedTiling += v.noiseTiling * w;
            blendedThreshold += v.densityThreshold * w;
            blendedOffset += v.noiseOffset * w;
            blendedMaxDist += v.maxDistance * w;
            blendedStep += Mathf.Max(v.stepSize, 0f) * w;
            blendedLightColor += v.lightContribution * w;
            blendedLightScattering += v.lightScattering * w;
        }
        blendedStep = Mathf.Max(blendedStep, 0f);

        // Push to material
        fogMaterial.SetColor("_BottomColor", blendedBottom);
        fogMaterial.SetColor("_TopColor", blendedTop);
        fogMaterial.SetFloat("_FogHeight", blendedStart);
        fogMaterial.SetFloat("_FogMaxHeight", blendedMax);
        fogMaterial.SetFloat("_HeightFalloff", blendedFalloff);
        fogMaterial.SetVector("_NoiseMovement", blendedNoiseMove);
        fogMaterial.SetFloat("_DensityMultiplier", blendedDensityMult);
        fogMaterial.SetFloat("_NoiseTiling", blendedTiling);
        fogMaterial.SetFloat("_DensityThreshold", blendedThreshold);
        fogMaterial.SetFloat("_NoiseOffset", blendedOffset);
        fogMaterial.SetFloat("_MaxDistance", blendedMaxDist);
        fogMaterial.SetFloat("_StepSize", blendedStep);
        fogMaterial.SetColor("_LightContribution", blendedLightColor);
        fogMaterial.SetFloat("_LightScattering", blendedLightScattering);
    }

    void OnDrawGizmos()
    {
        if (volumes == null) return;
        Gizmos.color = Color.cyan;
        foreach (var v in volumes)
        {
            if (v == null) continue;
            Gizmos.DrawWireSphere(v.transform.position, v.radius);
        }
    }
}
