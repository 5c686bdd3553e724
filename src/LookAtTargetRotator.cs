/*
 * Turns this object each frame toward a target's position, by at most rotationSpeed degrees per
 * second.
 */
using UnityEngine;

public class LookAtTargetRotator : MonoBehaviour
{
    [Tooltip("Target to look at")]
    public Transform target;
    
    [Tooltip("Speed of rotation (degrees per second)")]
    public float rotationSpeed = 90f;
    
    [Tooltip("Use local space rotation instead of world")]
    public bool useLocalRotation = false;

    void Update()
    {
        if (target == null)
            return;

        Vector3 direction = target.position - transform.position;
        
        // Don't rotate if we're at the same position
        if (direction == Vector3.zero)
            return;

        Quaternion targetRotation = Quaternion.LookRotation(direction.normalized);

        // The world-space look rotation is applied as a local one, which matches the world result
        // only when the parent is unrotated.
        if (useLocalRotation)
        {
            transform.localRotation = Quaternion.RotateTowards(
                transform.localRotation, 
                targetRotation, 
                rotationSpeed * Time.deltaTime
            );
        }
        else
        {
            // At 90 degrees per second and 60 frames per second, each frame turns at most 1.5
            // degrees.
            transform.rotation = Quaternion.RotateTowards(
                transform.rotation, 
                targetRotation, 
                rotationSpeed * Time.deltaTime
            );
        }
    }
}
