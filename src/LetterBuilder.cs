using UnityEngine;

/// <summary>
/// Builds one character of TextScroller as voxel blocks from its VoxelPatterns glyph, one block
/// per filled cell, as children of this object.
/// </summary>
public class LetterBuilder : MonoBehaviour
{
    public char letter;
    public PrefabPool prefabPool;

    void Start()
    {
        // A beat in the frame the letter was spawned may have built it already.
        if (transform.childCount == 0)
        {
            BuildLetter(letter);
        }
    }

    public void BuildLetter(char c)
    {
        if (prefabPool == null || !VoxelPatterns.Letters.TryGetValue(c, out string[] rows))
            return;

        GameObject prefab = prefabPool.GetCurrentPrefab();
        if (prefab == null)
            return;

        // Three columns plus one empty column of gap fit a glyph in the scroller's letter spacing.
        TextScroller scroller = transform.parent != null ? transform.parent.GetComponent<TextScroller>() : null;
        float blockSize = (scroller != null ? scroller.spacing : 1f) / 4f;

        for (int row = 0; row < rows.Length; row++)
        {
            for (int col = 0; col < rows[row].Length; col++)
            {
                if (rows[row][col] != '1')
                    continue;

                GameObject block = Instantiate(prefab, transform.position, transform.rotation, transform);
                // Rows are read top first, so the first row is placed highest.
                block.transform.localPosition = new Vector3(col, rows.Length - 1 - row, 0f) * blockSize;
                block.transform.localScale = Vector3.one * blockSize;
                if (block.GetComponent<VoxelExplosionBlock>() == null)
                {
                    block.AddComponent<VoxelExplosionBlock>();
                }
            }
        }
    }

    public void ClearLetter()
    {
        foreach (Transform block in transform)
        {
            Destroy(block.gameObject);
        }
    }
}
