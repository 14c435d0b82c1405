using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Valheim_Climbing_Mod.Tests;

public class GripRuleTests
{
    [Fact]
    public void AGripFarOutOfReachIsLetGo()
    {
        World world = new World("[Debug]\nLogRig = true\n");
        World.Wall(8f);
        world.Climb(1f, 0f);
        // Moving the body 1.5 m sideways puts every held grip out of reach, so after one frame all
        // four limbs must log state F.
        world.Player.transform.position += Vector3.right * 1.5f;
        // Only the log written after the move is searched, so earlier frames cannot add to the
        // count.
        int before = world.Log.Length;
        world.Run(1f / 60f);
        Assert.Equal(4, Regex.Matches(world.Log.Substring(before), @"(Hand|Foot):F").Count);
    }

    [Fact]
    public void AHandTakesNoGripOutsideItsZone()
    {
        World world = new World("[Debug]\nLogRig = true\n");
        World.Wall(8f);
        Input.SetAxis("Horizontal", 1f);
        world.Climb(3f, 0.3f);
        // Climbing to the right, the left hand refuses grips outside its zone, and no held hand grip is
        // further past the body's middle or lower than the zone and its slack allow (x, y in the body's frame).
        Assert.Matches(@"rejected=[1-9]\d*/", world.Log.Split('\n').Last(l => l.Contains("[ClimbRig]")));
        foreach (Match grip in Regex.Matches(world.Log, @"(Left|Right)Hand:P. \S+ \S+ \S+ grip=\((-?[\d.]+),(-?[\d.]+)"))
        {
            // Flipping x for the left hand means that, for both hands, a larger value lies further
            // toward the hand's own side.
            float side = grip.Groups[1].Value == "Left" ? -1f : 1f;
            Assert.True(side * float.Parse(grip.Groups[2].Value) >= -0.26f && float.Parse(grip.Groups[3].Value) >= 0.8f, grip.Value);
        }
    }

    [Fact]
    public void BackOnTheWallDuringAClimbOverHandsBackToClimbing()
    {
        World world = new World();
        World.Wall(2.5f);
        world.Climb(1.8f);
        // Read while still on the 2.5 m wall's top, before pulling back down, because afterwards
        // it has to read false.
        bool mantling = ClimbRig.IsMantling(world.Player);
        world.Climb(1f, -1f);
        Assert.True(mantling);
        Assert.True(ClimbingState.IsClimbing(world.Player));
        Assert.False(ClimbRig.IsMantling(world.Player));
    }
}
