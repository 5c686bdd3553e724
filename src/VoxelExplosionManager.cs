/*
 * Runs an explode-and-reassemble cycle over the VoxelExplosionBlocks under scrollerRoot, started
 * by the X and C keys or by calls from elsewhere. Explode pauses the TextScroller, saves each
 * block's pose, blasts the blocks away from scrollerRoot's position and schedules Implode after
 * 1.5 seconds. Implode pulls them back, and 0.6 seconds later Unlock clears IsExplodingOrImploding
 * and resumes scrolling.
 */
using UnityEngine;

public class VoxelExplosionManager : MonoBehaviour
{
    public Transform scrollerRoot;
    public float explosionForce = 5f;

    public bool IsExplodingOrImploding { get; private set; } = false;

    public TextScroller textScroller;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.X)) Explode();
        if (Input.GetKeyDown(KeyCode.C)) Implode();
    }

    public void Explode()
    {
        if (IsExplodingOrImploding) return;

        IsExplodingOrImploding = true;

        if (textScroller != null)
        {
            textScroller.isScrolling = false;
        }

        foreach (var block in scrollerRoot.GetComponentsInChildren<VoxelExplosionBlock>())
        {
            block.SetOriginalPosition();  // Set originals right at Explode
        }

        foreach (var block in scrollerRoot.GetComponentsInChildren<VoxelExplosionBlock>())
        {
            block.Explode(scrollerRoot.position, explosionForce);
        }

        Invoke(nameof(Implode), 1.5f);  // Auto trigger Implode
    }

    public void Implode()
    {
        // An implode by hand replaces the pending auto implode, which would cut a later explosion short.
        CancelInvoke(nameof(Implode));
        foreach (var block in scrollerRoot.GetComponentsInChildren<VoxelExplosionBlock>())
        {
            block.Implode();
        }

        // 0.6 seconds outlasts the blocks' 0.4-second snap-back, so the flag clears only once they
        // are home.
        Invoke(nameof(Unlock), 0.6f);
    }

    private void Unlock()
    {
        IsExplodingOrImploding = false;

        // Resume text scroller
        if (textScroller != null)
        {
            textScroller.isScrolling = true;
        }
    }
}
