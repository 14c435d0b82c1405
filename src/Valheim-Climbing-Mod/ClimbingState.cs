using System.Runtime.CompilerServices;

namespace Valheim_Climbing_Mod;

/// <summary>
/// A player's climbing: whether it climbs, has reached a top edge, and is stepping on over it.
/// </summary>
public class ClimbingState
{
    private static readonly ConditionalWeakTable<Player, ClimbingState> States = new ConditionalWeakTable<Player, ClimbingState>();

    public bool isClimbing;
    public bool atEdge;
    public bool steppingOn;

    public static ClimbingState GetOrCreate(Player player) => States.GetValue(player, _ => new ClimbingState());

    public static bool IsClimbing(Player player) => GetOrCreate(player).isClimbing;
}
