using System.Collections.Generic;
using UnityEngine;

public class PrefabPool : MonoBehaviour
{
    public List<GameObject> prefabVariants;
    private int currentIndex = 0;

    /// <summary>
    /// Returns the current variant without advancing; CyclePrefab is what advances it.
    /// </summary>
    public GameObject GetCurrentPrefab()
    {
        if (prefabVariants.Count == 0) return null;
        return prefabVariants[currentIndex];
    }

    public void CyclePrefab()
    {
        if (prefabVariants.Count == 0) return;
        // Wraps around; with 3 variants the index runs 0, 1, 2, 0.
        currentIndex = (currentIndex + 1) % prefabVariants.Count;
    }
}
