using UnityEngine;

/// <summary>
/// Base type of the per-letter animations; LetterBeatTimer calls OnBeat on every one of them on
/// each beat.
/// </summary>
public abstract class LetterAnimator : MonoBehaviour
{
    public abstract void OnBeat();
}
