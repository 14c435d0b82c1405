/*
 * Drives the climbing end to end through World. Each test builds a fresh scene with a wall in
 * front of the player, holds the climb key through World.Climb, and checks the climbing state, the
 * position or the limb bones frame by frame. The tests cover climbing up with hands and feet
 * landing on the wall face, climbing down to the ground, mantling over a low top, and a focused
 * chat keeping the key from starting a climb.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Valheim_Climbing_Mod.Tests;

public class ClimbingTests
{
    [Fact]
    public void HoldingTheKeyClimbsTheWallWithHandsAndFeetOnIt()
    {
        World world = new World();
        World.Wall(8f);
        world.Climb(1f);
        Assert.True(ClimbingState.IsClimbing(world.Player));
        Assert.True(world.Player.transform.position.y > 0.8f);

        // Over the next second each hand and foot comes onto the wall face (z = 0.6).
        HumanBodyBones[] ends = { HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot };
        // Each entry starts at 1 and only shrinks, keeping the closest a limb came to the face
        // over the second; a limb that never gets within 0.07 of z = 0.6 fails the range check
        // below.
        float[] nearest = { 1f, 1f, 1f, 1f };
        world.Run(1f, () =>
        {
            for (int i = 0; i < 4; i++) nearest[i] = Mathf.Min(nearest[i], Mathf.Abs(0.6f - world.Bone(ends[i]).position.z));
        });
        Assert.All(nearest, d => Assert.InRange(d, 0f, 0.07f));

        // Releasing the key must end the climb within 0.1 s, which is six frames at 60 Hz.
        Input.SetKey(ClimbingModPlugin.ClimbKey.Value, false);
        world.Run(0.1f);
        Assert.False(ClimbingState.IsClimbing(world.Player));
    }

    [Fact]
    public void ClimbingDownStopsOnTheGround()
    {
        World world = new World();
        World.Wall(8f);
        world.Climb(1f);
        // Vertical -1 pushes down from the height one second of climbing reached; the player must
        // end on the ground (y up to 0.05) with the climb over.
        world.Climb(2f, -1f);
        Assert.InRange(world.Player.transform.position.y, 0f, 0.05f);
        Assert.False(ClimbingState.IsClimbing(world.Player));
    }

    [Fact]
    public void AtTheTopThePlayerClimbsOverAndStandsOnIt()
    {
        World world = new World();
        World.Wall(2.5f);
        // crawlOne starts true and is ANDed on every mantling frame, so a single frame with a
        // crawl amount below 1 fails it.
        bool edge = false, mantled = false, crawlOne = true;
        world.Climb(6f, eachFrame: () =>
        {
            edge |= ClimbingState.GetOrCreate(world.Player).atEdge;
            if (!ClimbRig.IsMantling(world.Player)) return;
            mantled = true;
            crawlOne &= ClimbRig.CrawlAmount(world.Player) == 1f;
        });
        Assert.True(edge && mantled && crawlOne);
        Assert.False(ClimbingState.IsClimbing(world.Player));
        Assert.Equal(2.5f, world.Player.transform.position.y, 2);
        Assert.True(world.Player.transform.position.z > 0.6f);
    }

    [Fact]
    public void WithChatFocusedTheKeyStartsNoClimb()
    {
        World world = new World();
        World.Wall(8f);
        // Reaches the chat's protected text box through Harmony's Traverse and focuses it, as the
        // player typing into chat would.
        Traverse.Create(Chat.instance).Field("m_input").Method("ActivateInputField").GetValue();
        world.Climb(0.5f);
        Assert.False(ClimbingState.IsClimbing(world.Player));
    }
}
