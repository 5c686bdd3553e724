using UnityEngine;

/// <summary>
/// Its Start and Update are empty, so it has no effect.
/// </summary>
public class NewMonoBehaviourScript : MonoBehaviour
{
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
