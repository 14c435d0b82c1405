using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Valheim_Climbing_Mod;

/// <summary>
/// The plug-in the game loads: binds the settings, registers the test commands, and climbs the local
/// player up the surface in front of it and over its top while the climb key is held.
/// </summary>
[BepInPlugin(ModGuid, "Climbing", "1.0.0")]
public class ClimbingModPlugin : BaseUnityPlugin
{
    public const string ModGuid = "valheim.climbing.mod";

    public static ConfigEntry<KeyCode> ClimbKey = null!;

    private static readonly int ClimbMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");

    // Where ahead of the body a surface is looked for, and how far off it may be to start a climb.
    private const float ChestHeight = 1.3f;
    private const float Reach = 0.8f;

    // How far the body is held off the surface, how far ahead it is found again while climbing, how fast
    // the body climbs, and how far in over a top the climb ends.
    private const float WallGap = 0.35f;
    private const float HoldReach = WallGap + 0.4f;
    private const float ClimbSpeed = 1f;
    private const float StepIn = 0.6f;

    private float _topY;
    private Vector3 _stepStart;

    private void Awake()
    {
        ClimbRig.Log = Logger;
        ClimbKey = Config.Bind("Controls", "ClimbKey", KeyCode.V, "Hold to climb the surface in front of you.");
        ClimbRig.Bind(Config);
        ClimbDebugCommands.Bind(Config);
        ClimbDebugCommands.Register();
    }

    private void OnDestroy() => ClimbRig.RemoveAll();

    private void Update()
    {
        Player? player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        ClimbingState state = ClimbingState.GetOrCreate(player);
        Transform body = player.transform;
        bool holding = Traverse.Create(player).Method("TakeInput").GetValue<bool>() && Input.GetKey(ClimbKey.Value);
        float vertical = Input.GetAxis("Vertical");
        if (!state.isClimbing)
        {
            // Pushing down with the feet on the ground starts no climb.
            if (holding && Wall(body, Reach, out RaycastHit start) && !(vertical < 0f && OnGround(body)))
            {
                state.isClimbing = true;
                Face(body, start);
                ClimbRig.Attach(player, player.GetComponentInChildren<Animator>()!);
            }
            return;
        }
        if (!holding)
        {
            Stop(player, state);
            return;
        }

        float move = ClimbSpeed * Time.deltaTime;
        if (state.steppingOn)
        {
            // In over the top, until the body stands on it.
            body.position += body.forward * (Mathf.Max(vertical, 0f) * move);
            if (Vector3.Distance(body.position, _stepStart) >= StepIn)
            {
                Stop(player, state);
            }
            return;
        }
        if (state.atEdge)
        {
            // Up until the feet are level with the top, or back down onto the wall.
            body.position += Vector3.up * (vertical * move);
            if (body.position.y >= _topY)
            {
                body.position = new Vector3(body.position.x, _topY, body.position.z);
                _stepStart = body.position;
                state.steppingOn = true;
            }
            else if (Wall(body, HoldReach, out _))
            {
                state.atEdge = false;
            }
            return;
        }
        if (Wall(body, HoldReach, out RaycastHit wall))
        {
            Face(body, wall);
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, wall.normal).normalized;
            body.position += body.forward * (wall.distance - WallGap) + (up * vertical + body.right * Input.GetAxis("Horizontal")) * move;
            if (vertical < 0f && OnGround(body))
            {
                // Down on the ground.
                Stop(player, state);
            }
        }
        else if (Physics.Raycast(body.position + Vector3.up * (ChestHeight + 1f) + body.forward * (WallGap + 0.3f), Vector3.down, out RaycastHit top, 2f, ClimbMask) &&
                 top.normal.y > 0.7f && top.point.y > body.position.y)
        {
            _topY = top.point.y;
            state.atEdge = true;
        }
        else
        {
            Stop(player, state);
        }
    }

    /// <summary>A steep surface straight ahead of the chest, within the given distance.</summary>
    private static bool Wall(Transform body, float distance, out RaycastHit hit) =>
        Physics.Raycast(body.position + Vector3.up * ChestHeight, Vector3.ProjectOnPlane(body.forward, Vector3.up), out hit, distance, ClimbMask) &&
        Mathf.Abs(hit.normal.y) < 0.5f;

    /// <summary>The feet on the ground.</summary>
    private static bool OnGround(Transform body) =>
        Physics.Raycast(body.position + Vector3.up * 0.05f, Vector3.down, out _, 0.1f, ClimbMask);

    private static void Face(Transform body, RaycastHit hit) =>
        body.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(-hit.normal, Vector3.up));

    private static void Stop(Player player, ClimbingState state)
    {
        state.isClimbing = state.atEdge = state.steppingOn = false;
        ClimbRig.Release(player);
    }
}
