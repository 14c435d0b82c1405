/*
 * Tests the rig that places hands and feet on the wall during a climb, through World. Each test
 * turns one config setting on or off, climbs, and then reads bones, the animator's pose, the rig
 * component, debug markers and line renderers, or the log. Several tests run the same steps with
 * the setting both on and off and expect the effect only when it is on.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Valheim_Climbing_Mod.Tests;

public class RigTests
{
    private static readonly HumanBodyBones[] Ends = { HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot };

    [Fact]
    public void WithLimbPlacementOffNoRigIsAttachedAndNoBoneMoves()
    {
        World world = new World("[Animation]\nLimbPlacement = false\n");
        World.Wall(8f);
        // The hand is read in the player's local frame, so moving up the wall is not counted as
        // the bone moving; with no rig it must come back exactly the same.
        Vector3 hand = world.Player.transform.InverseTransformPoint(world.Bone(HumanBodyBones.LeftHand).position);
        world.Climb(1f);
        Assert.True(ClimbingState.IsClimbing(world.Player));
        Assert.Null(world.Player.GetComponent<ClimbRig>());
        Assert.Equal(hand, world.Player.transform.InverseTransformPoint(world.Bone(HumanBodyBones.LeftHand).position));
    }

    [Fact]
    public void LettingGoNearATopCrawlsOntoItThenTheRigLetsGo()
    {
        World world = new World();
        World.Wall(2.5f);
        Vector3 hand = world.Player.transform.InverseTransformPoint(world.Bone(HumanBodyBones.LeftHand).position);
        world.Climb(1f);
        // After a second's climb up a 2.5 m wall, releasing the key must start a crawl that passes
        // halfway, ends at 0, and returns the hand to within 5 cm of its rest place.
        Input.SetKey(ClimbingModPlugin.ClimbKey.Value, false);
        float most = 0f;
        world.Run(2f, () => most = Mathf.Max(most, ClimbRig.CrawlAmount(world.Player)));
        Assert.True(most > 0.5f);
        Assert.Equal(0f, ClimbRig.CrawlAmount(world.Player));
        Assert.True(Vector3.Distance(hand, world.Player.transform.InverseTransformPoint(world.Bone(HumanBodyBones.LeftHand).position)) < 0.05f);
    }

    [Fact]
    public void PhysicsBalanceShiftsTheHangingBody()
    {
        foreach (bool on in new[] { true, false })
        {
            World world = new World($"[Animation]\nPhysicsBalance = {on}\n");
            World.Wall(8f);
            // Rest position of the animator's transform; the shift is measured in x and y only and
            // must exceed 1 cm exactly when the setting is on.
            Vector3 rest = world.Animator.transform.localPosition;
            float shifted = 0f;
            world.Climb(1f);
            world.Run(0.5f, () => shifted = Mathf.Max(shifted, new Vector2(world.Animator.transform.localPosition.x - rest.x, world.Animator.transform.localPosition.y - rest.y).magnitude));
            Assert.Equal(on, shifted > 0.01f);
        }
    }

    [Fact]
    public void JointLimitsBringATurnedLegBackWithinItsRange()
    {
        foreach (bool on in new[] { true, false })
        {
            World world = new World($"[Animation]\nJointLimits = {on}\n");
            World.Wall(8f);
            world.Climb(0.5f);
            Transform thigh = world.Bone(HumanBodyBones.LeftUpperLeg);
            // Twisting the thigh 100 degrees about its local up axis pushes it past its range; one
            // frame later, with limits on, every muscle must read within 1 (the normalised range),
            // allowing 0.001 of float slack.
            thigh.localRotation = thigh.localRotation * Quaternion.AngleAxis(100f, Vector3.up);
            world.Run(1f / 60f);
            Assert.Equal(on, MostPastRange(world, out HumanPose pose) <= 1.001f);
            // Turned about its twist axis, the leg reads past its range on its twist.
            Assert.True(on || pose.muscles[System.Array.IndexOf(HumanTrait.MuscleName, "Left Upper Leg Twist In-Out")] > 2f);
        }

        // Climbing over a top, the legs stay within their range too.
        World over = new World();
        World.Wall(2.5f);
        float most = 0f;
        // Only mantling frames count; the peak must lie between 0.5 and 1.001, so the legs do bend
        // yet stay within range.
        over.Climb(4f, eachFrame: () => most = ClimbRig.IsMantling(over.Player) ? Mathf.Max(most, MostPastRange(over, out _)) : most);
        Assert.InRange(most, 0.5f, 1.001f);
    }

    /// <summary>
    /// Reads the current pose through Unity's HumanPoseHandler and returns the largest absolute
    /// muscle value; above 1 means some joint is past the range set for it.
    /// </summary>
    private static float MostPastRange(World world, out HumanPose pose)
    {
        pose = default;
        new HumanPoseHandler(world.Animator.avatar!, world.Animator.transform).GetHumanPose(ref pose);
        float[] muscles = pose.muscles;
        return Enumerable.Range(0, HumanTrait.MuscleCount).Max(i => Mathf.Abs(muscles[i]));
    }

    [Fact]
    public void TorsoSwayTurnsTheHipsWithTheSwingingLimbs()
    {
        World world = new World("[Debug]\nTestCommands = true\n");
        World.Wall(8f);
        foreach (float sway in new[] { 0f, 1f })
        {
            // One World serves both passes, with sc_sway changing the sway at runtime, so the
            // second climb continues from where the first ended.
            world.Type($"sc_sway {sway}");
            float turned = 0f;
            world.Climb(1.5f);
            // Records the largest angle between the hips and the player's rotation; turning past 1
            // degree counts as the hips swaying.
            world.Run(1f, () => turned = Mathf.Max(turned, Quaternion.Angle(world.Bone(HumanBodyBones.Hips).rotation, world.Player.transform.rotation)));
            Assert.Equal(sway > 0f, turned > 1f);
        }
        // With no argument sc_sway reports the current value, 1 after the loop, along with the
        // TorsoSway config.
        Assert.Contains("sway=1.00 (config TorsoSway=on)", world.Type("sc_sway"));
    }

    [Fact]
    public void ShowLimbTargetsMarksTheGripsAndDrawsTheLimbs()
    {
        World world = new World("[Debug]\nShowLimbTargets = true\n");
        World.Wall(8f);
        world.Climb(1f);
        MeshRenderer[] markers = Object.FindObjectsOfType<MeshRenderer>().Where(m => m.name.StartsWith("ClimbRigMarker_")).ToArray();
        Assert.Contains(markers, m => m.name == "ClimbRigMarker_CoG");
        // Every marker except the centre-of-gravity one must sit on the wall face at z = 0.6, to
        // two decimals.
        Assert.All(markers.Where(m => m.name != "ClimbRigMarker_CoG"), m => Assert.Equal(0.6f, m.transform.position.z, 2));
        LineRenderer[] lines = Object.FindObjectsOfType<LineRenderer>();
        // Five lines are drawn, and one of them has its third point exactly on the right foot
        // bone.
        Assert.Equal(5, lines.Length);
        Assert.Contains(lines, l => l.GetPosition(2) == world.Bone(HumanBodyBones.RightFoot).position);

        // Switching the setting off at runtime must remove all markers and lines within six
        // frames.
        ClimbRig.ShowTargets.Value = false;
        world.Run(0.1f);
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());
        Assert.DoesNotContain(Object.FindObjectsOfType<MeshRenderer>(), m => m.name.StartsWith("ClimbRigMarker_"));
    }

    [Fact]
    public void LogRigWritesEachFrameAndDumpsTheClipsOnce()
    {
        World world = new World("[Debug]\nLogRig = true\n");
        // _clipsDumped is static, so a rig from an earlier test may already have set it; resetting
        // it lets this test see the one-time clip dump.
        Traverse.Create(typeof(ClimbRig)).Field("_clipsDumped").SetValue(false);
        World.Wall(8f);
        world.Climb(0.5f);
        Input.SetKey(ClimbingModPlugin.ClimbKey.Value, false);
        world.Run(1f);
        world.Climb(0.5f);
        string[] frames = world.Log.Split('\n').Where(l => l.Contains("[ClimbRig]")).ToArray();
        // Two half-second climbs run 60 climbing frames; the range leaves slack on either side of
        // that count.
        Assert.InRange(frames.Length, 58, 120);
        Assert.All(frames, l => Assert.Matches("LeftHand:[FMP][+-].*RightHand:[FMP][+-].*LeftFoot:[FMP][+-].*RightFoot:[FMP][+-]", l));
        // The clip dump must appear only once, although a rig was taken up on both climbs.
        Assert.Single(Regex.Matches(world.Log, @"\[clips\] Idle 2\.50s"));
    }

    [Fact]
    public void RigTraceLogsExactlyTheFramesAskedFor()
    {
        World world = new World("[Debug]\nTestCommands = true\n");
        World.Wall(8f);
        world.Climb(0.3f);
        world.Type("sc_rigtrace 5");
        world.Run(1f);
        // A second of 60 frames runs, yet exactly five rigtrace lines must appear.
        Assert.Equal(5, Regex.Matches(world.Log, @"\[rigtrace\]").Count);
    }

    [Fact]
    public void SkinOffscreenKeepsTheClimbersMeshesUpdating()
    {
        foreach (bool on in new[] { true, false })
        {
            World world = new World($"[Debug]\nSkinOffscreen = {on}\n");
            World.Wall(8f);
            world.Climb(0.2f);
            // The child SkinnedMeshRenderer's updateWhenOffscreen must follow the setting once a
            // climb has started.
            Assert.Equal(on, world.Player.GetComponentInChildren<SkinnedMeshRenderer>()!.updateWhenOffscreen);
        }
    }

    [Fact]
    public void DestroyingThePluginRemovesEveryRigAndItsMarkers()
    {
        World world = new World("[Debug]\nShowLimbTargets = true\n");
        World.Wall(8f);
        world.Climb(0.5f);
        // The rig's materials are gathered before the plugin is destroyed, so the test can check
        // that each one was destroyed with it; m == null uses Unity's overloaded equality, which
        // is true for destroyed objects.
        Material[] materials = Object.FindObjectsOfType<Renderer>().Where(r => r.name.StartsWith("ClimbRig")).Select(r => r.sharedMaterial!).ToArray();
        Object.Destroy(world.Plugin);
        world.Run(0.1f);
        Assert.Null(world.Player.GetComponent<ClimbRig>());
        Assert.Equal(10, materials.Length);
        Assert.All(materials, m => Assert.True(m == null));
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());
        Assert.DoesNotContain(Object.FindObjectsOfType<MeshRenderer>(), m => m.name.StartsWith("ClimbRigMarker_"));
    }
}
