using UnityEngine;

namespace Valheim_Climbing_Mod;

/// <summary>
/// What the player's animator holds, for working the climbing in with it.
/// </summary>
internal static class ClimbAnimationController
{
    /// <summary>Log the clips of the player's animator controller, name and length, at most max of them.</summary>
    public static void DumpClips(Player player, int max)
    {
        Animator? animator = player.GetComponentInChildren<Animator>();
        AnimationClip[] clips = animator != null && animator.runtimeAnimatorController != null
            ? animator.runtimeAnimatorController.animationClips
            : new AnimationClip[0];
        ClimbRig.Log?.LogInfo($"[clips] {clips.Length} clips in the player's animator controller");
        for (int i = 0; i < clips.Length && i < max; i++)
        {
            ClimbRig.Log?.LogInfo($"[clips] {clips[i].name} {clips[i].length:F2}s");
        }
    }
}
