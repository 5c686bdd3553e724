/*
 * One voxel of the exploding text. It stays kinematic until Explode hands it to physics with an
 * outward impulse and random spin. Implode makes it kinematic again and eases it back over 0.4
 * seconds to the local pose saved by SetOriginalPosition, so that call must come before Explode.
 */
using UnityEngine;
using System.Collections;

public class VoxelExplosionBlock : MonoBehaviour
{
    private Vector3 originalLocalPos;
    private Quaternion originalLocalRot;

    private Rigidbody rb;

    void Start()
    {
        rb = GetComponent<Rigidbody>();
        if (rb == null)
        {
            rb = gameObject.AddComponent<Rigidbody>();
        }
        rb.isKinematic = true;
        rb.useGravity = true;
    }

    public void SetOriginalPosition()
    {
        originalLocalPos = transform.localPosition;
        originalLocalRot = transform.localRotation;
    }

    public void Explode(Vector3 explosionOrigin, float force)
    {
        rb.isKinematic = false;
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;

        // The direction is normalized before up to 0.2 of random jitter is added, so distance from
        // the origin doesn't change how hard the block is pushed.
        Vector3 direction = (transform.position - explosionOrigin).normalized + Random.insideUnitSphere * 0.2f;
        rb.AddForce(direction * force, ForceMode.Impulse);
        rb.AddTorque(Random.onUnitSphere * force * 0.2f, ForceMode.Impulse);
    }

    public void Implode()
    {
        rb.isKinematic = true;  // Stop physics
        StartCoroutine(SnapBack());
    }

    IEnumerator SnapBack()
    {
        Vector3 startPos = transform.localPosition;
        Quaternion startRot = transform.localRotation;

        float time = 0f;
        float duration = 0.4f;

        while (time < duration)
        {
            transform.localPosition = Vector3.Lerp(startPos, originalLocalPos, time / duration);
            transform.localRotation = Quaternion.Slerp(startRot, originalLocalRot, time / duration);
            time += Time.deltaTime;
            yield return null;
        }

        // The loop stops with a fraction below 1, so the saved pose is set exactly here.
        transform.localPosition = originalLocalPos;
        transform.localRotation = originalLocalRot;
    }
}
