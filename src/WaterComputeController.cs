using UnityEngine;

/// <summary>
/// Renders a full-screen texture with a compute shader from particle positions and shows it on a
/// quad placed just in front of the target camera.
/// </summary>
[RequireComponent(typeof(Camera))]
public class WaterComputeController : MonoBehaviour
{
    [Header("Fluid Particles")]
    public ParticleSystem fluidParticles;

    [Header("Compute Shader & Settings")]
    public ComputeShader waterCompute;
    public int maxShaderParticles = 512;
    public float particleRadius = 0.5f;
    public float maxDistance = 100f;
    public float foamThreshold = 0.2f;

    [Header("Display")]
    public Material displayMaterial;                 // Unlit material w/ _MainTex
    public Texture2D noiseTexture;

    [Header("Camera")]
    public Camera targetCamera;

    private RenderTexture target;
    private ComputeBuffer particleBuffer;
    private int kernelHandle;
    private ParticleSystem.Particle[] particles;
    private GameObject screenQuad;

    void Start()
    {
        if (targetCamera == null)
            targetCamera = Camera.main;
        // Disabling the component on failure stops Update and leaves nothing allocated.
        if (targetCamera == null)
        {
            Debug.LogError("No camera assigned or found as MainCamera.");
            enabled = false;
            return;
        }

        if (fluidParticles == null
            || waterCompute == null
            || displayMaterial == null
            || noiseTexture == null)
        {
            Debug.LogError("Assign Fluid Particles, Compute Shader, Display Material, and Noise Texture in the Inspector.");
            enabled = false;
            return;
        }

        // 1) Create target (the rt you write into in the shader)
        target = new RenderTexture(targetCamera.pixelWidth,
                                    targetCamera.pixelHeight,
                                    0,
                                    RenderTextureFormat.ARGB32)
        {
            enableRandomWrite = true
        };
        target.Create();

        // Send that final color onto the quad
        displayMaterial.SetTexture("_MainTex", target);

        // 2) Kernel handle
        kernelHandle = waterCompute.FindKernel("CSMain");
        if (kernelHandle < 0)
        {
            Debug.LogError($"Compute shader kernel 'CSMain' not found in {waterCompute.name}.");
            enabled = false;
            return;
        }

        // 3) Particle arrays and buffer
        int count = Mathf.Min(fluidParticles.main.maxParticles, maxShaderParticles);
        particles = new ParticleSystem.Particle[count];
        // Four floats per particle to match the Vector4 entries uploaded in Update.
        particleBuffer = new ComputeBuffer(maxShaderParticles, sizeof(float) * 4);

        // 4) Bind buffer
        waterCompute.SetBuffer(kernelHandle, "_Particles", particleBuffer);

        // 5) Bind uniforms
        waterCompute.SetFloat("_ParticleRadius", particleRadius);
        waterCompute.SetFloat("_MaxDistance", maxDistance);
        waterCompute.SetFloat("_FoamThreshold", foamThreshold);

        // 6) Bind textures
        waterCompute.SetTexture(kernelHandle, "Result", target);
        waterCompute.SetTexture(kernelHandle, "_NoiseTex", noiseTexture);
        waterCompute.SetInt("_NoiseTexWidth", noiseTexture.width);
        waterCompute.SetInt("_NoiseTexHeight", noiseTexture.height);

        // Bind pixel‐grid dimensions
        waterCompute.SetInt("_Width", targetCamera.pixelWidth);
        waterCompute.SetInt("_Height", targetCamera.pixelHeight);

        // 7) Disable gravity for particles
        var main = fluidParticles.main;
        main.gravityModifier = 0f;

        // -------- Create a world‐space quad that will cover the entire viewport --------
        screenQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        screenQuad.name = "WaterFullscreenQuad";

        // Parent it under the camera so it always sits a tiny distance in front:
        screenQuad.transform.SetParent(targetCamera.transform, false);

        // Position it just 0.01 units in front of the near plane:
        screenQuad.transform.localPosition = new Vector3(0f, 0f, targetCamera.nearClipPlane + 0.01f);
        // Rotate so it faces the camera:
        screenQuad.transform.localRotation = Quaternion.identity;

        // Compute the height of the quad so it exactly fills the vertical FOV at near‐plane:
        //   height = 2 * tan(FOV/2) * nearClipPlane
        float halfHeight = Mathf.Tan(targetCamera.fieldOfView * Mathf.Deg2Rad * 0.5f) * (targetCamera.nearClipPlane + 0.01f);
        float quadHeight = halfHeight * 2f;
        float quadWidth = quadHeight * targetCamera.aspect;
        screenQuad.transform.localScale = new Vector3(quadWidth, quadHeight, 1f);

        // Assign the display material whose _MainTex = target:
        var mr = screenQuad.GetComponent<MeshRenderer>();
        mr.material = displayMaterial;
        // --------------------------------------------------------------------------------
    }

    void Update()
    {
        if (kernelHandle < 0 || !targetCamera)
            return;

        // A) Read particle positions → upload into particleBuffer
        int count = Mathf.Min(fluidParticles.GetParticles(particles), particles.Length);
        Vector4[] posArr = new Vector4[count];
        for (int i = 0; i < count; i++)
            posArr[i] = particles[i].position;

        // Only count entries are uploaded; _ParticleCount tells the kernel how many of them are
        // valid.
        particleBuffer.SetData(posArr);
        waterCompute.SetInt("_ParticleCount", count);

        // B) Inverse‐matrix uniforms
        waterCompute.SetMatrix("_CamInvProj", targetCamera.projectionMatrix.inverse);
        // cameraToWorldMatrix is already the inverse of the view matrix, so no further inversion
        // is needed.
        waterCompute.SetMatrix("_CamInvView", targetCamera.cameraToWorldMatrix);

        // Reposition the quad every frame so that it always sits in front of the camera.
        screenQuad.transform.SetPositionAndRotation(
            targetCamera.transform.position +
            targetCamera.transform.forward * (targetCamera.nearClipPlane + 0.01f),
            targetCamera.transform.rotation
        );

        // C) Dispatch
        int groupsX = Mathf.CeilToInt(targetCamera.pixelWidth / 8f);
        int groupsY = Mathf.CeilToInt(targetCamera.pixelHeight / 8f);
        waterCompute.Dispatch(kernelHandle, groupsX, groupsY, 1);
    }

    void OnDestroy()
    {
        // Release compute buffer
        particleBuffer?.Release();

        // Release RenderTexture
        if (target != null)
        {
            target.Release();
            target = null;
        }

        // D) Destroy the quad if we created it (so no stray geometry lingers)
        if (screenQuad != null)
            Destroy(screenQuad);
    }
}
