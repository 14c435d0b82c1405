// Stand-in for UnityEngine's Input and Time: keys and axes answer what the host holds, and time
// advances with the frames that the host runs (see EngineLoop).
using System.Collections.Generic;

namespace UnityEngine;

public static class Input
{
    private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    private static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();

    public static bool GetKey(KeyCode key) => Held.Contains(key);

    public static float GetAxis(string axisName) => Axes.TryGetValue(axisName, out float value) ? value : 0f;

    /// <summary>The stand-in's own: the host presses (true) or lets go of (false) a key.</summary>
    public static void SetKey(KeyCode key, bool down)
    {
        if (down) Held.Add(key);
        else Held.Remove(key);
    }

    /// <summary>The stand-in's own: the host moves an axis ("Vertical", "Horizontal") to a value.</summary>
    public static void SetAxis(string axisName, float value) => Axes[axisName] = Mathf.Clamp(value, -1f, 1f);

    internal static void Reset()
    {
        Held.Clear();
        Axes.Clear();
    }
}

public enum KeyCode
{
    None = 0, Return = 13, Space = 32,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftShift = 304, LeftControl = 306, LeftAlt = 308,
}

public static class Time
{
    public static float deltaTime { get; private set; }
    public static float time { get; private set; }
    public static int frameCount { get; private set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float fixedTime { get; private set; }

    internal static void Advance(float dt)
    {
        deltaTime = dt;
        time += dt;
        frameCount++;
        while (fixedTime + fixedDeltaTime <= time + 1e-6f) fixedTime += fixedDeltaTime;
    }

    internal static void Reset()
    {
        deltaTime = time = fixedTime = 0f;
        frameCount = 0;
    }
}
