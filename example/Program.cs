// The host's part, as Valheim with BepInEx plays it: the main scene on a fixed world (flat ground and a
// cliff a step in front of the player), the local player, the mod loaded as BepInEx loads plug-ins, then
// frames, keys and console lines read from standard input. Output is the BepInEx log.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Valheim_Climbing_Mod;

Game.LoadMainScene();
Solid("Ground", "terrain", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
Solid("Cliff", "static_solid", new Vector3(0f, 1.5f, 1.1f), new Vector3(4f, 3f, 1f));
ZoneSystem.instance!.RegisterLocation(new ZoneSystem.ZoneLocation { m_prefabName = "Crypt2" }, new Vector3(120f, 30f, -40f));
ZoneSystem.instance.RegisterLocation(new ZoneSystem.ZoneLocation { m_prefabName = "Vendor_BlackForest" }, new Vector3(-300f, 25f, 210f));
Player player = Game.instance!.SpawnPlayer(Vector3.zero);

GameObject manager = new GameObject("BepInEx_Manager");
foreach (Type type in typeof(ClimbingModPlugin).Assembly.GetTypes())
{
    if (type.GetCustomAttribute<BepInPlugin>() != null)
    {
        manager.AddComponent(type);
    }
}

string? line;
while ((line = System.Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#'))
    {
        continue;
    }
    switch (words[0])
    {
        case "hold":
        case "release":
            Input.SetKey(Enum.Parse<KeyCode>(words[1], true), words[0] == "hold");
            break;
        case "axis":
            Input.SetAxis(words[1], float.Parse(words[2], CultureInfo.InvariantCulture));
            break;
        case "wait":
            for (int i = 0; i < Math.Round(float.Parse(words[1], CultureInfo.InvariantCulture) * 60f); i++)
            {
                EngineLoop.Step(1f / 60f);
            }
            ClimbingState state = ClimbingState.GetOrCreate(player);
            System.Console.WriteLine($"t={Time.time:F2} pos={player.transform.position} climbing={state.isClimbing} atEdge={state.atEdge} steppingOn={state.steppingOn}");
            break;
        default:
            int seen = global::Console.instance!.m_chatBuffer.Count + 1;
            try
            {
                global::Console.instance.TryRunCommand(line);
            }
            catch (Exception e)
            {
                // As in the game: the exception goes to the log and the game goes on.
                System.Console.WriteLine($"[Error  : Unity Log] {e.GetType().Name}: {e.Message}");
            }
            foreach (string said in global::Console.instance.m_chatBuffer.Skip(seen))
            {
                System.Console.WriteLine("console: " + said);
            }
            break;
    }
}

static void Solid(string name, string layer, Vector3 centre, Vector3 size)
{
    GameObject go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
    go.transform.position = centre;
    go.AddComponent<BoxCollider>().size = size;
}
