using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Spawns one child per character of text once its position nears the camera view, and destroys it
/// again after it leaves past the left margin.
/// </summary>
public class TextScroller : MonoBehaviour
{
    [Header("Text Settings")]
    public string text = "HELLO WORLD";
    public float spacing = 1f;          // Local X-axis spacing between letters
    public PrefabPool prefabPool;

    [Header("Scroll Settings")]
    public float scrollSpeed = 1f;      // Metres per second, leftwards
    public bool isScrolling = true;

    [Header("Wave Settings")]
    public float waveAmplitude = 1f;    // Vertical amplitude of wave
    public float waveFrequency = 1f;    // Oscillations per second
    /// <summary>
    /// Multiplied by each letter's local X, so with spacing 1 and offset 0.5 the third letter (x =
    /// 2) starts one radian ahead of the first.
    /// </summary>
    public float wavePhaseOffset = 0.5f;// Phase shift per unit of letter X

    [Header("Spawn/Removal Settings")]
    [Tooltip("Fraction of screen width off-screen to still spawn or hold before removal")]
    [Range(0f, 1f)]
    public float spawnMargin = 0.2f;

    /// <summary>
    /// One entry per character, kept for the life of the scroller; spawned and instance change
    /// together, so a letter can be spawned again after cleanup.
    /// </summary>
    class LetterData
    {
        public char letter;
        public Vector3 localPos;
        public bool spawned;
        public GameObject instance;
    }

    private List<LetterData> letterDefinitions = new List<LetterData>();
    private Camera mainCam;

    void Start()
    {
        mainCam = Camera.main;
        if (mainCam == null)
        {
            Debug.LogError("No Camera tagged 'MainCamera' in scene.");
        }

        // Compute local-space positions for each letter
        Vector3 pos = Vector3.zero;
        // Spaces and repeated characters still get a slot, so each character sits at index times
        // spacing; "HI!" gives x = 0, 1, 2 with spacing 1.
        foreach (char c in text)
        {
            letterDefinitions.Add(new LetterData
            {
                letter = c,
                localPos = pos,
                spawned = false,
                instance = null
            });
            pos.x += spacing;
        }
    }

    void Update()
    {
        // Scroll parent GameObject leftwards
        if (isScrolling)
        {
            transform.position += Vector3.left * scrollSpeed * Time.deltaTime;
        }

        // Spawn letters once in view
        TrySpawnLetters();
        // Remove letters once off-screen left + margin
        CleanupLetters();
    }

    void TrySpawnLetters()
    {
        for (int i = 0; i < letterDefinitions.Count; i++)
        {
            LetterData data = letterDefinitions[i];
            if (data.spawned) continue;

            Vector3 worldPos = transform.TransformPoint(data.localPos);
            // Relies on mainCam from Start; the null case is only logged there.
            Vector3 view = mainCam.WorldToViewportPoint(worldPos);
            bool inFrontOfCamera = view.z > 0f;
            // With spawnMargin 0.2 a letter spawns anywhere from viewport x -0.2 to 1.2, so it is
            // built before it becomes visible.
            bool inHorizontalView = view.x >= -spawnMargin && view.x <= 1f + spawnMargin;

            if (inFrontOfCamera && inHorizontalView)
            {
                SpawnLetter(data);
            }
        }
    }

    void SpawnLetter(LetterData data)
    {
        // Create instance as child of TextScroller
        GameObject instance = new GameObject($"Letter_{data.letter}");
        instance.transform.SetParent(transform);
        instance.transform.localPosition = data.localPos;

        // First attach the animator so that 'amplitude' etc. are set before building
        var waveAnim = instance.AddComponent<WaveLetterAnimator>();
        waveAnim.amplitude = waveAmplitude;
        waveAnim.frequency = waveFrequency;
        waveAnim.phaseOffset = data.localPos.x * wavePhaseOffset;

        // Then attach LetterBuilder and let it Start() (and thus build + init)
        var builder = instance.AddComponent<LetterBuilder>();
        builder.letter = data.letter;
        builder.prefabPool = prefabPool;   // Pass the pool reference

        // Mark the letter as spawned
        data.spawned = true;
        data.instance = instance;
    }

    void CleanupLetters()
    {
        for (int i = 0; i < letterDefinitions.Count; i++)
        {
            LetterData data = letterDefinitions[i];
            // The instance check skips entries whose object was destroyed elsewhere.
            if (!data.spawned || data.instance == null) continue;

            Vector3 worldPos = data.instance.transform.position;
            Vector3 view = mainCam.WorldToViewportPoint(worldPos);

            // Remove when beyond left edge + margin
            if (view.z > 0f && view.x < -spawnMargin)
            {
                Destroy(data.instance);
                data.instance = null;
                data.spawned = false;
            }
        }
    }
}
