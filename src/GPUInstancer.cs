/*
 * Turns on GPU instancing for the shared material of this object's renderer.
 */
using UnityEngine;

public class GPUInstancer : MonoBehaviour
{
    void Start()
    {
        GetComponent<Renderer>().sharedMaterial.enableInstancing = true;
    }
}
