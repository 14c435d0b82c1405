using System;
using System.IO;
using UnityEngine;
using Valheim_Climbing_Mod;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valheim_Climbing_Mod.Tests;

/// <summary>What the host does for a test: the main scene with flat ground, the local player at the origin
/// facing +z, the mod loaded from its config file as BepInEx loads it, and the log caught.</summary>
internal sealed class World
{
    public readonly Player Player;
    public readonly ClimbingModPlugin Plugin;
    private readonly StringWriter _log = new StringWriter();

    public World(string config = "")
    {
        // Each world gets its own directory, so the only config it sees is the one passed in, read
        // from BepInEx/config below the current directory.
        string dir = Path.Combine(Path.GetTempPath(), "climbtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        Directory.SetCurrentDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", ClimbingModPlugin.ModGuid + ".cfg"), config);
        // Console output goes to _log, which is what Log and Type read.
        System.Console.SetOut(_log);
        Game.LoadMainScene();
        Box("Ground", "terrain", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        Player = Game.instance!.SpawnPlayer(Vector3.zero);
        // The plugin is added last, once the scene, the ground and the player all exist.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<ClimbingModPlugin>();
    }

    public string Log => _log.ToString();

    public Animator Animator => Player.GetComponentInChildren<Animator>()!;

    public Transform Bone(HumanBodyBones bone) => Animator.GetBoneTransform(bone)!;

    public static GameObject Box(string name, string layer, Vector3 centre, Vector3 size)
    {
        GameObject go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = centre;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>A wall facing the player, its face at z = 0.6, as high as given.</summary>
    public static GameObject Wall(float height) => Box("Wall", "static_solid", new Vector3(0f, height / 2f, 1.1f), new Vector3(4f, height, 1f));

    public void Run(float seconds, Action? eachFrame = null)
    {
        // Seconds are rounded to whole 60 fps frames: 0.5 s is 30 steps and 1/60 s is one step.
        for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++)
        {
            EngineLoop.Step(1f / 60f);
            eachFrame?.Invoke();
        }
    }

    /// <summary>Holds the climb key and pushes up for a while.</summary>
    public void Climb(float seconds, float vertical = 1f, Action? eachFrame = null)
    {
        Input.SetKey(ClimbingModPlugin.ClimbKey.Value, true);
        Input.SetAxis("Vertical", vertical);
        Run(seconds, eachFrame);
    }

    /// <summary>Types a line into the game's console.</summary>
    public string Type(string line)
    {
        // Only output written after this point is returned, so earlier log lines are not included.
        int before = Log.Length;
        global::Console.instance!.TryRunCommand(line);
        return Log.Substring(before);
    }
}
