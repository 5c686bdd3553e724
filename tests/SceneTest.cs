using UnityEngine;
using Xunit;

// The engine has one scene, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts from an empty scene in edit mode, as the example does.</summary>
public abstract class SceneTest
{
    protected const float Dt = 1f / 32f;

    protected SceneTest()
    {
        EngineHost.Clear();
        UnityEngine.Random.InitState(1);
    }

    protected static void Run(float seconds)
    {
        for (int i = 0; i < Mathf.RoundToInt(seconds / Dt); i++) EngineHost.RunFrame(Dt);
    }

    protected static void Near(float expected, float actual, float tolerance = 1e-3f) =>
        Assert.InRange(actual, expected - tolerance, expected + tolerance);

    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");
}
