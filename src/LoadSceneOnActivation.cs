using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Loads the listed scenes additively without activating them, and enables the timeline once every
/// load reaches 0.9 progress.
/// </summary>
public class LoadSceneOnActivation : MonoBehaviour
{
    [Tooltip("Names of scenes to load additively when this GameObject is enabled")]
    [SerializeField] private string[] sceneNames;

    // Dictionary to hold AsyncOperations for each loading scene
    public static Dictionary<string, AsyncOperation> sceneLoadOperations = new Dictionary<string, AsyncOperation>();

    [Tooltip("Timeline GameObject to enable after all scenes are loaded")]
    [SerializeField] private GameObject timelineGameObject;

    private int scenesLoadedCount = 0;

    void Start()
    {
        if (sceneNames == null || sceneNames.Length == 0)
        {
            Debug.LogWarning($"LoadSceneOnActivation on '{gameObject.name}' has no Scene Names set.");
            return;
        }

        scenesLoadedCount = 0;
        sceneLoadOperations.Clear();

        // Ensure timelineGameObject is initially disabled
        if (timelineGameObject != null)
        {
            timelineGameObject.SetActive(false);
        }

        // Load each scene asynchronously in parallel
        foreach (var name in sceneNames)
        {
            if (!string.IsNullOrEmpty(name))
            {
                var op = SceneManager.LoadSceneAsync(name, LoadSceneMode.Additive);
                // With activation held back, progress stops at 0.9, which is why the coroutine
                // waits for that value and not 1.
                op.allowSceneActivation = false; // Prevent immediate activation
                sceneLoadOperations[name] = op;
                StartCoroutine(TrackSceneLoad(op));
            }
        }
    }

    private IEnumerator TrackSceneLoad(AsyncOperation op)
    {
        // Wait until the scene is fully loaded
        while (op.progress < 0.9f)
        {
            yield return null;
        }

        scenesLoadedCount++;

        // If all scenes are loaded, enable the timelineGameObject; empty names were never loaded
        if (scenesLoadedCount >= System.Array.FindAll(sceneNames, n => !string.IsNullOrEmpty(n)).Length && timelineGameObject != null)
        {
            timelineGameObject.SetActive(true);
        }
    }

    void OnDisable()
    {
        // Unload each scene
        if (sceneNames != null)
        {
            foreach (var name in sceneNames)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    // Runs for every name even if loading never started or is still in progress.
                    SceneManager.UnloadSceneAsync(name);
                }
            }
        }
        sceneLoadOperations.Clear();

        // Disable the timelineGameObject
        if (timelineGameObject != null)
        {
            timelineGameObject.SetActive(false);
        }
    }
}
