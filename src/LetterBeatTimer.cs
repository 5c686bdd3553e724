/*
 * Every beatFrequency seconds, advances the PrefabPool and rebuilds each active LetterBuilder
 * under scrollerRoot with its letter, then calls OnBeat on each LetterAnimator there.
 */
using UnityEngine;

public class LetterBeatTimer : MonoBehaviour
{
    public float beatFrequency = 0.5f;
    public Transform scrollerRoot;

    private float timer = 0f;
    public PrefabPool prefabPool; // Reference to cycling pool
    VoxelExplosionManager explosionManager;

    void Start()
    {
        explosionManager = GetComponent<VoxelExplosionManager>();
    }

    void Update()
    {
        timer += Time.deltaTime;

        if (timer >= beatFrequency)
        {
            timer = 0f;

            if (prefabPool != null)
            {
                // While the VoxelExplosionManager on this object is busy, this return skips the
                // whole beat, animators included; the timer is already reset, so the next try
                // comes a full period later.
                if (explosionManager != null && explosionManager.IsExplodingOrImploding)
                {
                    // Exploding or imploding, skip cycling prefabs for now
                    return;
                }
                prefabPool.CyclePrefab();

                foreach (var builder in scrollerRoot.GetComponentsInChildren<LetterBuilder>())
                {
                    builder.ClearLetter();
                    builder.BuildLetter(builder.letter);
                }
            }

            foreach (var animator in scrollerRoot.GetComponentsInChildren<LetterAnimator>())
            {
                animator.OnBeat();
            }
        }
    }
}
