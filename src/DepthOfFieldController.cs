/*
 * Points a URP depth-of-field override at a target object by writing the camera-to-target distance
 * as the focus distance. Start fills in a missing camera or volume by search when allowed. It
 * disables the component if the target, camera or volume is still missing, and otherwise gets or
 * adds the DepthOfField override on the volume's profile. Update then rewrites the focus only
 * while playing. The public setters swap references at run time, but only SetGlobalVolume fetches
 * the override again.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

[ExecuteInEditMode]
public class DepthOfFieldController : MonoBehaviour
{
    [Header("Target Settings")]
    [SerializeField] private GameObject targetObject;
    [SerializeField] private Camera targetCamera;
    
    [Header("Optional Settings")]
    [SerializeField] private bool autoFindCamera = true;
    [SerializeField] private bool autoFindGlobalVolume = true;
    [SerializeField] private bool enableDepthOfField = true;
    [SerializeField] private bool updateInEditor = true;
    
    [Header("Global Volume")]
    [SerializeField] private Volume globalVolume;
    
    private DepthOfField depthOfField;
    private Vector3 lastTargetPosition;
    private Vector3 lastCameraPosition;
    
    void Start()
    {
        // Auto-find camera if enabled and not assigned
        if (autoFindCamera && targetCamera == null)
        {
            // Camera.main is null when no enabled camera is tagged MainCamera; only then is the
            // first camera found in the scene used.
            targetCamera = Camera.main;
            if (targetCamera == null)
            {
                targetCamera = FindFirstObjectByType<Camera>();
            }
        }
        
        // Auto-find global volume if enabled and not assigned
        if (autoFindGlobalVolume && globalVolume == null)
        {
            globalVolume = FindFirstObjectByType<Volume>();
        }
        
        // Validate references
        if (targetObject == null)
        {
            // Disabling stops Update calls, and Start does not run again on re-enabling, so after
            // these returns the override stays unset.
            Debug.LogError("DepthOfFieldController: Target Object is not assigned!");
            enabled = false;
            return;
        }
        
        if (targetCamera == null)
        {
            Debug.LogError("DepthOfFieldController: Target Camera not found!");
            enabled = false;
            return;
        }
        
        if (globalVolume == null)
        {
            Debug.LogError("DepthOfFieldController: Global Volume not found!");
            enabled = false;
            return;
        }
        
        // Initialize depth of field component
        if (!globalVolume.profile.TryGet<DepthOfField>(out depthOfField))
        {
            // With false the added override has none of its parameters overridden;
            // UpdateDepthOfField turns on the two parameters it writes.
            depthOfField = globalVolume.profile.Add<DepthOfField>(false);
        }
        
        if (enableDepthOfField)
        {
            // When enableDepthOfField is false, the override's active flag is left as the profile
            // had it.
            depthOfField.active = true;
        }
        
        // Initialize tracking positions
        UpdatePositionTracking();
    }
    
    void OnEnable()
    {
    }
    
    void OnDisable()
    {
    }
    
    bool HasPositionChanged()
    {
        // False when a reference is missing, so nothing is reported as changed.
        if (targetObject == null || targetCamera == null) return false;
        
        return targetObject.transform.position != lastTargetPosition ||
               targetCamera.transform.position != lastCameraPosition;
    }
    
    void UpdatePositionTracking()
    {
        if (targetObject != null)
        {
            lastTargetPosition = targetObject.transform.position;
        }
        
        if (targetCamera != null)
        {
            lastCameraPosition = targetCamera.transform.position;
        }
    }
    
    void UpdateDepthOfField()
    {
        if (depthOfField == null || targetObject == null || targetCamera == null) return;
        
        // Calculate distance from camera to target
        float distance = Vector3.Distance(targetCamera.transform.position, targetObject.transform.position);
        
        // Focus distance acts only in Bokeh mode and with its override on, which an added or
        // untouched override lacks
        depthOfField.mode.Override(DepthOfFieldMode.Bokeh);
        // A camera at (0, 0, 0) and a target at (3, 0, 4) give a focus distance of 5.
        depthOfField.focusDistance.Override(distance);
    }
    
    void Update()
    {
        // Only update while playing
        if (Application.isPlaying)
        {
            UpdateDepthOfField();
        }
    }
    
    // Public methods for runtime control
    public void SetTargetObject(GameObject target)
    {
        targetObject = target;
    }
    
    public void SetCamera(Camera camera)
    {
        targetCamera = camera;
    }
    
    public void SetGlobalVolume(Volume volume)
    {
        globalVolume = volume;
        if (globalVolume != null && globalVolume.profile != null)
        {
            // A null volume or profile leaves depthOfField pointing at the previous override.
            if (!globalVolume.profile.TryGet<DepthOfField>(out depthOfField))
            {
                depthOfField = globalVolume.profile.Add<DepthOfField>(false);
            }
        }
    }
    
    public void SetDepthOfFieldEnabled(bool enabled)
    {
        if (depthOfField != null)
        {
            depthOfField.active = enabled;
        }
    }
    
    public float GetFocusDistance()
    {
        // Zero means no override is known, not a real focus distance.
        return depthOfField != null ? depthOfField.focusDistance.value : 0f;
    }
}
